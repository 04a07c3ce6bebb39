/*
 * Base class for every element. JSON output carries a "kind" property that names the concrete
 * subclass, so deserializing restores the right element type.
 */
using System.Text.Json.Serialization;


namespace Drasalix.Core.Ir;


[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ShapeElement), "shape")]
[JsonDerivedType(typeof(ImageElement), "image")]
[JsonDerivedType(typeof(TextFrameElement), "text")]
[JsonDerivedType(typeof(TableElement), "table")]
[JsonDerivedType(typeof(GroupElement), "group")]
public abstract class Element
{
	public string Id { get; set; } = "";
	public RectEmu Bounds { get; set; }
	public double Rotation { get; set; }
	public Shadow? Shadow { get; set; }
	public bool Hidden { get; set; }
	/// <summary>
	/// Omitted from written JSON when it holds the enum's zero value, so reading that JSON back
	/// gives the same value.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
	public WrapMode Wrap { get; set; }
	public long? WrapMargin { get; set; }
}
