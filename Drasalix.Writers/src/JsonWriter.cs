/*
 * Writes the document's IR to one JSON file through PubIrJson.Save and returns that single path;
 * the writer options are not used.
 */
using System.Collections.Generic;
using Drasalix.Core;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

namespace Drasalix.Writers;

/// <summary>Low level: the IR itself as stable JSON — the inspection/interchange format.</summary>
public sealed class JsonWriter : IPubWriter
{
    public OutputFormat Format => OutputFormat.Json;
    public bool IsAvailable => true;

    public IReadOnlyList<string> Write(PubDocument doc, string outputBasePath, WriterOptions options)
    {
        // The format's own extension is appended, so callers pass a base path without one.
        string path = outputBasePath + OutputFormat.Json.Extension();
        PubIrJson.Save(doc, path);
        return new[] { path };
    }
}
