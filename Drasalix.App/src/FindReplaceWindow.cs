/*
 * Searches the whole document for a string and replaces matches one at a time or all at once. Each
 * Find Next recomputes the full match list through Search.FindAll and steps a position through it,
 * wrapping at the end. Show then switches page and master view and opens an editing session with
 * the match selected. Replace acts on that session's selection, so it depends on a preceding Next,
 * while Replace All ends editing before rewriting the document.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Drasalix.Core.Ir;
using Drasalix.Editor;

namespace Drasalix.App;

/// <summary>文書全体検索・置換。</summary>
public sealed class FindReplaceWindow : Window
{
    private readonly AppModel _m;
    private readonly TextBox _find = new() { Width = 260 };
    private readonly TextBox _replace = new() { Width = 260 };
    private readonly CheckBox _case = new() { Content = "Match case" };
    private readonly CheckBox _word = new() { Content = "Whole words only" };
    private readonly TextBlock _info = new() { Foreground = Brushes.Gray, Margin = new Avalonia.Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Position in the most recently computed match list; -1 makes the next Next start at the first
    /// match.
    /// </summary>
    private int _index = -1;

    public FindReplaceWindow(AppModel m)
    {
        _m = m;
        Title = "Find and Replace";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;

        var btns = new WrapPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        btns.Children.Add(Ui.Btn("Find Next", () => Next(), width: 90));
        btns.Children.Add(Ui.Btn("Replace", Replace, width: 90));
        btns.Children.Add(Ui.Btn("Replace All", ReplaceAll, width: 90));

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Children =
            {
                new TextBlock { Text = "Find what:" },
                _find,
                new TextBlock { Text = "Replace with:", Margin = new Avalonia.Thickness(0, 8, 0, 0) },
                _replace,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Avalonia.Thickness(0, 8, 0, 0), Children = { _case, _word } },
                btns,
                _info,
            },
        };
        // Changing the search text invalidates the position, so the next search starts again from
        // the first match.
        _find.TextChanged += (_, _) => _index = -1;
        _find.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Next(); };
    }

    /// <summary>親から現在の選択文字列を渡して開く。</summary>
    public string? FindText { set => _find.Text = value; }

    /// <summary>
    /// A null search text becomes an empty string, and an unchecked or indeterminate checkbox
    /// counts as off.
    /// </summary>
    private List<Match> All()
        => Drasalix.Editor.Search.FindAll(_m.Doc, _find.Text ?? "", _case.IsChecked == true, _word.IsChecked == true);

    /// <summary>次の一致へ移動し、ページを切り替えて選択する。</summary>
    private bool Next()
    {
        var all = All();
        if (all.Count == 0) { _info.Text = "Not found."; return false; }
        // Wraps around: with 3 matches and _index at 2, the next step gives 0. The list is rebuilt
        // on every call, so _index is only a position, not a fixed match.
        _index = (_index + 1) % all.Count;
        Show(all[_index]);
        _info.Text = $"Match {_index + 1} of {all.Count}";
        return true;
    }

    private void Show(Match mt)
    {
        _m.GoToPage(mt.PageIndex);
        // Switching between master and page view first ends any open editing and clears the
        // selection.
        if (_m.ShowMaster != mt.OnMaster) { _m.EndTextEditing(); _m.ShowMaster = mt.OnMaster; _m.Selection.Clear(); }
        TextSession s;
        // If the target no longer resolves to a table or text frame, nothing is selected.
        if (mt.Target is CellTarget ct && _m.Doc.Find(ct.TableId) is TableElement t)
            s = _m.BeginCellEditing(t, ct.Row, ct.Col);
        else if (mt.Target is FrameTarget ft && _m.Doc.Find(ft.HeadId) is TextFrameElement f)
            s = _m.BeginTextEditing(f);
        else
            return;
        // Placing the caret at From without extending, then at To with extending, selects exactly
        // the match range.
        s.SetCaret(mt.From, false);
        s.SetCaret(mt.To, true);
        _m.Notify();
    }

    private void Replace()
    {
        // 現在の一致が選択中なら置き換えてから次へ
        var s = _m.Editing;
        // Only the case option is applied here; the whole-word option is not checked against the
        // selection.
        if (s != null && s.HasSelection
            && string.Equals(s.SelectedText, _find.Text, _case.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(_replace.Text)) s.DeleteSelection(); else s.Type(_replace.Text);
            // Steps back because the replaced match drops out of the rebuilt list. With matches A,
            // B, C and B replaced at _index 1, _index becomes 0, and Next lands on C, which is now
            // at position 1.
            if (_index >= 0) _index--;
        }
        Next();
    }

    private void ReplaceAll()
    {
        // Closes any open text session before the document-wide rewrite.
        _m.EndTextEditing();
        var n = Drasalix.Editor.Search.ReplaceAll(_m.Doc, _find.Text ?? "", _replace.Text ?? "",
            _case.IsChecked == true, _word.IsChecked == true);
        _info.Text = n == 0 ? "Not found." : $"Replaced {n}.";
        _index = -1;
    }
}
