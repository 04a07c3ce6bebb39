namespace Drasalix.Editor;

/// <summary>An inclusive rectangle of table cells in logical grid coordinates (0-based).</summary>
public readonly record struct CellRange(int Row0, int Col0, int Row1, int Col1)
{
    /// <summary>
    /// Corners may arrive in any order, as from a drag in either direction; they are normalised so
    /// Row0 &lt;= Row1 and Col0 &lt;= Col1.
    /// </summary>
    public static CellRange Of(int r0, int c0, int r1, int c1)
        => new(Math.Min(r0, r1), Math.Min(c0, c1), Math.Max(r0, r1), Math.Max(c0, c1));

    public bool IsSingle => Row0 == Row1 && Col0 == Col1;

    public bool Contains(int r, int c) => r >= Row0 && r <= Row1 && c >= Col0 && c <= Col1;
}
