using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Writers;

namespace Drasalix.Editor;

/// <summary>
/// Single-format export through the existing pipeline: editor IR → normalization →
/// writer, at full fidelity.
/// </summary>
public static class Exporter
{
    public static IReadOnlyList<string> Export(EditorDocument d, string path, OutputFormat format)
    {
        // Export a normalized clone, so normalization never touches the editor's own document.
        var doc = PubIrJson.Deserialize(PubIrJson.Serialize(d.Doc));
        Normalizer.Normalize(doc);
        IPubWriter writer = format switch
        {
            OutputFormat.Pdf => new PdfWriter(),
            OutputFormat.Docx => new DocxWriter(),
            OutputFormat.Pptx => new PptxWriter(),
            OutputFormat.Png => new PngWriter(),
            _ => throw new NotSupportedException(format.ToString())
        };
        // The writer receives the target path without extension, next to the full path's
        // directory, and returns the files it wrote.
        var basePath = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!,
            System.IO.Path.GetFileNameWithoutExtension(path));
        return writer.Write(doc, basePath, new WriterOptions { PngDpi = 150 });
    }
}
