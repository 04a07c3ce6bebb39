/*
 * Describes the input file: its name, SHA-256 text, the reader used, the format family and an
 * optional saving version.
 */
using System.Text.Json.Serialization;


namespace Drasalix.Core.Ir;


public sealed class SourceInfo
{
	public string FileName { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public string Reader { get; set; } = "";
	public string FormatFamily { get; set; } = "";
	public int? SavedByAppVersion { get; set; }
}
