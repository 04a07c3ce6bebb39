using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>The catalogue grid on one page: <see cref="Across"/> × <see cref="Down"/> cells
/// filling <see cref="Area"/>, separated by the gaps; cell 0 (top-left) holds the record template.</summary>
public sealed record CatalogueArea(string PageId, RectEmu Area, int Across, int Down, long GapX, long GapY)
{
    /// <summary>The smallest cell side allowed, a tenth of an inch.</summary>
    const long MinCell = 91440;

    public int PerPage => Across * Down;
    public long CellWidth => Across < 1 ? 0 : (Area.Width - (Across - 1) * GapX) / Across;
    public long CellHeight => Down < 1 ? 0 : (Area.Height - (Down - 1) * GapY) / Down;
    public bool IsValid => Across >= 1 && Down >= 1 && GapX >= 0 && GapY >= 0
                           && CellWidth >= MinCell && CellHeight >= MinCell;

    /// <summary>Cell <paramref name="slot"/>, counted across then down.</summary>
    public RectEmu Cell(int slot) => new(Area.X + slot % Across * (CellWidth + GapX),
                                         Area.Y + slot / Across * (CellHeight + GapY), CellWidth, CellHeight);
}
