using System.IO.Compression;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Drasalix.App;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Tests.App;
using Xunit;

namespace Drasalix.Tests.AppFiles;

public class FileJobTests
{
    /// <summary>
    /// Shared by every test: each picker call takes one path, and an empty queue answers as a
    /// cancelled picker (null or an empty list).
    /// </summary>
    internal static readonly Queue<string> Picked = new();

    /// <summary>The main window with its file and folder pickers answered from <see cref="Picked"/>.</summary>
    internal static MainWindow Open()
    {
        // The headless platform has no pickers; the window asks the locator's factory for them.
        var t = typeof(Avalonia.AvaloniaObject).Assembly.GetType("Avalonia.AvaloniaLocator")!;
        // AvaloniaLocator is internal, so it is reached by reflection; the factory written into
        // its registry must be in place before the window opens.
        var locator = t.GetProperty("CurrentMutable", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(null);
        ((System.Collections.IDictionary)t.GetField("_registry", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(locator)!)
            [typeof(IStorageProviderFactory)] = (Func<object>)(() => new Pickers());
        return Headless.Open();
    }

    sealed class Pickers : IStorageProviderFactory
    {
        /// <summary>
        /// The provider is an Item with an empty path; only its picker methods are called.
        /// </summary>
        public IStorageProvider CreateProvider(TopLevel topLevel) => Item.Make<IStorageProvider>("");
    }

    /// <summary>A picker, or the file or folder it answers with.</summary>
    public class Item : DispatchProxy
    {
        string _path = "";
        public static T Make<T>(string path) where T : class
        {
            // DispatchProxy.Create takes no arguments, so the path is set on the proxy after it is
            // built.
            var item = Create<T, Item>();
            ((Item)(object)item)._path = path;
            return item;
        }
        static T? Next<T>() where T : class => Picked.TryDequeue(out var p) ? Make<T>(p) : null;
        /// <summary>
        /// Only the members the window uses are answered; any other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "get_Path" => new Uri(_path),
            "get_Name" => Path.GetFileName(_path),
            "SaveFilePickerAsync" => Task.FromResult(Next<IStorageFile>()),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Next<IStorageFolder>() is { } f ? [f] : []),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next<IStorageFile>() is { } f ? [f] : []),
            "TryGetFolderFromPathAsync" or "TryGetWellKnownFolderAsync" => Task.FromResult<IStorageFolder?>(null),
            _ => null,
        };
    }

    internal static object? Call(MainWindow w, string name, params object[] args)
    {
        // GetMethod by name throws if the name is overloaded. Async methods hand back their Task
        // for the caller to await.
        var result = typeof(MainWindow).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(w, args);
        Headless.Settle();
        return result;
    }

    /// <summary>Clicks a button of the message box the window shows.</summary>
    internal static void Answer(Window w, string button)
    {
        // Buttons are searched in every owned window, matching string content exactly.
        var b = w.OwnedWindows.SelectMany(d => d.GetLogicalDescendants()).OfType<Button>().First(x => x.Content as string == button);
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Headless.Settle();
    }

    static string TempDir() => Directory.CreateTempSubdirectory("drasalix-files-").FullName;

    static string AddText(MainWindow w, string text)
    {
        var m = w.Model;
        var id = Operations.InsertTextBox(m.Doc, m.Page, new RectEmu(914400, 914400, 2743200, 914400), text);
        // The box is inserted straight into the document, so the window is told to refresh.
        m.Notify();
        return id;
    }

    [Fact]
    public void SavedPublicationClosesOpensAgainAndSavesAs() => Headless.Run(async () =>
    {
        var dir = TempDir();
        string first = Path.Combine(dir, "news.lish"), second = Path.Combine(dir, "copy.lish");
        var w = Open();
        AddText(w, "Hello");
        // Closing with unsaved work asks first; Cancel keeps the window.
        w.Close();
        // The close prompt is open, so the window stays visible until a button is answered.
        Headless.Settle();
        Assert.True(w.IsVisible);
        Answer(w, "Cancel");
        Picked.Enqueue(first);
        // false is a plain save: the document has no path yet, so the picker supplies one; true
        // means a save was made.
        Assert.True(await (Task<bool>)Call(w, "SaveAsync", false)!);
        Assert.False(w.Model.Doc.Dirty);
        w.Close();
        Headless.Settle();
        Assert.False(w.IsVisible);

        var again = Open();
        await (Task)Call(again, "OpenPath", first)!;
        var box = Assert.IsType<TextFrameElement>(Assert.Single(again.Model.Page.Elements));
        Assert.Equal("Hello", box.Paragraphs[0].Text);
        // The opened file becomes the first recent entry.
        Assert.Equal(first, RecentFiles.Load()[0]);
        Picked.Enqueue(second);
        // true is Save As: the picker is asked again although the document already has a path.
        Assert.True(await (Task<bool>)Call(again, "SaveAsync", true)!);
        Assert.Equal(second, again.Model.Doc.Path);
        Assert.Single(EditorDocument.Open(second).Doc.Pages[0].Elements);
        again.Close();
    });

    [Fact]
    public void AutosavedCopyIsOfferedAndRestored() => Headless.Run(async () =>
    {
        var w = Open();
        AddText(w, "Unsaved words");
        Call(w, "Autosave");
        var copy = Assert.Single(Recovery.Pending());
        // The window goes without a clean close, as after a crash: the copy stays.
        w.CloseWithoutAsking = true;
        w.Close();
        Assert.True(File.Exists(copy.File));

        var next = Open();
        // Opening a window with a pending copy offers it at once.
        Answer(next, "Open the Copy");
        var box = Assert.IsType<TextFrameElement>(Assert.Single(next.Model.Page.Elements));
        Assert.Equal("Unsaved words", box.Paragraphs[0].Text);
        Assert.True(next.Model.Doc.Dirty);
        // The restored work has no path and is unsaved, so saving it asks where.
        Assert.Null(next.Model.Doc.Path);
        // Letting the work go removes the copy.
        next.Close();
        Headless.Settle();
        Answer(next, "Don't Save");
        Assert.Empty(Recovery.Pending());
    });

    [Fact]
    public void ExportsAndPhotoPrintsAreWritten() => Headless.Run(async () =>
    {
        var dir = TempDir();
        var w = Open();
        AddText(w, "Exported");
        // Two pages: the PPTX holds two slides and PNG export writes one file per page.
        Operations.AddPage(w.Model.Doc, 0);
        foreach (var format in new[] { OutputFormat.Pdf, OutputFormat.Pptx, OutputFormat.Docx, OutputFormat.Png })
        {
            Picked.Enqueue(Path.Combine(dir, "out." + format.ToString().ToLowerInvariant()));
            await (Task)Call(w, "ExportAsync", format)!;
        }
        Assert.True(new FileInfo(Path.Combine(dir, "out.pdf")).Length > 1000);
        using (var pptx = ZipFile.OpenRead(Path.Combine(dir, "out.pptx")))
            Assert.Equal(2, pptx.Entries.Count(e => e.FullName.StartsWith("ppt/slides/slide")));
        // The pattern allows per-page file names built from the picked "out.png".
        Assert.Equal(2, Directory.GetFiles(dir, "out*.png").Length);
        Assert.True(File.Exists(Path.Combine(dir, "out.docx")));

        var photos = Path.Combine(dir, "photos");
        Picked.Enqueue(photos);
        // The job waits on the format question, so it is awaited only after PNG is answered.
        var job = (Task)Call(w, "SaveForPhotoPrintingAsync")!;
        Answer(w, "PNG");
        await job;
        Assert.Equal(2, Directory.GetFiles(photos, "*.png").Length);
        w.CloseWithoutAsking = true;
        w.Close();
    });

    [Fact]
    public void BatchConvertTurnsTwoFilesIntoPdfsAndReportsABadOne() => Headless.Run(async () =>
    {
        Drasalix.Core.Licensing.AccessGate.EnforceOverride = false;
        var dir = TempDir();
        var bad = Path.Combine(dir, "broken.pub");
        File.WriteAllText(bad, "not a publication");
        var inputs = new[] { "Data/14.0-REG-TXT1-pub2010.pub", "Data/10.0-tables.pub", bad };
        // The last argument checks each file, returning a refusal message or null; null admits
        // every file.
        var results = BatchConvert.Run(inputs, Path.Combine(dir, "out"), OutputFormat.Pdf, null, CancellationToken.None, _ => null);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "out"), "*.pdf").Length);
        // The unreadable file is reported in its own result and does not stop the other two
        // converting.
        Assert.Equal(bad, Assert.Single(results, r => r.Error != null).Input);
        // A file the trial refuses is reported, not converted.
        var refused = BatchConvert.Run(inputs[..1], Path.Combine(dir, "none"), OutputFormat.Pdf, null, CancellationToken.None, _ => "limit");
        Assert.Equal("limit", refused[0].Error);
        // Directory.GetFiles throws on a missing folder, so this also needs the output folder
        // created when nothing converts.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "none")));
    });

    [Fact]
    public void ReplaceInFilesChangesTwoPublicationsIntoCopies() => Headless.Run(async () =>
    {
        Drasalix.Core.Licensing.AccessGate.EnforceOverride = false;
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        // With whole words, "cat" matches in a.lish and sub/b.lish but not inside "catalogue";
        // c.lish has no match, and bad.pub is the one problem.
        foreach (var (name, text) in new[] { ("a.lish", "The cat sat"), ("sub/b.lish", "A cat and a catalogue"), ("c.lish", "A dog") })
        {
            var d = EditorDocument.New();
            Operations.InsertTextBox(d, d.Doc.Pages[0], new RectEmu(0, 0, 2743200, 914400), text);
            d.Save(Path.Combine(dir, name));
        }
        File.WriteAllText(Path.Combine(dir, "bad.pub"), "not a publication");
        var win = new ReplaceInFilesWindow(_ => null)
        {
            Folder = dir, FindText = "cat", ReplaceText = "dog", IncludeSubfolders = true, WholeWords = true,
        };
        win.Show();
        await win.ScanAsync();
        Assert.Equal(2, win.Rows.Count);
        Assert.Single(win.Problems);
        Assert.True(win.CanReplace);
        await win.ApplyAsync();
        var outputs = win.LastResults.Where(r => r.Output != null).Select(r => r.Output!).ToList();
        Assert.Equal(2, outputs.Count);
        // Copies go under "DrasaLix replaced" in the chosen folder, keeping the subfolder; the
        // originals keep their text.
        Assert.Contains(Path.Combine(dir, "DrasaLix replaced", "sub", "b.lish"), outputs);
        string Text(string f) => ((TextFrameElement)EditorDocument.Open(f).Doc.Pages[0].Elements[0]).Paragraphs[0].Text;
        Assert.Equal("A dog and a catalogue", Text(Path.Combine(dir, "DrasaLix replaced", "sub", "b.lish")));
        Assert.Equal("The cat sat", Text(Path.Combine(dir, "a.lish")));
        win.Close();
    });

    [Fact]
    public void ProblemReportZipHoldsTheDescriptionAndTheLog() => Headless.Run(async () =>
    {
        // Written first so the zipped log holds a known line.
        AppLog.Write("Something to report");
        var zip = IssueReport.MakeZip(new IssueReport.Contents("Clicking Save closed the app", "me@example.com", null, true, "news.lish", null, null));
        using var archive = ZipFile.OpenRead(zip);
        using (var r = new StreamReader(archive.GetEntry("description.txt")!.Open()))
            Assert.Contains("Clicking Save closed the app", r.ReadToEnd());
        using (var r = new StreamReader(archive.GetEntry("drasalix.log")!.Open()))
            Assert.Contains("Something to report", r.ReadToEnd());
        Assert.Null(archive.GetEntry("screenshot.png"));
    });
}
