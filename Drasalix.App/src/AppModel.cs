using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Drasalix.App;

/// <summary>The editor's current state, and the single place changes enter the document.</summary>
public sealed class AppModel
{
    private Func<string, string>? _mergeValue;

    public Drasalix.Editor.EditorDocument Doc { get; private set; }
    public int PageIndex { get; private set; }
    public Tool Tool { get; set; }
    public List<string> Selection { get; } = new();
    public Drasalix.Editor.ShapeDef ShapeTool { get; set; } = Drasalix.Editor.ShapeCatalog.All[3];
    public double Zoom { get; set; } = 1.0;
    public bool ShowBoundaries { get; set; } = true;
    public bool ShowSpelling { get; set; } = true;
    public bool ShowGuides { get; set; } = true;
    public bool ShowMaster { get; set; }

    /// <summary>Cropping the selected image; dropped as soon as the first selected element is
    /// no longer an image.</summary>
    public bool CropMode { get; set; }

    /// <summary>Name → value for the merge fields. Null: nothing to merge.</summary>
    public Func<string, string>? MergeValue
    {
        get => _mergeValue;
        set
        {
            _mergeValue = value;
            // The version rises on every set, including setting the same function again or null.
            MergeVersion++;
        }
    }

    /// <summary>Bumped whenever the merge values are set, so the panels caching resolved
    /// text can repaint.</summary>
    public int MergeVersion { get; private set; }

    /// <summary>A picked range of table cells — the highlight and the range the panel restyles.
    /// Cleared whenever the selection changes or text editing starts or ends.</summary>
    public (string Id, Drasalix.Editor.CellRange Range)? Cells { get; set; }

    /// <summary>The table cells a Table-style edit applies to: the picked range, or failing that
    /// the cell being edited in place — otherwise null.</summary>
    public (Drasalix.Core.Ir.TableElement Table, Drasalix.Editor.CellRange Range)? CurrentCells()
    {
        // A picked range applies only to its own table; there is no fallback to the whole
        // table, which would restyle every cell.
        if (Cells is { } c && Doc.Find(c.Id) is Drasalix.Core.Ir.TableElement pt)
            return (pt, c.Range);
        // When no range is picked, the cell being edited in place counts as a one-cell range, for
        // example (2,3)-(2,3).
        if (Editing is { IsAlive: true, Target: Drasalix.Editor.CellTarget ct }
            && Doc.Find(ct.TableId) is Drasalix.Core.Ir.TableElement et)
            return (et, Drasalix.Editor.CellRange.Of(ct.Row, ct.Col, ct.Row, ct.Col));
        return null;
    }

    /// <summary>The text editing currently in progress, or null. At most one: entering edit
    /// mode leaves any other and ends its coalesced run.</summary>
    public Drasalix.Editor.TextSession? Editing { get; private set; }

    public event Action? Changed;

    /// <summary>Fired from <see cref="Load"/>: anything holding per-document state must let go.</summary>
    public event Action? DocumentReplaced;

    public AppModel() : this(Drasalix.Editor.EditorDocument.New()) { }

    public AppModel(Drasalix.Editor.EditorDocument doc)
    {
        Doc = doc;
        // The document reports back to the model through Changed, and it reads the current page
        // through this provider. The lambda reads PageIndex live, not a copy.
        Doc.Changed += OnDocChanged;
        Doc.CurrentPageProvider = () => PageIndex;
    }

    /// <summary>Replace the open document. The selection, page, text session and master-page
    /// view of the old document are dropped.</summary>
    public void Load(Drasalix.Editor.EditorDocument doc)
    {
        // Unsubscribe first, so the old document's later changes no longer reach this model.
        Doc.Changed -= OnDocChanged;
        Doc = doc;
        Doc.Changed += OnDocChanged;
        Doc.CurrentPageProvider = () => PageIndex;
        PageIndex = 0;
        Selection.Clear();
        Editing = null;
        ShowMaster = false;
        // Raised before Notify, so holders of per-document state let go before the panels repaint.
        DocumentReplaced?.Invoke();
        // Notify also drops CropMode here, because the cleared selection has no image first.
        Notify();
    }

    private void OnDocChanged()
    {
        // drop selections/session targets whose elements are gone (undo may have removed them)
        Selection.RemoveAll(id => Doc.Find(id) is null);
        // Only the range's start row and column are checked against the table. A range whose table
        // is gone is dropped.
        if (Cells is { } c && (Doc.Find(c.Id) is not Drasalix.Core.Ir.TableElement t
            || c.Range.Row1 >= t.Rows.Count || c.Range.Col1 >= t.Rows[c.Range.Row1].Cells.Count))
            Cells = null;
        // A dead session is dropped. A live one is revalidated, since undo may have moved its
        // target.
        if (Editing is { IsAlive: false })
            Editing = null;
        else
            Editing?.Revalidate();
        // For example, at index 4 of 5 pages, deleting two pages leaves index 2. With no pages
        // left the index becomes 0.
        if (PageIndex >= Doc.Doc.Pages.Count)
            PageIndex = System.Math.Max(0, Doc.Doc.Pages.Count - 1);
        Notify();
    }

