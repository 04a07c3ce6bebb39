/*
 * A text frame holding paragraphs laid out in columns, with padding, vertical alignment and an
 * optional fill, and optionally chained to a next frame by id.
 */
using System.Text.Json.Serialization;


namespace Drasalix.Core.Ir;


public sealed class TextFrameElement : Element
{
	public Insets Padding { get; set; } = new();
	public int Columns { get; set; } = 1;
	public long ColumnGap { get; set; }
	public VerticalAlign VerticalAlign { get; set; }
	public Fill? Fill { get; set; }
	public List<Paragraph> Paragraphs { get; set; } = new();
	public string? NextFrameId { get; set; }
	public List<RectEmu>? WrapAround { get; set; }
	/// <summary>
	/// Excluded from serialization, so unlike WrapAround it lives only in memory and comes back
	/// null after a JSON round trip.
	/// </summary>
	[JsonIgnore]
	public List<RectEmu>? WrapDerived { get; set; }
	public bool StretchText { get; set; }
	public Stroke? TextOutline { get; set; }
	public string? NoticeFor { get; set; }
}
