using System.Text.Json.Serialization;

namespace Drasalix.Core.Ir;

/// <summary>
/// A run of text with a uniform <see cref="RunStyle"/>; <see cref="Run">Run.Hyperlink</see>
/// holds the link target.
/// </summary>
public sealed class Run
{
    /// <summary>Gets or sets the text content.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Gets or sets the character style.</summary>
    public RunStyle Style { get; set; } = new RunStyle();

    /// <summary>Gets or sets the hyperlink target URL, or <c>null</c>.</summary>
    public string? Hyperlink { get; set; }
}

/// <summary>Character style of a text run.</summary>
public sealed record RunStyle
{
    /// <summary>Gets the font family name.</summary>
    public string FontFamily { get; init; } = "Poppins";

    /// <summary>Gets the size in points.</summary>
    public double FontSizePt { get; init; } = 10;

    /// <summary>Gets a value indicating whether the run uses bold weight.</summary>
    public bool Bold { get; init; }

    /// <summary>Gets a value indicating whether the run uses italic style.</summary>
    public bool Italic { get; init; }

    /// <summary>Gets a value indicating whether the run is underlined.</summary>
    public bool Underline { get; init; }

    /// <summary>Gets a value indicating whether the run has a strikethrough.</summary>
    public bool Strikethrough { get; init; }

    /// <summary>Gets the glyph color.</summary>
    public Color Color { get; init; } = Color.Black;

    /// <summary>Gets the background highlight color, or <see langword="null"/> for none.</summary>
    public Color? Highlight { get; init; }

    /// <summary>Gets a value indicating whether the run is rendered as superscript.</summary>
    public bool Superscript { get; init; }

    /// <summary>Gets a value indicating whether the run is rendered as subscript.</summary>
    public bool Subscript { get; init; }

    /// <summary>Gets a value indicating whether the run is rendered in small capitals.</summary>
    public bool SmallCaps { get; init; }

    /// <summary>Gets the letter spacing, in points.</summary>
    public double Tracking { get; init; }

    /// <summary>Gets the lettering outline effect, or <c>null</c> for no outline.</summary>
    public LetterOutline? Outline { get; init; }

    /// <summary>Gets the lettering drop-shadow effect, or <c>null</c> for no shadow.</summary>
    public LetterShadow? DropShadow { get; init; }
}
