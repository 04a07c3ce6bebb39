/*
 * A table row: its height and its cells in order.
 */
namespace Drasalix.Core.Ir;


public sealed class TableRow
{
	public long Height { get; set; }
	public List<TableCell> Cells { get; set; } = new();
}
