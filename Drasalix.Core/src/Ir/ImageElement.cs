/*
 * An image element that points to its data by resource id, with an optional clip path, outline,
 * crop, recolour and grey or black-and-white effects.
 */
namespace Drasalix.Core.Ir;


public sealed class ImageElement : Element
{
	public string ResourceId { get; set; } = "";
	public List<PathCommand>? Clip { get; set; }
	public Stroke? Stroke { get; set; }
	public bool FlipHorizontal { get; set; }
	public bool Greyscale { get; set; }
	public bool BlackWhite { get; set; }
	public Crop? Crop { get; set; }
	public Color? Recolor { get; set; }
	public string? MergeField { get; set; }
}
