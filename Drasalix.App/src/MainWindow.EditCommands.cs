/*
 * Routes the window's editing commands (right-click menus, keyboard shortcuts and menu actions) to
 * the editor model _m and to the Operations helpers that act on its document. A fresh context menu
 * is built for each right-click from the current state. It offers a spelling hit first, then
 * commands for the text being edited or the selected elements, or only Paste when neither applies.
 * Several commands end text editing first and refocus _canvas afterwards so later keys reach it.
 * Linking text boxes is a two-step mode: BeginLink records the source frame in _linkFrom and hooks
 * LinkWatcher to _m.Changed until another text box is selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Drasalix.Core;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using Drasalix.Editor;
using Drasalix.Readers;
using Drasalix.Writers;
using Color = Drasalix.Core.Ir.Color;

namespace Drasalix.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The item list is rebuilt on every call, so the menu reflects the state at the moment it
    /// opens; async commands are started with _ = and not awaited.
    /// </summary>
    Avalonia.Controls.ContextMenu ContextMenuFor(Control c)
    {
        var items = new List<object>();
        // Spelling first — right-clicking a misspelled word shows its fixes
        if (_canvas.SpellHit is { } miss && _canvas.Spell is { } spell)
        {
            // At most five suggestions come back, each shown in semi-bold above the other spelling
            // items.
            var suggestions = spell.Suggest(miss.Word.Word, 5);
            foreach (var word in suggestions)
            {
                var suggestion = Item(word, () => ReplaceMisspelling(miss, word), null, null);
                suggestion.FontWeight = FontWeight.SemiBold;
                items.Add(suggestion);
            }
            // With no suggestions a disabled placeholder keeps the section visible, so Ignore All
            // and Add to Dictionary still make sense.
            if (suggestions.Count == 0) items.Add(new MenuItem { Header = "(No suggestions)", IsEnabled = false });
            items.Add(new Separator());
            // These change only the spell checker, not the document, so the canvas is invalidated
            // to repaint its marks.
            items.Add(Item("Ignore All", () => { spell.IgnoreAll(miss.Word.Word); _canvas.InvalidateVisual(); }, null, null));
            items.Add(Item("Add to Dictionary", () => { spell.AddToDictionary(miss.Word.Word); _canvas.InvalidateVisual(); }, null, null));
            items.Add(new Separator());
        }
        if (_m.Editing != null)
        {
            items.Add(Item("Cut", () => _ = CutAsync(), null, null));
            items.Add(Item("Copy", () => _ = CopyAsync(), null, null));
            items.Add(Item("Paste", () => _ = PasteAsync(), null, null));
            items.Add(new Separator());
            items.Add(Item(_m.Editing.CurrentLink == null ? "Hyperlink…" : "Edit Hyperlink…", () => _ = HyperlinkAsync(), null, null));
            // Table items appear only when _m.CurrentCells() returns something while text is being
            // edited.
            if (_m.CurrentCells() != null)
                items.AddRange(new object[] { new Separator(),
                    Item("Insert Row Above", () => InsertTableRow(false), null, null), Item("Insert Row Below", () => InsertTableRow(true), null, null),
                    Item("Insert Column Left", () => InsertTableColumn(false), null, null), Item("Insert Column Right", () => InsertTableColumn(true), null, null),
                    new Separator(), Item("Delete Rows", DeleteTableRows, null, null), Item("Delete Columns", DeleteTableColumns, null, null),
                    new Separator(), Item("Merge Cells", MergeCells, null, null), Item("Split Cells", SplitCells, null, null) });
        }
        else if (_m.Selection.Count > 0)
        {
            items.AddRange(new object[]
            {
                Item("Cut", () => _ = CutAsync(), null, null), Item("Copy", () => _ = CopyAsync(), null, null), Item("Paste", () => _ = PasteAsync(), null, null),
                Item("Duplicate", Duplicate, null, null), Item("Delete", DeleteSelection, null, null), new Separator(),
                Item("Bring to Front", () => Order(ZOrder.BringToFront), null, null), Item("Bring Forward", () => Order(ZOrder.BringForward), null, null),
                Item("Send Backward", () => Order(ZOrder.SendBackward), null, null), Item("Send to Back", () => Order(ZOrder.SendToBack), null, null),
                new Separator(), Item("Group", Group, null, null), Item("Ungroup", Ungroup, null, null)
            });
            // The link items depend on the first selected element alone, whatever else is
            // selected.
            if (_m.SelectedElements.FirstOrDefault() is TextFrameElement)
                items.AddRange(new object[] { new Separator(), Item("Link Text Box to…", BeginLink, null, null), Item("Break Forward Link", BreakLink, null, null) });
            // Format… applies to shapes, text boxes and pictures
            if (_m.SelectedElements.Any(e => e is ShapeElement or TextFrameElement or ImageElement))
                items.AddRange(new object[] { new Separator(), Item(FormatLabel() + "…", () => _ = FormatShapeAsync(), null, null) });
        }
        else items.Add(Item("Paste", () => _ = PasteAsync(), null, null));
        return new ContextMenu { ItemsSource = items };
    }

    /// <summary>Replace one misspelled word with a suggestion, as one undoable edit.</summary>
    void ReplaceMisspelling(PageCanvas.SpellMark miss, string word)
    {
        // Resolves the mark's target again from the document: a frame target looks up HeadId and
        // starts text editing, and a cell target looks up the table and starts editing that row
        // and column. If the element is gone, the session is null and nothing happens.
        TextSession? session = miss.Target is FrameTarget f ? (_m.Doc.Find(f.HeadId) as TextFrameElement) is { } tf ? _m.BeginTextEditing(tf) : null
                                                            : miss.Target is CellTarget ct && (_m.Doc.Find(ct.TableId) as TableElement) is { } te ? _m.BeginCellEditing(te, ct.Row, ct.Col) : null;
        if (session == null) return;
        var a = new TextPos(miss.Para, miss.Word.Start);
        var b = new TextPos(miss.Para, miss.Word.Start + miss.Word.Length);
        // Only act if the word is still there, unchanged – then select it and type over it as a single edit.
        if (TextModel.GetText(session.Story, a, b) != miss.Word.Word) return;
        // The first call places the caret at the word start, and the second extends the selection
        // to its end, so Type replaces exactly the word.
        session.SetCaret(a, false);
        session.SetCaret(b, true);
        session.Type(word);
        // Breaking coalescing keeps this replacement a separate undo step from whatever is typed
        // next.
        _m.Doc.BreakCoalescing();
        _m.Notify();
        _canvas.Focus();
    }

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Meta is treated like Control so the same shortcuts work with the Command key.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // The backstage needs the keys while it is open – Esc closes it rather than clearing the selection.
        if (_backstage.IsVisible)
        {
            if (e.Key == Key.Escape) { HideBackstage(); e.Handled = true; }
            return;
        }
        // F1 opens the guide
        if (e.Key == Key.F1) { ShowGuide(null); e.Handled = true; return; }
        // Esc drops the Format Painter and returns to the Select tool
        if (!ctrl && e.Key == Key.Escape && _painter != null) { _painter = null; Sync(); }
        // The painter branch above does not mark the key handled, so one Esc both drops the
        // painter and resets the tool.
        if (!ctrl && e.Key == Key.Escape && _m.Tool != Tool.Select) { SetTool(Tool.Select); e.Handled = true; }
        // Page Up/Down step pages – but only while no text is being edited
        if (!ctrl && e.Key is Key.PageUp or Key.PageDown && _m.Editing == null) { _m.GoToPage(_m.PageIndex + (e.Key == Key.PageDown ? 1 : -1)); e.Handled = true; return; }
        // Everything below needs Control or Meta.
        if (!ctrl) return;
        var focus = FocusManager?.GetFocusedElement();
        // A text box keeps its own clipboard, select-all and undo keys
        bool typing = focus is TextBox && e.Key is Key.A or Key.C or Key.V or Key.X or Key.Y or Key.Z;
        if (typing) return;
        switch (e.Key)
        {
            case Key.Z: if (shift) Redo(); else Undo(); break;
            case Key.Y: Redo(); break;
            case Key.C: _ = CopyAsync(); break;
            case Key.X: _ = CutAsync(); break;
            case Key.V: _ = PasteAsync(); break;
            case Key.A: SelectAll(); break;
            case Key.D: Duplicate(); break;
            case Key.S: _ = SaveAsync(shift); break;
            case Key.O: _ = OpenDialog(); break;
            case Key.P: if (shift) ShowPreview(); else ShowBackstage("Print"); break;   // Ctrl+Shift+P is Print Preview
            case Key.F: if (shift) Order(ZOrder.BringToFront); else ShowFind(); break;   // Ctrl+F is Find; Ctrl+Shift+F brings to front
            case Key.H: ShowFind(); break;  // Replace opens in the same panel
            case Key.K: _ = HyperlinkAsync(); break;           // CTRL+K is the classic Hyperlink shortcut
            case Key.N: NewDocument(); break;
            case Key.T: SetTool(Tool.TextBox); break;  // Ctrl+T starts inserting a text box
            case Key.M: ToggleMaster(); break;         // Ctrl+M shows the background page
            // The cases guarded by when !shift come before the bare B, U and L cases, so
            // Ctrl+Shift+B, U and L fall to those later cases: send to back, ungroup and fit page.
            // Ctrl+G without Shift reaches default and stays unhandled.
            case Key.B when !shift: ToggleFormat("Bold", s => s.Bold, (s, v) => s with { Bold = v }); break;
            case Key.I: ToggleFormat("Italic", s => s.Italic, (s, v) => s with { Italic = v }); break;
            case Key.U when !shift: ToggleFormat("Underline", s => s.Underline, (s, v) => s with { Underline = v }); break;
            case Key.L when !shift: SetAlign(TextAlign.Left); break;
            case Key.E: SetAlign(TextAlign.Center); break;
            case Key.R: SetAlign(TextAlign.Right); break;
            case Key.J: SetAlign(TextAlign.Justify); break;
            // ] grows text by one point; [ shrinks it by one but never below 1, so 2 becomes 1 and
            // 1 stays 1.
            case Key.OemCloseBrackets: FormatText("Font size", s => s with { FontSizePt = s.FontSizePt + 1 }); break;
            case Key.OemOpenBrackets: FormatText("Font size", s => s with { FontSizePt = Math.Max(1, s.FontSizePt - 1) }); break;
            case Key.G when shift: Group(); break;
            case Key.U: if (shift) Ungroup(); break;
            case Key.B: if (shift) Order(ZOrder.SendToBack); break;
            case Key.L: if (shift) FitPage(); break;
            // Zoom scales by 1.25 each step: 1.0 becomes 1.25, and Ctrl+Minus divides it back to
            // 1.0.
            case Key.Add or Key.OemPlus: SetZoom(_m.Zoom * 1.25); break;
            case Key.Subtract or Key.OemMinus: SetZoom(_m.Zoom / 1.25); break;
            // Unmatched keys return without setting Handled, so they pass on to other handlers.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// The label is chosen from the first selected element only; any other kind falls back to
    /// "Format Shape".
    /// </summary>
    string FormatLabel() => _m.SelectedElements.FirstOrDefault() is TextFrameElement ? "Format Text Box" : _m.SelectedElements.FirstOrDefault() is ImageElement ? "Format Picture" : "Format Shape";

    /// <summary>Format Shape… for whatever is selected. Applies to any selection holding at least one shape, text box or picture.</summary>
    async Task FormatShapeAsync()
    {
        // Text editing is ended before the check and the dialog, so the dialog works on a plain
        // element selection.
        _m.EndTextEditing();
        if (!_m.SelectedElements.Any(e => e is ShapeElement or TextFrameElement or ImageElement)) { await Ui.Info(this, "Format Shape", "Select a shape, text box or picture first."); return; }
        await new FormatShapeDialog(_m).ShowDialog(this);
        _canvas.Focus();
    }

    /// <summary>The colours already in use around the document, most common first – for swatch palettes. Skips white.</summary>
    IReadOnlyList<Color> DocumentColors()
    {
        // Colours are counted by their RGB bytes only, so two colours that match in R, G and B
        // count as one.
        var count = new Dictionary<(byte, byte, byte), int>();
        void Add(Color? c) { if (c is { } k) count[(k.R, k.G, k.B)] = count.GetValueOrDefault((k.R, k.G, k.B)) + 1; }
        foreach (var e in _m.Doc.Doc.EveryPage.SelectMany(p => Normalizer.Flatten(p.Elements)))
        {
            var f = Operations.FillOf(e);
            // Only solid, gradient and pattern fills contribute, with both of their colours; Add
            // skips null colours.
            if (f is { Kind: FillKind.Solid or FillKind.Gradient or FillKind.Pattern }) { Add(f.Color); Add(f.Color2); }
            if (e is ShapeElement s) Add(s.Stroke?.Color);
            else if (e is TextFrameElement tf) foreach (var r in tf.Paragraphs.SelectMany(p => p.Runs)) Add(r.Style.Color);
        }
        // Drops white, sorts by count and keeps ten. For example, a red fill used twice and a blue
        // stroke used once give red, then blue.
        return count.Where(k => k.Key != (255, 255, 255)).OrderByDescending(k => k.Value).Take(10).Select(k => new Color(k.Key.Item1, k.Key.Item2, k.Key.Item3)).ToList();
    }

    void DrawShape(ShapeDef s)
    {
        // The shape definition is stored before the tool switch so the Shape tool has it when
        // Notify fires.
        _m.ShapeTool = s;
        SetTool(Tool.Shape);
    }

    void SetTool(Tool t)
    {
        _m.EndTextEditing();
        _m.Tool = t;
        _m.Notify();
        _canvas.Focus();
    }

    void Undo()
    {
        _m.Doc.Undo();
        ShowChangedPage();
        _canvas.Focus();
    }

    void Redo()
    {
        _m.Doc.Redo();
        ShowChangedPage();
        _canvas.Focus();
    }

    /// <summary>Undo/redo can restore work on another page – jump to it so the change is visible.</summary>
    void ShowChangedPage()
    {
        // A negative or out-of-range page is ignored, and no jump happens while the master page is
        // shown.
        int page = _m.Doc.LastChangedPage;
        if (page >= 0 && page < _m.Doc.Doc.Pages.Count && page != _m.PageIndex && !_m.ShowMaster)
            _m.GoToPage(page);
    }

    void SelectAll()
    {
        // While text is being edited this selects all of its text; otherwise it selects every
        // top-level element on the current page.
        if (_m.Editing is { } session) { session.SelectAll(); _m.Notify(); return; }
        _m.Select(_m.Page.Elements.Select(e => e.Id));
    }

    void Duplicate()
    {
        if (_m.Selection.Count == 0) return;
        // The duplicates become the new selection, replacing the originals.
        var clones = Operations.Duplicate(_m.Doc, _m.Selection.ToList());
        _m.Select(clones);
    }

    void DeleteSelection()
    {
        // During text editing Delete removes selected text, not elements, and leaves the element
        // selection as it is.
        if (_m.Editing is { } session) { session.DeleteSelection(); return; }
        Operations.Delete(_m.Doc, _m.Selection.ToList());
        _m.ClearSelection();
    }

    void Order(ZOrder o)
    {
        if (_m.Selection.Count > 0) Operations.Order(_m.Doc, _m.Selection.ToList(), o);
    }

    void Group()
    {
        // A null id means nothing was grouped, and the selection is left as it was.
        var groupId = Operations.Group(_m.Doc, _m.Selection.ToList());
        if (groupId != null) _m.Select([groupId]);
    }

    void Ungroup()
    {
        // Ungroup acts only on a single selected element and selects what Ungroup returns.
        if (_m.Selection.Count == 1) _m.Select(Operations.Ungroup(_m.Doc, _m.Selection[0]));
    }

    // link text boxes – click the next box in the story to connect
    void BeginLink()
    {
        if (_m.SelectedElements.FirstOrDefault() is not TextFrameElement tf) return;
        _linkFrom = tf.Id;
        Say("Click an empty text box to continue this story there (Esc to cancel).");
        // LinkWatcher now runs on every model change until it unsubscribes itself.
        _m.Changed += LinkWatcher;
    }

    void LinkWatcher()
    {
        // If _linkFrom was cleared elsewhere, the watcher removes itself on the next change.
        if (_linkFrom == null) { _m.Changed -= LinkWatcher; return; }
        // The target must be a different text box; reselecting the source keeps the mode waiting.
        if (_m.SelectedElements.FirstOrDefault() is TextFrameElement tf && tf.Id != _linkFrom)
        {
            // Clearing _linkFrom and unsubscribing before linking stops changes raised by the link
            // from re-entering this handler.
            var from = _linkFrom; _linkFrom = null;
            _m.Changed -= LinkWatcher;
            // Posting defers ending the edit and linking until the current Changed notification
            // has finished.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _m.EndTextEditing();
                // Link returns false when it refuses the target, and the user is told why.
                if (!Operations.Link(_m.Doc, from, tf.Id)) _ = Ui.Info(this, "Link text boxes", "The box you link to must be empty and not already part of another story.");
            });
        }
    }

    void BreakLink()
    {
        if (_m.SelectedElements.FirstOrDefault() is TextFrameElement tf)
            Operations.Unlink(_m.Doc, _m.Doc.Text.ChainOf(tf).Contains(tf) ? tf.Id : tf.Id);
    }
}
