/*
 * Adds and removes "continued" notice frames placed just above or below a text frame, each linked
 * back to it through NoticeFor. For and Has search every page, including nested elements, and tell
 * the direction apart by the glyph in the notice text. Set runs each change inside an undoable
 * d.Edit, either deleting matching notices and their reserved wrap strips or building one new
 * notice.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// "Continued on/from page N" are ordinary text frames tied to their partner
/// by NoticeFor.
/// </summary>
public static class ContinuedNotices
{
    public const string OnText = "Continued on page ";
    public const string FromText = "Continued from page ";
    const long Height = 228600;

    public static IEnumerable<TextFrameElement> For(EditorDocument d, string frameId)
        => d.Doc.Pages.SelectMany(p => Normalizer.Flatten(p.Elements)).OfType<TextFrameElement>()
            .Where(t => t.NoticeFor == frameId);

    /// <summary>"Continued from" carries the in glyph «&lt;».</summary>
    static bool IsFrom(TextFrameElement n)
        => n.Paragraphs.Any(p => p.Runs.Any(r => r.Text.Contains("«<»", StringComparison.Ordinal)));

    public static bool Has(EditorDocument d, string frameId, bool from)
        => For(d, frameId).Any(n => IsFrom(n) == from);

    /// <returns>True if something changed.</returns>
    public static bool Set(EditorDocument d, string frameId, bool from, bool on)
    {
        if (d.Find(frameId) is not TextFrameElement frame) return false;

        if (!on)
        {
            // The matches are copied to a list so removal inside the edit does not change the
            // sequence being looped over.
            var old = For(d, frameId).Where(n => IsFrom(n) == from).ToList();
            if (old.Count == 0) return false;
            d.Edit(from ? "Remove continued-from notice" : "Remove continued-on notice", () =>
            {
                foreach (var n in old)
                {
                    foreach (var pg in d.Doc.Pages)
                        pg.Elements.RemoveAll(e => e.Id == n.Id);
                    // The strip reserved for a notice placed inside the frame has the notice's bounds.
                    frame.WrapAround?.RemoveAll(r => r == n.Bounds);
                }
            }, null);
            return true;
        }

        // Adding is a no-op when a notice of that direction already exists, so repeated calls
        // never stack notices.
        if (Has(d, frameId, from)) return false;
        var page = d.Doc.Pages.FirstOrDefault(p => Normalizer.Flatten(p.Elements).Any(e => e.Id == frameId));
        if (page is null) return false;

        d.Edit(from ? "Continued from notice" : "Continued on notice", () =>
        {
            var b = frame.Bounds;
            // A "from" notice goes above the frame and an "on" notice below it; for example, a
            // frame at Y 100000 gives y = 100000 - 228600, which is negative.
            long y = from ? b.Y - Height : b.Bottom;
            if (y < 0 || y + Height > page.Height)
            {
                // When the notice would leave the page, it moves inside the frame's top or bottom
                // edge and that strip is added to WrapAround.
                y = from ? b.Y : b.Bottom - Height;
                (frame.WrapAround ??= []).Add(new(b.X, y, b.Width, Height));
            }
            // The glyph lets IsFrom recover the direction later from the run text.
            var glyph = from ? "«<»" : "«>»";
            var n = new TextFrameElement
            {
                Id = d.NewId(),
                Bounds = new(b.X, y, b.Width, Height),
                NoticeFor = frameId,
                Padding = new() { Left = 45720, Right = 45720, Top = 0, Bottom = 0 },
                Paragraphs = { new Paragraph
                {
                    Align = from ? TextAlign.Left : TextAlign.Right,
                    Runs = { new Run
                    {
                        Text = (from ? FromText : OnText) + glyph,
                        Style = TextModel.DefaultStyle with { FontSizePt = 9, Italic = true },
                    } },
                } },
            };
            page.Elements.Add(n);
        }, null);
        return true;
    }
}
