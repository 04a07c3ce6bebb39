/*
 * A ruling line from one row/column grid position to another, drawn with its own stroke.
 */
namespace Drasalix.Core.Ir;


public sealed class TableLine
{
	public int Row0 { get; set; }
	public int Col0 { get; set; }
	public int Row1 { get; set; }
	public int Col1 { get; set; }
	public Stroke Stroke { get; set; } = new();
}
