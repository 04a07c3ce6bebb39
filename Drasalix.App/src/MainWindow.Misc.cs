/*
 * MainWindow gathers several dialogs and many small event handlers. WhereAmI rebuilds the licence
 * panel from Licensing, and it runs again after the activation, deactivation and refund dialogs.
 * FontsAsync lists the fonts the publication uses from FontReport and swaps one family for
 * another. SendToPrinter builds a modal dialog for quality, colour profile and bleed, and reruns
 * DesignChecker whenever quality or bleed changes. After Write is pressed it writes the package on
 * the thread pool. The remaining members are thin handlers that forward to other MainWindow
 * members through the shared model _m.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Drasalix.Editor;

namespace Drasalix.App;

public sealed partial class MainWindow
{
  /// <summary>Refreshes the licence buttons, the status line and the list of trial files.</summary>
  void WhereAmI()
  {
    // Access is read once, and the status text, weight, colour and buttons all follow from it.
    // When Enforced is false (a development build), a fixed message is shown and the licence
    // counts as not licensed.
    Drasalix.Core.Licensing.Access a = Licensing.Current();
    status.Text = Licensing.Enforced ? a.Message : "Development build: the licence is not checked.";
    // licensed needs both enforcement and the Licensed kind, so in a development build the buy
    // button stays visible and the move button hidden.
    bool licensed = Licensing.Enforced && a.Kind == Drasalix.Core.Licensing.AccessKind.Licensed;
    status.FontWeight = licensed ? FontWeight.SemiBold : FontWeight.Normal;
    status.Foreground = licensed ? new SolidColorBrush(Color.FromRgb(27, 127, 59)) : Brushes.Black;
    buy.IsVisible = !licensed;
    // Lease?.Length > 0 is false when Claims or Lease is null, because a lifted comparison with
    // null gives false. The move button therefore shows only for a licensed copy whose claims hold
    // a non-empty lease.
    move.IsVisible = Licensing.Check().Claims?.Lease?.Length > 0 && licensed;
    enter.Content = licensed ? "Enter a different licence code…" : "Enter a licence key…";
    // The panel is cleared on every call, so for any kind other than Trial it stays empty.
    files.Children.Clear();
    if (Licensing.Enforced && a.Kind == Drasalix.Core.Licensing.AccessKind.Trial)
    {
      files.Children.Add(new TextBlock { Text = "Files in this trial (10 different files for the whole trial):",
        FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
      // Each trial entry gives one line. An entry with no paths reads as an unsaved new
      // publication; otherwise only the file name of its first path is shown.
      var list = Licensing.Trial.Files();
      if (list.Count == 0)
        files.Children.Add(new TextBlock { Text = "None yet. A file takes a place the first time you change or save it; opening a file to read, print or export it takes none.", Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
      foreach (Drasalix.Core.Licensing.TrialFileEntry e in list)
        files.Children.Add(new TextBlock { Text = "•  " + (e.Paths.Count > 0 ? System.IO.Path.GetFileName(e.Paths[0]) : "Unsaved new publication"), TextTrimming = TextTrimming.CharacterEllipsis });
      files.Children.Add(new TextBlock { Text = "A place stays used for the rest of the trial, even if you delete the file. The same file can be edited as often as you like. A licence removes the limit.",
        Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
    }
  }

  async Task ActivateAsync()
  {
    // The dialog gets the store, the machine and a fresh check result. The status is refreshed
    // after it closes whether or not activation happened.
    var lw = new LicenseWindow(Licensing.Store, Licensing.Machine, Licensing.Check());
    await lw.ShowDialog(this);
    WhereAmI();
    // Result may be null even when activation succeeded, so a default message stands in.
    if (lw.IsActivated)
      await Ui.Info(this, "Licence activated", (lw.Result?.Message ?? "Licence updated.")
        + "\n\nThis computer is now licensed. You can use DrasaLix as long as you like.");
  }

  async Task<bool> DeactivateAsync()
  {
    // Only a result of 0 goes on to deactivate. Any other answer returns false without touching
    // the licence.
    if (await Ui.Ask(this, "Deactivate your licence",
      "This removes the licence from this computer, and DrasaLix here goes back to needing a licence. Then you can enter the same code on another computer (up to 5 times in a year).",
      "Deactivate", null, dangerous: true) != 0) return false;
    (bool ok, string reason) = await Drasalix.Core.Licensing.LicenseSync.DeactivateAsync();
    // The status is refreshed before the result message appears, so the panel already shows the
    // new state while the message is open.
    WhereAmI();
    await Ui.Info(this, ok ? "Licence deactivated" : "Deactivate your licence", reason);
    return ok;
  }

  /// <summary>
  /// This is async void because it is an event handler. WhereAmI runs after the refund window
  /// closes even when nothing was refunded.
  /// </summary>
  async void Refund(object? _, RoutedEventArgs __)
  {
    var w = new RefundWindow();
    await w.ShowDialog(this);
    WhereAmI();
    if (w.Refunded) Say("Your purchase was cancelled and the refund was issued.");
  }

  /// <summary>Every place a font is used, so one can be replaced with another everywhere at once.</summary>
  async Task FontsAsync()
  {
    // selected holds the family picked in the list. The row click handlers set it, while Apply
    // reads it and resets it to null.
    string? selected = null;
    StackPanel list = new() { Spacing = 3 };
    TextBlock chosen = new() { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 6) };
    TextBlock result = new() { Foreground = Brushes.SeaGreen, TextWrapping = TextWrapping.Wrap };
    // Candidates come from the installed families. Apply accepts only a selected item that is a
    // string.
    ComboBox replaceWith = new() { Width = 260, ItemsSource = InstalledFonts.Families(), IsTextSearchEnabled = true };

    // Each call rebuilds every row from a fresh FontReport, so the highlighted row and the counts
    // after a replacement stay current. Each row's click calls it again.
    void Rebuild()
    {
      list.Children.Clear();
      var fonts = FontReport.Fonts(_m.Doc);
      // An empty report shows a single grey note and no rows.
      if (fonts.Count == 0)
        list.Children.Add(new TextBlock { Text = "No text yet.", Foreground = Brushes.Gray });
      foreach (FontUse f in fonts)
      {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("200,130,*"), VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = f.Family, FontSize = 13, Foreground = Look.BodyText, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // The plural follows the count: 1 gives "1 text box", 3 gives "3 text boxes".
        var uses = new TextBlock { Text = $"{f.TextBoxes} text box{(f.TextBoxes == 1 ? "" : "es")}", FontSize = 12.5, Foreground = Look.GroupLabel, VerticalAlignment = VerticalAlignment.Center };
        // A family that is not installed shows, in red, the font it is displayed as instead.
        var state = new TextBlock { Text = f.Installed ? "Installed" : "Not on this computer — shown as " + f.ShownAs,
          FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Foreground = f.Installed ? Look.GroupLabel : new SolidColorBrush(Color.FromRgb(192, 58, 43)) };
        Grid.SetColumn(uses, 1);
        Grid.SetColumn(state, 2);
        row.Children.Add(name);
        row.Children.Add(uses);
        row.Children.Add(state);
        var pick = new Button
        {
          HorizontalAlignment = HorizontalAlignment.Stretch,
          HorizontalContentAlignment = HorizontalAlignment.Stretch,
          Padding = new Thickness(10, 6),
          Background = selected == f.Family ? Look.AccentLight : Brushes.Transparent,
          BorderBrush = selected == f.Family ? Look.Accent : Brushes.Transparent,
          BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
          Content = row,
        };
        // A click sets selected and the bold label, clears the last result and rebuilds, so the
        // clicked row gets the accent background and border.
        pick.Click += (_, _) => { selected = f.Family; chosen.Text = f.Family; result.Text = ""; Rebuild(); };
        list.Children.Add(pick);
      }
    }

    void Apply()
    {
      // Both checks report in red in the result line and return before the document is touched.
      if (selected == null)
      {
        result.Foreground = Brushes.Firebrick;
        result.Text = "First click the font you want to replace in the list above.";
        return;
      }
      if (replaceWith.SelectedItem is not string target)
      {
        result.Foreground = Brushes.Firebrick;
        result.Text = "Choose the font to use instead, in the box after \"with\".";
        return;
      }
      var doc = _m.Doc;
      // n is the number of places changed. A value of 0 means the family no longer appears, which
      // selects the second message.
      int n = FontReport.Replace(doc, selected, target);
      string msg = n > 0 ? $"Replaced {selected} with {target} in {n} place(s). Undo (Ctrl+Z) takes it back." : selected + " is not used any more; nothing to replace.";
      Say(msg);
      // The selection is cleared and the list rebuilt, so the replaced family drops out or its
      // count changes.
      selected = null; chosen.Text = ""; Rebuild();
      result.Foreground = Brushes.SeaGreen;
      result.Text = msg;
    }

    var addPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
    addPanel.Children.Add(replaceWith);
    // Its click handler is attached later through Children[1], so this button must stay second in
    // addPanel, after replaceWith.
    addPanel.Children.Add(new Button { Content = "Use this font instead", Padding = new Thickness(14, 8), Background = Look.AccentDark, Foreground = Brushes.White });

    var panel = new StackPanel { Spacing = 8 };
    panel.Children.Add(new TextBlock { Text = "The publication uses these fonts. For each one, shown as below, see the number of text boxes that use it and whether the font is installed on this computer.", Foreground = Look.BodyText, TextWrapping = TextWrapping.Wrap });
    panel.Children.Add(new Border { BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), MaxHeight = 260, Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list } });
    panel.Children.Add(chosen);
    panel.Children.Add(new StackPanel { Spacing = 3, Children = { Label("Choose a replacement:"), addPanel } });
    panel.Children.Add(result);
    panel.Children.Add(new TextBlock { Text = "This function does not change where a font is a protected part of the publication (for example, a WordArt title).", Foreground = Look.GroupLabel, FontSize = 12, TextWrapping = TextWrapping.Wrap });

    var dlg = new Window { Title = "Font management", Width = 680, MinHeight = 360, SizeToContent = SizeToContent.Height, CanResize = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel, Padding = new Thickness(16) } };
    ((Button)addPanel.Children[1]).Click += (_, _) => Apply();
    // The rows exist before the modal dialog opens, and the method completes when the dialog
    // closes.
    Rebuild();
    await dlg.ShowDialog(this);
  }

  /// <summary>Asks for the print shop's profile file and adds it to the colour list just before its last ("?") entry,
  /// selected; false when the picker was cancelled or the file is not a usable profile.</summary>
  async Task<bool> AddProfileFileAsync(ComboBox colours, List<string> colourItems, IList<string?> profilePaths)
  {
    // Only one local .icc or .icm file can be picked.
    var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = "Choose the print shop's CMYK profile", AllowMultiple = false,
      FileTypeFilter = new[] { new FilePickerFileType("ICC profiles") { Patterns = new[] { "*.icc", "*.icm" } } }
    });
    // A cancelled picker, or an item with no local path, leaves f null and the method returns
    // false.
    string? f = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    if (f != null)
    {
      try
      {
        // Load throws for a file it cannot use. The catch shows the exception message and the
        // method falls through to return false.
        Drasalix.Editor.IccProfile ip = Drasalix.Editor.IccProfile.Load(f);
        // Inserting at Count-1 keeps "?" last and keeps both lists aligned by index. For example,
        // with [simple, A, ?] the new entry goes to index 2 and "?" moves to 3.
        colourItems.Insert(colourItems.Count - 1, "CMYK through profile: " + ip.Description);
        profilePaths.Insert(profilePaths.Count - 1, f);
        // List<string> raises no change notification, so the source is cleared and set again to
        // make the ComboBox read the new entry.
        colours.ItemsSource = null;
        colours.ItemsSource = colourItems;
        // Count-2 is the entry just inserted. Selecting it raises SelectionChanged again, this
        // time on a real path.
        colours.SelectedIndex = colourItems.Count - 2;
        return true;
      }
      catch (Exception ex)
      {
        await Ui.Info(this, "Not a usable profile", ex.Message);
      }
    }
    return false;
  }

  /// <summary>Writes a printer's file and everything that goes with it for the size and settings the print shop asks for.</summary>
  async void SendToPrinter(object? sender, RoutedEventArgs e)
  {
    // Assigned below, once the layout is built. The button handlers capture the variable and only
    // run once the dialog is shown, after that assignment.
    Window dlg = null!;
    // The quality box starts at index 1. Every read of its index clamps -1 to 0 with Math.Max.
    var quality = new ComboBox { Width = 330, SelectedIndex = 1,
        ItemsSource = Drasalix.Editor.PrintShopPackage.Quality.All.Select(q => q.Name).ToList() };
    // Nothing in the dialog assigns folder, so after Write is pressed the folder picker asks for
    // it.
    string? folder = null;
    // go and review are set only by the two bottom buttons.
    bool go = false, review = false;
    var colours = new ComboBox { Width = 330 };
    var profilePaths = new List<string>();
    var colourItems = new List<string>();
    // Holds description and path pairs of the installed profiles, which are sorted before the list
    // items are built.
    var profiles = new List<(string, string)>();
    // Both check boxes start disabled, and only the colour SelectionChanged handler enables them.
    CheckBox pdfx = new() { Content = "Also produce the file stamped as the print shop's standard (PDF/X-1a, for example \"coated paper\")", IsEnabled = false };
    CheckBox seps = new() { Content = "And separation proofs for checking the colours before printing (PDF and PNG)", IsEnabled = false };
    ComboBox bleed = new() { Width = 200, SelectedIndex = 1, ItemsSource = new[] { "Without bleed", "3 mm", "7.5 mm" } };
    // issues is replaced each time Colours runs and is passed to Write, so the package carries the
    // last check shown in the dialog.
    List<Drasalix.Editor.DesignIssue> issues = new();
    var checker = Backstage.Note("");

    // The CMYK profiles installed on this computer (the folder Windows uses)
    try
    {
      // If the folder does not exist, the profile list stays empty. The outer catch keeps a
      // failure in locating or listing the folder from stopping the dialog.
      string sys = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "spool", "drivers", "color");
      if (System.IO.Directory.Exists(sys))
        foreach (string p in System.IO.Directory.GetFiles(sys, "*.icc")
                                .Concat(System.IO.Directory.GetFiles(sys, "*.icm")))
          try {
            // Each file is loaded on its own, so one that fails is skipped and the rest are kept.
            Drasalix.Editor.IccProfile ip = Drasalix.Editor.IccProfile.Load(p);
            profiles.Add((ip.Description, p));
          } catch (Exception) { }
    }
    catch (Exception) { }
    // The sort is ordinal and case-insensitive by description, and it runs before the items are
    // built so labels and paths stay paired.
    profiles.Sort((a, b) => string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase));
    // colourItems and profilePaths are parallel lists: index i in one matches index i in the
    // other, with the simple conversion at 0 and "?" last.
    colourItems.Add("Simple conversion (device RGB / CMYK) — no extra file");
    // The empty path stands for the simple conversion at index 0. The write step tests for it to
    // use default CmykPdf options.
    profilePaths.Add("");
    foreach ((string Item1, string Item2) p in profiles)
    {
      colourItems.Add("CMYK through profile: " + p.Item1);
      profilePaths.Add(p.Item2);
    }
    colourItems.Add("Ask for a profile file of the print shop's…");
    profilePaths.Add("?");
    colours.ItemsSource = null;
    colours.ItemsSource = colourItems;
    // The first installed profile is preselected when there is one, otherwise the simple
    // conversion. The handler is attached after this line, so this first choice enables neither
    // check box.
    colours.SelectedIndex = profiles.Count > 0 ? 1 : 0;
    colours.SelectionChanged += async (_, _) =>
    {
      // Choosing the last entry, "?", opens the picker. On success the picker has already selected
      // the new profile, whose own SelectionChanged set the check boxes, so the handler returns.
      if (colours.SelectedIndex >= 0 && profilePaths[colours.SelectedIndex] == "?")
      {
        if (await AddProfileFileAsync(colours, colourItems, profilePaths)) return;
        // On a cancel or an unusable file, the selection falls back to the starting default. This
        // assignment raises the handler again for that index.
        colours.SelectedIndex = profiles.Count > 0 ? 1 : 0;
      }
      // usable is true for every real entry, including the empty path at index 0. Only "?" or no
      // selection disables pdfx and clears its check.
      bool usable = colours.SelectedIndex >= 0 && profilePaths[colours.SelectedIndex] is { } path && path != "?";
      pdfx.IsEnabled = usable;
      if (!usable) pdfx.IsChecked = false;
      // Separation proofs are offered for every entry except the simple conversion at index 0.
      seps.IsEnabled = colours.SelectedIndex != 0;
      if (colours.SelectedIndex == 0) seps.IsChecked = false;
    };
    var panel = new StackPanel { Spacing = 4 };
    panel.Children.Add(colours);
    panel.Children.Add(Backstage.Note("\"Simple conversion\" is how this program converts colours by itself (an ICC device transform when missing, then its own numbers) — fine for checking colour on screen. The other two list the CMYK profiles installed on this computer (the folder Windows uses): the second is what most commercial print shops want: the profile matched to their paper. For anything more specialised than the list, choose \"Ask for a profile file of the print shop's…\"."));

    // Colours runs the design checker for the current quality and bleed and updates the checker
    // note. It runs once here and again whenever either box changes.
    void Colours()
    {
      var q = Drasalix.Editor.PrintShopPackage.Quality.All[Math.Max(0, quality.SelectedIndex)];
      EditorDocument doc = _m.Doc;
      // Bleed index 0 maps to 0 pt, index 1 ("3 mm") to 9 pt and index 2 to 18 pt, the same
      // mapping Marks uses below. MinPictureDpi clamps q.Dpi to 150..300: 600 gives 300, 100 gives
      // 150 and 200 stays 200.
      var o = new DesignChecker.Options { CommercialPrinting = true,
        BleedPt = bleed.SelectedIndex == 0 ? 0 : bleed.SelectedIndex == 2 ? 18f : 9f,
        MinPictureDpi = Math.Min(300, Math.Max(150, q.Dpi)) };
      issues = DesignChecker.Run(doc, o);
      checker.Text = issues.Count == 0
        ? "Design Validator: no problems found for this spec."
        : $"Design Validator: {issues.Count} item(s) to look at before you send this (they are listed in the READ ME for the printer too).";
    }

    quality.SelectionChanged += (_, _) => Colours();
    bleed.SelectionChanged += (_, _) => Colours();
    Colours();

    var pad = 16;
    var panel2 = new StackPanel { Spacing = 9, Margin = new Thickness(pad) };
    panel2.Children.Add(Backstage.Note("Write a file for a print shop and everything that goes with it — the spec, a setup and technical report, and the extra copies that a shop "
      + "needs when colours touch, with spreads and covers split onto their own pages. It asks for the size the printer wants (this one is nameable or changeable on screen), "
      + "produces the colour the way the printer wants (simple conversion, or through the shop's own colour profile), can also stamp the press-ready standard (PDF/X-1a / PDF/X-4) "
      + "and add colour-check pages, and runs the Design Validator for the spec and reports what it finds."));
    panel2.Children.Add(Label("Quality / spec:"));
    panel2.Children.Add(quality);
    // The note is read once, for the quality selected while the layout is built.
    panel2.Children.Add(Backstage.Note(Drasalix.Editor.PrintShopPackage.Quality.All[Math.Max(0, quality.SelectedIndex)].Note));
    panel2.Children.Add(Label("The colour of the finished files:"));
    panel2.Children.Add(panel);
    panel2.Children.Add(pdfx); panel2.Children.Add(seps);
    panel2.Children.Add(Label("Bleed (only used for the pictures' resolution check):"));
    panel2.Children.Add(bleed);
    panel2.Children.Add(Label("Design check:"));
    panel2.Children.Add(checker);

    var chooseF = new Button { Content = "Choose folder / open for review…", Padding = new Thickness(12, 7) };
    // Each button sets its own flag before closing. Closing the window any other way leaves both
    // false, and the method returns without writing.
    chooseF.Click += (_, _) => { review = true; dlg.Close(); };
    var go2 = new Button { Classes = { "std", "accent" }, Content = "Write the package…" }; go2.Padding = new Thickness(14, 7);
    go2.Click += (_, _) => { go = true; dlg.Close(); };
    Grid grid = new() { RowDefinitions = new RowDefinitions("*,Auto") };
    grid.Children.Add(new ScrollViewer { Content = panel2 });
    var bottom = new Border { BorderBrush = Look.RibbonLine, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 12),
      Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { chooseF, go2 } } };
    Grid.SetRow(bottom, 1);
    grid.Children.Add(bottom);

    dlg = new Window { Title = "For the print shop — choose the spec", Width = 560, Content = grid,
      WindowStartupLocation = WindowStartupLocation.CenterOwner, SizeToContent = SizeToContent.Height, MinHeight = 1 };

    await dlg.ShowDialog(this);
    // Review takes precedence: it shows the advice and returns without writing anything.
    if (review)
    {
      await Ui.Info(this, "DrasaLix",
        "The way to review your work before sending it: do it on the real pages. Look at them on your screen through the Design Validator and the Pre-flight checker, read and print the PDF, place it back in this program as a picture to see it with the other pages behind, and "
        + "then come back and use \"For the print shop\" again — anything you change is picked up when the file is made, and the spec you already chose is still there.");
      return;
    }
    if (!go) return;
    // A cancelled folder picker leaves folder null, and the next line returns.
    if (folder == null) folder = await Ui.PickFolder(this, "Studio");
    if (folder == null) return;
    var q = Drasalix.Editor.PrintShopPackage.Quality.All[Math.Max(0, quality.SelectedIndex)];
    // Here doc is the PDF/X check and pack is the separation-proof check, both read as true only
    // when checked.
    bool doc = pdfx.IsChecked == true, pack = seps.IsChecked == true;
    var marks = new Drasalix.Editor.PrintShopPackage.Marks(bleed.SelectedIndex == 0 ? 0 : bleed.SelectedIndex == 2 ? 18f : 9f, true);
    // The empty path at index 0 gives default options. Any other entry loads the profile again
    // from its path.
    Drasalix.Editor.CmykPdf.Options colour = profilePaths[colours.SelectedIndex] == "" ? new Drasalix.Editor.CmykPdf.Options()
      : new Drasalix.Editor.CmykPdf.Options { Profile = Drasalix.Editor.IccProfile.Load(profilePaths[colours.SelectedIndex]) };

    Drasalix.Editor.PrintShopPackage.Result r;
    // Write runs on the thread pool so the window stays responsive. Any exception shows an error
    // and returns before the summary window.
    try { r = await Task.Run(() => Drasalix.Editor.PrintShopPackage.Write(_m.Doc, folder, q, doc, pack, issues, marks, colour)); }
    catch (Exception ex) { await Ui.Error(this, "Making the package", ex); return; }
    // The summary text names the chosen folder, and the rest of its wording is fixed.
    var note = "In the folder \"" + folder + "\":" + "\n" + "\n"
      + "1. The spec this PDF / picture set is built to (\"*-spec.txt\") — the size, bleed and resolution the printer asked for.\n"
      + "2. For the printer: the picture set — one page per page, every spread and cover on its own page, each curved or drawn near or on the edge started at its own edge, a \"— SPREAD n\" page or a colour-check page where needed, "
      + "and a thumbnail of the set — plus the registration marks and what the number, colour and the creep on a spread (ft / flatbed) are for, "
      + "the note said above, and dal `plan.txt` a page-by-page cast-off and a section / trimming plan in a matching folder if that is asked for.\n"
      + "3. Printer's report (read first)" + "\n" + "N. The technical summary — how many pages, which fonts need sending, branding for export to other formats, whether the pictures are the right size and resolution, how much colour the pictures use (the printer does not need to redo that separately).\n"
      + "M. Print-production report for the printer, and the separation proofs (cyan, magenta, yellow and black on their own).";

    // The grid puts the note in the first row, leaves the middle row empty and places OK in the
    // last row.
    var o = new Window { Title = "For the print shop — done", Width = 820, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
    Grid g = new() { Margin = new Thickness(16), RowDefinitions = new RowDefinitions("Auto,*,Auto") };
    var t = new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    Grid.SetRow(t, 0);
    StackPanel bot = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
    var ok = new Button { Classes = { "std", "accent" }, Content = "OK" }; ok.Margin = new Thickness(0, 12, 0, 0);
    ok.Click += (_, _) => o.Close();
    bot.Children.Add(ok);
    Grid.SetRow(bot, 2);
    g.Children.Add(t); g.Children.Add(bot);
    o.Content = g;
    await o.ShowDialog(this);
  }

  /// <summary>Fits the page to the window.</summary>
  void FitOnEvent(object? sender, EventArgs e) => FitToScreen();

  /// <summary>Zooms by a factor around a point.</summary>
  void ZoomBy(double factor, Point at) => SetZoom(_m.Zoom * factor, at);

  /// <summary>Opens the context menu for a control.</summary>
  void ShowContextMenu(Control c) => ContextMenuFor(c).Open(c);

  /// <summary>
  /// Runs PaintFormat and then shows the mini toolbar; PaintFormatOnly below skips the toolbar.
  /// </summary>
  void PaintFormatWithToolbar()
  {
    PaintFormat();
    ShowMiniToolbar();
  }

  void PaintFormatOnly() => PaintFormat();

  /// <summary>
  /// Any scroll of the view hides the mini toolbar.
  /// </summary>
  void ScrolledAway(object? sender, ScrollChangedEventArgs e) => HideMiniToolbar();

  /// <summary>Goes to the page chosen in the page list.</summary>
  void PageChosen(object? sender, SelectionChangedEventArgs e)
  {
    // Nothing happens while _syncing is set or when no page is selected (index -1).
    if (!_syncing && _pages.SelectedIndex >= 0)
      _m.GoToPage(_pages.SelectedIndex);
  }

  void ShowTools() => _ribbon.SelectTools();

  /// <summary>Opens the editor that suits an element: WordArt for stretched text, otherwise the shape format.</summary>
  void EditElement(Drasalix.Core.Ir.Element e)
  {
    // Only text frames with StretchText go to the WordArt editor. The call is not awaited, so this
    // method returns at once.
    if (e is Drasalix.Core.Ir.TextFrameElement tf && tf.StretchText)
    {
      EditWordArtAsync(tf);
      return;
    }
    // Every other element, including text frames without StretchText, opens the shape format.
    FormatShapeAsync();
  }

  /// <summary>The spot colours of the publication, by name.</summary>
  IReadOnlyList<(string, Drasalix.Core.Ir.Color)> SpotColours() =>
    _m.Doc.Doc.SpotColors.Select(s => (s.Name, s.Color)).ToList();

  void FormatShapeOnly() => FormatShapeAsync();

  void RedrawThumbnails()
  {
    // Sets _thumbVersion to -1 and asks RefreshThumbnails for a pass with true, whereas the timer
    // handler below passes false.
    _thumbVersion = -1;
    RefreshThumbnails(true);
  }

  void UpdateThumbnails(object? sender, EventArgs e) => RefreshThumbnails(false);

  void AutosaveTick(object? sender, EventArgs e) => Autosave();

  /// <summary>Reminds the user of the trial or of a licence that runs out soon.</summary>
  void LicenceTick(object? sender, EventArgs e)
  {
    // A trial gets a reminder on every tick. A licence is reminded only when DaysLeft is 30 or
    // less, so 30 reminds and 31 does not. Other kinds say nothing.
    Drasalix.Core.Licensing.Access now = Licensing.Current();
    if (now.Kind == Drasalix.Core.Licensing.AccessKind.Trial)
      Say(now.Message + " Buy a licence under File → About → Licence.");
    else if (now.Kind == Drasalix.Core.Licensing.AccessKind.Licensed && now.DaysLeft <= 30)
      Say(now.Message + " Renew before then to keep using DrasaLix.");
  }

  /// <summary>Removes leftover update files, then checks for a new version.</summary>
  void CheckOffers(object? sender, EventArgs e)
  {
    // The cleanup task is discarded rather than awaited, so the update check starts at once.
    _ = Task.Run(() => { Updater.CleanUp(AppVersion); });
    CheckForUpdateAtStart();
  }

  void ForgetRecoveryFile()
  {
    _recoveryFile = null;
  }

  /// <summary>Resets the state and settings when a new publication is opened.</summary>
  void NewPublicationReset()
  {
    // Clears the painter, leaves link mode, returns to the select tool, forgets ignored checker
    // items, and then reloads the print settings.
    _painter = null;
    // LinkWatcher is removed only while _linkFrom is set, so the unsubscribe is tied to leaving
    // link mode.
    if (_linkFrom != null)
    {
      _linkFrom = null;
      _m.Changed -= LinkWatcher;
    }
    // Tool is assigned only when it differs from Select.
    if (_m.Tool != Tool.Select) _m.Tool = Tool.Select;
    _checkerIgnored.Clear();
    LoadPrintSettings();
  }
}
