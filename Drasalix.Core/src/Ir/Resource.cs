/*
 * A binary resource kept as base64 text; Bytes decodes that text on every access and is never
 * serialized.
 */
using System.Text.Json.Serialization;


namespace Drasalix.Core.Ir;


public sealed class Resource
{
	public string Id { get; set; } = "";
	public string MimeType { get; set; } = "application/octet-stream";
	public string DataBase64 { get; set; } = "";
	[JsonIgnore]
	public byte[] Bytes => Convert.FromBase64String(this.DataBase64);
}
