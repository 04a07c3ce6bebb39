namespace Drasalix.Core.Ir;

/// <summary>A single table cell, holding a small block of paragraphs.</summary>
public sealed class TableCell
{
    /// <summary>Gets or sets the number of grid columns this cell spans (horizontal merge).</summary>
    public int ColumnSpan { get; set; } = 1;

    /// <summary>Gets or sets the number of grid rows this cell spans (vertical merge).</summary>
    public int RowSpan { get; set; } = 1;

    /// <summary>Gets or sets a value indicating whether this cell is covered by a cell to its left (horizontal merge).</summary>
    public bool Covered { get; set; }

    /// <summary>Gets or sets the background fill for this cell, or <c>null</c> for transparent.</summary>
    public Fill? Fill { get; set; }

    /// <summary>Gets or sets a border stroke drawn on all four sides unless overridden per side.</summary>
    public Stroke? Border { get; set; }

    /// <summary>Gets or sets the top border; <c>null</c> falls back to <see cref="Border"/>.</summary>
    public Stroke? BorderTop { get; set; }

    /// <summary>Gets or sets the bottom border; <c>null</c> falls back to <see cref="Border"/>.</summary>
    public Stroke? BorderBottom { get; set; }

    /// <summary>Gets or sets the left border; <c>null</c> falls back to <see cref="Border"/>.</summary>
    public Stroke? BorderLeft { get; set; }

    /// <summary>Gets or sets the right border; <c>null</c> falls back to <see cref="Border"/>.</summary>
    public Stroke? BorderRight { get; set; }

    /// <summary>Gets or sets the cell's interior padding in EMU per side.</summary>
    public Insets Padding { get; set; } = new Insets();

    /// <summary>Gets or sets the block content of the cell.</summary>
    public List<Paragraph> Paragraphs { get; set; } = new();
}

/// <summary>The interior padding for each side of a text frame or table cell, in EMU.</summary>
public sealed class Insets
{
    /// <summary>Gets or sets the left inset, in EMU.</summary>
    public long Left { get; set; }

    /// <summary>Gets or sets the top inset, in EMU.</summary>
    public long Top { get; set; }

    /// <summary>Gets or sets the right inset, in EMU.</summary>
    public long Right { get; set; }

    /// <summary>Gets or sets the bottom inset, in EMU.</summary>
    public long Bottom { get; set; }
}
