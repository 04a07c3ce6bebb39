/*
 * Runs the main window's licence checks, uninstall, third-party notices, batch conversion and
 * Replace in Files, and builds the font controls on the formatting ribbon. Batch conversion takes
 * several steps in order: it picks the files, asks for a format in a small dialog, then asks for a
 * folder. It then converts on a worker thread while a modal window shows progress, and reports the
 * outcome. RefuseBeyondTrial is handed to both the batch converter and the Replace in Files
 * window, so both apply the same trial limit. The font controls turn every button, box and menu
 * choice into a FormatText call with a function that edits a RunStyle, and each set built is kept
 * in `_textControls`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Core.Licensing;
using Drasalix.Editor;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    public AppModel Model => _m;
    public PageCanvas Surface => _canvas;
    public Ribbon RibbonControl => _ribbon;

    /// <summary>
    /// Set when the user's choice about leaving has already been made, so Close must not ask again.
    /// </summary>
    public bool CloseWithoutAsking { get; set; }

    /// <summary>
    /// Put the licence dialog up while access is locked. `_licenceDialogOpen` stops a second copy
    /// opening while one is still there.
    /// </summary>
    private async Task EnforceLicenceAsync()
    {
        if (_licenceDialogOpen) return;
        Access a = Licensing.Current();
        // Only a Locked access kind opens a dialog; a null result or any other kind returns
        // without showing anything.
        if (a == null || a.Kind != AccessKind.Locked) return;
        _licenceDialogOpen = true;
        try
        {
            // The autosave happens before either dialog, so current work is kept even when the
            // window closes below.
            Autosave();
            // A damaged install gets no chance to activate: after its message the window closes,
            // and CloseWithoutAsking is set first so Close skips the leave prompt.
            if (a.Damaged)
            {
                await new DamagedInstallWindow(a.Message).ShowDialog(this);
                CloseWithoutAsking = true;
                Close();
                return;
            }
            var lw = new LicenseWindow(Licensing.Store, Licensing.Machine, a.Licence, a);
            await lw.ShowDialog(this);
            // Closing the licence window without activating also closes the main window, again
            // without the leave prompt.
            if (!lw.IsActivated)
            {
                CloseWithoutAsking = true;
                Close();
            }
        }
        finally { _licenceDialogOpen = false; }
    }

    /// <summary>Run the uninstaller once the user has confirmed, or report that there is no uninstaller.</summary>
    private async Task UninstallAsync()
    {
        if (Uninstaller.Target() == null)
        {
            await Ui.Info(this, "Uninstall DrasaLix",
                "This copy of DrasaLix was not installed with the installer, so there is nothing to uninstall.");
            return;
        }
        // Unsaved changes are dealt with before any uninstall question, and backing out there
        // stops the whole process.
        if (!await ConfirmDiscard()) return;

        if (await Ui.Ask(this, "Uninstall DrasaLix",
                "Remove DrasaLix from this computer? Your documents and original Publisher files are not touched.",
                "Uninstall", null, dangerous: true) != Ui.Answer.Yes) return;

        // The three answers map as follows: Yes deletes recovery copies, recent files and
        // settings; No keeps them; Cancel abandons the uninstall.
        var keep = await Ui.Ask(this, "Uninstall DrasaLix",
            "Also delete the autosave recovery copies, recent files and settings?",
            "Delete them", "Keep them", dangerous: true);
        if (keep == Ui.Answer.Cancel) return;

        // Start returns null once the uninstaller is running, or a message to show the user when
        // it could not start.
        var startError = Uninstaller.Start(keep == Ui.Answer.Yes);
        if (startError != null)
        {
            await Ui.Info(this, "Uninstall DrasaLix", startError);
            return;
        }
        // The process ends at once; Environment.Exit does not go through the window's close
        // handling.
        Environment.Exit(0);
    }

    /// <summary>The "Third-Party Licences" sheet, with a button to open the full licence texts when they are present.</summary>
    private static Control ThirdPartySection()
    {
        var stack = new StackPanel();
        stack.Children.Add(AboutInfo.Render(AboutInfo.Text("ThirdParty.txt")));

        // The full notices file is looked for beside the executable, and the button is added only
        // when that file exists.
        var notices = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        if (File.Exists(notices))
        {
            var open = Backstage.Row("Open", "Show Full Licence Texts", notices,
                () => IssueReport.OpenUrl(notices));
            open.Margin = new Thickness(14, 0, 0, 16);
            stack.Children.Add(open);
        }
        return stack;
    }

    /// <summary>
    /// Each step can end the conversion quietly: no local files chosen, the format dialog
    /// dismissed, or no folder picked.
    /// </summary>
    private async Task BatchConvertAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the publications to convert",
            AllowMultiple = true,
            SuggestedStartLocation = await PublicationFolderAsync(),
            FileTypeFilter = [new FilePickerFileType("Publications") { Patterns = ["*.pub", "*.lish"] }]
        });
        // Picked items with no local path are dropped, and if none remain nothing is shown.
        var inputs = picked.Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList();
        if (inputs.Count == 0) return;

        var dlg = new Window
        {
            Title = "Convert Several Publications",
            Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var pdf = new RadioButton { Content = "PDF", IsChecked = true, GroupName = "fmt" };
        var docx = new RadioButton { Content = "Word document", GroupName = "fmt" };
        var pptx = new RadioButton { Content = "PowerPoint", GroupName = "fmt" };
        var png = new RadioButton { Content = "PNG pictures (one per page)", GroupName = "fmt" };
        // Only the Choose Folder button sets this; Cancel or closing the dialog's frame leaves it
        // false.
        bool go = false;
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 6,
            Children =
            {
                new TextBlock { Text =
                    $"{inputs.Count} publication(s) chosen. The originals are not changed. Choose the format, then the folder to put the new files in.",
                    TextWrapping = TextWrapping.Wrap },
                pdf, docx, pptx, png,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 14, 0, 0),
                    Children = { Ui.Btn("Choose Folder…", () => { go = true; dlg.Close(); }, width: 120),
                                 Ui.Btn("Cancel", dlg.Close, width: 80) } }
            }
        };
        await dlg.ShowDialog(this);
        if (!go) return;
        var folder = await PickFolderAsync("Put the converted files in");
        if (folder == null) return;

        // All four radio buttons share one group, and PDF is the fallback when none of the other
        // three is checked.
        var format = docx.IsChecked == true ? OutputFormat.Docx
            : pptx.IsChecked == true ? OutputFormat.Pptx
            : png.IsChecked == true ? OutputFormat.Png : OutputFormat.Pdf;

        // The bar's maximum is the number of inputs, so each reported Index moves it one
        // publication along.
        var bar = new ProgressBar { Minimum = 0, Maximum = inputs.Count, Height = 14 };
        var label = new TextBlock { Text = "Starting…", TextTrimming = TextTrimming.CharacterEllipsis };
        var cts = new System.Threading.CancellationTokenSource();
        var wait = new Window
        {
            Title = "Converting…", Width = 440, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        wait.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 10,
            Children =
            {
                label, bar,
                new StackPanel { HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { Ui.Btn("Stop", () => cts.Cancel(), width: 80) } }
            }
        };
        // Progress created here posts its callback to the UI thread's synchronization context, so
        // the bar and label can be touched safely from the worker's reports. With Count 5, Index 2
        // reads "3 of 5: name", and Index 5 reads "Done".
        var progress = new Progress<(int Index, int Count, string Name)>(p =>
        {
            bar.Value = p.Index;
            label.Text = p.Index >= p.Count ? "Done" : $"{p.Index + 1} of {p.Count}: {p.Name}";
        });

        IReadOnlyList<BatchConvert.Item> results = Array.Empty<BatchConvert.Item>();
        bool stopped = false;
        // The conversion runs on the thread pool so the modal wait window stays responsive. Stop
        // cancels the token, and the resulting OperationCanceledException is caught and recorded
        // in `stopped`, leaving `results` as the empty array.
        var work = Task.Run(() =>
        {
            try
            {
                results = BatchConvert.Run(inputs, folder!, format, progress, cts.Token, trialOk: RefuseBeyondTrial);
            }
            catch (OperationCanceledException) { stopped = true; }
        }).ContinueWith(t =>
        {
            // The wait window is closed whether the work succeeded or threw. GetResult then
            // rethrows any other exception, so `await work` surfaces it instead of losing it.
            Avalonia.Threading.Dispatcher.UIThread.Post(wait.Close);
            t.GetAwaiter().GetResult();
        });
        // ShowDialog returns only once the continuation has closed the window, and the work is
        // awaited after that.
        await wait.ShowDialog(this);
        await work;

        if (stopped)
        {
            Say("Stopped. Files already converted are in " + folder);
            return;
        }
        // Items with a null Error count as converted; the rest are listed in the report.
        int ok = results.Count(r => r.Error == null);
        var failed = results.Where(r => r.Error != null).ToList();
        string report = $"{ok} of {results.Count} converted into\n{folder}";
        if (failed.Count > 0)
        {
            // At most 12 failures are named. For example, 15 failures show 12 lines followed by "…
            // and 3 more".
            report += "\n\nNot converted:\n" + string.Join("\n", failed.Take(12)
                .Select(r => "• " + Path.GetFileName(r.Input) + ": " + r.Error))
                + (failed.Count > 12 ? $"\n… and {failed.Count - 12} more" : "");
        }
        Say($"Converted {ok} of {results.Count} publication(s).");
        await Ui.Info(this, "Convert Several Publications", report);
        if (ok > 0) IssueReport.OpenFolder(folder!);   // shows the files it has just made
    }

    /// <summary>
    /// The refusal a save or export gets past the trial's limits, in words that say what to do about
    /// it, or `null` where there is none to give. A finished copy, an untouched blank document and
    /// one still inside the allowance are all let through; see `Licensing.Admit`.
    /// </summary>
    private static string RefuseBeyondTrial(EditorDocument doc)
    {
        // A null return means "let it through". Without enforcement nothing is ever refused.
        if (!Licensing.Enforced) return null!;
        // A licensed copy or an untouched blank document is passed without asking Licensing.Admit.
        if (Licensing.Current().Kind == AccessKind.Licensed || doc.IsUntouchedBlank) return null!;
        return Licensing.Admit(doc) != AdmitResult.Ok
            ? "The trial's file limit is reached (File → About → Licence)."
            : null!;
    }

    private void ShowReplaceInFiles()
    {
        // Any in-place text editing is ended before the Replace in Files window is built.
        _m.EndTextEditing();
        var dlg = new ReplaceInFilesWindow(RefuseBeyondTrial);
        // Start with what is on screen: a selected word becomes the search, and the open file's
        // folder becomes where to look. Both can be typed instead.
        string? sel = _m.Editing?.HasSelection == true ? _m.Editing.SelectedText : null;
        // A selection spanning lines is not used as the search text, because it would not match as
        // a single-line search.
        if (sel != null && !sel.Contains('\n')) dlg.FindText = sel;
        string? open = _m.Doc.Path;
        // An unsaved document has no path, and then the folder is left for the user to fill in.
        if (open != null && Path.GetDirectoryName(open) is { } folder) dlg.Folder = folder;
        // The window is shown non-modally with this window as owner, so editing can continue while
        // it is open.
        dlg.Show(this);
    }

    /// <summary>
    /// While the window is in its normal state, size it to fit the screen it is on (or the primary
    /// screen) and move it to the position worked out for it.
    /// </summary>
    private void FitToScreen()
    {
        try
        {
            // Maximised, minimised and full-screen windows are left as they are.
            if (WindowState != WindowState.Normal) return;
            var scr = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (scr == null) return;

            // FrameSize includes the title bar and borders. Its excess over the client Width and
            // Height is passed in so the placement allows for decorations, and it comes out as 0
            // when FrameSize is not yet known.
            double fw = FrameSize is { } f ? f.Width : Width, fh = FrameSize is { } g ? g.Height : Height;
            var r = WindowPlacement.Compute(scr.WorkingArea.X, scr.WorkingArea.Y,
                scr.WorkingArea.Width, scr.WorkingArea.Height, scr.Scaling,
                Width, Height, MinWidth, MinHeight,
                Math.Max(0, fw - Width), Math.Max(0, fh - Height));
            MinWidth = r.MinWidth;
            MinHeight = r.MinHeight;
            Width = r.Width;
            Height = r.Height;
            Position = new PixelPoint(r.X, r.Y);
        }
        catch (Exception ex) { AppLog.Write("WindowPlacement", ex); }
    }
    /// <summary>
    /// Build metadata after '+' is cut off, so "1.2.3+abc" reads "1.2.3". When the attribute is
    /// missing, the version shown is "0.1.0".
    /// </summary>
    public static string AppVersion => typeof(MainWindow).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()
        ?.InformationalVersion.Split('+')[0] ?? "0.1.0";

    private static MenuItem Item(string header, Action? click, string? gesture = null, Func<bool>? enabled = null)
    {
        var item = new MenuItem { Header = header };
        // On macOS "Ctrl" becomes "Cmd", so "Ctrl+S" shows and binds as "Cmd+S".
        if (gesture != null) item.InputGesture = KeyGesture.Parse(gesture.Replace("Ctrl", OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl"));
        if (click != null) item.Click += (_, _) => click();
        return item;
    }

    /// <summary>A length in EMUs as inches, to at most two decimal places.</summary>
    private static string Inches(long emu) => (emu / Emu.PerInch).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The message is stamped to expire eight seconds from now; `_statusUntil` records when it can
    /// be cleared.
    /// </summary>
    private void Say(string message) { _status.Text = message; _statusUntil = DateTime.Now.AddSeconds(8); }

    // ── Type formatting ───────────────────────────────────────────────────

    /// <summary>The step a ± press moves by: small sizes by 1pt, larger ones by 2, then 4, then 8.</summary>
    private static double Step(double size) => size < 12 ? 1 : size < 28 ? 2 : size < 72 ? 4 : 8;

    // Builds one set of character-formatting controls and keeps it in `_textControls`.
    private TextControls NewTextControls()
    {
        var alignNames = new[] { "Left", "Center", "Right", "Justify" };
        var t = new TextControls();
        t.Font = new ComboBox
        {
            Width = 150, IsTextSearchEnabled = true, MinHeight = 24, Height = 24,
            Padding = new Thickness(6, 0), FontSize = 12, ItemsSource = _fontNames
        };
        t.Size = new SizeBox();

        // Each toggle passes its new checked state into the style edit, so the formatting matches
        // the button.
        t.Bold = Rb.Toggle("Bold", v => FormatText("Bold", s => s with { Bold = v }), "Bold (Ctrl+B)");
        t.Italic = Rb.Toggle("Italic", v => FormatText("Italic", s => s with { Italic = v }), "Italic (Ctrl+I)");
        t.Underline = Rb.Toggle("Underline", v => FormatText("Underline", s => s with { Underline = v }), "Underline (Ctrl+U)");
        t.Strike = MarkToggle("ab", v => FormatText("Strikethrough", s => s with { Strikethrough = v }), "Strikethrough", strike: true);
        // Superscript and subscript exclude each other: turning one on always clears the other.
        t.Super = MarkToggle("x²", v => FormatText("Superscript", s => s with { Superscript = v, Subscript = false }), "Superscript");
        t.Sub = MarkToggle("x₂", v => FormatText("Subscript", s => s with { Subscript = v, Superscript = false }), "Subscript");

        // Each alignment button sets its own value; switching it off keeps the current alignment
        // rather than clearing it.
        var alignTips = new[] { "Align left (Ctrl+L)", "Centre (Ctrl+E)", "Align right (Ctrl+R)", "Justify (Ctrl+J)" };
        // Each lambda captures its own `i`, so button 2 always applies TextAlign 2, whatever order
        // the buttons are clicked in.
        t.Align = Enumerable.Range(0, 4).Select(i => Rb.Toggle(alignNames[i],
            _ => SetAlign((TextAlign)i), alignTips[i])).ToArray();

        t.Color = FontColorButton();

        t.Font.SelectionChanged += (_, _) =>
        {
            // While `_fontLocked` is set, changes to the font box's selection are not applied as
            // formatting.
            if (t.Font.SelectedItem is string f && !_fontLocked)
                FormatText("Font", s => s with { FontFamily = f });
        };
        // A size picked from the list is held to 1–400. A typed size is applied as the Number the
        // box parsed, and nothing happens when Number is null.
        t.Size.Chosen += v => FormatText("Font size", s => s with { FontSizePt = Math.Clamp(v, 1, 400) });
        t.Size.Committed += () =>
        {
            if (t.Size.Number is { } number) FormatText("Font size", s => s with { FontSizePt = number });
        };
        // Several sets can exist at once, and each one built is added to the shared list.
        _textControls.Add(t);
        return t;
    }

    private static ToggleButton MarkToggle(string mark, Action<bool> click, string tip, bool strike = false)
    {
        var b = new ToggleButton
        {
            Content = new TextBlock { Text = mark, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                TextDecorations = strike ? TextDecorations.Strikethrough : null },
            Padding = new Thickness(5, 2), Height = 24, MinWidth = 26
        };
        b.Classes.Add("rb");
        ToolTip.SetTip(b, tip);
        // Click fires after the toggle flips, so `click` receives the state the button now shows.
        b.Click += (_, _) => click(b.IsChecked == true);
        return b;
    }

    /// <summary>The Font group's three rows: name and size; the styling toggles and colour; spacing, grow and shrink.</summary>
    private Control FontGroup(TextControls t) => Rb.Group("Font", null,
        Rb.Stack(
            Rb.Row(t.Font, t.Size),
            Rb.Row(t.Bold, t.Italic, t.Underline, t.Color),
            Rb.Row(
                // one step up or down: small sizes by 1pt, larger ones by 2, then 4, then 8
                Rb.Small("FontBigger", null, () => FormatText("Font size", s =>
                    s with { FontSizePt = Math.Min(400, s.FontSizePt + Step(s.FontSizePt)) }), "Grow font (Ctrl+])"),
                Rb.Small("FontSmaller", null, () => FormatText("Font size", s =>
                    s with { FontSizePt = Math.Max(1, s.FontSizePt - Step(s.FontSizePt)) }), "Shrink font (Ctrl+[)"),
                t.Strike, t.Super, t.Sub,
                // Character spacing: the space between letters.
                Rb.SmallMenu(null, "AV", () => new[]
                {
                    ("Very Tight", -0.08),
                    ("Tight", -0.04),
                    ("Normal", 0.0),
                    ("Loose", 0.06),
                    ("Very Loose", 0.12)
                }.Select(x => Rb.Item(x.Item1, () => FormatText("Character spacing", s => s with { Tracking = x.Item2 }),
                    check: Math.Abs((CurrentTextStyle()?.Tracking ?? 0) - x.Item2) < 0.001)!), "Character spacing: the space between letters"))));

    /// <summary>The styling at the caret: the selection's own, or where the next typed text takes its style from.</summary>
    private RunStyle? CurrentTextStyle()
    {
        // A live text-editing session takes priority, and its caret style is used as it stands.
        if (_m.Editing is { IsAlive: true } live) return live.CurrentStyle;
        // Otherwise the first selected text frame supplies the style at the very start of its
        // story's head, paragraph 0, offset 0.
        if (_m.SelectedElements.FirstOrDefault() is TextFrameElement tf
            && _m.Doc.Text.HeadOf(tf) is { } head && head.Paragraphs is { Count: > 0 })
            return TextModel.StyleAt(head.Paragraphs, new TextPos(0, 0));
        // For a table, the first cell that has paragraphs, in row then cell order, supplies the
        // style at its start.
        if (_m.SelectedElements.FirstOrDefault() is TableElement tb
            && tb.Rows.SelectMany(r => r.Cells).FirstOrDefault(cc => cc.Paragraphs.Count > 0) is { } cell)
            return TextModel.StyleAt(cell.Paragraphs, new TextPos(0, 0));
        // Null here makes ToggleFormat do nothing.
        return null;
    }

    private void ToggleFormat(string name, Func<RunStyle, bool> isOn, Func<RunStyle, bool, RunStyle> set)
    {
        var cur = CurrentTextStyle();
        if (cur == null) return;
        // The new state is the opposite of the caret's. If the caret text is bold, the whole edit
        // sets bold off, even where parts of the selection are not bold.
        bool on = !isOn(cur);
        FormatText(name, s => set(s, on));
    }

    /// <summary>Every font installed on this computer, plus the ones a publication is likelier to name.</summary>
    private static List<string> FontNames()
    {
        // The set ignores case, so names differing only in case collapse to one entry, and the
        // list comes out alphabetical.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Arial", "Times New Roman", "Calibri", "Cambria", "Georgia", "Verdana", "Tahoma",
            "Trebuchet MS", "Garamond", "Century Gothic", "Comic Sans MS", "Courier New",
            "Book Antiqua", "Franklin Gothic Book", "Gill Sans MT", "Lucida Sans",
            "Palatino Linotype", "Segoe UI"
        };
        // Skip the internal '.'-prefixed family names, which clutter the list.
        try { foreach (var f in SkiaSharp.SKFontManager.Default.GetFontFamilies()) if (!f.StartsWith('.')) names.Add(f); }
        catch (Exception) { }
        // If the font manager throws, the list holds only the built-in names above.
        return names.ToList();
    }
}
