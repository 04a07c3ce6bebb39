using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>The caret/selection over one story. Edits made here go through
/// <see cref="EditorDocument.Edit"/> as undoable steps.</summary>
public sealed class TextSession
{
    private float? _keepX;   // the x a run of Up/Down keeps (the classic "virtual column")
    private DateTime _lastTyped;

    /// <summary>
    /// A frame anywhere in a chain resolves to its head, so every box of one linked story gives the
    /// same target and undo key.
    /// </summary>
    public TextSession(EditorDocument doc, TextFrameElement frame) : this(doc, new FrameTarget(doc.Text.HeadOf(frame).Id)) { }

    public TextSession(EditorDocument doc, ITextTarget target)
    {
        Doc = doc;
        Target = target;
        // A brand-new box needs one empty paragraph to type into.
        var story = target.Story(doc);
        // This runs outside Doc.Edit, so creating the empty paragraph is not an undoable step.
        if (story != null && story.Count == 0) story.Add(new Paragraph { Runs = { new Run { Text = "", Style = TextModel.DefaultStyle } } });
    }

    public EditorDocument Doc { get; }
    public ITextTarget Target { get; }

    /// <summary>The first frame of the chain (for display only — the edit follows <see cref="Target"/>).</summary>
    public string? HeadId => (Target as FrameTarget)?.HeadId;
    public TextFrameElement Head => (TextFrameElement?)Target.Owner(Doc) ?? throw new InvalidOperationException("The text box was removed");
    public bool IsAlive => Target.Story(Doc) != null;
    public List<Paragraph> Story => Target.Story(Doc) ?? throw new InvalidOperationException("The text was removed");

    public TextPos Caret { get; private set; }
    public TextPos Anchor { get; private set; }   // selection start; == Caret when collapsed
    public bool HasSelection => Caret != Anchor;
    public (TextPos a, TextPos b) Selection => Caret < Anchor ? (Caret, Anchor) : (Anchor, Caret);
    public string SelectedText => HasSelection ? TextModel.GetText(Story, Selection.a, Selection.b) : "";

    /// <summary>The box the caret is in — the frame to auto-fit as the text grows.</summary>
    public Element? CaretFrame => (Target.Caret(Doc, Caret)?.Frame) ?? Target.Owner(Doc);

    /// <summary>Formatting the next typed characters take when nothing is typed yet (after placing a
    /// caret in a new paragraph); otherwise typing copies the character before the caret.</summary>
    public RunStyle? Pending { get; private set; }

    public static TimeSpan TypingPause { get; set; } = TimeSpan.FromSeconds(2);

    // ---- selection ---------------------------------------------------------------------------

    public void SetCaret(TextPos p, bool extend = false)
    {
        // Clamping before the caret is stored keeps Caret and Anchor within the story even when a
        // hit test or outside caller gives a position past its end.
        p = TextModel.Clamp(Story, p);
        Caret = p;
        if (!extend) Anchor = p;
        _keepX = null;
        Pending = null;
        // Moving the caret ends the current typing or deleting run, so later keystrokes start a
        // fresh undo step.
        Doc.BreakCoalescing();
    }

    public void SelectAll()
    {
        Anchor = new(0, 0);
        Caret = TextModel.End(Story);
        Doc.BreakCoalescing();
    }

    public void SelectWord(TextPos p)
    {
        p = TextModel.Clamp(Story, p);
        var (a, b) = TextModel.WordAt(Story[p.Para], p.Offset);
        Anchor = p with { Offset = a };
        Caret = p with { Offset = b };
        Doc.BreakCoalescing();
    }

    public void SelectParagraph(TextPos p)
    {
        p = TextModel.Clamp(Story, p);
        Anchor = p with { Offset = 0 };
        Caret = p with { Offset = TextModel.Length(Story[p.Para]) };
        Doc.BreakCoalescing();
    }

    /// <summary>Places the caret at a point inside one of the story's frames.</summary>
    public bool Click(Element e, float x, float y, bool extend)
    {
        if (Target.HitTest(Doc, e, x, y) is not { } p) return false;
        SetCaret(p, extend);
        return true;
    }

