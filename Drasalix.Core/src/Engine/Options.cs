namespace Drasalix.Core.Engine;

/// <summary>Settings handed to a reader; the readers need none yet.</summary>
public sealed class ReaderOptions { }

/// <summary>Settings handed to the writers.</summary>
public sealed class WriterOptions
{
    /// <summary>Resolution of PNG pages.</summary>
    public int PngDpi { get; set; } = 150;
    /// <summary>Write PDF/A.</summary>
    public bool PdfA { get; set; }
    /// <summary>Resolution for what the PDF writer rasterises.</summary>
    public float PdfDpi { get; set; } = 300;
    /// <summary>JPEG quality of pictures in the PDF, 0 to 100.</summary>
    public int PdfPictureQuality { get; set; } = 90;
    /// <summary>Where writers put intermediate files; null means the system's temp folder.</summary>
    public string? TempDirectory { get; set; }
}

/// <summary>A stage failure carrying its stable error code.</summary>
public sealed class EngineException(ErrorCode code, string message) : Exception(message)
{
    public ErrorCode Code { get; } = code;
}

public static class OutputFormats
{
    /// <summary>The file extension a format's writer gives its output, with the dot.</summary>
    public static string Extension(this OutputFormat format) => format switch
    {
        OutputFormat.Pdf => ".pdf", OutputFormat.Docx => ".docx", OutputFormat.Pptx => ".pptx",
        OutputFormat.Doc => ".doc", OutputFormat.Png => ".png", _ => ".json",
    };
}
