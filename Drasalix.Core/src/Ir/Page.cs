/*
 * A page with a width, a height and a list of elements; Confidence starts at 1.0 unless it is set.
 */
namespace Drasalix.Core.Ir;


public sealed class Page
{
	public string Id { get; set; } = "";
	public long Width { get; set; }
	public long Height { get; set; }
	public string? MasterPageId { get; set; }
	public List<Element> Elements { get; set; } = new();
	public double Confidence { get; set; } = 1.0;
}
