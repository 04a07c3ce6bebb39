/*
 * Builds the starter layouts for mail merge. Each Starter in All carries a page size in EMU, the
 * merge columns it expects, a builder and, for some, a label sheet. A builder makes an empty
 * document of that size through Fresh, then lays out page 0 with Text frames and Band rectangles,
 * filling in fields with tokens from F. Builders read their own Starter from All by index, so
 * reordering All changes which size each builder gets.
 */
namespace Drasalix.Editor;

using Drasalix.Core.Ir;

// Blank layouts to compose in, plus the sheet each one belongs to.
public static class Templates
{
    /// <summary>
    /// Ink is the default text colour in Text; Accent marks bands and headings, and Grey marks
    /// secondary lines.
    /// </summary>
    static readonly Color Ink = new(26, 26, 26);
    static readonly Color Accent = new(29, 95, 180);
    static readonly Color Soft = new(220, 232, 247);
    static readonly Color Grey = new(102, 102, 102);

    // One inch in EMU: 72 pt × 12700 EMU.
    const long In = Units.EmuPerInch;

    static string F(string field) => MailMerge.Token(field);

    // A text frame styled like the text-box dialog. EditorDocument bookkeeping (fit, wrap, link)
    // is deliberately skipped — templates are layouts, not projects.
    internal static string Text(EditorDocument d, RectEmu box, string text, double size, bool bold = false,
        Color? color = null, TextAlign align = TextAlign.Left, VerticalAlign valign = VerticalAlign.Top,
        string family = "Arial", int page = 0, bool italic = false)
    {
        // The box is inserted empty and its paragraphs are then replaced: each line split on \n
        // becomes its own paragraph with no space after and a single run in the given style, so
        // "A\nB" gives two paragraphs.
        var id = Operations.InsertTextBox(d, d.Doc.Pages[page], box, "");
        var f = (TextFrameElement)d.Find(id);
        f.VerticalAlign = valign;
        f.Paragraphs = text.Split('\n').Select(line => new Paragraph
        {
            Align = align,
            SpaceAfter = 0,
            Runs =
            {
                new Run { Text = line, Style = new RunStyle
                {
                    FontFamily = family, FontSizePt = size, Bold = bold, Italic = italic,
                    Color = color ?? Ink,
                } },
            },
        }).ToList();
        return id;
    }

    /// <summary>
    /// Thin bands act as rules: a height of 12_700 EMU is 1 pt, and 19_050 is 1.5 pt.
    /// </summary>
    internal static void Band(EditorDocument d, RectEmu box, Color fill, int page = 0)
    {
        var id = Operations.InsertShape(d, d.Doc.Pages[page], ShapeKind.Rectangle, box);
        Operations.SetFill(d, [id], fill);
        Operations.SetLine(d, [id], null, null);
    }

    static EditorDocument Fresh(Starter s) => EditorDocument.New(s.WidthEmu, s.HeightEmu);

    static EditorDocument BusinessCard()
    {
        // W is 3.5 in, the card width. The accent strip is 0.18 in wide at the left edge, and text
        // starts 0.35 in from the left with a width of W minus 0.6 in, which leaves 0.25 in on the
        // right.
        const long W = 3_200_400; var s = All[0]; var d = Fresh(s);
        Band(d, new RectEmu(0, 0, 164_592, s.HeightEmu), Accent);
        Text(d, new RectEmu(320_040, (long)(0.35 * In), W - 548_640, (long)(0.40 * In)), F("First Name") + " " + F("Last Name"),
            13, bold: true);
        Text(d, new RectEmu(320_040, (long)(0.70 * In), W - 548_640, (long)(0.30 * In)), F("Title"), 9, color: Grey);
        Text(d, new RectEmu(320_040, (long)(0.95 * In), W - 548_640, (long)(0.30 * In)), F("Company"), 10, bold: true, color: Accent);
        Text(d, new RectEmu(320_040, (long)(1.40 * In), W - 548_640, (long)(0.45 * In)),
            F("Phone") + "\n" + F("Email"), 8, color: Grey);
        return d;
    }

