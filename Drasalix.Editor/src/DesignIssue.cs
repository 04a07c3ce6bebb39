namespace Drasalix.Editor;

/// <summary>
/// One finding. <see cref="PageNumber"/> is 1-based like on screen; zero or less
/// means the master page.
/// </summary>
public sealed record DesignIssue(CheckKind Kind, string PageId, int PageNumber, string? ElementId,
    string Title, string Detail, string? FixLabel = null)
{
    /// <summary>
    /// Only findings with a fix label offer a fix.
    /// </summary>
    public bool CanFix => FixLabel is not null;
    /// <summary>
    /// Zero or negative page numbers mean the master page.
    /// </summary>
    public string Where => PageNumber > 0 ? $"Page {PageNumber}" : "Master page";
}
