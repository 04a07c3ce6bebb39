/*
 * Integer rectangle; for example, X 10 and Width 5 give Right 15.
 */
namespace Drasalix.Core.Ir;


public readonly record struct RectEmu(long X, long Y, long Width, long Height)
{
	public long Right => this.X + this.Width;
	public long Bottom => this.Y + this.Height;
}
