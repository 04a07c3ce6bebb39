using System.Text.Json.Serialization;

namespace Drasalix.Core.Ir;

/// <summary>A paragraph of text runs with its layout settings.</summary>
public sealed class Paragraph
{
    /// <summary>Gets or sets the horizontal alignment.</summary>
    public TextAlign Align { get; set; }

    /// <summary>Gets or sets the space before the paragraph, in EMU.</summary>
    public long SpaceBefore { get; set; }

    /// <summary>Gets or sets the space after the paragraph, in EMU.</summary>
    public long SpaceAfter { get; set; }

    /// <summary>Gets or sets the left indent, in EMU.</summary>
    public long IndentLeft { get; set; }

    /// <summary>Gets or sets the right indent, in EMU.</summary>
    public long IndentRight { get; set; }

    /// <summary>Gets or sets the first-line indent, in EMU.</summary>
    public long IndentFirstLine { get; set; }

    /// <summary>Gets or sets the line spacing multiple, or <c>null</c> for the default.</summary>
    public double? LineSpacing { get; set; }

    /// <summary>Gets or sets an exact line height in EMU, or <c>null</c>.</summary>
    public long? LineHeightExact { get; set; }

    /// <summary>Gets or sets the list bullet text, or <c>null</c> for none.</summary>
    public string? ListBullet { get; set; }

    /// <summary>Gets or sets the tab stop positions in EMU, or <c>null</c>.</summary>
    public List<long>? TabStops { get; set; }

    /// <summary>Gets or sets the runs of the paragraph.</summary>
    public List<Run> Runs { get; set; } = new();

    /// <summary>Gets the concatenated text of all runs.</summary>
    [JsonIgnore]
    public string Text => string.Concat(Runs.Select(run => run.Text));
}