    // ---- editing -----------------------------------------------------------------------------

    private void Edit(string name, Action change, string? coalesceKey = null)
        => Doc.Edit(name, () => { change(); TextModel.Renumber(Story); Target.AfterEdit(Doc); }, coalesceKey);

    /// <summary>The link under the caret, if the caret is inside one.</summary>
    public (TextPos Start, TextPos End, string? Address)? CurrentLink
        => TextModel.LinkAt(Story, HasSelection ? TextModel.Step(Story, Selection.a, 1) : Caret);

    /// <summary>Turns the selection (or, without one, the existing link under the caret) into a
    /// hyperlink to <paramref name="address"/>; passing null removes it. With neither a selection nor
    /// a link a new link is inserted at the caret, labelled <paramref name="display"/> or the address.</summary>
    public void SetHyperlink(string? address, string? display = null)
    {
        Edit(address == null ? "Remove hyperlink" : "Hyperlink", () =>
        {
            var (a, b) = Selection;
            // With no selection the whole link under the caret is changed or removed, not just the
            // caret point.
            if (!HasSelection && CurrentLink is { } range) (a, b) = (range.Start, range.End);   // the whole link
            else if (!HasSelection)
            {
                // Removing with neither a selection nor a link leaves the story unchanged.
                if (address == null) return;
                a = Caret;
                // The label takes the pending style if set, else the style at the caret, the same
                // as typing.
                b = TextModel.Insert(Story, Caret, string.IsNullOrEmpty(display) ? address : display!, Pending ?? TextModel.StyleAt(Story, Caret));
                Anchor = Caret = b;
            }
            TextModel.SetHyperlink(Story, a, b, address);
        });
    }

    /// <summary>Numbered list on the selected paragraphs.</summary>
    public void ToggleNumbering()
    {
        var (from, to) = Selection;
        Edit("Numbering", () => TextModel.ToggleNumbering(TextModel.ParagraphsIn(Story, from, to)));
    }

    /// <summary>Inserts typed text at the caret (replacing any selection), adopting the caret 
    /// run's style.</summary>
    public void Type(string text)
    {
        if (text.Length == 0) return;
        var now = DateTime.UtcNow;
        // A pause longer than TypingPause, or a newline, starts a new undo step; otherwise
        // successive typing merges under the "type:" key.
        if (now - _lastTyped > TypingPause || text.Contains('\n') || text.Contains('\r')) Doc.BreakCoalescing();
        // The time is recorded even when the edit merges, so the pause is measured from the last
        // keystroke, not the first.
        _lastTyped = now;

        Edit("Typing", () =>
        {
            var story = Story;
            var p = Caret;
            // The style is taken before the selection is deleted, so replaced text keeps the look
            // of the selection's first character.
            var style = Pending ?? TextModel.StyleAt(story, HasSelection ? Selection.a : p);
            if (HasSelection) p = TextModel.Delete(story, Selection.a, Selection.b);
            var after = TextModel.Insert(story, p, text, style);
            Caret = Anchor = after;
        }, "type:" + Target.Key);
        // Pending is used by one typed chunk only; afterwards typing copies the character before
        // the caret again.
        Pending = null;
        _keepX = null;
    }

    /// <summary>Splits the paragraph at the caret.</summary>
    public void Enter() => Type("\n");
    /// <summary>A line break inside the paragraph: renders as a newline, but paragraph-level
    /// attributes (alignment, numbering, indents) still apply to the whole paragraph.</summary>
    public void LineBreak() => Type("\v");

    public void Backspace(bool word = false)
    {
        if (HasSelection) { DeleteSelection(); return; }
        // At the very start there is nothing behind the caret, so no empty undo step is recorded.
        if (Caret == new TextPos(0, 0)) return;
        var from = TextModel.Step(Story, Caret, -1, word);
        Edit("Delete", () => { Caret = Anchor = TextModel.Delete(Story, from, Caret); }, "del:" + Target.Key);
        _keepX = null;
    }

