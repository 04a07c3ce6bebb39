/*
 * A record of four edge crop amounts; it counts as empty only when all four are zero.
 */
namespace Drasalix.Core.Ir;


public sealed record Crop(double Left, double Top, double Right, double Bottom)
{
	public bool IsEmpty => this.Left == 0 && this.Top == 0 && this.Right == 0 && this.Bottom == 0;
}
