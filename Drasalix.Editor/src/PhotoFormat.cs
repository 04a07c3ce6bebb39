namespace Drasalix.Editor;

/// <summary>Image encoding a new picture is stored as (Jpeg, Png or Tiff).</summary>
public enum PhotoFormat
{
    /// <summary>
    /// Members carry implicit values 0, 1 and 2, so reordering them changes any stored value.
    /// </summary>
    Jpeg,
    Png,
    Tiff,
}
