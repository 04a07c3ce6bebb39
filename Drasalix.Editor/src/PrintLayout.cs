namespace Drasalix.Editor;

/// <summary>
/// A printing layout - how the publication's pages are placed on the printed
/// sheets.
/// </summary>
public enum PrintLayout
{
    /// <summary>One publication page per sheet side.</summary>
    OnePerSheet,
    /// <summary>Several copies of a page on one sheet.</summary>
    MultipleCopies,
    /// <summary>Several pages on one sheet.</summary>
    MultiplePages,
    /// <summary>Booklet printing.</summary>
    Booklet,
    /// <summary>Labels on sheet stock.</summary>
    Labels,
}

/// <summary>
/// Which sides of the sheet to print on.
/// </summary>
public enum PrintSides
{
    /// <summary>One-sided printing.</summary>
    OneSided,
    /// <summary>Both sides, flipped on the long edge.</summary>
    BothSidesLongEdge,
    /// <summary>Both sides, flipped on the short edge.</summary>
    BothSidesShortEdge,
    /// <summary>Manual duplexing - print one side, flip the stack, print
    /// again.</summary>
    ManualBothSides,
}
