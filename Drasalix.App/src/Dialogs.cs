/*
 * Builds the application's small modal dialogs in code with Avalonia controls. Each public method
 * builds a window, lays out labelled rows with Row and a right-aligned button strip with Buttons,
 * awaits ShowDialog on the owner, and then returns a local result. Only OK or a remove button sets
 * that result, so Cancel or closing the window gives null. Measurement dialogs keep sizes in EMU
 * (914400 per inch) and show them in inches; Inch and Emu convert in each direction. RecipientList
 * returns nothing and instead writes the inclusion flags back into the MergeSource it was given,
 * but only on OK.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Color = Drasalix.Core.Ir.Color;

namespace Drasalix.App;

// Small modal forms, built in code.
public static class Dialogs
{
    // Standard page sizes offered by Page Setup (name, width in inches, height in inches).
    public static readonly (string Name, double W, double H)[] PageSizes =
    {
        ("Letter (8.5 × 11 in)", 8.5, 11.0),
        ("Legal (8.5 × 14 in)", 8.5, 14.0),
        ("Tabloid (11 × 17 in)", 11.0, 17.0),
        ("A4 (210 × 297 mm)", 8.2677, 11.6929),
        ("A5 (148 × 210 mm)", 5.8268, 8.2677),
        ("A3 (297 × 420 mm)", 11.6929, 16.5354),
        ("Half Letter (5.5 × 8.5 in)", 5.5, 8.5),
        ("Postcard (4 × 6 in)", 4.0, 6.0),
        ("Business card (3.5 × 2 in)", 3.5, 2.0),
    };

    /// <summary>
    /// Every dialog except RecipientList starts from this window. The height follows the content,
    /// so callers choose only the title and width, and the user cannot resize it.
    /// </summary>
    internal static Window Make(string title, double width) => new()
    {
        Title = title, Width = width, SizeToContent = SizeToContent.Height, CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
    };

    /// <summary>
    /// The label column is a fixed 120 wide so rows stacked in one dialog line up. The control is
    /// added last, so the DockPanel's last-child fill gives it the rest of the row's width.
    /// </summary>
    static Control Row(string label, Control c)
    {
        var d = new DockPanel { Margin = new Thickness(0, 3) };
        var l = new TextBlock { Text = label, Width = 120, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        d.Children.Add(l);
        d.Children.Add(c);
        return d;
    }

    /// <summary>
    /// Buttons appear left to right in argument order, pushed to the right edge. The 14-unit top
    /// margin separates them from the fields above.
    /// </summary>
    internal static StackPanel Buttons(params Button[] b)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 14, 0, 0),
        };
        foreach (var button in b) panel.Children.Add(button);
        return panel;
    }

    /// <summary>
    /// Takes a fraction from 0 to 1 and shows it as a whole percent. Callers divide by 100 to get
    /// the fraction back. Math.Round uses round-half-to-even, so 0.425 becomes 42, not 43.
    /// </summary>
    internal static NumericUpDown Pct(double v)
    {
        var n = new NumericUpDown { Minimum = 0, Maximum = 100, Increment = 5, FormatString = "0", Value = (decimal)Math.Round(v * 100) };
        n.Width = 64;
        n.ShowButtonSpinner = false;
        n.HorizontalContentAlignment = HorizontalAlignment.Center;
        return n;
    }

    /// <summary>
    /// Converts EMU to inches at 914400 per inch and rounds to three places. For example, 457200
    /// EMU shows as 0.5. Steps are one eighth of an inch, and the box stops at 240 inches.
    /// </summary>
    internal static NumericUpDown Inch(long emu, decimal min = 0m)
    {
        var n = new NumericUpDown
        {
            Minimum = min, Maximum = 240, Increment = 0.125m, FormatString = "0.###",
            Value = Math.Round((decimal)emu / 914400m, 3),
        };
        n.Width = 150;
        return n;
    }

    /// <summary>
    /// Whole-number box from 1 up to max, for counts such as records across or down.
    /// </summary>
    internal static NumericUpDown Whole(int v, int max)
    {
        var n = new NumericUpDown { Minimum = 1, Maximum = max, Increment = 1, FormatString = "0", Value = v };
        n.Width = 150;
        return n;
    }

    /// <summary>
    /// Inverse of Inch. A null box or an empty value gives 0. For example, 0.125 in becomes
    /// Math.Round(0.125 × 914400) = 114300 EMU.
    /// </summary>
    internal static long Emu(NumericUpDown? b) => (long)Math.Round((double)(b?.Value ?? 0) * Units.EmuPerInch);

    // One row of text cells, one per value; `header` sets the row in semibold.
    internal static Control MergeRow(IEnumerable<string> values, bool header)
    {
        // Each cell is a fixed 150 wide with ellipsis trimming. This lets the header row and every
        // record row built here line up column by column.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var v in values)
            panel.Children.Add(new TextBlock
            {
                Text = v, Width = 150, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                FontWeight = header ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal,
                Margin = new Thickness(0, 0, 6, 0),
            });
        return panel;
    }

    /// <summary>
    /// Shows every record of src with a checkbox and narrows the list with a search box. Ticks go
    /// into a private copy of the flags. They are copied into src.Included only when OK is pressed,
    /// so Cancel leaves src unchanged.
    /// </summary>
    public static async Task RecipientList(Window owner, MergeSource src)
    {
        var dlg = new Window
        {
            Title = "Mail Merge Recipients", Width = 860, Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // The copy is indexed like src.Records, so src.Included must hold one flag for each
        // record.
        var included = src.Included.ToList();
        var list = new ListBox();
        var search = new TextBox { Width = 240, PlaceholderText = "Search…" };
        // Rebuilds every row from scratch on each call. Records hidden by the search keep their
        // ticks, because the flags live in included and not in the checkboxes.
        void Refresh()
        {
            string q = search.Text?.Trim() ?? "";
            var items = new List<Control>();
            for (int i = 0; i < src.Records.Count; i++)
            {
                // A record stays in the list when any of its values contains the trimmed query,
                // ignoring case. For example, "smi" matches "Smith". An empty query shows every
                // record.
                if (q.Length > 0 && !src.Records[i].Any(v => v.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
                // A for-loop variable is shared by every iteration. Without this per-iteration
                // copy, each checkbox handler would see the final value of i.
                int idx = i;
                var cb = new CheckBox { IsChecked = included[idx], Width = 34, MinHeight = 0 };
                cb.IsCheckedChanged += (_, _) => included[idx] = cb.IsChecked == true;
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(cb);
                row.Children.Add(MergeRow(src.Records[idx], false));
                items.Add(row);
            }
            list.ItemsSource = items;
        }
        search.TextChanged += (_, _) => Refresh();
        Refresh();

        // Line the checkboxes and titles up under the header row.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 4) };
        header.Children.Add(new Border { Width = 34 });
        header.Children.Add(MergeRow(src.Fields, true));

        bool ok = false;
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The title reads like "list.xlsx — Sheet1: 12 recipients". The sheet part is added only
        // when src.Sheet is set. The count is every record, not only the included or visible ones.
        var title = new TextBlock
        {
            Text = Path.GetFileName(src.Path) + (src.Sheet != null ? " — " + src.Sheet : "") + $": {src.Records.Count} recipients",
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(search, Dock.Right);
        top.Children.Add(search);
        top.Children.Add(title);
        var foot = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Select All and Clear All change every flag, including those of records hidden by the
        // search. They then call Refresh so the visible checkboxes match.
        left.Children.Add(Ui.Btn("Select All", () => { for (int i = 0; i < included.Count; i++) included[i] = true; Refresh(); }));
        left.Children.Add(Ui.Btn("Clear All", () => { for (int i = 0; i < included.Count; i++) included[i] = false; Refresh(); }));
        // Only OK sets ok. Cancel and closing the window both leave it false, so nothing is
        // written back.
        var actions = Buttons(Ui.Btn("OK", () => { ok = true; dlg.Close(); }, width: 80), Ui.Btn("Cancel", () => dlg.Close(), width: 80));
        actions.Margin = new Thickness(0);
        DockPanel.SetDock(left, Dock.Left);
        foot.Children.Add(left);
        foot.Children.Add(actions);

        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(header);
        panel.Children.Add(foot);
        // The list sits in a scroll viewer with horizontal scrolling, because many 150-wide
        // columns can be wider than the 860-wide window. It is added last so it fills the space
        // between the top and foot bars.
        var scroll = new ScrollViewer { Content = list, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        panel.Children.Add(scroll);
        dlg.Content = panel;
        await dlg.ShowDialog(owner);
        // Copies the edited flags into src in place, position by position.
        if (ok) for (int i = 0; i < included.Count; i++) src.Included[i] = included[i];
    }

    // Spot Colours: the inks a drawing can use on their own, each with the colour it shows as on
    // screen and its CMYK stand-in. Returns null on Cancel. The colour conversion comes from the
    // caller.
    public static async Task<List<SpotColor>?> SpotColors(Window owner, IReadOnlyList<SpotColor> current,
        Func<Color, (double C, double M, double Y, double K)> cmykOf, List<SpotColor>? library = null)
    {
        // Stays null unless Ok passes its checks, which makes Cancel and closing the window return
        // null.
        List<SpotColor>? result = null;
        var dlg = Make("Spot Colours", 760);
        var rows = new StackPanel { Spacing = 4 };
        // One tuple per row, in the same order as the rows. The colour is read through a getter
        // because a swatch click replaces the row's captured colour after the tuple is made.
        var entries = new List<(TextBox name, Func<Color> colour,
            NumericUpDown c, NumericUpDown m, NumericUpDown y, NumericUpDown k)>();

        // Builds one editable row for a spot colour and appends it to both rows and entries. The
        // initial list, the Add button and the saved-colours menu all go through this method.
        void Add(SpotColor s)
        {
            const double w = 28, h = 22;
            // This local is shared by the click handler and the entry's getter. A newly picked
            // colour is therefore what OK reads through entry.colour().
            var colour = s.Color;
            var swatch = new Border
            {
                Width = w, Height = h, Background = Ui.Brush(colour),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(swatch, "Click to change the colour as it shows on screen");
            var name = new TextBox { Text = s.Name, Width = 160, PlaceholderText = "Ink name, e.g. PANTONE 300 C" };
            var cN = Pct(s.C); var mN = Pct(s.M); var yN = Pct(s.Y); var kN = Pct(s.K);
            swatch.PointerPressed += async (_, _) =>
            {
                // A null pick means the picker was cancelled, and the row keeps its colour and
                // CMYK values.
                var picked = await Ui.PickCustomColor(dlg, colour);
                if (picked == null) return;
                colour = picked.Value;
                swatch.Background = Ui.Brush(colour);
                // A colour picker cannot say what a printer should mix, so a new colour fills in
                // the caller's CMYK conversion and the user can still correct any of it.
                var (cc, cm, cy, ck) = cmykOf(colour);
                // cmykOf returns fractions from 0 to 1, which are rounded to whole percents for
                // the boxes. For example, 0.87 becomes 87.
                cN.Value = (decimal)Math.Round(cc * 100); mN.Value = (decimal)Math.Round(cm * 100);
                yN.Value = (decimal)Math.Round(cy * 100); kN.Value = (decimal)Math.Round(ck * 100);
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(swatch);
            row.Children.Add(name);
            foreach (var (lbl, n) in new[] { ("C", cN), ("M", mN), ("Y", yN), ("K", kN) })
            {
                row.Children.Add(new TextBlock { Text = lbl, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
                row.Children.Add(n);
            }
            // The same tuple value is stored in entries and captured by Remove. entries.Remove
            // then finds it by tuple equality, which compares the same control and delegate
            // references.
            var entry = (name, (Func<Color>)(() => colour), cN, mN, yN, kN);
            // Removing takes the row out of both the layout and entries, so OK no longer sees it.
            row.Children.Add(Ui.Btn("Remove", () => { rows.Children.Remove(row); entries.Remove(entry); }, width: 70));
            rows.Children.Add(row);
            entries.Add(entry);
        }
        foreach (var s in current) Add(s);

        var note = new TextBlock
        {
            Text = "A spot colour is an ink the print shop mixes (PANTONE and the like). Give it a name, pick the colour it "
                + "shows as on screen, and set the process (CMYK) inks that stand in for it when it cannot be printed as itself. "
                + "Fill or outline an object with exactly this colour (it is in every colour drop-down under Spot Colours) and the "
                + "commercial printer PDF puts it on its own plate.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            Foreground = Brushes.Gray, FontSize = 12,
        };
        // Holds the "My saved colours" button once it exists, so the saved-colours menu opens next
        // to it.
        Control? dlgSavedAnchor = null;
        var problem = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0), IsVisible = false };
        // Names the new row "Spot n", starting n at the row count plus one and stepping past any
        // name already used, ignoring case. For example, with rows "Spot 3" and "Ink", n starts at
        // 3, which is taken, so the new row is "Spot 4".
        var add = Ui.Btn("Add Spot Colour", () =>
        {
            // A name that is already taken gets its own number, so adding twice does not land on top of yourself.
            var taken = entries.Select(e => e.name.Text?.Trim() ?? "").ToList();
            int n = entries.Count + 1;
            while (taken.Contains($"Spot {n}", StringComparer.OrdinalIgnoreCase)) n++;
            // A colour nobody has used yet, so the new swatch is not a duplicate of the last one.
            var used = entries.Select(e => e.colour()).ToHashSet();
            // Takes the first colour in this fixed list that no row uses yet.
            var colour = new[] { new Color(0x1D, 0x5F, 0xB4, 255), new Color(0xC8, 0x10, 0x2E, 255),
                new Color(0x00, 0x8A, 0x4C, 255), new Color(0xF2, 0xA9, 0x00, 255), new Color(0x6A, 0x2C, 0x91, 255),
                new Color(0x00, 0x9C, 0xBD, 255), new Color(0x55, 0x55, 0x55, 255) }.FirstOrDefault(c => !used.Contains(c));
            // When every listed colour is in use, FirstOrDefault gives the default value. A colour
            // is then derived from the row count: with 8 rows, b = 56, giving (56, 199, 128).
            if (colour == default) { byte b = (byte)(entries.Count * 7 % 256); colour = new Color(b, (byte)(255 - b), 128, 255); }
            // The new row's CMYK values come from the caller's conversion, just as they do after a
            // swatch is picked.
            var (c, m, y, k) = cmykOf(colour);
            Add(new SpotColor { Name = $"Spot {n}", Color = colour, C = c, M = m, Y = y, K = k });
            // A new row clears any earlier validation message.
            problem.IsVisible = false;
        }, null, 130);
        // Reuse an ink saved before, rather than typing its CMYK again.
        var saved = Ui.Btn("My saved colours ▾", () => ShowSavedMenu(), "Spot colours you have saved before, to add to this publication", 150);
        dlgSavedAnchor = saved;
        // ShowSavedMenu reads whatever library holds when the menu is opened.
        saved.IsVisible = library is not null && library.Count > 0;

        // Rebuilds the menu from the library each time it opens. A saved ink whose name already
        // appears in a row (trimmed, ignoring case) is shown as disabled and marked. A submenu
        // lists each saved ink so it can be forgotten.
        void ShowSavedMenu()
        {
            if (library is null || library.Count == 0) return;
            var menu = new ContextMenu();
            var items = new List<object>();
            // Loops over a copy of the library. Forget handlers change the library itself, and the
            // menu is built from the copy.
            foreach (var s in library.ToList())
            {
                var item = s;
                bool dup = entries.Any(e => string.Equals(e.name.Text?.Trim(), item.Name, StringComparison.OrdinalIgnoreCase));
                var row = new MenuItem { Header = dup ? item.Name + "  (already here)" : item.Name, IsEnabled = !dup };
                // Adds a new SpotColor with the saved values. Editing the row afterwards does not
                // touch the library item.
                row.Click += (_, _) => Add(new SpotColor { Name = item.Name, Color = item.Color, C = item.C, M = item.M, Y = item.Y, K = item.K });
                items.Add(row);
            }
            var forget = new MenuItem { Header = "Forget a saved colour" };
            var fm = new List<object>();
            foreach (var s in library.ToList())
            {
                var item = s;
                var row = new MenuItem { Header = item.Name };
                // Removes every saved ink with that name, ignoring case, straight from the
                // caller's library list. This happens at once, even if the dialog is later
                // cancelled. The open menu is not rebuilt; the next opening shows the change.
                row.Click += (_, _) => library.RemoveAll(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                fm.Add(row);
            }
            forget.ItemsSource = fm;
            items.Add(new Separator()); items.Add(forget);
            menu.ItemsSource = items;
            menu.Open(dlgSavedAnchor);
        }

        // Checks names first, then colours. It shows the first problem found and leaves the dialog
        // open. Blank names count as "Spot", so two blank names are reported as a duplicate
        // "Spot". Colours are compared with Color's own equality.
        void Ok()
        {
            // Unique names and no two inks that look the same on screen.
            var dupName = entries.Select(e => string.IsNullOrWhiteSpace(e.name.Text) ? "Spot" : e.name.Text.Trim())
                .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            var dupColour = entries.Select(e => e.colour()).GroupBy(c => c).FirstOrDefault(g => g.Count() > 1);
            if (dupName != null) { problem.Text = "Two inks are called \"" + dupName.Key + "\". Give each ink its own name."; problem.IsVisible = true; return; }
            if (dupColour != null) { problem.Text = "Two inks have the same colour on screen, so they could not be told apart. Pick a different colour for one of them."; problem.IsVisible = true; return; }
            // Turns each row into a SpotColor, with percents divided back into fractions. An empty
            // box counts as 0, and a blank name becomes "Spot", as in the check above.
            result = entries.Select(e => new SpotColor
            {
                Name = string.IsNullOrWhiteSpace(e.name.Text) ? "Spot" : e.name.Text.Trim(),
                Color = e.colour(),
                C = (double)(e.c.Value ?? 0) / 100, M = (double)(e.m.Value ?? 0) / 100,
                Y = (double)(e.y.Value ?? 0) / 100, K = (double)(e.k.Value ?? 0) / 100,
            }).ToList();
            dlg.Close();
        }

        var controls = new StackPanel { Margin = new Thickness(18) };
        controls.Children.Add(note);
        controls.Children.Add(rows);
        controls.Children.Add(problem);
        var addBar = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Orientation = Orientation.Horizontal, Spacing = 8 };
        addBar.Children.Add(add);
        addBar.Children.Add(saved);
        controls.Children.Add(addBar);
        // OK runs the validation; Cancel closes with result still null.
        controls.Children.Add(Buttons(Ui.Btn("OK", Ok, width: 80), Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        dlg.Content = controls;
        await dlg.ShowDialog(owner);
        return result;
    }

    // New Template / Edit Template details: the name a template is listed under, the category it
    // sits in, and a description of what it is for and when to use it. Returns null on Cancel,
    // otherwise the new name, category and description (blank description is allowed).
    public static async Task<(string Name, string Category, string? Description)?> TemplateDetails(
        Window owner, string title, string? name, IReadOnlyList<string>? categories, string? category,
        bool askDescription)
    {
        (string, string, string?)? result = null;
        // Each field appears only when its argument asks for it. A null name hides the name box,
        // null categories hide the category box, and askDescription controls the description.
        var dlg = Make(title, 460);
        var nameBox = new TextBox { Text = name ?? "" };
        // The combo box is editable, so the user can type a category that is not in the list as
        // well as pick one.
        var catBox = new ComboBox
        {
            ItemsSource = (categories ?? Array.Empty<string>()).ToList(), IsEditable = true, Text = category ?? "",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var desc = new TextBox { PlaceholderText = "What it is for (optional)", AcceptsReturn = true, Height = 60 };
        var body = new StackPanel { Margin = new Thickness(18) };
        if (name != null) body.Children.Add(Row("Name", nameBox));
        if (categories != null) body.Children.Add(Row("Category", catBox));
        if (askDescription) body.Children.Add(Row("Description", desc));
        void Ok()
        {
            // The category comes from the typed text and falls back to the selected item. A name
            // is required only when the name field is shown. Otherwise an empty name is returned.
            string n = (nameBox.Text ?? "").Trim();
            string category = (catBox.Text ?? (catBox.SelectedItem as string) ?? "").Trim();
            if (name != null && n.Length == 0) return;
            // The description is null when it was not asked for and may be an empty string when it
            // was.
            result = (n, category, askDescription ? (desc.Text ?? "").Trim() : null);
            dlg.Close();
        }
        body.Children.Add(Buttons(Ui.Btn("OK", Ok, width: 80), Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        // Enter in the name box submits through the same checks as OK.
        nameBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Ok(); };
        dlg.Content = body;
        // Focus goes to the first field shown: the name box, or the category box when there is no
        // name.
        dlg.Opened += (_, _) => (name != null ? (Control)nameBox : catBox).Focus();
        await dlg.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Returns the tab stops in inches, sorted with duplicates removed. An empty box returns an
    /// empty list rather than null. Null means Cancel.
    /// </summary>
    public static async Task<List<double>?> Tabs(Window owner, IEnumerable<double> current)
    {
        List<double>? result = null;
        var dlg = Make("Tabs", 420);
        // Current stops are written with the invariant culture and up to three decimals, so the
        // text parses back the same way in Ok. For example, 2.5 is written as "2.5".
        var box = new TextBox { Text = string.Join(", ", current.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))),
            PlaceholderText = "for example: 1, 2.5, 4" };
        var note = new TextBlock
        {
            Text = "Tab stop positions in inches, measured from the left edge of the text box. "
                 + "Leave empty for a stop every half inch.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Foreground = Brushes.Gray, FontSize = 12,
        };
        void Ok()
        {
            // Splits on commas, semicolons and spaces. Unparsable tokens become -1 and are
            // dropped, along with anything at or below 0 or at or above 60. For example, "4, 1;1 x
            // 2.5" gives 4, 1, 1, -1 and 2.5, which become [1, 2.5, 4].
            result = (box.Text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : -1)
                .Where(v => v > 0 && v < 60).Distinct().OrderBy(v => v).ToList();
            dlg.Close();
        }
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Ok(); };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(note);
        body.Children.Add(Row("Tab stops (in)", box));
        // Clear All only empties the box. OK is still needed to return the empty list.
        body.Children.Add(Buttons(Ui.Btn("Clear All", () => box.Text = "", width: 90),
            Ui.Btn("OK", Ok, width: 80), Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        dlg.Content = body;
        dlg.Opened += (_, _) => box.Focus();
        await dlg.ShowDialog(owner);
        return result;
    }

    // Hyperlink: the address a small text selection should open, or "remove". Returns null when
    // the user cancels; otherwise the link's address and, when it was asked for, the text to show.
    public static async Task<(string Address, string? Text, bool Remove)?> Hyperlink(
        Window owner, string? address, bool askText, bool canRemove)
    {
        (string, string?, bool)? result = null;
        // The title depends on canRemove, which also controls whether the Remove Link button is
        // shown.
        var dlg = Make(canRemove ? "Edit Hyperlink" : "Insert Hyperlink", 460);
        var text = new TextBox { PlaceholderText = "Text to show" };
        var addr = new TextBox { Text = address, PlaceholderText = "www.example.org  or  name@example.org" };
        // Enter in the address box submits. Ok is a local function, so it can be used before its
        // declaration.
        addr.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Ok(); };
        void Ok()
        {
            // The address is trimmed and may be empty. The text is null when it was not asked for.
            result = ((addr.Text ?? "").Trim(), askText ? (text.Text ?? "").Trim() : null, false);
            dlg.Close();
        }
        var body = new StackPanel { Margin = new Thickness(18) };
        if (askText) body.Children.Add(Row("Text to show", text));
        body.Children.Add(Row("Address", addr));
        var buttons = new List<Button>();
        // Remove returns an empty address with Remove set to true. Callers should check Remove
        // before using Address.
        if (canRemove) buttons.Add(Ui.Btn("Remove Link", () => { result = ("", null, true); dlg.Close(); }, width: 100));
        buttons.Add(Ui.Btn("OK", Ok, width: 80));
        buttons.Add(Ui.Btn("Cancel", () => dlg.Close(), width: 80));
        body.Children.Add(Buttons(buttons.ToArray()));
        dlg.Content = body;
        // Focus starts on the first field shown.
        dlg.Opened += (_, _) => (askText ? text : (Control)addr).Focus();
        await dlg.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Takes and returns the page size in EMU. The boxes show inches with a 0.5-inch minimum. Null
    /// means Cancel.
    /// </summary>
    public static async Task<(long W, long H)?> PageSetup(Window owner, long w, long h)
    {
        (long, long)? result = null;
        var dlg = Make("Page Setup", 420);
        var presets = new ComboBox
        {
            ItemsSource = PageSizes.Select(p => p.Name).Append("Custom").ToList(), Width = 250,
        };
        var wBox = new NumericUpDown { Minimum = 0.5m, Maximum = 240, Increment = 0.25m, FormatString = "0.###",
            Value = Math.Round((decimal)w / 914400, 3), Width = 150 };
        var hBox = new NumericUpDown { Minimum = 0.5m, Maximum = 240, Increment = 0.25m, FormatString = "0.###",
            Value = Math.Round((decimal)h / 914400, 3), Width = 150 };
        // A page wider than it is tall starts as Landscape. A square page counts as Portrait.
        var orient = new ComboBox { ItemsSource = new[] { "Portrait", "Landscape" }, SelectedIndex = w > h ? 1 : 0, Width = 150 };
        // Matches a preset without regard to orientation. The short side is compared with the
        // preset's W and the long side with its H, each within 9144 EMU (0.01 in). For example, an
        // 11 × 8.5 in page (10058400 × 7772400) matches Letter, with Landscape selected.
        int match = Array.FindIndex(PageSizes, p => Math.Abs(p.W * Units.EmuPerInch - Math.Min(w, h)) < 9144 && Math.Abs(p.H * Units.EmuPerInch - Math.Max(w, h)) < 9144);
        // No match selects "Custom", which is the entry after the last preset.
        presets.SelectedIndex = match >= 0 ? match : PageSizes.Length;
        presets.SelectionChanged += (_, _) =>
        {
            // Choosing Custom, or having no selection, leaves the boxes as they are.
            if (presets.SelectedIndex < 0 || presets.SelectedIndex >= PageSizes.Length) return;
            var p = PageSizes[presets.SelectedIndex];
            bool land = orient.SelectedIndex == 1;
            // A preset fills the boxes in the current orientation, swapping W and H when Landscape
            // is selected.
            wBox.Value = (decimal)(land ? p.H : p.W);
            hBox.Value = (decimal)(land ? p.W : p.H);
        };
        orient.SelectionChanged += (_, _) =>
        {
            // Switching orientation swaps the two boxes when they do not already match it.
            var (bw, bh) = (wBox.Value, hBox.Value);
            bool land = orient.SelectedIndex == 1;
            // For example, 8.5 × 11 with Landscape chosen becomes 11 × 8.5. A page that is already
            // wider than tall is left unchanged.
            if (land ? bw < bh : bw > bh) (wBox.Value, hBox.Value) = (bh, bw);
        };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(Row("Page size", presets));
        body.Children.Add(Row("Orientation", orient));
        body.Children.Add(Row("Width (in)", wBox));
        body.Children.Add(Row("Height (in)", hBox));
        body.Children.Add(new TextBlock { Text = "Objects keep their positions; check the layout after a size change.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0) });
        var ok = Ui.Btn("OK", () =>
        {
            // An empty box falls back to Letter's 8.5 × 11 inches.
            long nw = (long)Math.Round((double)(wBox.Value ?? 8.5m) * Units.EmuPerInch);
            long nh = (long)Math.Round((double)(hBox.Value ?? 11) * Units.EmuPerInch);
            result = (nw, nh); dlg.Close();
        }, width: 80);
        body.Children.Add(Buttons(ok, Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        dlg.Content = body;
        await dlg.ShowDialog(owner);
        return result;
    }

    // Catalogue Area: the record grid, its gaps and the area it occupies. Returns null on Cancel;
    // Removed is true when the area is being taken away rather than edited.
    public static async Task<(CatalogueArea? Area, bool Removed)?> CatalogueArea(Window owner, CatalogueArea start, bool canRemove)
    {
        (CatalogueArea?, bool)? result = null;
        var dlg = Make("Catalogue Area", 440);
        // Across runs from 1 to 20 and down from 1 to 50. Gaps and position start at 0, and the
        // area's size has a 0.25-inch minimum.
        var across = Whole(start.Across, 20);
        var down = Whole(start.Down, 50);
        var gapX = Inch(start.GapX);
        var gapY = Inch(start.GapY);
        var x = Inch(start.Area.X);
        var y = Inch(start.Area.Y);
        var w = Inch(start.Area.Width, 0.25m);
        var h = Inch(start.Area.Height, 0.25m);
        var info = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0) };

        // Copies start with only the edited fields replaced, so any other properties of start
        // carry through. Each call gives a fresh value from the current boxes.
        CatalogueArea Built()
        {
            return start with
            {
                Area = new RectEmu(Emu(x), Emu(y), Emu(w), Emu(h)),
                Across = (int)(across.Value ?? 1), Down = (int)(down.Value ?? 1),
                GapX = Emu(gapX), GapY = Emu(gapY),
            };
        }
        // Describes the grid that the current boxes would give. Cell sizes come from the built
        // area in EMU and are shown in inches. The wording switches to a warning when IsValid is
        // false.
        void Update()
        {
            var c = Built();
            info.Text = c.IsValid
                ? $"{c.PerPage} record{(c.PerPage == 1 ? "" : "s")} per page. Each cell is {c.CellWidth / 914400.0:0.##} × {c.CellHeight / 914400.0:0.##} in. "
                  + "Design the top-left cell: put «fields» and a picture field in it; it repeats for every record."
                : "The cells would be too small: use fewer cells across or down, smaller gaps, or a bigger area.";
        }
        // Any change in any box updates the description right away, before OK is pressed.
        foreach (var n in new[] { across, down, gapX, gapY, x, y, w, h })
            n.ValueChanged += (_, _) => Update();
        Update();

        var ok = Ui.Btn("OK", () =>
        {
            var c = Built();
            // OK does nothing while the grid is invalid, so the dialog stays open with the warning
            // showing.
            if (!c.IsValid) return;
            result = (c, false); dlg.Close();
        }, width: 80);
        var buttons = canRemove
            ? Buttons(ok, Ui.Btn("Remove Area", () => { result = (null, true); dlg.Close(); }, width: 110), Ui.Btn("Cancel", () => dlg.Close(), width: 80))
            : Buttons(ok, Ui.Btn("Cancel", () => dlg.Close(), width: 80));

        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(Row("Records across", across));
        body.Children.Add(Row("Records down", down));
        body.Children.Add(Row("Gap across (in)", gapX));
        body.Children.Add(Row("Gap down (in)", gapY));
        body.Children.Add(Row("Area left (in)", x));
        body.Children.Add(Row("Area top (in)", y));
        body.Children.Add(Row("Area width (in)", w));
        body.Children.Add(Row("Area height (in)", h));
        body.Children.Add(info);
        body.Children.Add(buttons);
        dlg.Content = body;
        await dlg.ShowDialog(owner);
        return result;
    }

    // Insert Table: how many rows and columns the new table has.
    public static async Task<(int Rows, int Columns)?> InsertTable(Window owner)
    {
        (int, int)? result = null;
        var dlg = Make("Insert Table", 320);
        // Rows run from 1 to 100 and columns from 1 to 40, starting at 4 rows and 3 columns. OK
        // falls back to the same defaults if a box is empty.
        var rows = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 4, Increment = 1, FormatString = "0", Width = 120 };
        var cols = new NumericUpDown { Minimum = 1, Maximum = 40, Value = 3, Increment = 1, FormatString = "0", Width = 120 };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(Row("Rows", rows));
        body.Children.Add(Row("Columns", cols));
        body.Children.Add(Buttons(Ui.Btn("OK", () => { result = ((int)(rows.Value ?? 4), (int)(cols.Value ?? 3)); dlg.Close(); }, width: 80),
            Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        dlg.Content = body;
        await dlg.ShowDialog(owner);
        return result;
    }

    // Edit WordArt Text: the object's text, to change it after the object is selected. OK returns
    // the edited text; Cancel returns null.
    public static async Task<string?> WordArtText(Window owner, string text)
    {
        string? result = null;
        var dlg = Make("Edit WordArt Text", 460);
        // Multi-line box, so Enter adds a line break instead of submitting.
        var box = new TextBox { Text = text, AcceptsReturn = true, Height = 120, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(box);
        // Empty text is allowed and returned as "", which is distinct from the null that Cancel
        // gives.
        body.Children.Add(Buttons(Ui.Btn("OK", () => { result = box.Text ?? ""; dlg.Close(); }, width: 80),
            Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        dlg.Content = body;
        // All the text is selected on opening, so typing replaces it.
        dlg.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        await dlg.ShowDialog(owner);
        return result;
    }

    // Which sheet of an .xlsx holds the records, when the workbook has more than one. Returns the
    // sheet's name; Cancel returns null.
    public static async Task<string?> ChooseSheet(Window owner, IReadOnlyList<string> sheets)
    {
        string? result = null;
        var dlg = Make("Select Table", 380);
        // The first sheet is preselected. OK with no selected item returns null, the same as
        // Cancel.
        var list = new ComboBox { ItemsSource = sheets.ToList(), SelectedIndex = 0, Width = 220 };
        var body = new StackPanel { Margin = new Thickness(18) };
        body.Children.Add(new TextBlock
        {
            Text = "This workbook has several sheets. Which one holds your list?",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
        });
        body.Children.Add(Row("Sheet", list));
        body.Children.Add(new TextBlock
        {
            Text = "The first row should hold the column names (for example First Name, Address, City).",
            Foreground = Brushes.Gray, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });
        body.Children.Add(Buttons(Ui.Btn("OK", () => { result = list.SelectedItem as string; dlg.Close(); }, width: 80),
            Ui.Btn("Cancel", () => dlg.Close(), width: 80)));
        dlg.Content = body;
        await dlg.ShowDialog(owner);
        return result;
    }
}
