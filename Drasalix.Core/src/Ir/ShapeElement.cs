/*
 * A shape element built from a path; Fill and Stroke start as null despite their types, so callers
 * must assign them.
 */
using System.Text.Json.Serialization;


namespace Drasalix.Core.Ir;


public sealed class ShapeElement : Element
{
	public List<PathCommand> Path { get; set; } = new();
	public Fill Fill { get; set; } = null!;
	public Stroke Stroke { get; set; } = null!;
}
