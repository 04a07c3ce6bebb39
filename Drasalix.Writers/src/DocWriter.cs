using System.Diagnostics;
using System.Runtime.Versioning;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;

namespace Drasalix.Writers;

/// <summary>
/// Writes legacy .doc output from the publication IR via a temporary .docx.
/// Uses Microsoft Word automation on Windows when available, otherwise a local LibreOffice/soffice installation.
/// </summary>
public sealed class DocWriter : IPubWriter
{
    private readonly DocxWriter _docx = new();
    /// <summary>
    /// Resolved once per writer instance, so an install or SOFFICE_PATH change after construction
    /// is not seen by that instance.
    /// </summary>
    private readonly string? _soffice = ResolveSoffice();

    /// <summary>
    /// Gets the output format written by this writer.
    /// </summary>
    public OutputFormat Format => OutputFormat.Doc;

    /// <summary>True when a local LibreOffice executable or Word automation is available.</summary>
    public bool IsAvailable => this._soffice is not null || _WordAutomationAvailable;

    /// <summary>
    /// Writes the document as a legacy .doc file and returns its path.
    /// </summary>
    public IReadOnlyList<string> Write(PubDocument doc, string outputBasePath, WriterOptions options)
    {
        // License gate first — .doc is a paid module.
        AccessGate.Require();

        // A fresh GUID folder per call keeps concurrent exports from sharing the intermediate
        // .docx or the LibreOffice profile.
        var tmp = Path.Combine(options.TempDirectory ?? Path.GetTempPath(), "drasalix-doc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            // 1) IR → temporary .docx (reusing the Drasalix DOCX path).
            var docxPath = this._docx.Write(doc, Path.Combine(tmp, Path.GetFileName(outputBasePath)), options)[0];

            // 2) Locate the final .doc destination.
            string outputPath = outputBasePath + ".doc";

            // Word is preferred over LibreOffice whenever both are present.
            if (OperatingSystem.IsWindows() && _WordAutomationAvailable)
            {
                _ViaWordAutomation(docxPath, outputPath);
            }
            else if (this._soffice is not null)
            {
                this._ViaLibreOffice(docxPath, outputPath, tmp);
            }
            else
            {
                throw new EngineException(
                    ErrorCode.DocConversionUnavailable,
                    "No .doc converter found. Install LibreOffice (or set the SOFFICE_PATH environment variable to its soffice executable).");
            }

            return [outputPath];
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the converter's result or its
            // exception.
            try { Directory.Delete(tmp, true); }
            catch (IOException) { /* converter handles can outlive the process briefly */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void _ViaLibreOffice(string docxPath, string outputPath, string tempRoot)
    {
        // 3) LibreOffice → legacy .doc. The temporary profile and the output
        // directory both live under the same temporary root.
        var info = new ProcessStartInfo(this._soffice!)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            ArgumentList = {
                "-env:UserInstallation=file://" + Path.Combine(tempRoot, "profile").Replace('\\', '/'),
                "--headless", "--convert-to", "doc", "--outdir", tempRoot, docxPath
            }
        };
        // UserInstallation points LibreOffice at a throwaway profile under the temp root, removed
        // with it.
        using var proc = Process.Start(info) ?? throw new EngineException(ErrorCode.EngineFailed, "Could not start the document converter.");
        // Output is redirected but read only after exit; a converter that fills its output pipe
        // could block until this 120-second timeout kills it.
        if (!proc.WaitForExit(120_000)) { proc.Kill(entireProcessTree: true); throw new EngineException(ErrorCode.EngineFailed, "Document conversion timed out."); }

        // LibreOffice names its output after the input file inside --outdir, which is the
        // directory already holding the .docx.
        var converted = Path.ChangeExtension(docxPath, ".doc");
        if (!File.Exists(converted))
            throw new EngineException(ErrorCode.EngineFailed, "Conversion produced no .doc: " + proc.StandardError.ReadToEnd());
        // overwrite: true replaces an existing output.
        File.Copy(converted, outputPath, overwrite: true);
    }

    [SupportedOSPlatform("windows")]
    private static void _ViaWordAutomation(string docxPath, string outputPath)
    {
        var type = Type.GetTypeFromProgID("Word.Application")!;
        dynamic? app = Activator.CreateInstance(type);
        try
        {
            app!.Visible = false;
            dynamic documents = app.Documents;
            // The positional arguments are ConfirmConversions = false and ReadOnly = true.
            dynamic document = documents.Open(docxPath, false, true);
            // Word resolves relative paths against its own working directory, hence the full path;
            // format 0 is the Word 97-2003 document format.
            document.SaveAs2(Path.GetFullPath(outputPath), 0);
            document.Close(false);
        }
        finally
        {
            // Quit runs even when Open or SaveAs2 throws, so no hidden Word process is left
            // behind.
            app!.Quit(false);
        }
    }

    private static bool _WordAutomationAvailable =>
        OperatingSystem.IsWindows() && Type.GetTypeFromProgID("Word.Application") is not null;

    /// <summary>
    /// Each SOFFICE_PATH entry is treated as a directory and gets the platform's executable name
    /// appended, so pointing it at the executable file itself matches nothing. Blank entries are
    /// skipped, so an unset variable falls through to the two fixed install paths.
    /// </summary>
    private static string? ResolveSoffice()
    {
        var candidates = new List<string>();
        foreach (var dir in (Environment.GetEnvironmentVariable("SOFFICE_PATH") ?? string.Empty).Split(Path.PathSeparator))
            if (!string.IsNullOrWhiteSpace(dir)) candidates.Add(Path.Combine(dir, OperatingSystem.IsWindows() ? "soffice.exe" : "soffice"));
        candidates.Add(@"C:\Program Files\LibreOffice\program\soffice.exe");
        candidates.Add("/usr/bin/soffice");
        return candidates.FirstOrDefault(File.Exists);
    }
}