    public void DeleteForward(bool word = false)
    {
        if (HasSelection) { DeleteSelection(); return; }
        var to = TextModel.Step(Story, Caret, 1, word);
        // Step returns the caret unchanged at the story's end; that case is skipped for the same
        // reason.
        if (to == Caret) return;
        Edit("Delete", () => { Caret = Anchor = TextModel.Delete(Story, Caret, to); }, "del:" + Target.Key);
        _keepX = null;
    }

    public void DeleteSelection()
    {
        if (!HasSelection) return;
        var (a, b) = Selection;
        // No coalesce key here, so deleting a selection is always its own undo step.
        Edit("Delete", () => { Caret = Anchor = TextModel.Delete(Story, a, b); });
    }

    /// <summary>Moves the caret; extending keeps the selection anchor where it was.</summary>
    public void Move(CaretMove m, bool extend)
    {
        var story = Story;
        // Left/Right with a selection (no extend) collapse to its edge instead of moving.
        if (!extend && HasSelection && m is CaretMove.Left or CaretMove.Right)
        {
            var (a, b) = Selection;
            SetCaret(m == CaretMove.Left ? a : b);
            return;
        }
        var p = Caret;
        float? keep = null;
        switch (m)
        {
            case CaretMove.Left: p = TextModel.Step(story, Caret, -1); break;
            case CaretMove.Right: p = TextModel.Step(story, Caret, 1); break;
            case CaretMove.WordLeft: p = TextModel.Step(story, Caret, -1, byWord: true); break;
            case CaretMove.WordRight: p = TextModel.Step(story, Caret, 1, byWord: true); break;
            case CaretMove.LineStart: p = Target.LineEdge(Doc, Caret, end: false); break;
            case CaretMove.LineEnd: p = Target.LineEdge(Doc, Caret, end: true); break;
            case CaretMove.StoryStart: p = new(0, 0); break;
            case CaretMove.StoryEnd: p = TextModel.End(story); break;
            case CaretMove.ParaUp: p = Caret.Offset > 0 ? Caret with { Offset = 0 } : Caret.Para > 0 ? new(Caret.Para - 1, 0) : Caret; break;
            case CaretMove.ParaDown: p = Caret.Para + 1 >= story.Count ? TextModel.End(story) : new(Caret.Para + 1, 0); break;
            case CaretMove.Up:
            case CaretMove.Down:
                // The remembered x wins over the caret's current x, so a run of Up/Down through
                // short lines returns to the starting column on longer ones.
                keep = _keepX ?? (Target.Caret(Doc, Caret) is { } cb ? cb.X : (float?)null);
                // With no line above or below, the caret goes to the story's start or end rather
                // than staying put.
                p = Target.LineStep(Doc, Caret, m == CaretMove.Up ? -1 : 1, keep) ?? (m == CaretMove.Up ? new TextPos(0, 0) : TextModel.End(story));
                break;
        }
        SetCaret(p, extend);
        // Must come after SetCaret, which clears _keepX; this restores it so the next Up/Down
        // reuses the same x.
        _keepX = keep;
    }

    // ---- formatting ---------------------------------------------------------------------------

    /// <summary>Applies a character formatting to the selection — or, with none, the characters
    /// typed next.</summary>
    public void Format(string name, Func<RunStyle, RunStyle> change)
    {
        if (!HasSelection)
        {
            // A second Format before typing stacks on the pending style instead of replacing it.
            Pending = change(Pending ?? TextModel.StyleAt(Story, Caret));
            // In an empty paragraph nothing behind the caret shows the formatting, so apply it to
            // the paragraph now.
            if (TextModel.Length(Story[TextModel.Clamp(Story, Caret).Para]) == 0)
            {
                Edit(name, () => TextModel.ApplyStyle(Story, Caret, Caret, change));
                // Once the style is written into the empty paragraph, typing picks it up from
                // there and Pending is no longer needed.
                Pending = null;
            }
            return;
        }
        var (a, b) = Selection;
        Edit(name, () => TextModel.ApplyStyle(Story, a, b, change));
    }

    /// <summary>Applies a paragraph formatting to the paragraphs the selection touches (just the
    /// caret's paragraph without one).</summary>
    public void FormatParagraphs(string name, Action<Paragraph> change)
    {
        var (a, b) = Selection;
        Edit(name, () => { foreach (var p in TextModel.ParagraphsIn(Story, a, b)) change(p); });
    }

