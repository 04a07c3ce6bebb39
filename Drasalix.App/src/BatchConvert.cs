using Drasalix.Core.Engine;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>Converts several publications into one folder in one format; the originals are not changed.</summary>
public static class BatchConvert
{
    /// <summary>One publication and what went wrong with it, or `null` when it was converted.</summary>
    public sealed record Item(string Input, string? Error);

    /// <summary>
    /// Opens each input in turn and exports it into <paramref name="folder"/>. A file that will not
    /// open or export, or that <paramref name="trialOk"/> refuses, is reported and the rest go on;
    /// the token stops the run between files.
    /// </summary>
    public static IReadOnlyList<Item> Run(IReadOnlyList<string> inputs, string folder, OutputFormat format,
        IProgress<(int Index, int Count, string Name)>? progress, CancellationToken token,
        Func<EditorDocument, string?> trialOk)
    {
        var results = new List<Item>();
        Directory.CreateDirectory(folder);
        for (int i = 0; i < inputs.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            string input = inputs[i];
            progress?.Report((i, inputs.Count, Path.GetFileName(input)));
            try
            {
                var doc = EditorDocument.Open(input);
                if (trialOk(doc) is { } refused)
                {
                    results.Add(new Item(input, refused));
                    continue;
                }
                // The writer puts its own extension on the name it is given.
                Exporter.Export(doc, Path.Combine(folder, Path.GetFileNameWithoutExtension(input) + "." + format.ToString().ToLowerInvariant()), format);
                results.Add(new Item(input, null));
            }
            catch (Exception e)
            {
                AppLog.Write("Convert " + input, e);
                results.Add(new Item(input, e.Message));
            }
        }
        progress?.Report((inputs.Count, inputs.Count, ""));
        return results;
    }
}