    static EditorDocument Certificate()
    {
        var s = All[1]; var d = Fresh(s);
        // Double border.
        var b = Operations.InsertShape(d, d.Doc.Pages[0], ShapeKind.Rectangle, new RectEmu(457_200, 457_200, 9_144_000, 6_858_000));
        Operations.SetFill(d, [b], null);
        Operations.SetLine(d, [b], Accent, 38_100);
        var b2 = Operations.InsertShape(d, d.Doc.Pages[0], ShapeKind.Rectangle, new RectEmu(594_360, 594_360, 8_869_680, 6_583_680));
        Operations.SetFill(d, [b2], null);
        Operations.SetLine(d, [b2], Accent, 9_525);

        // Centred lines run from 1 in to 10 in (8_229_600 EMU is 9 in), leaving a 1 in margin on
        // each side.
        Text(d, new RectEmu(In, (long)(1.3 * In), 8_229_600, (long)(0.9 * In)), "Certificate of Completion", 36,
            bold: true, color: Accent, align: TextAlign.Center, family: "Georgia");
        Text(d, new RectEmu(In, (long)(2.5 * In), 8_229_600, (long)(0.5 * In)), "This certifies that", 14, color: Grey,
            align: TextAlign.Center, family: "Georgia");
        Text(d, new RectEmu(In, (long)(3.1 * In), 8_229_600, (long)(0.9 * In)), F("First Name") + " " + F("Last Name"),
            30, bold: true, align: TextAlign.Center, family: "Georgia");
        Band(d, new RectEmu(3 * In, (long)(4.05 * In), 5 * In, 19_050), Accent);
        Text(d, new RectEmu(In, (long)(4.3 * In), 8_229_600, (long)(0.5 * In)), "has successfully completed", 14,
            color: Grey, align: TextAlign.Center, family: "Georgia");
        Text(d, new RectEmu(In, (long)(4.9 * In), 8_229_600, (long)(0.7 * In)), F("Course"), 22, bold: true,
            align: TextAlign.Center, family: "Georgia");
        Text(d, new RectEmu((long)(1.5 * In), (long)(6.6 * In), 3 * In, (long)(0.5 * In)), "Date: " + F("Date"), 12,
            align: TextAlign.Center, family: "Georgia");
        Text(d, new RectEmu((long)(6.5 * In), (long)(6.6 * In), 3 * In, (long)(0.5 * In)), "Signature", 12,
            align: TextAlign.Center, family: "Georgia");
        // The date and signature rules sit 0.05 in above the top of their captions, with the same
        // x and the same 3 in width.
        Band(d, new RectEmu((long)(1.5 * In), (long)(6.6 * In) - 45_720, 3 * In, 12_700), Ink);
        Band(d, new RectEmu((long)(6.5 * In), (long)(6.6 * In) - 45_720, 3 * In, 12_700), Ink);
        return d;
    }

    static EditorDocument NameBadge()
    {
        var s = All[2]; const long W = 4 * In;
        var d = Fresh(s);
        Band(d, new RectEmu(0, 0, W, (long)(0.75 * In)), Accent);
        // The text sits 0.25 in from each side and 0.15 in from the top, 0.5 in high, so it stays
        // inside the 0.75 in accent band; this is why it is white.
        Text(d, new RectEmu(228_600, 137_160, W - 457_200, 457_200), "HELLO, my name is", 12,
            bold: true, color: Color.White, align: TextAlign.Center, valign: VerticalAlign.Middle);
        Text(d, new RectEmu(228_600, In, W - 457_200, (long)(0.9 * In)), F("First Name") ?? "", 30,
            bold: true, align: TextAlign.Center, valign: VerticalAlign.Middle);
        Text(d, new RectEmu(228_600, (long)(1.9 * In), W - 457_200, (long)(0.45 * In)), F("Last Name"), 16,
            align: TextAlign.Center);
        Text(d, new RectEmu(228_600, (long)(2.4 * In), W - 457_200, (long)(0.4 * In)), F("Company"), 11, color: Grey,
            align: TextAlign.Center);
        return d;
    }

    static EditorDocument AddressLabel()
    {
        // W × H is 2.625 × 1 in, matching the starter; the address block is inset 0.15 in from the
        // left and 0.12 in from the top, measures 2.35 × 0.78 in, and centres its three lines
        // vertically.
        const long W = 2_400_300; const long H = In; var d = Fresh(All[3]);
        Text(d, new RectEmu(137_160, 109_728, W - 251_460, H - 201_168),
            $"{F("First Name")} {F("Last Name")}\n{F("Address")}\n{F("City")}, {F("State")} {F("ZIP")}", 10,
            valign: VerticalAlign.Middle);
        return d;
    }

    /// <summary>
    /// Each Labels value is the first LabelSheet whose name starts with the given prefix; First
    /// throws if none matches, which happens while Templates is being initialised. Certificate has
    /// no sheet, so its Labels is null.
    /// </summary>
    public static readonly Starter[] All =
    [
        new("Business Card", "3.5 × 2 in, one card per record; print 10 to a sheet (Avery 5371)",
            "First Name, Last Name, Title, Company, Phone, Email",
            WidthEmu: (long)(3.5 * In), HeightEmu: 2 * In, BusinessCard,
            Labels: LabelSheet.All.First(l => l.Name.StartsWith("Avery 5371"))),
        new("Certificate", "Letter, landscape; one certificate per record",
            "First Name, Last Name, Course, Date",
            WidthEmu: (long)(11.0 * In), HeightEmu: (long)(8.5 * In), Certificate),
        new("Name Badge", "4 × 3 in, one badge per record; six to a sheet (Avery 5392)",
            "First Name, Last Name, Company",
            WidthEmu: 4 * In, HeightEmu: 3 * In, NameBadge,
            Labels: LabelSheet.All.First(l => l.Name.StartsWith("Avery 5392"))),
        new("Address Labels", "Avery 5160, 30 per sheet; one label per record",
            "First Name, Last Name, Address, City, State, ZIP",
            WidthEmu: (long)(2.625 * In), HeightEmu: (long)(1.0 * In), AddressLabel,
            Labels: LabelSheet.All.First(l => l.Name.StartsWith("Avery 5160"))),
    ];

    /// <summary>
    /// Use describes the size and how the layout prints; Columns lists, comma-separated, the fields
    /// that the builder's tokens use.
    /// </summary>
    public sealed record Starter(string Name, string Use, string Columns, long WidthEmu, long HeightEmu,
        Func<EditorDocument> Build, LabelSheet? Labels = null);
}