    public void Notify()
    {
        // Crop mode holds only while the first selected element is an image.
        if (CropMode && SelectedElements.FirstOrDefault() is not Drasalix.Core.Ir.ImageElement)
            CropMode = false;
        Changed?.Invoke();
    }

    /// <summary>A new object just entered the document.</summary>
    public event Action? ObjectInserted;
    public void NotifyInserted() => ObjectInserted?.Invoke();

    /// <summary>Edit ▸ Edit object…: asks the handler (the main window) to open the given
    /// element for viewing and changing.</summary>
    public event Action<Drasalix.Core.Ir.Element>? EditObjectRequested;
    public void RequestEditObject(Drasalix.Core.Ir.Element e) => EditObjectRequested?.Invoke(e);

    /// <summary>Document pages index the real pages; 'show master page' swaps the *canvas* to the
    /// page's master, selection and editing still work on the document page.</summary>
    public Drasalix.Core.Ir.Page Page
    {
        get
        {
            var dp = Doc.Doc.Pages[System.Math.Clamp(PageIndex, 0, Doc.Doc.Pages.Count - 1)];
            // An unknown master id falls back to the document page.
            if (ShowMaster && dp.MasterPageId is { } mid
                && Doc.Doc.MasterPages.FirstOrDefault(m => m.Id == mid) is { } master)
                return master;
            return dp;
        }
    }

    /// <summary>The document page itself, even while 'show master page' swaps the canvas.</summary>
    public Drasalix.Core.Ir.Page DocumentPage =>
        Doc.Doc.Pages[System.Math.Clamp(PageIndex, 0, Doc.Doc.Pages.Count - 1)];

    public void GoToPage(int index)
    {
        index = System.Math.Clamp(index, 0, Doc.Doc.Pages.Count - 1);
        // Staying on the same page keeps the current text session and selection.
        if (index == PageIndex) return;
        EndTextEditing();
        PageIndex = index;
        Selection.Clear();
        Notify();
    }

    // ----- selection -----
    public IEnumerable<Drasalix.Core.Ir.Element> SelectedElements =>
        Selection.Select(Doc.Find).Where(e => e is not null)!;

    public void Select(IEnumerable<string> ids, bool add = false)
    {
        // Ends the session and its coalesced run without the extra Notify that EndTextEditing
        // would raise.
        if (Editing is not null) { Editing = null; Doc.BreakCoalescing(); }
        Cells = null;
        if (!add) Selection.Clear();
        foreach (var id in ids)
            if (!Selection.Contains(id)) Selection.Add(id);
        Notify();
    }

    public void Toggle(string id)
    {
        if (Editing is not null) { Editing = null; Doc.BreakCoalescing(); }
        // Removes the id if present, otherwise adds it.
        if (!Selection.Remove(id)) Selection.Add(id);
        Notify();
    }

    public void ClearSelection()
    {
        // Nothing to clear means no Changed event.
        if (Selection.Count == 0 && Editing is null) return;
        EndTextEditing();
        Selection.Clear();
        Notify();
    }

    // ----- text editing -----
    public Drasalix.Editor.TextSession BeginTextEditing(Drasalix.Core.Ir.TextFrameElement frame)
    {
        // Entering the same frame again returns the live session, so its coalesced run continues.
        if (Editing is { IsAlive: true } s && s.Target.Owns(Doc, frame))
            return s;
        Cells = null;
        Editing = new Drasalix.Editor.TextSession(Doc, frame);
        Selection.Clear();
        Selection.Add(frame.Id);
        Notify();
        return Editing;
    }

    public Drasalix.Editor.TextSession? BeginCellEditing(Drasalix.Core.Ir.TableElement table, int row, int col)
    {
        // The same cell returns the live session rather than starting a new one.
        if (Editing is { IsAlive: true, Target: Drasalix.Editor.CellTarget t }
            && t.TableId == table.Id && t.Row == row && t.Col == col)
            return Editing;
        Cells = null;
        Editing = new Drasalix.Editor.TextSession(Doc, new Drasalix.Editor.CellTarget(table.Id, row, col));
        Selection.Clear();
        // The table, not the cell, is what becomes selected.
        Selection.Add(table.Id);
        Notify();
        return Editing;
    }

    public void EndTextEditing()
    {
        if (Editing is null) return;
        Editing = null;
        Cells = null;
        Doc.BreakCoalescing();
        Notify();
    }

    /// <summary>
    /// Static, so every AppModel in the process shares it.
    /// </summary>
    public static string? ObjectClipboard;
}
