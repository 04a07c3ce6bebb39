using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using Drasalix.Editor;

namespace Drasalix.App;

/**
    Replace a word or phrase in every publication in a folder, and write the changed copies to a new
    folder.
 */
public sealed class ReplaceInFilesWindow : Window
{
    private readonly TextBox _folder = new() { Width = 320 };
    private readonly CheckBox _sub = new() { Content = "Also look in folders inside it" };
    private readonly TextBox _find = new() { Width = 320 };
    private readonly TextBox _replace = new() { Width = 320 };
    private readonly CheckBox _case = new() { Content = "Match capitals", IsChecked = true };
    private readonly CheckBox _word = new() { Content = "Whole words only" };
    private readonly TextBox _out = new() { Width = 320 };
    private readonly ListBox _list = new();
    private readonly List<Row> _items = new();
    private readonly TextBlock _status = new() { FontSize = 12, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _bar = new() { Height = 8, IsVisible = false };
    private readonly Button _scan = new() { Content = "Find", IsEnabled = false };
    private readonly Button _apply = new() { Content = "Replace in Ticked Files", IsEnabled = false };
    private readonly Button _stop = new() { Content = "Stop", IsVisible = false };
    private readonly Button _openOut = new() { Content = "Open the New Folder", IsVisible = false };
    private readonly Func<EditorDocument, string?> _refuse = _ => null;

    /**
        Builds the window. <paramref name="refuse"/> gives the reason a publication may not be
        changed (the trial's limit), or `null` to let it through.
     */
    public ReplaceInFilesWindow(Func<EditorDocument, string?> refuse)
    {
        _refuse = refuse;
        Title = "Replace in Files";
        Width = 640; Height = 660; MinWidth = 520; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _list.ItemTemplate = new FuncDataTemplate<Row>(ItemTemplate);
        _list.ItemsSource = _items;
        _folder.TextChanged += OnFolderChanged;
        _find.TextChanged += OnFindChanged;
        _replace.TextChanged += OnReplaceChanged;
        _out.TextChanged += OnOutChanged;
        _sub.IsCheckedChanged += OnSubfoldersChanged;
        _case.IsCheckedChanged += OnCaseChanged;
        _word.IsCheckedChanged += OnWordChanged;
        _scan.Click += (_, _) => OnScan();
        _apply.Click += (_, _) => OnApply();
        _stop.Click += (_, _) => OnStop();
        _openOut.Click += (_, _) => OnOpenOut();
        Closing += OnClosing;

        var top = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(new TextBlock
        {
            Text = "Changed copies go into a new folder; your original publications are not changed.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
        });
        top.Children.Add(LabelledRow("Look in", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _folder, Ui.Btn("Browse…", OnFolder) } }));
        top.Children.Add(LabelledRow("", _sub));
        top.Children.Add(LabelledRow("Find", _find));
        top.Children.Add(LabelledRow("Replace with", _replace));
        top.Children.Add(LabelledRow("", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { _case, _word } }));
        top.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0),
            Children = { _scan, Ui.Btn("Tick All", OnAll), Ui.Btn("Tick None", OnNone) }
        });
        DockPanel.SetDock(top, Dock.Top);

        var bottom = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        bottom.Children.Add(LabelledRow("Put copies in", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _out, Ui.Btn("Browse…", OnOutput) } }));
        bottom.Children.Add(_bar);
        bottom.Children.Add(_status);
        bottom.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _openOut, _stop, _apply, Ui.Btn("Close", Close) }
        });
        DockPanel.SetDock(bottom, Dock.Bottom);

        Content = new DockPanel { Margin = new Thickness(16), Children = { top, bottom, _list } };
        // Not busy: the Find button is on, and the Replace button follows what is ticked.
        Busy(false);
    }

    /**
        `true`, to show the folder of the new copies once the replacement is done. The caller owns
        whether to: a test must not spawn a file manager.
     */
    public bool OpenFolderWhenDone { get; set; }

    /**
        CancellationTokenSource for the task started by [ScanAsync](file:ReplaceInFilesWindow.cs#ScanAsync) or
        [ApplyAsync](file:ReplaceInFilesWindow.cs#ApplyAsync). `Stop` cancels it. `null` until the first one
        starts.
     */
    private CancellationTokenSource? _cts;

    /**
        Folder [ScanAsync](file:ReplaceInFilesWindow.cs#ScanAsync) looked in, and the one every ticked file belongs under when
        choosing where it goes in the new folder. `null` until something has been scanned.
     */
    private string? _scannedFolder;

    /**
        `true` while a scan or a replacement is running, i.e. while the list must not change under it.
     */
    private bool _busy;

    /**
        `true` once the output folder has been typed rather than filled in by the window, so choosing a
        different folder to read does not keep overwriting where the copies go.
     */
    private bool _outEdited;

    /**
        |argument|folder|id:ReplaceInFiles.Folder|test-hook|desc:Folder to search through. Set before calling [ScanAsync](file:ReplaceInFilesWindow.cs#ScanAsync).|
        Folder to search.
     */
    public string Folder
    {
        get => _folder.Text ?? "";
        set => _folder.Text = value;
    }

    /**
        |argument|needle|id:ReplaceInFiles.Find|test-hook|desc:Text to find. Case-sensitive unless <c>MatchCase</c> is off.|
        Needle.
     */
    public string FindText
    {
        get => _find.Text ?? "";
        set => _find.Text = value;
    }

    /**
        |argument|text|id:ReplaceInFiles.Replace|test-hook|desc:Text to put in its place.|
        Replacement.
     */
    public string ReplaceText
    {
        get => _replace.Text ?? "";
        set => _replace.Text = value;
    }

    /**
        |argument|folder|id:ReplaceInFiles.Output|test-hook|desc:Folder the changed copies are written to. |
        Folder the changed copies are written to. Must be a full path.
     */
    public string OutputFolder
    {
        get => (_out.Text ?? "").Trim();
        set
        {
            _out.Text = value;
            // A folder set from code is the caller's choice too, so changing the folder later must
            // not replace it.
            _outEdited = true;
        }
    }

    /**
        |state|include subfolders|id:ReplaceInFiles.Subfolders|test-hook|desc:Off by default.|
        `true` to search inside the folders in [Folder](file:ReplaceInFilesWindow.cs#Folder) too, not only the folder itself.
     */
    public bool IncludeSubfolders
    {
        get => _sub.IsChecked == true;
        set => _sub.IsChecked = value;
    }

    /**
        |state|match capitals|id:ReplaceInFiles.Case|test-hook|desc:On unless turned off, so a different word is not changed by mistake.|
        `true` to find only text with the same capitals.
     */
    public bool MatchCase
    {
        get => _case.IsChecked == true;
        set => _case.IsChecked = value;
    }

    /**
        |state|whole words only|id:ReplaceInFiles.Word|test-hook|desc:Off by default. When on, <c>at</c> does not also match part of a longer word.|
        `true` to match only whole words, rather than any run of letters.
     */
    public bool WholeWords
    {
        get => _word.IsChecked == true;
        set => _word.IsChecked = value;
    }

    /**
        |value|status|id:ReplaceInFiles.Status|test-hook|desc:What the last scan or replacement said about itself. Empty before either has run.|
        Status: how many files were read, how many had the phrase, and whether any could not be read
        and want looking at.
     */
    public string StatusText => _status.Text ?? "";

    /**
        |list|id:ReplaceInFiles.List|test-hook|desc:<c>Hit</c> for every publication that could be read, and whether it is to be changed. Publications nothing was found in are left out rather than being listed at all.|
        Hits that could be read, and whether each is to be changed.
     */
    public IReadOnlyList<(BatchReplace.Hit Hit, bool Replace)> Rows =>
        _items.Where(r => !r.IsProblem).Select(r => (r.Hit, r.Ticked)).ToList();

    /**
        |list|id:ReplaceInFiles.Problems|test-hook|desc:A publication that could not be read is reported here rather than changed.|
        Publications that could not be read, each with what went wrong.
     */
    public IReadOnlyList<BatchReplace.Hit> Problems =>
        _items.Where(r => r.IsProblem).Select(r => r.Hit).ToList();

    /**
        Ticks the <paramref name="row"/>-th row of [Rows](file:ReplaceInFilesWindow.cs#Rows), in the same order.

        |action|id:ReplaceInFiles.Tick|test-hook|desc:Tick the <c>row</c>-th row for replacing, in the same order as <c>Rows</c>.|
        Ticks the <paramref name="row"/>-th row.

        @param row
        Index into [Rows](file:ReplaceInFilesWindow.cs#Rows).
        @param on
        `true` to include it.
     */
    public void Tick(int row, bool on) =>
        _items.Where(r => !r.IsProblem).ElementAt(row).Ticked = on;

    /**
        |value|can replace|id:ReplaceInFiles.CanReplace|test-hook|desc:The Replace button. Off until a phrase is there, it differs from its replacement and something is ticked.|
        `true` when [ApplyAsync](file:ReplaceInFilesWindow.cs#ApplyAsync) would do something: nothing is running,
        something is ticked, and the text to find is there and differs from the text to put in its place.
     */
    public bool CanReplace => _apply.IsEnabled;

    /**
        |result|id:ReplaceInFiles.Result|test-hook|desc:What each ticked publication came to. Empty before anything is replaced.|
        What changing each ticked publication came to. Empty before any change has been made.
     */
    public BatchReplace.Result[] LastResults { get; private set; } = [];

    private string DefaultOutput()
    {
        // The default output folder is a subfolder of the folder being read, and it is empty when
        // no folder is chosen.
        return string.IsNullOrWhiteSpace(Folder) ? "" : Path.Combine(Folder.Trim(), "DrasaLix replaced");
    }

    private async Task ChooseAsync(TextBox box, string title)
    {
        IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // A picked folder with no local path, such as one from a non-local provider, is ignored.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
        {
            box.Text = path;
            // A picked output folder counts as the user's choice, the same as a typed one.
            if (box == _out) _outEdited = true;
        }
    }

    /**
        Something the list was found with has changed, so the list no longer describes it: clear it, and
        let the user say [Find](file:ReplaceInFilesWindow.cs#ScanAsync) again.
     */
    private void Invalidate()
    {
        // While a run is going, its inputs are disabled, and the list must stay as the run left
        // it.
        if (_busy) return;
        // When there is nothing to clear, the status and the open-folder button are kept.
        if (_items.Count > 0 || _apply.IsEnabled)
        {
            ClearList();
            _status.Text = "";
            _openOut.IsVisible = false;
        }
        UpdateApply();
    }

    private void ClearList()
    {
        _items.Clear();
        // Clearing the list in place is not seen by the ListBox, so the source is reset to null
        // and back to make it drop the old rows.
        _list.ItemsSource = null;
        _list.ItemsSource = _items;
    }

    private void SetAll(bool on)
    {
        foreach (Row row in _items.Where(r => !r.IsProblem))
            row.Ticked = on;
        UpdateApply();
    }

    private void UpdateApply()
    {
        // Problem rows never count, even if they are ticked.
        int ticked = _items.Count(r => !r.IsProblem && r.Ticked);
        // The comparison is ordinal even with Match capitals off. Only text that is exactly the
        // same counts as no change, so changing only the capitals can still be applied.
        bool same = string.Equals(FindText, ReplaceText, StringComparison.Ordinal);
        _apply.IsEnabled = !_busy && ticked > 0 && FindText.Length > 0 && !same;
        // This gives, for example, "Replace in 1 Ticked File" and "Replace in 3 Ticked Files".
        _apply.Content = ticked <= 0 ? "Replace in Ticked Files" : $"Replace in {ticked} Ticked File{(ticked == 1 ? "" : "s")}";
    }

    private void Busy(bool on, bool progressBar = true)
    {
        _busy = on;
        _scan.IsEnabled = !on;
        _stop.IsVisible = on;
        // The progress bar is shown only while busy, and only when the caller wants it.
        _bar.IsVisible = on && progressBar;
        _folder.IsEnabled = !on;
        _find.IsEnabled = !on;
        _replace.IsEnabled = !on;
        _out.IsEnabled = !on;
        UpdateApply();
    }

    /**
        |action|id:ReplaceInFiles.Scan|test-hook|desc:The Find button: read every publication in the folder and list where the phrase is.|
        Reads every publication in <see cref="Folder"/> and lists where the needle is. A publication
        that will not read is listed too, rather than treated as if nothing were found in it.
     */
    public async Task ScanAsync()
    {
        if (_busy) return;

        string folder = Folder.Trim();
        if (FindText.Length == 0)
        {
            _status.Text = "Type the text to find.";
            return;
        }
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            _status.Text = "Choose a folder that exists.";
            return;
        }

        ClearList();
        _openOut.IsVisible = false;
        // The settings are read once, before anything awaits. The checkboxes stay enabled while
        // busy, so changing one mid-scan cannot alter a scan that is already running.
        string needle = FindText;
        bool matchCase = MatchCase;
        bool wholeWords = WholeWords;
        bool subfolders = IncludeSubfolders;
        // The output folder is passed as a folder to skip. By default it sits inside the folder
        // being read, and copies from an earlier run would otherwise be found and listed as
        // publications.
        string? skip = string.IsNullOrWhiteSpace(OutputFolder) ? null : OutputFolder;
        _cts = new CancellationTokenSource();
        Busy(true);
        try
        {
            _status.Text = "Looking for the publications…";
            IReadOnlyList<string> files = await Task.Run(() => BatchReplace.FindFiles(folder, subfolders, skip));
            // Returning here still runs the finally block, so the window is never left busy.
            if (files.Count == 0)
            {
                _status.Text = "There are no publications (.pub or .lish) in that folder.";
                return;
            }

            _bar.Maximum = files.Count;
            var progress = new Progress<(int Done, int Total, string Current)>(p =>
            {
                _bar.Value = p.Done;
                // Done counts finished files, so the file being read is Done + 1. For example,
                // Done 2 of Total 5 shows "Looking in 3 of 5".
                _status.Text = p.Done >= p.Total ? "Done" : $"Looking in {p.Done + 1} of {p.Total}: {p.Current}";
            });
            CancellationToken token = _cts.Token;
            IReadOnlyList<BatchReplace.Hit> hits = await Task.Run(() =>
                BatchReplace.Scan(files, needle, matchCase, wholeWords, progress, token));

            // This is recorded only after a scan completes, so a cancelled scan leaves the
            // previous root in place.
            _scannedFolder = folder;
            // The ones with something in them come first, so a long list does not hide that it found
            // anything at all. A publication that could not be read is listed after them.
            foreach (BatchReplace.Hit hit in hits.Where(h => h.Matches > 0).Concat(hits.Where(h => h.Error != null)))
            {
                var row = new Row(hit, folder);
                row.TickedChanged += UpdateApply;
                _items.Add(row);
            }
            // _items is the same List instance as before, so reassigning it alone would not tell
            // the ListBox anything changed. Setting the source to null first makes the list
            // rebuild its rows.
            _list.ItemsSource = null;
            _list.ItemsSource = _items;

            int found = hits.Count(h => h.Matches > 0);
            int broken = hits.Count(h => h.Error != null);
            int places = hits.Sum(h => h.Matches);
            _status.Text = found == 0
                ? $"\"{needle}\" was not found in any of the {files.Count} publication{(files.Count == 1 ? "" : "s")}."
                  + (broken > 0 ? $" {broken} could not be read (below)." : "")
                : $"Found {places} place{(places == 1 ? "" : "s")} in {found} of {files.Count} publication"
                  + $"{(files.Count == 1 ? "" : "s")}."
                  + (broken > 0 ? $" {broken} could not be read (below)." : "")
                  + " Untick any file you do not want changed.";
        }
        catch (OperationCanceledException)
        {
            // A stopped scan may have listed only part of the folder, so nothing from it is kept.
            ClearList();
            _status.Text = "Stopped.";
        }
        finally
        {
            Busy(false);
        }
    }

    private Control RowView(Row row)
    {
        BatchReplace.Hit hit = row.Hit;
        // The folder is shown relative to the scan root. A file directly in the root gives ".",
        // which is then shown as nothing.
        string dir = Path.GetRelativePath(row.Root, Path.GetDirectoryName(hit.Path) ?? row.Root);
        if (row.IsProblem)
        {
            return new TextBlock
            {
                Text = $"Could not read {Path.Combine(dir == "." ? "" : dir, hit.Name)}: {hit.Error}",
                Foreground = Brushes.Firebrick,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 2)
            };
        }

        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock
        {
            Text = $"{hit.Name}  ·  {hit.Matches} place{(hit.Matches == 1 ? "" : "s")}"
                   + (dir == "." ? "" : $"  ·  {dir}"),
            FontWeight = FontWeight.SemiBold
        });
        foreach (string snippet in hit.Snippets)
        {
            text.Children.Add(new TextBlock
            {
                Text = snippet,
                Foreground = Brushes.Gray,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        // Snippets may hold fewer entries than there are matches. For example, 7 matches with 3
        // snippets shows "… and 4 more".
        if (hit.Matches > hit.Snippets.Count)
        {
            text.Children.Add(new TextBlock
            {
                Text = $"… and {hit.Matches - hit.Snippets.Count} more",
                Foreground = Brushes.Gray,
                FontSize = 12
            });
        }

        // The checkbox reflects [Row.Ticked](file:ReplaceInFilesWindow.cs#Row.Ticked), so ticking from somewhere
        // other than the box (ticking all or none, a test) still shows. Ticking from the box writes back.
        bool setting = false;
        var box = new CheckBox { IsChecked = row.Ticked, Content = text };
        // While Sync is writing the box, its change is not written back into the row, so the row
        // and its box do not feed each other.
        box.IsCheckedChanged += (_, _) => { if (!setting) row.Ticked = box.IsChecked == true; };
        void Sync()
        {
            setting = true;
            box.IsChecked = row.Ticked;
            setting = false;
        }
        // Rows are subscribed only while on screen, so a container the list drops does not keep a
        // row's handler alive. Sync on attach picks up any tick changed while the box was off
        // screen.
        box.AttachedToVisualTree += (_, _) => { Sync(); row.TickedChanged += Sync; };
        // This unsubscribes the same Sync instance that the attach handler added. Each box has its
        // own local Sync, so detaching one box leaves the others subscribed.
        box.DetachedFromVisualTree += (_, _) => row.TickedChanged -= Sync;
        return box;
    }

    /**
        |action|id:ReplaceInFiles.Apply|test-hook|desc:Replace in the ticked files, writing copies and never the originals.|
        Writes a changed copy of each ticked publication under [OutputFolder](file:ReplaceInFilesWindow.cs#OutputFolder),
        at the folder each came from, so folders that shared a title do not share a file either. The
        originals are never written to.
     */
    public async Task ApplyAsync()
    {
        // This checks the same conditions as the button, so calling ApplyAsync directly cannot
        // replace when the button is off.
        if (_busy || !_apply.IsEnabled) return;

        // Placement uses the folder that was scanned, not whatever is typed in the folder box now.
        string? folder = _scannedFolder;
        string outDir = OutputFolder;
        if (outDir.Length == 0)
        {
            _status.Text = "Choose where the new copies go.";
            return;
        }
        // A relative path would resolve against the process's current directory, so only a full
        // path is accepted.
        if (!Path.IsPathRooted(outDir))
        {
            _status.Text = "The folder for the new copies must be a full path.";
            return;
        }

        // Unreadable publications are never passed on, whatever their tick says.
        List<string> files = _items.Where(r => !r.IsProblem && r.Ticked).Select(r => r.Hit.Path).ToList();
        string needle = FindText;
        string replacement = ReplaceText;
        bool matchCase = MatchCase;
        bool wholeWords = WholeWords;
        _cts = new CancellationTokenSource();
        Busy(true);
        BatchReplace.Result[] results = [];
        try
        {
            _bar.Maximum = files.Count;
            _bar.Value = 0;
            var progress = new Progress<(int Done, int Total, string Current)>(p =>
            {
                _bar.Value = p.Done;
                _status.Text = p.Done >= p.Total ? "Done" : $"Changing {p.Done + 1} of {p.Total}: {p.Current}";
            });
            CancellationToken token = _cts.Token;
            // This copies the delegate into a local before handing it to the worker thread.
            Func<EditorDocument, string?> refuse = _refuse;
            results = await Task.Run(() =>
            {
                try
                {
                    return BatchReplace.Apply(files, folder, outDir, needle, replacement,
                        matchCase, wholeWords, progress, token, refuse).ToArray();
                }
                catch (OperationCanceledException)
                {
                    // If Stop is pressed, the copies already written stay on disk, and the token
                    // check below reports them.
                    return Array.Empty<BatchReplace.Result>();
                }
            });
            // This return also goes through finally, and LastResults keeps its previous value
            // after a stop.
            if (token.IsCancellationRequested)
            {
                _status.Text = $"Stopped. Copies already made are in {outDir}";
                _openOut.IsVisible = Directory.Exists(outDir);
                return;
            }
        }
        finally
        {
            Busy(false);
        }
        // LastResults is set only when the run was not stopped.
        LastResults = results;

        int copied = results.Count(r => r.Output != null);
        int replaced = results.Sum(r => r.Replaced);
        List<BatchReplace.Result> failed = results.Where(r => r.Error != null).ToList();
        // At most five failures are named. For example, 8 failures list five and end "; and 3
        // more".
        _status.Text = $"Changed {replaced} place{(replaced == 1 ? "" : "s")} in {copied} publication"
                       + $"{(copied == 1 ? "" : "s")}. The new copies are in {outDir}. Your originals were not changed."
                       + (failed.Count > 0
                           ? $"\n{failed.Count} not changed: " + string.Join("; ",
                               failed.Take(5).Select(r => Path.GetFileName(r.Input) + " (" + r.Error + ")"))
                             + (failed.Count > 5 ? $"; and {failed.Count - 5} more" : "")
                           : "");
        _openOut.IsVisible = copied > 0;
        // The list described the files before replacing, so it is cleared and the user runs Find
        // again.
        ClearList();
        UpdateApply();
        // The folder opens only when the caller asked for it and at least one copy was written.
        if (copied > 0 && OpenFolderWhenDone) IssueReport.OpenFolder(outDir);
    }

    private void OnScan() => _ = ScanAsync();

    private void OnApply() => _ = ApplyAsync();

    private void OnStop() => _cts?.Cancel();

    private void OnOpenOut()
    {
        if (Directory.Exists(OutputFolder))
            IssueReport.OpenFolder(OutputFolder);
    }

    /**
        |role|item|id:ReplaceInFiles.Item|test-hook|desc:One publication [Find](file:ReplaceInFilesWindow.cs#ScanAsync) listed: a tick box, the lines around wherever the phrase was, and the folder it came from.|
        One found or unreadable publication, shown as a row of the list.
     */
    private Control ItemTemplate(Row? row, INameScope _)
    {
        // A null item gets an empty placeholder rather than a row.
        return row == null ? new TextBlock() : RowView(row);
    }

    private void OnFindChanged(object? sender, TextChangedEventArgs e) => Invalidate();

    private void OnReplaceChanged(object? sender, TextChangedEventArgs e) => UpdateApply();

    private void OnFolderChanged(object? sender, TextChangedEventArgs e)
    {
        Invalidate();
        // The output folder follows the folder being read until it is typed over.
        if (!_outEdited)
            _out.Text = DefaultOutput();
    }

    private void OnOutChanged(object? sender, TextChangedEventArgs e)
    {
        // Text set by OnFolderChanged also raises this event. Only an edit made while the box has
        // focus marks it as the user's own.
        if (_out.IsFocused) _outEdited = true;
    }

    /**
        Settings that change which publications are found, so the list no longer describes them once
        they change.
     */
    private void OnSubfoldersChanged(object? sender, RoutedEventArgs e) => Invalidate();

    private void OnCaseChanged(object? sender, RoutedEventArgs e) => Invalidate();

    private void OnWordChanged(object? sender, RoutedEventArgs e) => Invalidate();

    /**
        One setting's label and its control, on a line of their own.
     */
    internal static Control LabelledRow(string label, Control c) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 3),
        Children =
        {
            new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center },
            c
        }
    };

    private void OnFolder() =>
        _ = ChooseAsync(_folder, "Folder with your publications");

    private void OnOutput() =>
        _ = ChooseAsync(_out, "Put the new copies in");

    private void OnAll() => SetAll(true);

    private void OnNone() => SetAll(false);

    /// <summary>
    /// Cancelling also stops a replacement part-way, and copies written so far stay where they are.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Do not leave a scan running into a window nothing reads any more.
        _cts?.Cancel();
    }

    /**
        One publication [ReplaceInFilesWindow.ScanAsync](file:ReplaceInFilesWindow.cs#ReplaceInFilesWindow.ScanAsync) found, and whether it is to be changed. Clicking the
        checkbox writes [Row.Ticked](file:ReplaceInFilesWindow.cs#Row.Ticked), which
        [UpdateApply](file:ReplaceInFilesWindow.cs#UpdateApply) is listening for.
     */
    private sealed class Row
    {
        private bool _ticked;

        public Row(BatchReplace.Hit hit, string root)
        {
            Hit = hit;
            Root = root;
            // Every listed publication starts ticked, so a plain Find then Replace changes all of
            // them.
            _ticked = true;
        }

        public BatchReplace.Hit Hit { get; }

        /**
            Folder the scan started from, which the row's folder is shown relative to. Kept on the row,
            since the folder typed in the window may have changed since the scan.
         */
        public string Root { get; }

        public bool IsProblem => Hit.Error != null;

        /**
            Whether the publication is to be changed. On from the start; a publication that could not be
            read is never changed, whatever this says.
         */
        public bool Ticked
        {
            get => _ticked;
            set
            {
                // Setting the same value raises no event, which keeps Sync and UpdateApply from
                // running for nothing.
                if (_ticked == value) return;
                _ticked = value;
                TickedChanged?.Invoke();
            }
        }

        public event Action? TickedChanged;
    }
}
