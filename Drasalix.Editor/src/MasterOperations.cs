/*
 * Treats master pages as templates for the pages assigned to them. Ensure finds a page's master or
 * makes one, and assigns it to every page that has no master. AddText calls Ensure inside its
 * Edit, so making the master is part of the same undoable step. IsPageNumberBox finds page-number
 * boxes; AddText with replacePageNumbers and RemovePageNumbers both clear them from all masters.
 */
namespace Drasalix.Editor;

using System.Text.RegularExpressions;
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;

// Master pages are background/template pages, but they are also real Page objects. The editor
// treats them as templates first: editing the master updates every page assigned to it.
public static class MasterOperations
{
    public static Page Ensure(EditorDocument d, Page page)
    {
        page = Operations.Live(d, page);
        var masterId = page.MasterPageId;
        // A MasterPageId that matches no master falls through to the first master, and the loop
        // below only assigns pages whose id is null.
        if (masterId is not null && d.Doc.MasterPages.FirstOrDefault(m => m.Id == masterId) is { } exact)
            return exact;

        var master = d.Doc.MasterPages.FirstOrDefault();
        if (master is null)
        {
            // A new master copies the width and height of the page it was made for.
            master = new Page { Id = "master" + d.NewId(), Width = page.Width, Height = page.Height };
            d.Doc.MasterPages.Add(master);
        }
        // Pages without a master adopt this one.
        foreach (var p in d.Doc.Pages.Where(p => p.MasterPageId == null)) p.MasterPageId = master.Id;
        return master;
    }

    public static string AddText(EditorDocument d, Page page, RectEmu box, string text,
        TextAlign align, string name, bool everyMaster = false, bool replacePageNumbers = false)
    {
        // The id is made before the Edit so it can be returned; only the frame on the resolved
        // master gets it, and copies on other masters take fresh ids.
        var id = d.NewId();
        d.Edit(name, () =>
        {
            if (replacePageNumbers)
                foreach (var m in d.Doc.MasterPages) m.Elements.RemoveAll(IsPageNumberBox);
            var master = Ensure(d, page);
            var pages = everyMaster ? d.Doc.MasterPages.ToList() : [master];
            foreach (var m in pages)
            {
                var frame = new TextFrameElement
                {
                    Id = ReferenceEquals(m, master) ? id : d.NewId(),
                    Bounds = box,
                    Padding = new Insets { Left = 45_720, Right = 45_720, Top = 22_860, Bottom = 22_860 },
                    Paragraphs =
                    {
                        new Paragraph
                        {
                            Align = align,
                            Runs = { new Run { Text = text, Style = TextModel.DefaultStyle with { FontSizePt = 10 } } },
                        },
                    },
                };
                m.Elements.Add(frame);
            }
        });
        return id;
    }

    /// <summary>
    /// True when the frame holds a page-number field and nothing else readable. After each «#» is
    /// removed and every case-insensitive "page", "pages" or "of" is deleted, no letter or digit
    /// may remain: "Page «#» of «#»" qualifies, "Chapter «#»" does not.
    /// </summary>
    public static bool IsPageNumberBox(Element e)
        => e is TextFrameElement f && PageNumbers.Has(f.Paragraphs)
           && !Regex.Replace(string.Concat(f.Paragraphs.SelectMany(p => p.Runs).Select(r => r.Text)).Replace("«#»", ""),
               @"(?i)pages?|of", "")
               .Any(char.IsLetterOrDigit);

    public static bool HasPageNumbers(EditorDocument d)
        => d.Doc.MasterPages.Any(m => m.Elements.Any(IsPageNumberBox));

    public static bool RemovePageNumbers(EditorDocument d)
    {
        if (!HasPageNumbers(d)) return false;
        d.Edit("Remove page numbers", () =>
        {
            foreach (var m in d.Doc.MasterPages) m.Elements.RemoveAll(IsPageNumberBox);
        });
        return true;
    }
}
