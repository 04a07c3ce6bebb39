/*
 * A table made of column widths, rows of cells and separate ruling lines.
 */
namespace Drasalix.Core.Ir;


public sealed class TableElement : Element
{
	public List<long> ColumnWidths { get; set; } = new();
	public List<TableRow> Rows { get; set; } = new();
	public List<TableLine> Lines { get; set; } = new();
}
