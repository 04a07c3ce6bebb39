namespace Drasalix.Editor;

/// <summary>
/// One kind of pre-flight finding. This enum is the stable identity other
/// code keys on.
/// </summary>
public enum CheckKind
{
    /// <summary>
    /// Finding identities are keyed on by other code, so add new kinds rather than renaming or
    /// reordering existing ones.
    /// </summary>
    ObjectPartiallyOffPage,
    ObjectOffPage,
    ObjectInNonPrintingRegion,
    TextInOverflow,
    EmptyTextBox,
    ShapeWithoutLineOrFill,
    ObjectHidden,
    LowResolutionPicture,
    PictureMissing,
    PictureNotProportional,
    ObjectHasTransparency,
    FontNotInstalled,
    /// Nothing on this page that would actually print.
    EmptyPage,
    /// <summary>
    /// Reported separately from the off-page kinds, since the object ends exactly on the page edge.
    /// </summary>
    ObjectStopsAtEdge,
    /// A <c>{Field}</c> placeholder the merge source offers no column for on
    /// this page, so the run renders as empty.
    FieldNotInList,
}
