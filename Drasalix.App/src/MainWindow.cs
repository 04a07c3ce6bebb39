/*
 * Builds the About page of the backstage for the main window, and declares the fields of this
 * partial window class, which hold its controls, timers, settings and per-document state.
 * AboutPage stacks an icon and version header, a copy-details button and a tab control whose tabs
 * come from the section builders below it. Each tab's content is wrapped by Box in a fixed-height
 * vertical scroll area. LicenceSection and UpdatesSection keep their status text current through
 * local handlers that rewrite labels and button visibility after each licence or update action.
 * Legal and UninstallSection add notes only when their conditions hold.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Drasalix.Core;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Writers;
using Avalonia.Threading;
using Drasalix.Readers.Pub;
using Drasalix.Core.Licensing;
using Color = Avalonia.Media.Color;

namespace Drasalix.App;

/// <summary>The DrasaLix window: a ribbon over a Publisher-style canvas, side panes and a status bar.</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Created with the window and readonly, so every part of the class works on this one AppModel
    /// for the window's lifetime.
    /// </summary>
    private readonly AppModel _m = new();
    private readonly PageCanvas _canvas; private readonly ScrollViewer _scroll;
    private readonly ListBox _pages; private readonly TextBlock _status, _zoomText;
    private readonly List<TextControls> _textControls; private readonly List<string> _fontNames; private readonly SizeBox _size;
    private readonly PropertiesPanel _props;
    private Control? _pagesPane, _propsPane; private ScrollViewer? _propsScroll;
    private bool _syncing;
    private readonly DispatcherTimer _thumbTimer, _autosave; private int _thumbVersion;
    private DateTime _statusUntil;
    private bool _licenceDialogOpen;
    private string? _linkFrom;
    private FindReplaceWindow? _find;
    string? _clipText;
    bool _closingConfirmed;
    string? _recoveryFile;     // this document's recovery copy

    const double StartZoom = 0.6;
    HelpWindow? _guide;
    Border _importBanner; readonly TextBlock _importText; Button _importFonts;
    const string MergeSourceKey = "drasalix:merge-source", MergeSheetKey = "drasalix:merge-sheet";
    MergeSource? _merge; DateTime _mergeStamp; bool _mergePreview; int _mergePos;
    ToggleButton? _previewToggle;
    readonly TextBlock _recordText;
    bool _syncingMerge;
    readonly Canvas _overlay;
    Border? _mini;
    PreviewWindow? _preview;
    readonly PrintSettings _print;
    int _pagesChoice, _previewSheet;
    List<string> _printers; string _printer; int _copies = 1;
    const string PrintLayoutKey = "drasalix:print-layout", PrintLabelsKey = "drasalix:print-labels";
    // The design checker
    Border? _checkerPane;
    readonly StackPanel _checkerList;
    readonly TextBlock _checkerSummary;
    readonly DesignChecker.Options _checkerOptions;
    readonly HashSet<string> _checkerIgnored;
    CheckBox? _showChecker, _checkerCommercial, _checkerThisPage;
    ComboBox? _checkerBleed, _checkerDpi;
    StackPanel? _checkerSpec;
    DispatcherTimer? _checkerTimer;
    DispatcherTimer? _statusCheckTimer;
    readonly TextBlock _checkStatusText;
    Button? _checkStatus;
    Ribbon _ribbon; Backstage _backstage; Ribbon.RibbonTab _textTab, _drawTab, _pictureTab;
    readonly List<ColorButton> _fillButtons, _lineButtons;
    readonly Slider _zoomSlider;
    bool _pointerDown;
    CheckBox? _showNav;
    CheckBox? _showBoundaries;
    ToggleButton? _masterToggle, _cropToggle;
    Border? _masterBanner;
    readonly List<ToggleButton> _vAlign;
    string? _formatDismissedFor;
    Panel _rootGrid;
    Ruler _rulerH, _rulerV;
    Border _rulerCorner;
    CheckBox? _showGuides;
    readonly AppSettings _settings;
    Ribbon.RibbonTab _tableTab;
    ColorButton _cellShading;
    RunStyle? _painter;
    readonly TemplateLibrary _templates;
    string _templateCategory;
    string _admittedId;
    bool _refusing;
    Border _updateBanner; readonly TextBlock _updateText; Button? _updateDownload;
    UpdateNotice? _pendingUpdate; CancellationTokenSource? _updateCts;

    // ---- About ----------------------------------------------------------------

    Control AboutPage()
    {
        // The page is built top to bottom: heading, icon and version row, notice, copy button,
        // then the tabs.
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Backstage.Heading("About"));

        var intro = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 0, 0, 6) };
        try
        {
            var icon = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Drasalix/Assets/drasalix.png"))),
                Width = 72, Height = 72, VerticalAlignment = VerticalAlignment.Top,
            };
            intro.Children.Add(icon);
        }
        catch (Exception) { } // the About page must not fail because of the icon

        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(new TextBlock { Text = "DrasaLix", FontSize = 30, FontWeight = FontWeight.Light });
        // Selectable so the version can be copied by hand as well as through the button below.
        words.Children.Add(new SelectableTextBlock { Text = "Version " + AboutInfo.FullVersion + " · released 20 October 2026", FontSize = 14 });
        words.Children.Add(new TextBlock { Text = "© 2026 Calmenix. All rights reserved.", Foreground = Brushes.Gray });
        intro.Children.Add(words);
        panel.Children.Add(intro);

        panel.Children.Add(Backstage.Note("Opens and edits Microsoft Publisher files. DrasaLix is an independent product and is not affiliated with, sponsored by or endorsed by Microsoft."));
        var copy = new Button { Classes = { "std" }, Content = "Copy version details", Margin = new Thickness(0, 6, 0, 10) };
        // Copies the text from AboutInfo.Details rather than the visible label.
        copy.Click += async (_, _) =>
        {
            // When no system clipboard is available the click does nothing and the button keeps
            // its label.
            var clip = SystemClipboard;
            if (clip is not null)
            {
                await clip.SetTextAsync(AboutInfo.Details());
                // Nothing in this handler sets the label back, so it reads "Copied" until the page
                // is rebuilt.
                copy.Content = "Copied";
            }
        };

        // Every tab goes through Box, so all tabs share the same fixed height and scroll their
        // content vertically.
        TabItem Section(string header, Control content)
        {
            return new TabItem { Header = header, FontSize = 14, Content = Box(content) };
        }

        panel.Children.Add(copy);
        var tabs = new TabControl { Margin = new Thickness(0, 4, 0, 0) };
        tabs.Items.Add(Section("What's new", AboutInfo.Render(AboutInfo.Text("ReleaseNotes.txt"))));
        // The callback selects index 0, which is "What's new" only because that tab is added
        // first; reordering the tabs changes where the What's New row leads.
        tabs.Items.Add(Section("Updates", UpdatesSection(() => tabs.SelectedIndex = 0)));
        tabs.Items.Add(Section("Licence", LicenceSection()));
        tabs.Items.Add(Section("Licence agreement", Legal("EULA.txt")));
        tabs.Items.Add(Section("Terms of service", Legal("Terms.txt")));
        tabs.Items.Add(Section("Third-party notices", ThirdPartySection()));
        tabs.Items.Add(Section("Uninstall", UninstallSection()));
        panel.Children.Add(tabs);
        return panel;
    }

    /// <summary>
    /// Builds the licence tab, whose text and buttons depend on the current licence state and are
    /// rebuilt by refresh after each key action.
    /// </summary>
    Control LicenceSection()
    {
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(18, 14, 24, 18), MaxWidth = 700, HorizontalAlignment = HorizontalAlignment.Left };
        // The local function refresh writes to status, files and move, so all three are created
        // before its first call below.
        status = new TextBlock { FontSize = 14.5, TextWrapping = TextWrapping.Wrap };
        files = new StackPanel { Spacing = 4 };
        buy = new Button { Classes = { "std" }, Content = "Buy a licence…", HorizontalAlignment = HorizontalAlignment.Left };
        buy.Click += (_, _) => AboutInfo.OpenBuy();
        enter = new Button { Classes = { "std" }, Content = "Enter a licence key…" };
        move = new Button { Classes = { "std" }, Content = "Deactivate this licence…" };
        // Shows what this computer's licence allows, again after entering, moving or removing a key.
        void refresh()
        {
            var licence = LicenceNow();
            // Cleared first because refresh runs again after each activation or deactivation, and
            // the trial rows would otherwise pile up.
            files.Children.Clear();
            // Activated is tested before IsLicensed, so the PendingText branch only covers
            // licensed states other than Activated. A licence with no end date shows the shorter
            // thank-you line.
            if (licence.Status == LicenceStatus.Activated)
                status.Text = licence.Until.HasValue
                    ? $"Thank you. This computer is activated until {licence.Until.Value.ToLocalTime():d MMMM yyyy}. Your licence keeps working after that date."
                    : "Thank you. This computer is activated.";
            else if (licence.IsLicensed)
                status.Text = PendingText(licence);
            else if (licence.Status == LicenceStatus.TrialActive)
                status.Text = $"DrasaLix is not yet activated. You are using the free trial: edit up to ten different files for up to {licence.TrialDaysLeft} day(s), from the first file you save or open.";
            else
                status.Text = licence.Status == LicenceStatus.TrialOver ? "The free DrasaLix trial has ended." : TrialText();
            // Deactivation is offered only to an activated computer.
            move.IsVisible = licence.Status == LicenceStatus.Activated;
            Control? rows = null;
            // Trial file rows appear only while the trial runs or after it ends. In every other
            // state files stays empty.
            if (licence.Status == LicenceStatus.TrialActive || licence.Status == LicenceStatus.TrialOver)
                files.Children.Add(rows = new StackPanel { Spacing = 4 });
            if (rows is not null) TrialFileRows((StackPanel)rows);
        }

        // Run once here so the status is filled before the controls are placed on the panel.
        refresh();
        panel.Children.Add(status);
        panel.Children.Add(files);
        panel.Children.Add(buy);
        panel.Children.Add(new TextBlock { Text = "Machine code (quote it if you write to support):", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new SelectableTextBlock { Text = Licensing.Machine, FontSize = 16, FontWeight = FontWeight.SemiBold, FontFamily = new FontFamily("Menlo, Consolas, monospace") });
        // refresh runs after ActivateAsync whatever its outcome, so a failed or cancelled entry
        // just redraws the same state.
        enter.Click += async (_, _) => { await ActivateAsync(); refresh(); };
        panel.Children.Add(enter);
        // Redraws only when DeactivateAsync reports true; otherwise the page is left as it was.
        move.Click += async (_, _) => { if (await DeactivateAsync()) refresh(); };
        panel.Children.Add(move);
        var refund = new Button { Classes = { "std" }, Content = "Cancel my purchase and refund…" };
        refund.Click += Refund;
        panel.Children.Add(refund);
        panel.Children.Add(new TextBlock { Text = "A licence ($60) gives you the right to use DrasaLix for life, on one computer at a time. Support and updates are included until 31 December 2029; after that DrasaLix keeps working. You can cancel a purchase within 21 days; the refund is made by our payment provider, Polar, minus its payment fees, which Polar does not return. To move it to another computer, deactivate it here first, then enter the code on the other computer. The free trial runs 9 days and works on 10 different files. Questions: drasalix-help@vendor.example.", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
        return panel;
    }

    /// <summary>
    /// The height is fixed at 430 and horizontal scrolling is turned off, so wrapped text grows
    /// downward and scrolls inside the border instead of stretching the page.
    /// </summary>
    static Control Box(Control content) => new Border
    {
        BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(1), Height = 430, Margin = new Thickness(0, 8, 0, 0),
        Child = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
    };

    /// <summary>The licence agreement or the terms of service.</summary>
    static Control Legal(string file)
    {
        var panel = new StackPanel();
        // A yellow draft banner sits above the text for as long as AboutInfo.LegalTextsReviewed is
        // false.
        if (!AboutInfo.LegalTextsReviewed)
        {
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 244, 206)), Padding = new Thickness(12, 8),
                Margin = new Thickness(18, 14, 24, 0), HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 760,
                Child = new TextBlock { Text = "Draft for the preview release, pending legal review. Text in [brackets] is still to be completed.", TextWrapping = TextWrapping.Wrap },
            });
        }
        // The acceptance line appears only when a date is recorded, shown in local time as day,
        // month name and year.
        if (TermsAcceptance.AcceptedOn() is { } date)
            panel.Children.Add(new TextBlock
            {
                Text = $"You accepted the licence agreement and terms of service on {date.ToLocalTime():d MMMM yyyy}. "
                     + "This acceptance stays with you when you buy a licence or update DrasaLix.",
                Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(18, 14, 24, 0), HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 760,
            });
        // The legal text itself always comes last, whether or not the banner or the date line were
        // added.
        panel.Children.Add(AboutInfo.Render(AboutInfo.Text(file)));
        return panel;
    }

    /// <summary>
    /// Builds the updates tab: a version line, a manual check that fills in a result and may show a
    /// download button, the daily-check setting and two rows of links.
    /// </summary>
    Control UpdatesSection(Action showWhatsNew)
    {
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(18, 14, 24, 18), MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = $"You're using DrasaLix {AboutInfo.FullVersion}, released 20 October 2026.",
            FontSize = 14.5, TextWrapping = TextWrapping.Wrap,
        });

        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 2, 0, 2) };
        // Updates in place when the notice allows it, otherwise opens the download.
        var download = new Button
            { Classes = { "std" }, Content = "Update now", HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
        // The choice between installing in place and opening the download is made at click time
        // from _pendingUpdate, not from the local notice of the last check. The result callback
        // writes progress into the same result line in gray.
        download.Click += (_, _) =>
        {
            if (CanUpdateInPlace(_pendingUpdate)) UpdateNowAsync(t =>
            {
                result.Foreground = Brushes.Gray;
                result.Text = t;
            }, download);
            else OpenUpdateDownload();
        };
        var check = new Button { Classes = { "std" }, Content = "Check now", HorizontalAlignment = HorizontalAlignment.Left };
        // Each check starts from a clean state: the button is disabled against repeat clicks and
        // any earlier download offer is hidden.
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false; download.IsVisible = false;
            result.Foreground = Brushes.Gray; result.Text = "Asking the DrasaLix server…";
            // The finally block turns the check button back on even if the check throws.
            try
            {
                var notice = await CheckForUpdateAsync(manual: true);
                // A null notice is read as no answer from the server, not as "no update".
                if (notice is null)
                    result.Text = "DrasaLix could not reach the update server. Check your internet connection and try again.";
                else
                {
                    // The state is measured against the running AppVersion. Only
                    // UpdateState.Current counts as up to date, and any other state is shown in
                    // green with the sentence from UpdateSentence.
                    var state = notice.StateFor(AppVersion);
                    result.Foreground = state == UpdateState.Current ? Brushes.Gray
                        : new SolidColorBrush(Color.FromRgb(27, 127, 59));
                    result.Text = state == UpdateState.Current ? "You have the newest version." : UpdateSentence(notice, AppVersion);
                    // The label matches what a click will do: "Update now" when an in-place update
                    // is possible, otherwise "Download…".
                    download.Content = CanUpdateInPlace(notice) ? "Update now" : "Download…";
                    // The prompt never offers an address DrasaLix will refuse to open.
                    download.IsVisible = state != UpdateState.Current && (CanUpdateInPlace(notice) || notice.UrlIsSafe);
                }
            }
            finally { check.IsEnabled = true; }
        };
        panel.Children.Add(check);
        panel.Children.Add(result);
        panel.Children.Add(download);
        var auto = new CheckBox
        {
            Content = "Check for updates once a day when DrasaLix starts",
            IsChecked = _settings.CheckForUpdates,
        };
        // Every toggle writes the setting and saves it at once, with no separate confirm step.
        auto.IsCheckedChanged += (_, _) => { _settings.CheckForUpdates = auto.IsChecked == true; _settings.Save(); };
        panel.Children.Add(auto);
        // This row and the What's New row work the same whatever the last check returned.
        panel.Children.Add(Backstage.Row("Sync", "Download Page", "Opens the DrasaLix downloads page in your web browser",
            () => AboutInfo.OpenUpdates()));
        panel.Children.Add(Backstage.Row("Info", "What's New", "See what changed in each version", showWhatsNew));
        panel.Children.Add(Backstage.Note("DrasaLix never installs an update by itself. When a newer version exists it tells you; only when you press Update now does it download the installer from Calmenix, check it against the fingerprint in the signed notice, and replace the installed version (asking about unsaved work first). Your documents, recent files, settings, licence and the acceptance of the terms are kept. If anything does not check out, nothing is changed."));
        panel.Children.Add(Backstage.Note("The daily check asks the DrasaLix server which version is newest and sends only the version you have (never your documents). Switch it off above and DrasaLix asks only when you press Check now. The licence server is also contacted to start the free trial and to activate and renew a licence, sending the computer's machine code, the app version and the licence code."));
        return panel;
    }

    /// <summary>
    /// Builds the uninstall tab, with wording that depends on the platform.
    /// </summary>
    Control UninstallSection()
    {
        // Decided once when the tab is built and used only to pick the first sentence.
        var mac = OperatingSystem.IsMacOS();
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(18, 14, 24, 18), MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = mac ? "Uninstalling moves DrasaLix to the Trash, as dragging it there would."
                : "Uninstalling runs the DrasaLix uninstaller, the same one Settings → Apps starts.",
            FontSize = 14.5, TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(Backstage.Note("Your documents (.lish) and your original Publisher files (.pub) are not touched. "
            + "You choose whether the autosave recovery copies, recent files and settings go too. The free "
            + "trial's record is kept, so installing again does not start a new trial; a licence key is kept in the same way."));
        var uninstall = new Button
            { Classes = { "std" }, Content = "Uninstall DrasaLix…", Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // UninstallAsync runs whether or not an uninstaller target was found.
        uninstall.Click += async (_, _) => await UninstallAsync();
        panel.Children.Add(uninstall);
        // When Uninstaller.Target returns null the button stays on the page, and this note is
        // added below it explaining why the option is unavailable.
        if (Uninstaller.Target() is null)
            panel.Children.Add(Backstage.Note("This copy was not installed with the installer, so Uninstall is not available here."));
        return panel;
    }
}