    public RunStyle CurrentStyle => Pending ?? (HasSelection ? TextModel.StyleOfRange(Story, Selection.a, Selection.b) : TextModel.StyleAt(Story, Caret));
    public Paragraph CurrentParagraph => Story[TextModel.Clamp(Story, Caret).Para];

    // ---- clipboard -----------------------------------------------------------------------------

    public string Cut() { var t = SelectedText; DeleteSelection(); return t; }
    public void Paste(string text) => Type(text);

    /// <summary>Pastes formatted paragraphs over the selection, keeping their run styles and
    /// links.</summary>
    public void PasteFormatted(IReadOnlyList<Paragraph> paragraphs)
    {
        if (paragraphs.Count == 0) return;
        // Paste breaks coalescing before and after, so it never merges with typing on either side.
        Doc.BreakCoalescing();
        Edit("Paste", () =>
        {
            var story = Story;
            var p = HasSelection ? TextModel.Delete(story, Selection.a, Selection.b) : Caret;
            for (var i = 0; i < paragraphs.Count; i++)
            {
                // Every pasted paragraph after the first starts a new split; the first joins the
                // paragraph at the caret.
                if (i > 0) p = TextModel.SplitParagraph(story, p);
                foreach (var r in paragraphs[i].Runs)
                {
                    // Empty runs are skipped, so their style and any link are dropped.
                    if (r.Text.Length == 0) continue;
                    var end = TextModel.Insert(story, p, r.Text, r.Style);
                    if (r.Hyperlink != null) TextModel.SetHyperlink(story, p, end, r.Hyperlink);
                    p = end;
                }
            }
            Caret = Anchor = p;
        });
        Doc.BreakCoalescing();
    }

    /// <summary>Pulls the selection back inside the story (after an outside edit changed it).</summary>
    public void Revalidate()
    {
        // After the story is removed, Story would throw; the caret is left as it is instead.
        if (!IsAlive) return;
        Caret = TextModel.Clamp(Story, Caret);
        Anchor = TextModel.Clamp(Story, Anchor);
    }
}

/// <summary>A story that lives in a frame chain — the original and every overset continuation.</summary>
public sealed class FrameTarget(string headId) : ITextTarget
{
    public string HeadId { get; } = headId;
    public string Key => "frame:" + HeadId;

    private TextFrameElement? Head(EditorDocument d) => d.Find(HeadId) as TextFrameElement;
    public List<Paragraph>? Story(EditorDocument d) => Head(d)?.Paragraphs;
    public Element? Owner(EditorDocument d) => Head(d);

    /// <summary>
    /// Caret boxes are computed from the head, since positions count across the whole chain.
    /// </summary>
    public CaretBox? Caret(EditorDocument d, TextPos p) => Head(d) is { } h ? d.Text.Caret(h, p) : null;
    public TextPos? HitTest(EditorDocument d, Element e, float x, float y)
        => e is TextFrameElement h && Owns(d, h) ? d.Text.HitTest(h, x, y) : null;
    public IEnumerable<(Element element, float x, float y, float w, float h)> SelectionBoxes(EditorDocument d, TextPos a, TextPos b)
        => Head(d) is { } h ? d.Text.SelectionBoxes(h, a, b) : [];
    public TextPos? LineStep(EditorDocument d, TextPos p, int dir, float? keepX) => Head(d) is { } h ? d.Text.LineStep(h, p, dir, keepX) : null;
    /// <summary>
    /// Without a head the position is returned unchanged.
    /// </summary>
    public TextPos LineEdge(EditorDocument d, TextPos p, bool end) => Head(d) is { } h ? d.Text.LineEdge(h, p, end) : p;

    /// <summary>Whether <paramref name="e"/> is one of this story's frames.</summary>
    public bool Owns(EditorDocument d, Element e) => e is TextFrameElement h && d.Text.HeadOf(h).Id == HeadId;

    public void AfterEdit(EditorDocument d) { }
}
