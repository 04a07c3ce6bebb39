/*
 * Mirrors the current selection, or the frame and paragraph under a live text caret, into numeric
 * boxes, combo boxes and colour buttons, and turns user changes back into document edits. Sync
 * reads the model and fills the controls with _syncing set, so the change handlers wired in the
 * constructor return early instead of writing the refreshed values back as edits. Handlers convert
 * the displayed units (inches, points, percent) into EMU or opacity before calling Operations,
 * Doc.Edit or the text session. Sync also shows or hides each section by selection count, element
 * kinds and whether a text session is alive.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Color = Drasalix.Core.Ir.Color;
using DashStyle = Drasalix.Core.Ir.DashStyle;

namespace Drasalix.App;

/// <summary>The properties panel: geometry for objects, frame/paragraph settings for text. Every
/// change goes through the editor's Operations — undoable, saved to the deck file.</summary>
public sealed class PropertiesPanel : StackPanel
{
    readonly AppModel _m;

    /// <summary>Opens the full Format Shape / Format Text dialog (the Options… automation).</summary>
    public Action? OpenFormat { get; set; }

    /// <summary>
    /// Bounds are edited in inches; position may go down to -100 so objects can sit off the page,
    /// while width and height stop at 0.01.
    /// </summary>
    readonly NumericUpDown _x = Num(), _y = Num(), _w = Num(0.01), _h = Num(0.01),
        _rot = new() { Minimum = -360, Maximum = 360, Increment = 1, FormatString = "0.#", Width = 150 };
    readonly NumericUpDown _cols = new() { Minimum = 1, Maximum = 63, Increment = 1, FormatString = "0", Width = 150 };
    /// <summary>
    /// The item order must match the VerticalAlign values, because the handler and Sync cast
    /// between the index and the enum.
    /// </summary>
    readonly ComboBox _valign = new() { ItemsSource = new[] { "Top", "Middle", "Bottom" }, Width = 150 };
    /// <summary>
    /// Paragraph values are in points; both indents allow negatives down to -1000, such as a first
    /// line that hangs left of the left indent.
    /// </summary>
    readonly NumericUpDown _before = NumPt(), _after = NumPt(), _indL = NumPt(-1000), _indF = NumPt(-1000);
    /// <summary>
    /// Line spacing is a multiplier of 0.5 to 5, not a point value.
    /// </summary>
    readonly NumericUpDown _spacing = new() { Minimum = (decimal)0.5, Maximum = 5, Increment = (decimal)0.1, FormatString = "0.##", Width = 150 };
    /// <summary>
    /// Sync sets the visibility of each of these sections on every refresh.
    /// </summary>
    readonly StackPanel _objectBox, _textBox, _paraBox, _fillLineBox, _wrapBox;
    /// <summary>
    /// The index is cast to and from WrapMode, so the item order must match that enum.
    /// </summary>
    readonly ComboBox _wrap = new() { ItemsSource = new[] { "None", "Around", "Top and bottom" }, Width = 150 };
    readonly NumericUpDown _wrapGap = new() { Minimum = 0, Maximum = 5, Increment = (decimal)0.05, FormatString = "0.##", Width = 150 };
    readonly ColorButton _fill, _line;
    /// <summary>
    /// Shown as transparency percent; the handler stores opacity as 1 minus the percent over 100.
    /// </summary>
    readonly NumericUpDown _transparency = new() { Minimum = 0, Maximum = 100, Increment = 5, FormatString = "0'%'", Width = 150 };
    /// <summary>
    /// A weight of 0 pt makes the line handler return no stroke instead of a zero-width one.
    /// </summary>
    readonly NumericUpDown _weight = new() { Minimum = 0, Maximum = 100, Increment = (decimal)0.25, FormatString = "0.## pt", Width = 150 };
    /// <summary>
    /// The index is cast straight to DashStyle, so the item order must match that enum.
    /// </summary>
    readonly ComboBox _dash = new()
    {
        ItemsSource = new[] { "Solid", "Dash", "Square dot", "Round dot", "Dash dot", "Long dash",
            "Long dash dot", "Long dash dot dot" },
        Width = 150
    };
    readonly TextBlock _title = new() { FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// Set only while Sync runs, so setting control values there does not fire edits.
    /// </summary>
    bool _syncing;

    static NumericUpDown Num(double min = -100) => new() { Minimum = (decimal)min, Maximum = 200, Increment = (decimal)0.05, FormatString = "0.###", Width = 150 };
    static NumericUpDown NumPt(double min = 0) => new() { Minimum = (decimal)min, Maximum = 1000, Increment = 1, FormatString = "0.#", Width = 150 };

    public PropertiesPanel(AppModel m)
    {
        _m = m; Margin = new Thickness(10); Spacing = 4;
        Children.Add(_title);
        _objectBox = Section("Position and size (inches)",
            Row("Left", _x), Row("Top", _y), Row("Width", _w), Row("Height", _h),
            Row("Rotation °", _rot));
        _textBox = Section("Text box", Row("Columns", _cols), Row("Vertical align", _valign));
        _paraBox = Section("Paragraph (points)",
            Row("Space before", _before), Row("Space after", _after),
            Row("Line spacing", _spacing), Row("Left indent", _indL), Row("First line", _indF));
        // Colour picks apply at once to every selected element; allowNone lets the user clear fill
        // or line.
        _fill = Ui.ColorButton("Fill", c => Operations.SetFill(_m.Doc, _m.Selection, c), "Fill colour", allowNone: true);
        _line = Ui.ColorButton("Line", c => Operations.SetLine(_m.Doc, _m.Selection, c), "Line or border colour", allowNone: true);
        // If OpenFormat is null the button does nothing.
        var more = Ui.Btn("More fill and line options…", () => OpenFormat?.Invoke());
        more.Margin = new Thickness(0, 4, 0, 0);
        _fillLineBox = Section("Fill and line",
            Row("Fill colour", _fill), Row("Transparency", _transparency),
            Row("Line colour", _line), Row("Line weight", _weight), Row("Dash type", _dash), more);
        _wrapBox = Section("Text wrapping (text in boxes behind it)",
            Row("Wrap", _wrap), Row("Gap (inches)", _wrapGap));
        Children.Add(_objectBox);
        Children.Add(_wrapBox);
        Children.Add(_fillLineBox);
        Children.Add(_textBox);
        Children.Add(_paraBox);

        // Any of the four boxes rebuilds and writes the whole rectangle from all four values.
        foreach (var n in new[] { _x, _y, _w, _h })
            n.ValueChanged += (_, _) => ApplyBounds();
        _rot.ValueChanged += (_, _) => { if (!_syncing && _rot.Value is { } v) Operations.SetRotation(_m.Doc, [.. _m.Selection], (double)v); };
        // the slider reads as transparency, not opacity
        _transparency.ValueChanged += (_, _) => { if (_syncing) return; double op = 1 - (double)(_transparency.Value ?? 0) / 100; Operations.Format(_m.Doc, _m.Selection, "Transparency", f => { if (f != null) f.Opacity = op; return f; }, null, "transparency"); };
        // For example 1.5 in the box becomes 1.5 × EmuPerPoint EMU, rounded; at 0 the line
        // transform returns null.
        _weight.ValueChanged += (_, _) => { if (_syncing) return; long w = (long)Math.Round((double)(_weight.Value ?? 0) * Units.EmuPerPoint);
            Operations.Format(_m.Doc, _m.Selection, "Line weight", null,
                st => w > 0 ? WithLine(st, x => x.Width = w) : null, "lineweight"); };
        // Index -1 means no single dash is shown and is ignored; the chosen style goes in Dash,
        // with Dashed set to false.
        _dash.SelectionChanged += (_, _) => { if (_syncing || _dash.SelectedIndex < 0) return; var d = (DashStyle)_dash.SelectedIndex;
            Operations.Format(_m.Doc, _m.Selection, "Dash type", null, st => WithLine(st, x => { x.Dash = d; x.Dashed = false; })); };
        // Index -1 is what Sync shows when the selected elements wrap differently, so it is
        // ignored here.
        _wrap.SelectionChanged += (_, _) => { if (_syncing || _wrap.SelectedIndex < 0 || _m.Selection.Count == 0) return; Operations.SetTextWrap(_m.Doc, [.. _m.Selection], (WrapMode)_wrap.SelectedIndex); };
        // An empty gap box falls back to 0.1 inch before it is turned into EMU.
        _wrapGap.ValueChanged += (_, _) => { if (_syncing || _m.Selection.Count == 0) return; Operations.SetWrapGap(_m.Doc, [.. _m.Selection], (long)Math.Round((double)(_wrapGap.Value ?? (decimal)0.1) * Units.EmuPerInch)); };
        _cols.ValueChanged += (_, _) => FrameEdit("Columns", f => f.Columns = (int)(_cols.Value ?? 1));
        // Math.Max keeps an empty selection (-1) from becoming an out-of-range enum value.
        _valign.SelectionChanged += (_, _) => FrameEdit("Vertical alignment", f => f.VerticalAlign = (VerticalAlign)Math.Max(0, _valign.SelectedIndex));
        _before.ValueChanged += (_, _) => ParaEdit("Spacing", p => p.SpaceBefore = Emu(_before.Value));
        _after.ValueChanged += (_, _) => ParaEdit("Spacing", p => p.SpaceAfter = Emu(_after.Value));
        // Setting a multiplier clears any exact line height on the same paragraph.
        _spacing.ValueChanged += (_, _) => ParaEdit("Line spacing", p => { p.LineSpacing = (double)(_spacing.Value ?? 1); p.LineHeightExact = null; });
        _indL.ValueChanged += (_, _) => ParaEdit("Indent", p => p.IndentLeft = Emu(_indL.Value));
        _indF.ValueChanged += (_, _) => ParaEdit("Indent", p => p.IndentFirstLine = Emu(_indF.Value));
    }

    /// <summary>An outline carrying the change — pictures can have a border, so the line
    /// editors below act on images too (a line with no width is no line at all).</summary>
    static Stroke? WithLine(Stroke? st, Action<Stroke> change)
    {
        // With no outline yet, one point wide in a fixed colour is the starting line, so weight or
        // dash changes can add a border where none was.
        var a = st ?? new Stroke { Color = new Color(0x1F, 0x4E, 0x79), Width = Units.EmuPerPoint };
        change(a);
        return a;
    }

    /// <summary>
    /// Points to EMU with an empty box counted as 0; for example 12 pt becomes 12 × EmuPerPoint,
    /// rounded.
    /// </summary>
    static long Emu(decimal? pt) => (long)Math.Round((double)(pt ?? 0) * Units.EmuPerPoint);

    static StackPanel Section(string title, params Control[] rows)
    {
        var sp = new StackPanel { Spacing = 4, Margin = new Thickness(0, 6, 0, 6) };
        sp.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x44, 0x44, 0x44)) });
        foreach (var r in rows) sp.Children.Add(r);
        return sp;
    }

    /// <summary>
    /// The label docks left at a fixed 100 wide, and the control fills the rest of the row.
    /// </summary>
    static Control Row(string label, Control c)
    {
        var dp = new DockPanel();
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Width = 100 };
        DockPanel.SetDock(l, Dock.Left); dp.Children.Add(l); dp.Children.Add(c);
        return dp;
    }

    public void Sync()
    {
        _syncing = true;
        try
        {
            var sel = _m.SelectedElements.ToList();
            // The title names the element kind only for a single selection; anything not listed
            // counts as a shape.
            _title.Text = sel.Count == 0 ? (_m.ShowMaster ? "Master page" : "Page")
                : sel.Count == 1 ? sel[0] switch { TextFrameElement => "Text box", ImageElement => "Picture", TableElement => "Table", GroupElement => "Group", _ => "Shape" }
                : $"{sel.Count} objects";

            // Position and size are editable only for exactly one element, the same rule
            // ApplyBounds checks.
            _objectBox.IsVisible = sel.Count == 1;
            if (sel.Count == 1)
            {
                RectEmu b = sel[0].Bounds;
                _x.Value = In(b.X); _y.Value = In(b.Y); _w.Value = In(b.Width); _h.Value = In(b.Height);
                _rot.Value = (decimal)Math.Round(sel[0].Rotation, 1);
            }

            _wrapBox.IsVisible = sel.Count > 0 && _m.Editing == null;
            if (_wrapBox.IsVisible)
            {
                // Mixed wrap modes leave the combo blank (-1); the gap always comes from the first
                // selected element.
                _wrap.SelectedIndex = sel.All(e => e.Wrap == sel[0].Wrap) ? (int)sel[0].Wrap : -1;
                _wrapGap.Value = Math.Round(TextWrap.MarginOf(sel[0]) / (decimal)Units.EmuPerInch, 2);
            }

            // Fill and line editing is offered only outside a text session, and only for shapes,
            // text frames and pictures.
            var paintable = _m.Editing == null ? sel.Where(e => e is ShapeElement or TextFrameElement or ImageElement).ToList() : [];
            _fillLineBox.IsVisible = paintable.Count > 0;
            if (paintable.Count > 0)
            {
                var e0 = paintable[0];
                var f = Operations.FillOf(_m.Doc, e0);
                var ln = Operations.LineOf(_m.Doc, e0);
                // Pictures have no fill here, so fill and transparency are disabled when every
                // paintable element is a picture; the values come from the first paintable
                // element.
                _fill.IsEnabled = _transparency.IsEnabled = paintable.Any(e => e is not ImageElement);
                // A gradient fill shows its first stop's colour.
                _fill.Current = f is { Stops.Count: > 0 } ? f.Stops[0].Color : f?.Color;
                // For example an opacity of 0.75 shows as 25 percent.
                _transparency.Value = f == null ? 0 : (decimal)Math.Round((1 - f.Opacity) * 100);
                _line.Current = ln?.Color;
                _weight.Value = ln == null ? 0 : Math.Round(ln.Width / (decimal)Units.EmuPerPoint, 2);
                _dash.SelectedIndex = ln == null ? 0 : (int)ln.EffectiveDash;
            }

            // A live session's caret frame wins over the selection; otherwise only a single
            // selected text frame counts.
            var tf = _m.Editing is { IsAlive: true } s ? s.CaretFrame as TextFrameElement
                : sel.Count == 1 ? sel[0] as TextFrameElement : null;
            _textBox.IsVisible = tf != null;
            if (tf != null) { _cols.Value = tf.Columns; _valign.SelectedIndex = (int)tf.VerticalAlign; }

            // Outside a session, the values shown come from the first paragraph of the chain head
            // of the selected frame.
            Paragraph? p = _m.Editing is { IsAlive: true } ss ? ss.CurrentParagraph
                : tf != null ? _m.Doc.Text.HeadOf(tf).Paragraphs.FirstOrDefault() : null;
            _paraBox.IsVisible = p != null;
            if (p != null)
            {
                _before.Value = Pt(p.SpaceBefore); _after.Value = Pt(p.SpaceAfter);
                _spacing.Value = (decimal)(p.LineSpacing ?? 1);
                _indL.Value = Pt(p.IndentLeft); _indF.Value = Pt(p.IndentFirstLine);
            }
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// EMU to inches at three decimals, matching the box format; In and Pt are only used for
    /// display.
    /// </summary>
    static decimal In(long emu) => Math.Round(emu / (decimal)Units.EmuPerInch, 3);
    static decimal Pt(long emu) => Math.Round(emu / (decimal)Units.EmuPerPoint, 1);

    void ApplyBounds()
    {
        // A multi-selection has no single rectangle, so nothing is written.
        if (_syncing || _m.Selection.Count != 1) return;
        long E(decimal? v) => (long)Math.Round((double)(v ?? 0) * Units.EmuPerInch);
        // Width and height are kept at least one point so a zero box cannot collapse the element.
        var b = new RectEmu(E(_x.Value), E(_y.Value), Math.Max(Units.EmuPerPoint, E(_w.Value)), Math.Max(Units.EmuPerPoint, E(_h.Value)));
        Operations.SetBounds(_m.Doc, _m.Selection[0], b, "Position and size");
    }

    /// <summary>Changes the frame the caret is in while a text session is alive, else the
    /// selected text box; the frame is looked up again by id inside the edit.</summary>
    void FrameEdit(string name, Action<TextFrameElement> change)
    {
        // The id is taken before the edit so that the change acts on the frame the document finds,
        // not on the reference held here.
        if (_syncing) return;
        var frame = _m.Editing is { IsAlive: true } s ? s.CaretFrame as TextFrameElement
            : _m.SelectedElements.FirstOrDefault() as TextFrameElement;
        var id = frame?.Id;
        if (id == null) return;
        _m.Doc.Edit(name, () =>
        { if (_m.Doc.Find(id) is TextFrameElement f) change(f); });
    }

    void ParaEdit(string name, Action<Paragraph> change)
    {
        if (_syncing) return;
        // In a session, the session applies the change to its own paragraphs; otherwise every
        // paragraph of the selected frame's chain head is changed.
        if (_m.Editing is { IsAlive: true } s) s.FormatParagraphs(name, change);
        else if (_m.SelectedElements.FirstOrDefault() is TextFrameElement f)
        {
            // Only the head's id is kept; the head is looked up again inside the edit, as
            // FrameEdit does.
            var head = _m.Doc.Text.HeadOf(f).Id;
            _m.Doc.Edit(name, () =>
            { if (_m.Doc.Find(head) is TextFrameElement f2) foreach (var p in f2.Paragraphs) change(p); });
        }
    }
}
