/*
 * Builds a catalogue of ready-made documents for the editor, each assembled from the same
 * operations a user would apply by hand. Every builder creates an EditorDocument with a fixed page
 * size in EMU and adds a second page when it needs one. It then places bands, shapes, text frames,
 * tables and painted pictures through short helpers that take inch coordinates and convert them to
 * EMU. Pictures are painted with SkiaSharp into a temporary PNG that is inserted and then deleted.
 * The shared colours and month names are read-only, so each builder run produces a separate
 * document. All lists every design with its name, description, category and builder.
 */
namespace Drasalix.Editor;

using Drasalix.Core.Ir;
using SkiaSharp;

// Ready-made starting designs, each built with the ordinary editing operations.
public static class StarterDesigns {
  /// <summary>
  /// Build holds a method group such as EventFlyer, so each call runs the whole builder again and
  /// returns a new document rather than a shared one.
  /// </summary>
  public sealed record Design(string Name, string Use, string Category, Func<EditorDocument> Build);

  /// <summary>
  /// Palette of RGB triples reused by every builder; Color is a value type, as Grid reading
  /// headerFill.Value from a Color? shows.
  /// </summary>
  static readonly Color Ink = new(26, 26, 26), Accent = new(0x1D, 0x5F, 0xB4),
    Soft = new(0xDC, 0xE8, 0xF7), Grey = new(0x66, 0x66, 0x66), Warm = new(0xC8, 0x5A, 0x1E),
    Navy = new(0x16, 0x2B, 0x5A), Green = new(0x2E, 0xA0, 0x6E), Teal = new(0x0E, 0x80, 0x6E),
    Leaf = new(0x5F, 0xB0, 0x6A), Lime = new(0xC4, 0xCE, 0x3C), Gold = new(0xC9, 0x9A, 0x2E),
    Burgundy = new(0x7A, 0x1F, 0x2B), Sunny = new(0xF6, 0xC4, 0x3A), Coral = new(0xE8, 0x6A, 0x5A),
    Sky = new(0xE8, 0xF1, 0xFA), Cream = new(0xFC, 0xF9, 0xF0), Line = new(0xB8, 0xB8, 0xB8),
    PictureGrey = new(0xE6, 0xEA, 0xF0);
  /// <summary>
  /// Indexed 0 to 11 by YearAtAGlance, so entry m names month m + 1.
  /// </summary>
  static readonly string[] MonthNames = { "January", "February", "March", "April", "May", "June",
    "July", "August", "September", "October", "November", "December" };
  /// <summary>
  /// Builders work in inches and convert through this constant; the hard-coded page sizes match
  /// 914400 EMU per inch, e.g. 7772400 = 8.5 × 914400 and 10058400 = 11 × 914400.
  /// </summary>
  const long In = Units.EmuPerInch;
  /// <summary>
  /// Rounds to the nearest whole EMU using Math.Round's default round-half-to-even, so a fraction
  /// such as 11.0 / 3 inches always lands on the same integer.
  /// </summary>
  static long I(double inches) => (long)Math.Round(inches * In);
  /// <summary>
  /// Takes left, top, width and height in inches; each value is rounded on its own, so x + w can
  /// differ by one EMU from rounding the right edge directly.
  /// </summary>
  static RectEmu R(double x, double y, double w, double h) => new(I(x), I(y), I(w), I(h));

  /// <summary>
  /// Forwards to Templates.Text with page 0 and Arial as defaults and returns the new frame's id,
  /// which Spaced, Operations.Link and ContinuedNotices take as input; a null colour is passed on
  /// unchanged.
  /// </summary>
  static string T(EditorDocument d, RectEmu b, string text, double size, bool bold = false,
    Color? color = null, TextAlign align = TextAlign.Left, VerticalAlign v = VerticalAlign.Top,
    string family = "Arial", int page = 0, bool italic = false)
    => Templates.Text(d, b, text, size, bold, color, align, v, family, page, italic);
  /// <summary>
  /// Filled rectangle with no id returned, used for backgrounds, mastheads and thin rules drawn as
  /// bands only 0.03 or 0.04 in high.
  /// </summary>
  static void B(EditorDocument d, RectEmu b, Color c, int page = 0) => Templates.Band(d, b, c, page);

  /// <summary>
  /// The name must be one that ShapeCatalog.ByName knows, and the page index must already exist in
  /// d.Doc.Pages; fill, line and rotation are then applied to the single new shape.
  /// </summary>
  static string Shp(EditorDocument d, string name, double x, double y, double w, double h,
    Color? fill, Color? line = null, double lineW = 0.75, double rot = 0, int page = 0) {
    // Insertion comes first because the fill, line and rotation calls all address the shape by the
    // id returned here.
    string id = Operations.InsertShape(d, d.Doc.Pages[page], ShapeCatalog.ByName(name), R(x, y, w, h));
    Operations.SetFill(d, [id], fill);
    // Converts points to EMU at 12700 per point, so the default 0.75 pt becomes 9525; when no line
    // colour is given the width is null too, and lineW is ignored.
    Operations.SetLine(d, [id], line, line is null ? null : (long)(lineW * 12700));
    // A zero angle skips the rotate call; other values are degrees as callers pass them, such as
    // -4, 18 or 180.
    if (rot != 0) Operations.RotateBy(d, [id], rot);
    return id;
  }

  // Paints a picture with SkiaSharp, saves it as a temporary PNG and inserts it
  // like any picture the user picked; the temporary file is deleted afterwards.
  static void Pic(EditorDocument d, Action<SKCanvas, int, int> draw, double x, double y, double w, double h, int page = 0) {
    // Renders at 150 pixels per inch of the target box; the brochure's middle panel, 11/3 by 4.5
    // in, becomes 550 by 675 pixels.
    int pw = (int)Math.Round(w * 150), ph = (int)Math.Round(h * 150);
    // The third argument is SKBitmap's isOpaque flag.
    using var bmp = new SKBitmap(pw, ph, false);
    // The canvas is disposed before encoding, so all drawing is finished when the bitmap is read.
    using (var c = new SKCanvas(bmp)) draw(c, pw, ph);
    // A fresh GUID in "N" form, 32 hex digits without hyphens, gives each painted picture its own
    // file name.
    string tmp = Path.Combine(Path.GetTempPath(), $"drasalix-art-{Guid.NewGuid():N}.png");
    using (var img = SKImage.FromBitmap(bmp)) using (var data = img.Encode(SKEncodedImageFormat.Png, 90))
      File.WriteAllBytes(tmp, data.ToArray());
    // The file must still exist while InsertPicture runs; the finally block removes it whether
    // insertion succeeds or throws.
    try { Operations.InsertPicture(d, d.Doc.Pages[page], tmp, R(x, y, w, h)); }
    finally { File.Delete(tmp); }
  }

  // A leaf is a narrow ellipse turned by the given angle.
  static void LeafAt(EditorDocument d, double cx, double cy, double len, Color c, double angle, int page = 0) =>
    Shp(d, "Oval", cx - len * 0.22, cy - len / 2, len * 0.44, len, c, null, 0, angle, page);

  // Letter portrait: a headline, the date and place, three highlights and a welcome bar.
  static EditorDocument EventFlyer() {
    // The same 7772400 by 10058400 pair serves every portrait Letter builder, and landscape
    // builders swap it.
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait
    // Leaves down the right edge, drawn behind everything else.
    (double cx, double cy, double len, double angle, int shade)[] leaves = {
      (7.70, 0.45, 0.90, -35, 0), (7.10, 0.70, 0.80, 40, 1), (7.95, 1.20, 0.80, 30, 1),
      (7.35, 1.35, 0.80, -40, 0), (7.95, 2.00, 0.80, -25, 0), (7.40, 2.15, 0.75, 45, 1),
      (7.95, 2.80, 0.75, 35, 1), (7.45, 2.95, 0.70, -45, 0), (7.90, 3.50, 0.70, -20, 0),
    };
    // A stem 0.03 in wide and 3.5 in tall at x 7.78, tilted by -4 degrees and inserted before the
    // leaves that cluster along it between x 7.1 and 7.95.
    Shp(d, "Rectangle", 7.78, 0.4, 0.03, 3.5, Green, null, 0, -4);
    // Shade 0 picks Green and any other value Lime; the table alternates them so neighbouring
    // leaves differ.
    foreach (var (cx, cy, len, angle, shade) in leaves)
      LeafAt(d, cx, cy, len, shade == 0 ? Green : Lime, angle);
    // The headline is split over two frames, 0.95 in apart vertically, each at 56 pt.
    T(d, R(0.7, 1.0, 6.4, 1.0), "COMMUNITY", 56, true, Navy);
    T(d, R(0.7, 1.95, 6.4, 1.0), "EVENT", 56, true, Navy);
    T(d, R(0.7, 3.1, 6.4, 0.4), "TOGETHER WE MAKE A DIFFERENCE", 13, true, Green);
    // Newlines put the date, time, venue and address on separate lines within one 2.2 in frame.
    T(d, R(0.7, 3.9, 6.6, 2.2), "Saturday, April 26, 2025\n10:00 AM – 2:00 PM\n" +
      "Riverside Community Park\n123 Greenway Blvd, Yourtown", 18, false, Ink);
    // These three arrays are read in parallel by index i, so each must keep the three entries that
    // the loop bound assumes.
    string[] head = { "Live Music", "Food Trucks", "Family Activities" };
    Color[] dot = { new(0xE0, 0x3A, 0x2F), new(0xE0, 0x3A, 0x2F), new(0x2A, 0x5D, 0xB8) };
    string[] glyph = { "♪", "▣", "☺" };
    for (int i = 0; i < 3; i++) {
      // Columns start at 0.7, 3.05 and 5.4 in; the 0.7 in circle at x + 0.55 and the 1.8 in label
      // at x share the centre x + 0.9, so each label is centred under its icon.
      double x = 0.7 + i * 2.35;
      Shp(d, "Oval", x + 0.55, 6.75, 0.7, 0.7, new Color(0xF4, 0xF4, 0xF4)); // circular background
      // The glyph frame reuses the circle's rectangle and centres its text both ways, so the
      // symbol sits in the middle of the circle.
      T(d, R(x + 0.55, 6.75, 0.7, 0.7), glyph[i], 24, true, dot[i], TextAlign.Center, VerticalAlign.Middle);
      T(d, R(x, 7.55, 1.8, 0.4), head[i], 12, false, color: Ink, align: TextAlign.Center);
    }
    // The band runs from 9.7 to 11.0 in, the bottom edge of the page; the message frame inside it
    // is inset 0.5 in at each side.
    B(d, R(0, 9.7, 8.5, 1.3), Green);
    T(d, R(0.5, 9.75, 7.5, 0.9), "ALL ARE WELCOME!", 28, true, Color.White, TextAlign.Center, VerticalAlign.Middle);
    return d;
  }

  // Letter landscape, two pages (outside and inside), each with three panels.
  static EditorDocument Brochure() {
    // Landscape swaps the Letter pair, giving 11 by 8.5 in.
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    // Creates the second page up front; every later call with page 1 indexes d.Doc.Pages[1], which
    // must exist by then.
    Operations.AddPage(d, 0);
    // Each panel is 11/3 ≈ 3.667 in wide, and panel i starts at i * panel on both pages.
    const double panel = 11.0 / 3;
    // Front panel: the headline and a line of welcome.
    T(d, R(0.4, 1.0, 2.9, 2.2), "Discover\nExplore\nBelong", 26, true, Navy);
    T(d, R(0.4, 3.5, 2.9, 2.0),
      "Join us in building a stronger, healthier, and more connected community.", 11.5, false, Ink);
    // Middle panel: a drawn mountain lake.
    Pic(d, DrawMountainLake, panel, 0, panel, 4.5);
    // Contact details on a band below the picture.
    B(d, R(panel, 4.5, panel, 4), Navy);
    // Text in the middle panel is inset 0.4 in on each side, hence the width panel - 0.8 ≈ 2.867
    // in.
    T(d, R(panel + 0.4, 4.9, panel - 0.8, 0.5), "Contact Us", 15, true, Color.White);
    T(d, R(panel + 0.4, 5.5, panel - 0.8, 1.3), "123-456-7890\ninfo@yourcommunity.org\nwww.yourcommunity.org", 10.5, false, Color.White);
    T(d, R(panel + 0.4, 6.8, panel - 0.8, 0.9), "123 Main Street\nYourtown, ST 12345", 10.5, false, Color.White);
    // Three white dots 0.26 in across, 0.40 in apart, starting 0.45 in inside the panel near the
    // foot of the navy band.
    for (int i = 0; i < 3; i++)
      Shp(d, "Oval", panel + 0.45 + i * 0.40, 7.85, 0.26, 0.26, Color.White);
    // Third panel: the group's mark and name, three words and waves.
    Shp(d, "Isosceles Triangle", 2 * panel + 0.45, 0.8, 0.7, 0.6, Navy);
    // Starts 0.1 in to the right of the triangle, which spans 2 * panel + 0.45 to 2 * panel +
    // 1.15, and is centred vertically in a 0.8 in box beside it.
    T(d, R(2 * panel + 1.25, 0.75, 2, 0.8), "RIVERDALE\nCOMMUNITY CENTER", 11, true, Navy, v: VerticalAlign.Middle);
    T(d, R(2 * panel + 0.4, 2.3, panel - 0.8, 2.4), "People\nPrograms\nPossibilities",
      21, false, Accent);
    // Three full-width waves with tops at 5.3, 5.9 and 6.6 in, each starting lower than the last
    // so the colours stack down the panel.
    Shp(d, "Wave", 2 * panel, 5.3, panel, 1.3, Green);
    Shp(d, "Wave", 2 * panel, 5.9, panel, 1.3, Accent);
    Shp(d, "Wave", 2 * panel, 6.6, panel, 1.1, Navy);
    // The tagline at 7.8 in sits below the last wave, which ends at 6.6 + 1.1 = 7.7 in.
    T(d, R(2 * panel + 0.3, 7.8, panel - 0.6, 0.35), "A BRIGHTER TOMORROW TOGETHER", 7.5, true, Navy, TextAlign.Center);
    // body[i] and head[i] belong to inside panel i; both arrays must keep three entries for the
    // loop below.
    string[] body = { "We bring people together through programs that build skills, friendships and pride in the place we live.\n\n[Describe your mission in a few sentences.]",
      "• Youth and after-school clubs\n• Fitness and wellness classes\n• Volunteer and mentoring programs\n• Community events all year",
      "Visit us, call, or sign up online.\n\nOpen Monday to Saturday, 8 AM – 8 PM.\n\n123 Main Street, Yourtown, ST 12345\n123-456-7890" };
    string[] head = { "Our Mission", "What We Offer", "Join Us" };
    for (int i = 0; i < 3; i++) {
      // A 0.45 in margin on both sides of each inside panel: width panel - 0.9, so panel 1's text
      // runs from about 4.117 to 6.883 in.
      double x = i * panel + 0.45;
      T(d, R(x, 0.7, panel - 0.9, 0.7), head[i], 20, true, Navy, page: 1);
      // A short green accent, 0.8 in long and 0.05 in high, under each heading on page 1.
      B(d, R(x, 1.45, 0.8, 0.05), Green, 1);
      T(d, R(x, 1.7, panel - 0.9, 4.5), body[i], 11.5, false, Ink, page: 1);
    }
    // A park scene under the first inside panel: trees and a path.
    Pic(d, DrawParkTrees, 0.45, 5.6, panel - 0.9, 2.3, 1);
    return d;
  }

  // A story that does not end on its own page: the first frame hands the rest
  // to a linked frame on page two, with Continued notices on both.
  static EditorDocument Newsletter() {
    // Two Letter pages; the second page holds the continuation frame and its sidebars.
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait, 2 pages
    Operations.AddPage(d, 0);
    var panelBlue = new Color(0xE3, 0xEA, 0xF2);
    // Georgia at 38 pt over two lines in a 1.6 in frame.
    T(d, R(0.6, 0.5, 5.4, 1.6), "The Community\nConnection", 38, true, Navy, family: "Georgia");
    T(d, R(0.6, 2.05, 5.4, 0.35), "News. People. Progress.", 12, true, Grey);
    // Right-aligned so its right edge, 5.9 + 2 = 7.9 in, matches the end of the rule below (0.6 +
    // 7.3).
    T(d, R(5.9, 0.75, 2, 0.7), "April 2025\nVolume 1, Issue 4", 9, false, Grey, TextAlign.Right);
    B(d, R(0.6, 2.5, 7.3, 0.03), Navy);
    // Contents in a side panel.
    B(d, R(0.6, 2.8, 1.9, 4.6), panelBlue);
    T(d, R(0.7, 2.9, 1.7, 0.35), "In This Issue", 10.5, true, Navy);
    T(d, R(0.7, 3.4, 1.7, 3.8), "1   Park Updates\n\n2   Volunteer Spotlight\n\n3   Upcoming Events\n\n" +
      "4   Neighbourhood News\n\n5   Healthy Living Tips", 8.5, false, Ink);
    // Painted at 150 pixels per inch, so the picture is 780 by 480 pixels.
    Pic(d, DrawParkTrees, 2.7, 2.8, 5.2, 3.2);
    T(d, R(2.7, 6.1, 5.2, 0.5), "A Greener, Brighter Tomorrow", 16, true, Navy);
    // Long enough that it cannot fit the 5.2 by 3.2 in frame at 10 pt, which is what makes the
    // linked continuation necessary.
    string story = "Our community continues to grow stronger through the efforts of volunteers, local businesses, and residents like you. " +
      "Together, we're creating a cleaner, greener, and more vibrant place to call home. " +
      "This spring the park committee planted more than two hundred trees along the riverside path, repaired the playground, and added new benches for neighbours to meet and rest. " +
      "Students from the high school joined the clean-up day and collected twelve bags of litter before lunch. " +
      "More work is planned for the summer: a community garden, a bike repair stand, and weekly walking groups for every age. " +
      "If you would like to help, there is a job for every skill and every hour you can spare. " +
      "Come to the next meeting, bring a friend, and see what we can build together. " +
      "Volunteers meet on the first Saturday of every month at the Riverside Community Center, and everyone is welcome. " +
      "Tea and coffee are provided, and children can join in too.";
    // The id is kept because this frame becomes the source of the link made at the end.
    string first = T(d, R(2.7, 6.65, 5.2, 3.2), story, 10, false, Ink);
    // Page 2: a folio, the rest of the story, a spotlight and the events.
    T(d, R(0.6, 0.6, 7.3, 0.4), "The Community Connection  ·  April 2025", 10, false, Grey, page: 1);
    B(d, R(0.6, 1.05, 7.3, 0.03), Navy, 1);
    // Created with empty text; its content arrives only through the link below, and its id is kept
    // for that call.
    string rest = T(d, R(0.6, 1.45, 3.55, 8.2), "", 10, false, Ink, page: 1);
    T(d, R(4.35, 1.45, 3.55, 0.5), "Volunteer Spotlight", 17, true, Navy, family: "Georgia", page: 1);
    T(d, R(4.35, 2.05, 3.55, 3.6), "Meet Maria Lopez, who has led the Saturday clean-up crew for three years. " +
      "\"I love seeing neighbours who never met become friends over a rake and a bag of leaves,\" she says.",
      10, false, Ink, page: 1);
    // Background band for the events, 4.35 to 7.9 in across; the heading and list frames sit
    // inside it at 4.5 to 7.75 in.
    B(d, R(4.35, 6.0, 3.55, 3.6), panelBlue, 1);
    T(d, R(4.5, 6.1, 3.25, 0.4), "Upcoming Events", 13, true, Navy, page: 1);
    T(d, R(4.5, 6.6, 3.25, 2.9), "Apr 26   Community Event\nMay 3     Park Clean-Up\nMay 10   Spring Luncheon\nMay 17   Garden Workshop",
      10, false, Ink, page: 1);
    // Needs both ids, so it runs only after the second frame exists; first is passed as the source
    // and rest as the target.
    Operations.Link(d, first, rest);
    // The source gets false for the first flag and the continuation gets true, while both get true
    // for the second flag; what each flag controls is decided in ContinuedNotices.
    ContinuedNotices.Set(d, first, false, true);
    ContinuedNotices.Set(d, rest, true, true);
    return d;
  }

  // 3.5 x 2 in, two pages: the front with the contact lines, the back with the company.
  static EditorDocument BusinessCard() {
    // 3200400 = 3.5 × 914400 and 1828800 = 2 × 914400.
    var d = EditorDocument.New(3200400, 1828800); // 3.5 x 2 in
    // Page 1 becomes the back of the card.
    Operations.AddPage(d, 0);
    // The triangle fills the top-right corner, 2 to 3.5 in across and 0 to 1.25 in down, turned
    // 180 degrees.
    Shp(d, "Right Triangle", 2, 0, 1.5, 1.25, Teal, null, 0, 180);
    T(d, R(0.3, 0.28, 2, 0.35), "Alex Morgan", 14, true, Navy);
    T(d, R(0.3, 0.58, 2, 0.3), "Marketing Specialist", 8.5, false, Grey);
    string[] contact = { "123-456-7890", "alex.morgan@yourcompany.com", "www.yourcompany.com", "123 Business Ave, Yourtown, ST 12345" };
    // Rows advance 0.17 in, giving y values of 0.92, 1.09, 1.26 and 1.43 in for the four lines.
    double y = 0.92;
    for (int i = 0; i < contact.Length; i++) {
      // The 0.12 in bullet at y + 0.03 has its centre at y + 0.09, and the 0.2 in text frame at y
      // - 0.03 has its centre at y + 0.07, so dot and text line up closely.
      Shp(d, "Oval", 0.3, y + 0.03, 0.12, 0.12, Teal); // bullet
      T(d, R(0.5, y - 0.03, 2.7, 0.2), contact[i], 7.5, false, Ink);
      y += 0.17;
    }
    // Back.
    B(d, R(0, 0, 3.5, 2), Teal, 1);
    // Two overlapping leaves near the middle of the back, with centres 1.66 and 1.84 in across,
    // above the company name.
    LeafAt(d, 1.66, 0.55, 0.35, new Color(0xB8, 0xE0, 0xC8), -25, 1);
    LeafAt(d, 1.84, 0.58, 0.3, Color.White, 30, 1);
    // 2.9 in wide with a 0.3 in inset on each side, exactly filling the 3.5 in card.
    T(d, R(0.3, 0.9, 2.9, 0.45), "YOUR COMPANY", 16, false, Color.White, TextAlign.Center, VerticalAlign.Middle, page: 1);
    T(d, R(0.3, 1.35, 2.9, 0.3), "Ideas  ·  People  ·  Progress", 8, false, new Color(0xCF, 0xE8, 0xDD), TextAlign.Center, page: 1);
    return d;
  }

  // 11 x 17 in portrait: a concert announcement over a sunburst.
  static EditorDocument Poster() {
    // 10058400 = 11 × 914400 and 15544800 = 17 × 914400.
    var d = EditorDocument.New(10058400, 15544800); // 11 x 17 in
    var yellow = new Color(0xFF, 0xD4, 0x4A);
    var red = new Color(0xD3, 0x2F, 0x22);
    // The yellow background covering the whole sheet is placed first.
    B(d, R(0, 0, 11, 17), yellow);
    // Rays: long triangles turned around one centre point.
    double cx = 5.5, cy = 5.6, len = 5.4;
    // 28 rays, one every 360 / 28 ≈ 12.86 degrees, with i % 2 alternating two shades of orange.
    for (int i = 0; i < 28; i++) {
      double angle = i * 360.0 / 28, rad = angle * Math.PI / 180;
      // The point len / 2 = 2.7 in from the centre (5.5, 5.6) along the ray's angle; y subtracts
      // because page y grows downwards, so i = 0 gives x = 5.5, y = 2.9.
      double x = cx + Math.Sin(rad) * len / 2, y = cy - Math.Cos(rad) * len / 2;
      // The 1 by 5.4 in box is centred on (x, y); for i = 0 it is R(5.0, 0.2, 1, 5.4) before
      // turning, reaching from 0.2 in down to the centre at 5.6 in.
      Shp(d, "Isosceles Triangle", x - 0.5, y - len / 2, 1, len,
        i % 2 == 0 ? new Color(0xFF, 0xB8, 0x2E) : new Color(0xFF, 0xE0, 0x7A), null, 0, angle + 180);
    }
    // Three lines at 78 pt in Arial Narrow across 9.8 of the 11 in width.
    T(d, R(0.6, 0.7, 9.8, 4.4), "SUMMER\nCONCERT\nSERIES", 78, true, red, TextAlign.Center, family: "Arial Narrow");
    // These four shapes share the same 18-degree turn so they lean together as one figure; the
    // last, small oval uses the background yellow.
    Shp(d, "Rectangle", 2.55, 5.1, 0.28, 3.6, Navy, null, 0, 18);
    Shp(d, "Oval", 0.9, 7.9, 2.9, 2.5, Navy, null, 0, 18);
    Shp(d, "Oval", 1.3, 9.0, 2.6, 2.6, Navy, null, 0, 18);
    Shp(d, "Oval", 1.9, 9.45, 0.8, 0.8, yellow, null, 0, 18);
    // The word list sits to the right of that figure, from 5.4 in across.
    T(d, R(5.4, 6.4, 4.8, 3.6), "MUSIC\nFOOD\nFRIENDS\nGOOD VIBES", 36, true, new Color(0xB5, 0x2A, 0x1E));
    T(d, R(0.6, 12.0, 9.8, 0.9), "FRIDAYS IN JULY", 36, true, Navy, TextAlign.Center);
    T(d, R(0.6, 13.0, 9.8, 0.7), "6:00 PM – 9:00 PM", 26, true, Navy, TextAlign.Center);
    T(d, R(0.6, 13.9, 9.8, 0.6), "Riverside Park Amphitheater", 20, false, Navy, TextAlign.Center);
    // The red band runs from 15.4 in to the sheet's bottom edge at 17 in.
    B(d, R(0, 15.4, 11, 1.6), red);
    T(d, R(0.5, 15.55, 10, 1.2), "FREE ADMISSION", 34, true, Color.White, TextAlign.Center, VerticalAlign.Middle);
    return d;
  }

  // A certificate of achievement: landscape Letter, a double border with corners,
  // a seal and two signature lines.
  static EditorDocument Certificate() {
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    // The cream background covers the full 11 by 8.5 in sheet.
    B(d, R(0, 0, 11, 8.5), Cream);
    // The outer navy frame sits 0.45 in from every edge (0.45 + 10.1 + 0.45 = 11, 0.45 + 7.6 +
    // 0.45 = 8.5), drawn with a 2.5 pt line.
    Shp(d, "Rectangle", 0.45, 0.45, 10.1, 7.6, null, Navy, 2.5);
    // The gold frame lies 0.2 in inside the navy one, with a 1.25 pt line.
    Shp(d, "Rectangle", 0.65, 0.65, 9.7, 7.2, null, Gold, 1.25);
    // Each 0.35 in triangle sits inside a corner of the outer frame: 10.2 = 10.55 - 0.35 and 7.7 =
    // 8.05 - 0.35, going clockwise from top-left with one more quarter turn at each corner.
    foreach (var (x, y, angle) in new[] { (0.45, 0.45, 0.0), (10.2, 0.45, 90.0), (10.2, 7.7, 180.0), (0.45, 7.7, 270.0) })
      Shp(d, "Right Triangle", x, y, 0.35, 0.35, Navy, null, 0, angle);
    T(d, R(1, 1.0, 9, 0.9), "CERTIFICATE", 36, false, Navy, TextAlign.Center, family: "Georgia");
    T(d, R(1, 1.9, 9, 0.5), "OF ACHIEVEMENT", 15, false, Navy, TextAlign.Center, family: "Georgia");
    T(d, R(1, 2.65, 9, 0.4), "This certifies that", 13, false, Ink, TextAlign.Center, family: "Georgia");
    // The name frame ends at 4.1 in, so the rule at 4.15 sits just under it.
    T(d, R(1, 3.1, 9, 1.0), "Taylor Smith", 44, false, Navy, TextAlign.Center, family: "Brush Script MT");
    B(d, R(3, 4.15, 5, 0.02), Navy);
    T(d, R(1, 4.4, 9, 0.4), "has successfully completed the", 13, false, Ink, TextAlign.Center, family: "Georgia");
    T(d, R(1, 4.9, 9, 0.6), "Community Leadership Program", 22, false, Navy, TextAlign.Center, family: "Georgia");
    // Left signature block: the date frame ends at 6.45, just above the rule at 6.5, and the
    // caption at 6.55 sits just below it.
    B(d, R(1.4, 6.5, 2.8, 0.02), Navy);
    T(d, R(1.4, 6.0, 2.8, 0.45), "April 26, 2025", 11, false, Ink, TextAlign.Center, family: "Georgia");
    T(d, R(1.4, 6.55, 2.8, 0.35), "Date", 10, false, Grey, TextAlign.Center, family: "Georgia");
    // The seal.
    var sealEdge = new Color(0xA8, 0x7B, 0x1F);
    // The seal is centred on the page, 4.8 + 0.7 = 5.5; the inner 0.7 in oval at 5.15 shares that
    // centre (5.15 + 0.35 = 5.5).
    Shp(d, "Sun", 4.8, 5.75, 1.4, 1.4, Gold, sealEdge, 1);
    Shp(d, "Oval", 5.15, 6.1, 0.7, 0.7, new Color(0xE3, 0xBC, 0x55), sealEdge, 1);
    // Right signature block, mirroring the left: 6.8 + 2.8 = 9.6, which is 1.4 in from the right
    // edge just as 1.4 is from the left.
    B(d, R(6.8, 6.5, 2.8, 0.02), Navy);
    T(d, R(6.8, 5.9, 2.8, 0.55), "Jordan Lee", 22, false, Ink, TextAlign.Center, family: "Brush Script MT");
    T(d, R(6.8, 6.55, 2.8, 0.35), "Program Director", 10, false, Grey, TextAlign.Center, family: "Georgia");
    return d;
  }

  // 5 x 7 in: leaves down both sides and across the top, around a luncheon invitation.
  static EditorDocument Invitation() {
    // 4572000 = 5 × 914400 and 6400800 = 7 × 914400.
    var d = EditorDocument.New(4572000, 6400800); // 5 x 7
    B(d, R(0, 0, 5, 7), new Color(0xFA, 0xF8, 0xEE));
    // Three greens for the borders: sage and pale alternate down the sides, and deep is used for
    // the top leaves and the lettering.
    Color sage = new(0x9F, 0xC4, 0xA6), pale = new(0xBF, 0xDB, 0xC5), deep = new(0x6E, 0xA3, 0x7E);
    // Nine leaf pairs down both edges, 0.7 in apart from y 0.5 to 6.1; the right leaf at 4.72
    // mirrors the left at 0.28 (sum 5) but sits 0.25 in lower, with colour and angle swapped.
    for (int i = 0; i < 9; i++) {
      double y = 0.5 + i * 0.7;
      LeafAt(d, 0.28, y, 0.55, i % 2 == 0 ? sage : pale, i % 2 == 0 ? 28 : -28);
      LeafAt(d, 4.72, y + 0.25, 0.55, i % 2 == 0 ? pale : sage, i % 2 == 0 ? -28 : 28);
    }
    // Four leaves from each top corner toward the middle: left x 0.75 to 1.8, right x 4.25 to 3.2,
    // mirror images about 2.5 in, with angles easing from ±55 to ±31 degrees.
    for (int i = 0; i < 4; i++) {
      LeafAt(d, 0.75 + i * 0.35, 0.28, 0.5, deep, 55 - i * 8);
      LeafAt(d, 4.25 - i * 0.35, 0.28, 0.5, deep, -55 + i * 8);
    }
    T(d, R(0.7, 1.15, 3.6, 0.3), "YOU'RE INVITED", 9, false, deep, TextAlign.Center, family: "Georgia");
    // The positional "Brush Script MT" fills the family parameter, which comes right after the
    // vertical alignment.
    T(d, R(0.5, 1.55, 4.0, 2.0), "Spring\nLuncheon", 46, false, deep, TextAlign.Center, VerticalAlign.Middle, "Brush Script MT");
    T(d, R(0.7, 3.8, 3.6, 1.9), "Saturday, May 10, 2025\n12:00 PM – 2:00 PM\n\nThe Garden Room\n456 Blossom Lane, Yourtown",
      11.5, false, Ink, TextAlign.Center, family: "Georgia");
    // italic is passed by name because the parameters between are left at their defaults.
    T(d, R(0.7, 6.0, 3.6, 0.4), "Good Food  ·  Great Company  ·  Bright Futures", 8.5, false, deep, TextAlign.Center,
      family: "Georgia", italic: true);
    return d;
  }

  // Letter portrait: April 2025 as a table, Sunday first, with lines for notes.
  static EditorDocument Calendar() {
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait
    // Georgia title at 36 pt; two leaves and a three-word note fill the space to its right.
    T(d, R(0.7, 0.7, 5.0, 0.9), "April 2025", 36, true, Ink, family: "Georgia");
    LeafAt(d, 6.65, 0.95, 0.5, Green, -30);
    LeafAt(d, 6.85, 0.9, 0.42, Leaf, 25);
    T(d, R(7.35, 0.6, 0.7, 0.8), "Plan\nDo\nGrow", 8.5, false, Grey);
    string[] head = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
    // 6 rows by 7 columns: a header plus five weeks, enough for a 30-day month starting on a
    // Tuesday, since 2 blank cells + 30 days = 32 ≤ 35.
    var id = MoreOperations.InsertTable(d, d.Doc.Pages[0], R(0.7, 1.9, 7.1, 6.3), 6, 7);
    // The cast expects a table element; the id was just returned by InsertTable.
    var table = (TableElement)d.Find(id)!;
    // 9525 EMU is 0.75 pt at 12700 EMU per point; one Stroke instance is shared by all of the
    // table's lines and cell borders.
    var hair = new Stroke { Color = Line, Width = 9525 };
    foreach (var line in table.Lines) line.Stroke = hair;
    // 0.35 + 5 × 1.19 = 6.3 in, exactly the table's height, so the rows fill the box.
    double[] heights = { 0.35, 1.19, 1.19, 1.19, 1.19, 1.19 };
    for (int r = 0; r < 6; r++) table.Rows[r].Height = I(heights[r]);
    for (int r = 0; r < 6; r++) {
      for (int c = 0; c < 7; c++) {
        var cell = table.Rows[r].Cells[c];
        cell.BorderTop = cell.BorderBottom = cell.BorderLeft = cell.BorderRight = hair;
        // April 2025 begins on a Tuesday.
        int day = r == 0 ? 0 : (r - 1) * 7 + c - 1;
        string label = r == 0 ? head[c] : day >= 1 && day <= 30 ? day.ToString() : "";
        // Only header cells receive a solid fill; day cells keep whatever InsertTable gave them.
        if (r == 0) cell.Fill = new Fill { Kind = FillKind.Solid, Color = new Color(0xF1, 0xF1, 0xF1) };
        // Replaces the cell's text with one paragraph of one run; `with` copies DefaultStyle,
        // giving 9 pt bold Ink centred headers and 10 pt Grey left-aligned day numbers.
        cell.Paragraphs = new List<Paragraph> { new() {
          Align = r == 0 ? TextAlign.Center : TextAlign.Left,
          Runs = { new Run { Text = label,
            Style = TextModel.DefaultStyle with { FontFamily = "Georgia", FontSizePt = r == 0 ? 9 : 10,
              Bold = r == 0, Color = r == 0 ? Ink : Grey } } } } };
      }
    }
    // The notes area starts 0.35 in below the table, which ends at 8.2 in.
    T(d, R(0.7, 8.55, 2.0, 0.4), "Notes:", 12, true, Ink, family: "Georgia");
    for (int i = 0; i < 3; i++) Shp(d, "Line", 0.7, 9.25 + i * 0.4, 5.6, 0, null, Line, 0.75);
    // Two more leaves in the bottom-right corner echo the pair beside the title.
    LeafAt(d, 7.2, 9.7, 0.6, Green, -25);
    LeafAt(d, 7.45, 9.6, 0.5, Leaf, 30);
    return d;
  }

  // Letter portrait: the order of the day, announcements and a side column.
  static EditorDocument Bulletin() {
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait
    // Bracketed text marks a place for the user to type over.
    T(d, R(0.6, 0.5, 7.3, 0.8), "[Name of the Organisation]", 28, true, Accent, TextAlign.Center, family: "Georgia");
    T(d, R(0.6, 1.25, 7.3, 0.4), "[Day, date] · [Place]", 12, false, Grey, TextAlign.Center);
    // A 0.04 in accent band separates the header from the two columns below.
    B(d, R(0.6, 1.75, 7.3, 0.04), Accent);
    T(d, R(0.6, 2.0, 4.6, 0.4), "Order of the day", 15, true, Accent);
    // No colour is given here, so T passes null on to Templates.Text.
    T(d, R(0.6, 2.45, 4.6, 3.6), "[Time]   Welcome\n[Time]   [Item]\n[Time]   [Item]\n[Time]   [Item]\n[Time]   Closing", 13);
    T(d, R(0.6, 6.3, 4.6, 0.4), "Announcements", 15, true, Accent);
    T(d, R(0.6, 6.75, 4.6, 3.6), "• [Announcement]\n• [Announcement]\n• [Announcement]", 12);
    // The side column band runs from 2.0 to 10.4 in down, behind the "This week" heading and text.
    B(d, R(5.5, 2.0, 2.4, 8.4), Soft);
    T(d, R(5.65, 2.1, 2.1, 0.4), "This week", 14, true, Accent);
    T(d, R(5.65, 2.55, 2.1, 7.6), "[Day]\n[Event and time]\n\n[Day]\n[Event and time]\n\n[Contact]\n[Phone · email]", 11);
    return d;
  }

  // Letter portrait: four sections of dishes with prices, in two columns.
  static EditorDocument Menu() {
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait
    T(d, R(0.7, 0.6, 7.1, 1.0), "[Restaurant Name]", 36, true, Warm, TextAlign.Center, family: "Georgia");
    T(d, R(0.7, 1.6, 7.1, 0.5), "[Open hours · address]", 12, false, Grey, TextAlign.Center);
    B(d, R(2.4, 2.25, 3.7, 0.03), Warm);
    // A single placeholder string is reused in all four sections.
    string dishes = "[Dish]   [Price]\n[A line describing it]\n\n[Dish]   [Price]\n[A line describing it]\n\n" +
      "[Dish]   [Price]\n[A line describing it]";
    // Two columns start at 0.7 and 4.4 in, each 3.4 in wide; the top pair of sections spans 2.6 to
    // 6.4 in and the lower pair starts at 6.8 in.
    T(d, R(0.7, 2.6, 3.4, 0.5), "Starters", 18, true, Warm, family: "Georgia");
    T(d, R(0.7, 3.2, 3.4, 3.2), dishes, 12);
    T(d, R(4.4, 2.6, 3.4, 0.5), "Mains", 18, true, Warm, family: "Georgia");
    T(d, R(4.4, 3.2, 3.4, 3.2), dishes, 12);
    T(d, R(0.7, 6.8, 3.4, 0.5), "Desserts", 18, true, Warm, family: "Georgia");
    T(d, R(0.7, 7.4, 3.4, 2.6), dishes, 12);
    T(d, R(4.4, 6.8, 3.4, 0.5), "Drinks", 18, true, Warm, family: "Georgia");
    T(d, R(4.4, 7.4, 3.4, 2.6), dishes, 12);
    return d;
  }

  // A mountain lake: sky, two ranges of peaks with snow, a tree line and water.
  static void DrawMountainLake(SKCanvas c, int w, int h) {
    // The gradient ends at 0.6 h; Clamp keeps the lighter end colour below that, across the rest
    // of the rectangle.
    using (var sky = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h * 0.6f),
        new[] { new SKColor(0x6E, 0x9F, 0xD0), new SKColor(0xD6, 0xE4, 0xF2) }, null, SKShaderTileMode.Clamp) })
      c.DrawRect(0, 0, w, h, sky);
    // The horizon at 62 % of the height is where the mountains end and the water begins.
    var horizon = h * 0.62f;
    // A local function that captures c, w, h and horizon; xs and ys must have equal length with at
    // least one point, since xs[0] is read and ys is indexed by the same i.
    void Peak(float[] xs, float[] ys, SKColor col) { // xs/ys are fractions 0..1
      using var path = new SKPathBuilder();
      path.MoveTo(xs[0] * w, ys[0] * h);
      for (int i = 1; i < xs.Length; i++) path.LineTo(xs[i] * w, ys[i] * h);
      // Closing along the horizon from the right edge back to the left turns the ridge line into a
      // filled shape that reaches down to the water line.
      path.LineTo(w, horizon); path.LineTo(0, horizon); path.Close();
      // Detach yields the finished path; both the builder and the path are disposed when the
      // function returns.
      using var hp = path.Detach();
      using var p = new SKPaint { Color = col, IsAntialias = true };
      c.DrawPath(hp, p);
    }
    // The lighter far range is drawn first; the darker near range, whose ridge lies lower between
    // .38 and .60 of h, is painted over its lower part.
    Peak(new[] { 0f, .12f, .28f, .42f, .58f, .74f, .90f, 1f }, new[] { .55f, .38f, .22f, .40f, .14f, .36f, .30f, .45f }, new SKColor(0x8D, 0x9F, 0xB5));
    Peak(new[] { 0f, .15f, .35f, .55f, .75f, 1f }, new[] { .60f, .45f, .50f, .38f, .50f, .55f }, new SKColor(0x4E, 0x62, 0x78));
    // Snow caps start at three vertices of the far range, (.28, .22), (.58, .14) and (.90, .30),
    // each a triangle 0.1 w wide and 0.09 h tall hanging below the peak.
    using (var snow = new SKPaint { Color = SKColors.White, IsAntialias = true })
      foreach (var (px, py) in new[] { (.28f, .22f), (.58f, .14f), (.9f, .3f) }) {
        using var patch = new SKPathBuilder();
        patch.MoveTo(px * w, py * h); patch.LineTo((px - .05f) * w, (py + .09f) * h); patch.LineTo((px + .05f) * w, (py + .09f) * h); patch.Close();
        using var hp = patch.Detach(); c.DrawPath(hp, snow);
      }
    // A row of dark trees along the shore.
    using (var trees = new SKPaint { Color = new SKColor(0x1F, 0x4A, 0x36), IsAntialias = true })
      for (int i = 0; i < 40; i++) {
        // Trees are spaced w / 38 apart, so with 40 of them i = 38 lands on the right edge and i =
        // 39 at about 1.026 w, partly outside; heights cycle 0.07, 0.10 and 0.13 h with i % 3.
        float tx = i * w / 38f, bh = h * (0.07f + 0.03f * (i % 3));
        using var tri = new SKPathBuilder();
        // Each tree is a triangle 0.024 w wide at its base, standing on the horizon.
        tri.MoveTo(tx, horizon - bh); tri.LineTo(tx - w * .012f, horizon); tri.LineTo(tx + w * .012f, horizon); tri.Close();
        using var hp = tri.Detach(); c.DrawPath(hp, trees);
      }
    // The water fills from the horizon to the bottom after the trees, which end exactly at the
    // horizon, so the two do not overlap.
    using (var water = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, horizon), new SKPoint(0, h),
        new[] { new SKColor(0x4F, 0x7F, 0xA8), new SKColor(0x2B, 0x55, 0x78) }, null, SKShaderTileMode.Clamp) })
      c.DrawRect(0, horizon, w, h - horizon, water);
    // Twelve white strokes at alpha 40 out of 255, each 0.05 w long and stepping 0.08 w right; the
    // i % 4 cycle places them 0.06, 0.09, 0.12 or 0.15 h below the horizon.
    using (var ripple = new SKPaint { Color = new SKColor(255, 255, 255, 40), StrokeWidth = 2 })
      for (int i = 0; i < 12; i++)
        c.DrawLine(w * (.05f + .08f * i), horizon + h * (.06f + .03f * (i % 4)), w * (.10f + .08f * i), horizon + h * (.06f + .03f * (i % 4)), ripple);
  }

  /// <summary>
  /// Paints a green ground with a soft glow, seven trees and a path; Brochure and Newsletter both
  /// pass it to Pic, which supplies the pixel size.
  /// </summary>
  static void DrawParkTrees(SKCanvas c, int w, int h) {
    using (var sky = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, h),
        new[] { new SKColor(0x5E, 0x8F, 0x4E), new SKColor(0x2F, 0x5A, 0x2E) }, null, SKShaderTileMode.Clamp) })
      c.DrawRect(0, 0, w, h, sky);
    // A radial glow centred at half the width and 35 % of the height, radius 0.7 h, fading from
    // alpha 235 to fully transparent over the green gradient.
    using (var sun = new SKPaint { Shader = SKShader.CreateRadialGradient(new SKPoint(w * .5f, h * .35f), h * .7f,
        new[] { new SKColor(255, 240, 160, 235), new SKColor(255, 240, 160, 0) }, null, SKShaderTileMode.Clamp) })
      c.DrawRect(0, 0, w, h, sun);
    // x and baseY are in pixels and scale sets every size: the trunk is 0.06·scale wide and
    // 0.5·scale tall above baseY, and the foliage circles are offsets and radii in fractions of
    // scale.
    void Tree(float x, float baseY, float scale) {
      using var trunk = new SKPaint { Color = new SKColor(0x4A, 0x36, 0x24) };
      c.DrawRect(x - scale * .03f, baseY - scale * .5f, scale * .06f, scale * .5f, trunk);
      // Several offset circles reads as foliage at this size without precision.
      foreach (var (ox, oy, r, col) in new[] { (0f, -.62f, .30f, new SKColor(0x2B, 0x59, 0x2A)),
        (-.14f, -.50f, .22f, new SKColor(0x37, 0x6D, 0x33)), (.15f, -.52f, .22f, new SKColor(0x3E, 0x78, 0x38)),
        (.02f, -.72f, .20f, new SKColor(0x4A, 0x8A, 0x42)) }) {
        // A new paint for each circle, disposed at the end of each iteration.
        using var fol = new SKPaint { Color = col, IsAntialias = true };
        c.DrawCircle(x + ox * scale, baseY + oy * scale, r * scale, fol);
      }
    }
    // The fixed seed 7 gives the same jitter on every run, so each build paints the same picture;
    // Next(-10, 10) returns -10 to 9 pixels.
    var rnd = new Random(7);
    // Trees at 4 % to 94 % of the width in 15 % steps, all standing on 80 % of the height, with
    // scale cycling 0.55, 0.65 and 0.75 of h.
    for (int i = 0; i < 7; i++) Tree(w * (0.04f + 0.15f * i) + rnd.Next(-10, 10), h * 0.80f, h * (0.55f + 0.1f * (i % 3)));
    using var path = new SKPaint { Color = new SKColor(0xC9, 0xB4, 0x86, 200), IsAntialias = true };
    using var tri = new SKPathBuilder();
    // The path is a trapezoid from 42–58 % of the width at 55 % height, widening to 15–85 % at the
    // bottom; painted last at alpha 200, it lies over the lower parts of the trees.
    tri.MoveTo(w * .42f, h * .55f); tri.LineTo(w * .58f, h * .55f); tri.LineTo(w * .85f, h); tri.LineTo(w * .15f, h); tri.Close();
    using var hp = tri.Detach(); c.DrawPath(hp, path);
  }

  // Sets the space after each paragraph of a text frame, in points, and
  // returns the frame's id.
  static string Spaced(EditorDocument d, string id, double pt) {
    // The cast requires the id to name a text frame; at 12700 EMU per point, 9 pt becomes 114300,
    // and the (long) cast drops any fraction; only paragraphs present at this moment are changed.
    foreach (var p in ((TextFrameElement)d.Find(id)!).Paragraphs) p.SpaceAfter = (long)(pt * 12700);
    // Returning the id lets calls nest as Spaced(d, T(...), pt) while the caller still gets the
    // frame's id.
    return id;
  }

  // Adds a second page and returns the document.
  static EditorDocument SecondPage(EditorDocument d) {
    // After this call page index 1 exists; callers wrap EditorDocument.New in it to get a two-page
    // document in one expression.
    Operations.AddPage(d, 0);
    return d;
  }

  // A picture the group has not put in yet: a grey field with a label, to replace.
  static void PictureSpot(EditorDocument d, double x, double y, double w, double h, string label = "Put a picture here", int page = 0) {
    // The grey field is a band; the label frame is inset 0.3 in from each side and centred both
    // ways, in italic Grey.
    B(d, R(x, y, w, h), PictureGrey, page);
    T(d, R(x + 0.3, y + 0.3, w - 0.6, h - 0.6), label, 11, false, Grey, TextAlign.Center, VerticalAlign.Middle,
      page: page, italic: true);
  }

  // A horizontal rule drawn as a line shape.
  static void Rule(EditorDocument d, double x, double y, double w, Color c, double weight = 0.75, int page = 0) =>
    Shp(d, "Line", x, y, w, 0, null, c, weight, 0, page);

  // A table with hairline borders; the first row is a header when a fill is given.
  static void Grid(EditorDocument d, RectEmu box, string[][] rows, Color? headerFill = null,
      double size = 10, string family = "Arial", int page = 0, TextAlign[]? align = null, Color? text = null) {
    // The column count comes from the longest row, and shorter rows are padded with empty cells
    // below; an empty rows array makes Max throw InvalidOperationException.
    int cols = rows.Max(r => r.Length);
    var id = MoreOperations.InsertTable(d, d.Doc.Pages[page], box, rows.Length, cols);
    var table = (TableElement)d.Find(id)!;
    // The same 0.75 pt hairline as Calendar, one Stroke shared by every line and border.
    var hair = new Stroke { Color = Line, Width = 9525 };
    foreach (var line in table.Lines) line.Stroke = hair;
    for (int r = 0; r < rows.Length; r++) {
      // The box height is split evenly: six rows in 2.7 in gives 0.45 in each.
      table.Rows[r].Height = box.Height / rows.Length;
      for (int c = 0; c < cols; c++) {
        var cell = table.Rows[r].Cells[c];
        cell.BorderTop = cell.BorderBottom = cell.BorderLeft = cell.BorderRight = hair;
        // Only row 0 becomes a header, and only when headerFill is given; with null, as in
        // YearAtAGlance, the first row is styled like the rest.
        bool head = r == 0 && headerFill is not null;
        // head already guarantees that headerFill has a value at this point.
        if (head) cell.Fill = new Fill { Kind = FillKind.Solid, Color = headerFill!.Value };
        cell.Paragraphs = new List<Paragraph> { new() {
          // Per-column alignment; columns past the end of the align array, or all of them when it
          // is null, fall back to Left.
          Align = align is not null && c < align.Length ? align[c] : TextAlign.Left,
          Runs = { new Run { Text = c < rows[r].Length ? rows[r][c] : "",
            Style = TextModel.DefaultStyle with { FontFamily = family, FontSizePt = size,
              Bold = head, Color = head ? Color.White : text ?? Ink } } } } };
      }
    }
  }

  // School and church newsletters: two letter pages, nothing continued from
  // one page to the other.
  static EditorDocument SchoolNewsletter() {
    // A two-page Letter document in one expression: SecondPage adds page 1 and returns d.
    var d = SecondPage(EditorDocument.New(7772400, 10058400)); // Letter portrait, 2 pages
    // The masthead band covers the full width, 0 to 1.9 in down, behind the white title and Soft
    // subtitle.
    B(d, R(0, 0, 8.5, 1.9), Accent); // masthead
    T(d, R(0.6, 0.35, 7.3, 0.85), "[School Name] News", 34, true, Color.White, family: "Georgia", page: 0);
    T(d, R(0.6, 1.2, 7.3, 0.4), "Issue [number]  ·  [Month Year]", 13, false, Soft, page: 0);
    T(d, R(0.6, 2.2, 4.9, 0.45), "From the Principal", 17, true, Accent, family: "Georgia", page: 0);
    // T creates the frame and returns its id, then Spaced sets 9 pt after each of its paragraphs.
    Spaced(d, T(d, R(0.6, 2.7, 4.9, 2.2),
      "[Welcome the families back and say what this term is about. Keep it short and friendly.]\n" +
      "[Mention one thing to be proud of: a win, a visit, a new teacher, a clean-up day.]\n" +
      "[Thank the parents and volunteers, and say where to find more information.]", 11.5), 9);
    // The placeholder picture is 4.9 by 3.9 in under the message, and the caption below it starts
    // at 8.95 in.
    PictureSpot(d, 0.6, 5.0, 4.9, 3.9, "[Picture of the term]");
    T(d, R(0.6, 8.95, 4.9, 0.6), "[Caption: who is in the picture and what they are doing]",
      9.5, false, Grey, italic: true);
    // Right column: the term's dates, stacked so each reads as one unit.
    B(d, R(5.8, 2.2, 2.1, 7.35), Sky);
    // The heading and list sit inside the Sky band, which spans 5.8 to 7.9 in across and 2.2 to
    // 9.55 in down.
    T(d, R(5.9, 2.3, 1.9, 0.45), "Dates to remember", 13, true, Accent);
    // Seven date and event pairs as fourteen lines, with 14 pt after each.
    Spaced(d, T(d, R(5.9, 2.85, 1.9, 6.5),
      "[Date]\n[Event]\n[Date]\n[Event]\n[Date]\n[Event]\n[Date]\n[Event]\n" +
      "[Date]\n[Event]\n[Date]\n[Event]\n[Date]\n[Event]", 11), 14);
    // Footer band with the contacts.
    B(d, R(0, 10.0, 8.5, 1.0), Accent);
    // The contact line sits inside the footer band, which runs from 10.0 in to the page bottom at
    // 11.0 in.
    T(d, R(0.6, 10.1, 7.3, 0.5), "[Phone]  ·  [Email]  ·  [Website]", 10, false, Color.White, TextAlign.Center, VerticalAlign.Middle);
    // Page 2: a top folio, news from the classes, and a lunch menu.
    T(d, R(0.6, 0.6, 7.3, 0.4), "[School Name] News  ·  [Month Year]", 10, false, Grey, page: 1);
    B(d, R(0.6, 1.05, 7.3, 0.03), Accent, 1);
    T(d, R(0.6, 1.4, 3.55, 0.45), "Class news", 17, true, Accent, family: "Georgia", page: 1);
    // Class news and sports share one row of two 3.55 in columns, at 0.6 and 4.35 in, with 6 pt
    // paragraph spacing.
    Spaced(d, T(d, R(0.6, 1.95, 3.55, 2.9), "[Class]\n[What the class has been doing]\n[Class]\n[What the class has been doing]\n[Class]\n[What the class has been doing]", 10.5, page: 1), 6);
    T(d, R(4.35, 1.4, 3.55, 0.45), "Sports and clubs", 17, true, Accent, family: "Georgia", page: 1);
    Spaced(d, T(d, R(4.35, 1.95, 3.55, 2.9), "[Team or club]\n[Result, news or meeting time]\n[Team or club]\n[Result, news or meeting time]\n[Team or club]\n[Result, news or meeting time]", 10.5, page: 1), 6);
    T(d, R(0.6, 5.1, 7.3, 0.45), "Lunch menu this week", 17, true, Accent, family: "Georgia", page: 1);
    // Six rows of four cells in 2.7 in, 0.45 in per row; Accent fills the header row and makes its
    // text bold and white.
    Grid(d, R(0.6, 5.65, 7.3, 2.7), new[] { new[] { "Day", "Main", "Side", "Dessert" },
      new[] { "Monday", "[Dish]", "[Side]", "[Dessert]" }, new[] { "Tuesday", "[Dish]", "[Side]", "[Dessert]" },
      new[] { "Wednesday", "[Dish]", "[Side]", "[Dessert]" }, new[] { "Thursday", "[Dish]", "[Side]", "[Dessert]" },
      new[] { "Friday", "[Dish]", "[Side]", "[Dessert]" } }, Accent, 10.5, page: 1);
    // The placeholder and the office note share the bottom row of page 1, side by side.
    PictureSpot(d, 0.6, 8.75, 3.55, 1.7, "[Picture]", 1);
    T(d, R(4.35, 8.75, 3.55, 1.7), "Please let the office know of any change of address or phone number.",
      11, false, Grey, italic: true, page: 1);
    return d;
  }

  /// <summary>
  /// The same two-page Letter setup as SchoolNewsletter, using SecondPage, with Georgia used
  /// throughout.
  /// </summary>
  static EditorDocument ChurchNewsletter() {
    var d = SecondPage(EditorDocument.New(7772400, 10058400));
    T(d, R(0.6, 0.45, 7.3, 0.9), "[Church Name]", 36, true, Navy, TextAlign.Center, family: "Georgia");
    T(d, R(0.6, 1.3, 7.3, 0.4), "Newsletter  ·  [Month Year]", 13, false, Grey, TextAlign.Center, family: "Georgia");
    // The 0.4 in cross at 4.05 is centred on the page's midline at 4.25 in.
    Shp(d, "Cross", 4.05, 1.8, 0.4, 0.55, Gold);
    B(d, R(0.6, 2.5, 7.3, 0.03), Navy);
    T(d, R(0.6, 2.75, 4.7, 0.45), "A word from the pastor", 17, true, Navy, family: "Georgia");
    // 11.5 is passed by position as the size; the other styling stays at its defaults apart from
    // the named family.
    Spaced(d, T(d, R(0.6, 3.25, 4.7, 1.9), "[Dear friends,]\n[Write a short message for the month: a thought, a thank-you, a look ahead. Two or three paragraphs are plenty.]\n[Close with a blessing or a verse.]\n[Name]",
      11.5, family: "Georgia"), 9);
    PictureSpot(d, 0.6, 5.3, 4.7, 4.5, "[Picture from church life]");
    // Right column: service times, a verse of the month, and the office.
    B(d, R(5.6, 2.75, 2.3, 7.05), Soft);
    T(d, R(5.7, 2.85, 2.1, 0.45), "Service times", 14, true, Navy, family: "Georgia");
    // Three day, time and service groups with 6 pt after each line.
    Spaced(d, T(d, R(5.7, 3.35, 2.1, 2.7), "[Day]  [Time]\n[Service]\n[Day]  [Time]\n[Service]\n[Day]  [Time]\n[Service]", 10.5, family: "Georgia"), 6);
    T(d, R(5.7, 6.2, 2.1, 0.45), "Verse of the month", 12, true, Navy, family: "Georgia");
    // Verse and reference in italic with 8 pt after each paragraph.
    Spaced(d, T(d, R(5.7, 6.7, 2.1, 1.7), "[\"A verse that fits the month.\"]\n[Book chapter:verse]", 10.5, false, Ink, family: "Georgia", italic: true), 8);
    T(d, R(5.7, 8.5, 2.1, 0.4), "Church office", 12, true, Navy, family: "Georgia");
    T(d, R(5.7, 8.9, 2.1, 0.8), "[Hours]\n[Phone]", 10.5, family: "Georgia");
    // Footer, then page 2: the month at a glance, the prayer list and the groups.
    T(d, R(0.6, 10.15, 7.3, 0.4), "[Address]  ·  [Phone]  ·  [Email]  ·  [Website]", 9.5, false, Grey, TextAlign.Center);
    T(d, R(0.6, 0.6, 7.3, 0.4), "[Church Name]  ·  [Month Year]", 10, false, Grey, page: 1);
    B(d, R(0.6, 1.05, 7.3, 0.03), Navy, 1);
    T(d, R(0.6, 1.4, 3.55, 0.45), "This month", 17, true, Navy, family: "Georgia", page: 1);
    // Seven rows in 3.6 in, about 0.514 in each, with a Navy header row and Georgia text at 10 pt.
    Grid(d, R(0.6, 1.95, 3.55, 3.6), new[] { new[] { "Date", "What" },
      new[] { "[Date]", "[Event]" }, new[] { "[Date]", "[Event]" }, new[] { "[Date]", "[Event]" },
      new[] { "[Date]", "[Event]" }, new[] { "[Date]", "[Event]" }, new[] { "[Date]", "[Event]" } }, Navy, 10, "Georgia", page: 1);
    T(d, R(4.35, 1.4, 3.55, 0.45), "Prayer requests", 17, true, Navy, family: "Georgia", page: 1);
    // 12 pt after each line spreads the five requests down the 3.6 in frame.
    Spaced(d, T(d, R(4.35, 1.95, 3.55, 3.6), "[Name or need]\n[Name or need]\n[Name or need]\n[Name or need]\n[Name or need]", 10.5, family: "Georgia", page: 1), 12);
    T(d, R(0.6, 5.9, 7.3, 0.45), "Groups and ministries", 17, true, Navy, family: "Georgia", page: 1);
    // The groups fill two columns with the same text, at 0.6 and 4.35 in.
    Spaced(d, T(d, R(0.6, 6.45, 3.55, 2.6), "[Group]\n[When and where it meets]\n[Group]\n[When and where it meets]", 10.5, family: "Georgia", page: 1), 6);
    Spaced(d, T(d, R(4.35, 6.45, 3.55, 2.6), "[Group]\n[When and where it meets]\n[Group]\n[When and where it meets]", 10.5, family: "Georgia", page: 1), 6);
    // A band for a thank-you, a reminder or an invitation.
    B(d, R(0.6, 9.3, 7.3, 1.0), Soft, 1);
    // The positional "Georgia" fills family; the frame is inset 0.1 in inside the Soft band behind
    // it.
    T(d, R(0.7, 9.35, 7.1, 0.9), "[A thank-you, a reminder or an invitation to join in]",
      11.5, false, Navy, TextAlign.Center, VerticalAlign.Middle, "Georgia", italic: true, page: 1);
    return d;
  }

  // One letter page, portrait: masthead, a lead story in two columns, a picture
  // and a "Coming up" list. Employee notices and news sheets are this shape.
  static EditorDocument OnePageNewsletter() {
    // One page only, so no AddPage or SecondPage call.
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait
    // The Teal masthead spans the full width, 0 to 1.7 in down.
    B(d, R(0, 0, 8.5, 1.7), Teal); // masthead band
    T(d, R(0.6, 0.3, 7.3, 0.85), "[Group Name] Newsletter", 32, true, Color.White, family: "Georgia");
    T(d, R(0.6, 1.1, 7.3, 0.4), "[Month Year]  ·  [Number]", 12, false, new Color(0xD8, 0xEE, 0xE9));
    // Spaced hands back the frame id, which the next line uses to look up the frame and set two
    // columns with a 0.3 in gap directly on the element.
    string story = Spaced(d, T(d, R(0.6, 2.0, 7.3, 2.2),
      "Welcome to this month's newsletter. It has been a busy few weeks, and we want to thank all the members " +
      "who gave their time to make our events a success. Attendance at the last meeting was our best this year, and the new members were made very welcome.\n" +
      "Our next event takes place on the first Saturday of the month. Please bring a friend, and let the organisers know if you can help with setting up or clearing away. Refreshments will be provided, and there will be a short talk afterwards.\n" +
      "Subscriptions fall due at the end of the month. You can pay at any meeting or send your payment to the treasurer; the details are at the bottom of this page. If you have news for the next issue, please send it to the editor by the 20th.\n" +
      "Thank you for being part of our group. We look forward to seeing you soon.", 11),
      8);
    ((TextFrameElement)d.Find(story)!).Columns = 2; ((TextFrameElement)d.Find(story)!).ColumnGap = I(0.3);
    // The picture placeholder on the left and a Sky panel on the right, each 3.5 by 4.6 in,
    // starting at y 4.6.
    PictureSpot(d, 0.6, 4.6, 3.5, 4.6, "[Picture]");
    B(d, R(4.4, 4.6, 3.5, 4.6), Sky);
    T(d, R(4.5, 4.7, 3.3, 0.45), "Coming up", 14, true, Teal);
    // 16 pt after each line spreads the four entries down the 3.8 in frame.
    Spaced(d, T(d, R(4.5, 5.25, 3.3, 3.8), "[Date]  [Event]\n[Date]  [Event]\n[Date]  [Event]\n[Date]  [Event]", 11), 16);
    // A 1 pt Teal rule across the content width above the contact line.
    Rule(d, 0.6, 9.5, 7.3, Teal, 1);
    T(d, R(0.6, 9.6, 7.3, 0.7), "[Contact name]  ·  [Phone]  ·  [Email]", 10, false, Grey, TextAlign.Center);
    return d;
  }

  // Church order of service: 5.5 x 8.5 in portrait, two pages that print as a
  // booklet. Page 1 is a cover (church name, date, a verse), page 2 lists the
  // order of worship for the day.
  static EditorDocument OrderOfService() {
    var d = EditorDocument.New(I(5.5), I(8.5)); // 5.5 x 8.5 in; print as a booklet
    // Page 1 holds the order of worship.
    Operations.AddPage(d, 0);
    // Page 1: the cover.
    B(d, R(0, 0, 5.5, 8.5), Cream);
    // A navy block covers the top 3.1 in over the cream background, behind the cross, name and
    // town.
    B(d, R(0, 0, 5.5, 3.1), Navy);
    // The cross is centred on the 5.5 in width: 2.55 + 0.2 = 2.75.
    Shp(d, "Cross", 2.55, 0.65, 0.4, 0.55, Gold);
    T(d, R(0.5, 1.4, 4.5, 0.9), "[Church Name]", 28, true, Color.White, TextAlign.Center, family: "Georgia");
    T(d, R(0.5, 2.3, 4.5, 0.5), "[Town]", 12, false, new Color(0xD9, 0xE2, 0xF2), TextAlign.Center, family: "Georgia");
    T(d, R(0.5, 3.6, 4.5, 0.6), "Order of Service", 22, false, Navy, TextAlign.Center, family: "Georgia");
    T(d, R(0.5, 4.3, 4.5, 0.9), "[Sunday, date]\n[Time]", 13, false, Ink, TextAlign.Center, family: "Georgia");
    // The gold rule runs from 1.6 to 3.9 in, also centred on 2.75.
    Rule(d, 1.6, 5.35, 2.3, Gold, 1.5);
    T(d, R(0.7, 5.6, 4.1, 1.3), "[\"A verse for the day.\"]\n[Book chapter:verse]", 12, false, Navy, TextAlign.Center, family: "Georgia", italic: true);
    T(d, R(0.5, 7.6, 4.5, 0.4), "[Address]  ·  [Website]", 9, false, Grey, TextAlign.Center);
    // Page 2: the order of worship.
    T(d, R(0.55, 0.5, 4.4, 0.5), "Welcome", 18, true, Navy, TextAlign.Center, family: "Georgia", page: 1);
    // The same centred rule position on page 1, slightly thinner at 1.25 pt.
    Rule(d, 1.6, 1.05, 2.3, Gold, 1.25, 1);
    // Blank lines made with \n\n separate the service items within one frame.
    T(d, R(0.55, 1.3, 4.4, 5.9), "[Gathering and welcome]\n\n[Opening hymn]  [Number]\n\n[Prayer]\n\n" +
      "[Reading]  [Book chapter:verse]\n\n[Hymn]  [Number]\n\n[Message]  [Title]  [Speaker]\n\n" +
      "[Offering]\n\n[Closing hymn]  [Number]\n\n[Blessing]", 11.5, family: "Georgia", page: 1);
    T(d, R(0.55, 7.35, 4.4, 0.7), "[Announcements and the week ahead are on the back of the bulletin]",
      9.5, false, Grey, TextAlign.Center, italic: true, page: 1);
    return d;
  }

  // Church weekly bulletin: letter portrait, two pages. Page 1 is the order of
  // worship with this week's events; page 2 the announcements, prayer list,
  // who is serving and the contact details.
  static EditorDocument ChurchBulletin() {
    // Two Letter pages: worship and events on page 0, announcements and contacts on page 1.
    var d = SecondPage(EditorDocument.New(7772400, 10058400));
    // The burgundy masthead spans the full width and 1.6 in height.
    B(d, R(0, 0, 8.5, 1.6), Burgundy); // masthead
    T(d, R(0.6, 0.3, 7.3, 0.8), "[Church Name]", 32, true, Color.White, TextAlign.Center, family: "Georgia");
    T(d, R(0.6, 1.0, 7.3, 0.4), "[Sunday, date]  ·  [Season or theme]", 12.5, false, new Color(0xF0, 0xD9, 0xDC), TextAlign.Center, family: "Georgia");
    T(d, R(0.6, 1.9, 4.4, 0.45), "Order of worship", 16, true, Burgundy, family: "Georgia");
    // Ten timed items with 17 pt after each, filling the 5.0 in frame.
    Spaced(d, T(d, R(0.6, 2.45, 4.4, 5.0), "[Time]  Prelude\n[Time]  Welcome and announcements\n[Time]  Opening hymn  [Number]\n" +
      "[Time]  Prayer\n[Time]  Reading  [Book chapter:verse]\n[Time]  Hymn  [Number]\n[Time]  Message\n[Time]  Offering\n" +
      "[Time]  Closing hymn  [Number]\n[Time]  Blessing and postlude", 12.5, family: "Georgia"), 17);
    // The side panel spans 5.3 to 7.9 in across and 1.9 to 7.5 in down, behind "This week".
    B(d, R(5.3, 1.9, 2.6, 5.6), new Color(0xF6, 0xEC, 0xEC));
    T(d, R(5.4, 2.0, 2.4, 0.45), "This week", 14, true, Burgundy, family: "Georgia");
    Spaced(d, T(d, R(5.4, 2.5, 2.4, 4.9), "[Day]\n[Event and time]\n[Day]\n[Event and time]\n[Day]\n[Event and time]\n[Day]\n[Event and time]", 11, family: "Georgia"), 13);
    // A full-width placeholder picture fills the lower part of page 0.
    PictureSpot(d, 0.6, 7.9, 7.3, 2.2, "[Picture or the church logo]");
    // Everything from here targets page 1.
    T(d, R(0.6, 0.6, 7.3, 0.5), "Announcements", 20, true, Burgundy, family: "Georgia", page: 1);
    Rule(d, 0.6, 1.15, 7.3, Burgundy, 1.25, 1);
    Spaced(d, T(d, R(0.6, 1.4, 7.3, 3.4), "• [Announcement]\n• [Announcement]\n• [Announcement]\n• [Announcement]\n• [Announcement]", 12, family: "Georgia", page: 1), 12);
    T(d, R(0.6, 5.0, 3.55, 0.45), "Prayer list", 16, true, Burgundy, family: "Georgia", page: 1);
    Spaced(d, T(d, R(0.6, 5.5, 3.55, 2.7), "[Name or need]\n[Name or need]\n[Name or need]\n[Name or need]\n[Name or need]", 11.5, family: "Georgia", page: 1), 6);
    T(d, R(4.35, 5.0, 3.55, 0.45), "Serving today", 16, true, Burgundy, family: "Georgia", page: 1);
    Spaced(d, T(d, R(4.35, 5.5, 3.55, 2.7), "Greeters:  [Names]\nReader:  [Name]\nMusic:  [Names]\nChildren's church:  [Names]\nCoffee:  [Names]", 11.5, family: "Georgia", page: 1), 6);
    // The contact band runs from 8.6 to 10.1 in down; the text frame sits inset 0.1 in across and
    // 0.05 in down inside it.
    B(d, R(0.6, 8.6, 7.3, 1.5), new Color(0xF6, 0xEC, 0xEC), 1);
    T(d, R(0.7, 8.65, 7.1, 1.4), "[Pastor and staff names]\n[Phone]  ·  [Email]  ·  [Website]",
      11, false, Burgundy, TextAlign.Center, VerticalAlign.Middle, "Georgia", page: 1);
    return d;
  }

  // Official certificates. Generic wording and placeholder fields.
  // A certificate of excellence: landscape Letter, gold border, centred text.
  static EditorDocument GoldCertificate() {
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    B(d, R(0, 0, 11, 8.5), Cream);
    // Outer 4 pt gold frame 0.4 in from every edge, with a 1 pt frame 0.2 in inside it.
    Shp(d, "Rectangle", 0.4, 0.4, 10.2, 7.7, null, Gold, 4);
    Shp(d, "Rectangle", 0.6, 0.6, 9.8, 7.3, null, Gold, 1);
    T(d, R(1, 1.0, 9, 0.5), "[ORGANISATION NAME]", 14, false, Gold, TextAlign.Center, family: "Georgia");
    T(d, R(1, 1.5, 9, 1.0), "Certificate of Excellence", 40, false, Ink, TextAlign.Center, family: "Georgia");
    // The rule runs from 3.5 to 7.5 in, centred on the 5.5 in midline.
    Rule(d, 3.5, 2.65, 4, Gold, 1.5);
    T(d, R(1, 2.95, 9, 0.4), "is proudly presented to", 13, false, Grey, TextAlign.Center, family: "Georgia", italic: true);
    T(d, R(1, 3.4, 9, 1.0), "[Recipient Name]", 40, false, Burgundy, TextAlign.Center, family: "Brush Script MT");
    // The name line runs from 2.8 to 8.2 in, also centred on 5.5.
    Rule(d, 2.8, 4.5, 5.4, Ink);
    T(d, R(1.5, 4.75, 8, 1.1), "in recognition of [outstanding achievement, service or dedication]",
      14, false, Ink, TextAlign.Center, family: "Georgia");
    // The star is centred on the page, 4.9 + 0.6 = 5.5.
    Shp(d, "5-Point Star", 4.9, 5.8, 1.2, 1.2, Gold, new Color(0xA8, 0x7B, 0x1F), 1);
    // Each signature rule at 6.9 has its caption 0.05 in below; 1.3 and 6.7 + 3 = 9.7 leave 1.3 in
    // at both edges.
    Rule(d, 1.3, 6.9, 3, Ink); T(d, R(1.3, 6.95, 3, 0.4), "[Name], [Title]", 11, false, Grey, TextAlign.Center, family: "Georgia");
    Rule(d, 6.7, 6.9, 3, Ink); T(d, R(6.7, 6.95, 3, 0.4), "[Date]", 11, false, Grey, TextAlign.Center, family: "Georgia");
    return d;
  }

  // A participation certificate for a whole class or event: landscape, bright
  // bands, a row of stars, a script name and a line of thanks.
  static EditorDocument ParticipationCertificate() {
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    // The fully qualified Color.White names the same type as the palette's Color.
    B(d, R(0, 0, 11, 8.5), Drasalix.Core.Ir.Color.White);
    // The top and bottom Accent bands are 0.45 in tall, and the Sunny side bands fill the gap
    // between them, 0.45 + 7.6 = 8.05.
    B(d, R(0, 0, 11, 0.45), Accent);
    B(d, R(0, 8.05, 11, 0.45), Accent);
    B(d, R(0, 0.45, 0.45, 7.6), Sunny);
    B(d, R(10.55, 0.45, 0.45, 7.6), Sunny);
    // Six 0.5 in stars 1.6 in apart, with centres from 1.55 to 9.55 in, alternating Sunny and
    // Coral.
    for (int i = 0; i < 6; i++) Shp(d, "5-Point Star", 1.3 + i * 1.6, 0.85, 0.5, 0.5, i % 2 == 0 ? Sunny : Coral);
    T(d, R(1, 1.6, 9, 0.9), "Certificate of Participation", 38, true, Accent, TextAlign.Center, family: "Georgia");
    T(d, R(1, 2.7, 9, 0.5), "Thank you for taking part", 16, false, Grey, TextAlign.Center, family: "Georgia", italic: true);
    T(d, R(1, 3.4, 9, 1.0), "[Name]", 44, false, Coral, TextAlign.Center, family: "Brush Script MT");
    Rule(d, 2.8, 4.55, 5.4, Accent, 1);
    T(d, R(1.2, 4.8, 8.6, 1.3), "took part in [the event, class or programme] on [date] at [place]. Well done, and we hope to see you again!",
      15, false, Ink, TextAlign.Center, family: "Georgia");
    Rule(d, 1.5, 7.0, 3, Ink); T(d, R(1.5, 7.05, 3, 0.4), "[Teacher or leader]", 11, false, Grey, TextAlign.Center, family: "Georgia");
    Rule(d, 6.5, 7.0, 3, Ink); T(d, R(6.5, 7.05, 3, 0.4), "[Date]", 11, false, Grey, TextAlign.Center, family: "Georgia");
    // The smiley is centred on the page, 4.95 + 0.55 = 5.5, and inserted last.
    Shp(d, "Smiley Face", 4.95, 6.2, 1.1, 1.1, Sunny, new Color(0xC9, 0x9A, 0x2E), 1);
    return d;
  }

  // A student of the month: landscape, a ribbon banner and stars, fun accents.
  static EditorDocument StudentOfTheMonth() {
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    B(d, R(0, 0, 11, 8.5), new Color(0xF3, 0xF7, 0xEE));
    // A 3 pt green frame 0.4 in from every edge.
    Shp(d, "Rectangle", 0.4, 0.4, 10.2, 7.7, null, Green, 3);
    // The ribbon runs from 2.6 to 8.4 in, centred on 5.5; the title frame sits inset 0.1 in inside
    // it.
    Shp(d, "Rounded Rectangle", 2.6, 0.95, 5.8, 1.0, Green);
    T(d, R(2.7, 1.0, 5.6, 0.9), "STUDENT OF THE MONTH", 24, true, Color.White, TextAlign.Center, VerticalAlign.Middle, "Georgia");
    // The two stars mirror each other, 1.0 to 2.0 and 9.0 to 10.0 in, each 1.0 in from its edge.
    Shp(d, "5-Point Star", 1.0, 1.0, 1.0, 1.0, Sunny);
    Shp(d, "5-Point Star", 9.0, 1.0, 1.0, 1.0, Sunny);
    T(d, R(1, 2.7, 9, 0.5), "[Month Year]", 16, false, Grey, TextAlign.Center, family: "Georgia");
    T(d, R(1, 3.4, 9, 1.0), "[Student Name]", 42, false, Navy, TextAlign.Center, family: "Brush Script MT");
    Rule(d, 2.8, 4.55, 5.4, Green, 1.25);
    T(d, R(1.2, 4.8, 8.6, 1.3), "for [kindness, effort, helping others, great work in ...]", 15, false, Ink, TextAlign.Center, family: "Georgia");
    // The heart is centred on the page, 4.9 + 0.6 = 5.5.
    Shp(d, "Heart", 4.9, 6.1, 1.2, 1.1, Coral);
    Rule(d, 1.5, 6.95, 3, Ink); T(d, R(1.5, 7.0, 3, 0.4), "[Teacher]", 11, false, Grey, TextAlign.Center, family: "Georgia");
    Rule(d, 6.5, 6.95, 3, Ink); T(d, R(6.5, 7.0, 3, 0.4), "[Principal]", 11, false, Grey, TextAlign.Center, family: "Georgia");
    return d;
  }

  // A kid's birthday party invitation: portrait 5 x 7 with balloons and fun wording.
  static EditorDocument BirthdayInvitation() {
    var d = EditorDocument.New(4572000, 6400800); // 5 x 7
    B(d, R(0, 0, 5, 7), new Color(0xFF, 0xF8, 0xE6));
    // Five colours read by index i in the five-balloon loop below.
    Color[] balloon = { Coral, Sunny, Accent, Green, new Color(0x9B, 0x59, 0xB6) };
    for (int i = 0; i < 5; i++) {
      // Odd-numbered balloons sit 0.3 in lower, giving a staggered row.
      double y = 0.4 + (i % 2) * 0.3;
      // The string hangs 0.7 in from the balloon's bottom at y + 0.9, at x 0.85 + i·0.85, which is
      // the balloon centre 0.5 + i·0.85 + 0.35; the zero-width box makes it vertical.
      Shp(d, "Line", 0.85 + i * 0.85, y + 0.9, 0, 0.7, null, Grey, 0.75); // string
      Shp(d, "Oval", 0.5 + i * 0.85, y, 0.7, 0.9, balloon[i]);            // balloon
    }
    // Script lettering at 44 pt, centred both ways in a 1.8 in frame.
    T(d, R(0.4, 1.9, 4.2, 1.8), "Let's\nParty!", 44, false, Coral, TextAlign.Center, VerticalAlign.Middle, family: "Brush Script MT");
    T(d, R(0.5, 3.8, 4.0, 0.6), "[Name] is turning [age]", 17, true, Navy, TextAlign.Center, family: "Georgia");
    T(d, R(0.5, 4.5, 4.0, 1.5), "[Saturday, date]\n[Time]\n[Place and address]", 12.5, false, Ink, TextAlign.Center, family: "Georgia");
    T(d, R(0.5, 6.05, 4.0, 0.7), "Cake, games and fun!\nPlease tell [name] by [date]: [phone]", 10.5, false, Grey, TextAlign.Center, family: "Georgia", italic: true);
    return d;
  }

  // A formal wedding / dinner invitation: portrait 5 x 7, double border, classic type.
  static EditorDocument FormalInvitation() {
    var d = EditorDocument.New(4572000, 6400800); // 5 x 7
    B(d, R(0, 0, 5, 7), Cream);
    // A 2 pt navy frame 0.3 in from the edges, with a 0.75 pt gold frame 0.1 in inside it.
    Shp(d, "Rectangle", 0.3, 0.3, 4.4, 6.4, null, Navy, 2);
    Shp(d, "Rectangle", 0.4, 0.4, 4.2, 6.2, null, Gold, 0.75);
    T(d, R(0.7, 0.9, 3.6, 0.4), "TOGETHER WITH THEIR FAMILIES", 8.5, false, Grey, TextAlign.Center, family: "Georgia");
    T(d, R(0.7, 1.4, 3.6, 1.5), "[Name]\nand\n[Name]", 24, false, Navy, TextAlign.Center, VerticalAlign.Middle, family: "Georgia");
    T(d, R(0.7, 3.0, 3.6, 0.5), "request the pleasure of your company", 11, false, Ink, TextAlign.Center, family: "Georgia", italic: true);
    // The gold rule runs from 1.7 to 3.3 in, centred on the 5 in card's midline at 2.5.
    Rule(d, 1.7, 3.6, 1.6, Gold, 1.25);
    T(d, R(0.7, 3.8, 3.6, 1.6), "[Day, date and year]\nat [time]\n\n[Place]\n[Address]", 12, false, Ink, TextAlign.Center, family: "Georgia");
    T(d, R(0.7, 5.6, 3.6, 0.6), "[Dress]  ·  R.S.V.P. [name] [phone] by [date]", 9, false, Grey, TextAlign.Center, family: "Georgia", italic: true);
    return d;
  }

  // A thank-you card with room for the user's own note.
  static EditorDocument GreetingCard() {
    var d = EditorDocument.New(4572000, 6400800); // 5 x 7, portrait
    // Page 1 is the inside of the card.
    Operations.AddPage(d, 0);
    // Front.
    B(d, R(0, 0, 5, 7), new Color(0xE9, 0xF4, 0xEC));
    // Seven leaves across the top from x 0.5 to 4.52, zigzagging between y 0.55 and 0.75 with
    // alternating colour and ±25 degree tilt.
    for (int i = 0; i < 7; i++) LeafAt(d, 0.5 + i * 0.67, 0.55 + (i % 2) * 0.2, 0.7, i % 2 == 0 ? Green : Leaf, i % 2 == 0 ? 25 : -25);
    T(d, R(0.4, 1.6, 4.2, 2.4), "Thank\nYou", 60, false, Green, TextAlign.Center, VerticalAlign.Middle, family: "Brush Script MT");
    // The heart is centred under the lettering, 2.2 + 0.3 = 2.5.
    Shp(d, "Heart", 2.2, 4.3, 0.6, 0.55, Coral);
    T(d, R(0.5, 5.4, 4.0, 0.6), "[from the family, the team or the class]", 10.5, false, Grey, TextAlign.Center, family: "Georgia", italic: true);
    // Inside, so fold the card after printing both sides.
    B(d, R(0, 0, 5, 7), Cream, 1);
    // Page 1 starts with the greeting; the message and sign-off follow below it.
    T(d, R(0.5, 1.0, 4.0, 0.6), "[Dear name,]", 16, false, Navy, page: 1, family: "Georgia");
    T(d, R(0.5, 1.8, 4.0, 3.2), "[Write your message here: what you are thankful for, and why it mattered. A few warm lines are enough.]",
      13, false, Ink, page: 1, family: "Georgia");
    T(d, R(0.5, 5.3, 4.0, 0.8), "[With thanks,]\n[Your name]", 13, false, Navy, TextAlign.Right, page: 1, family: "Georgia");
    return d;
  }

  // The rows of a month for Grid: a header of day names, then the weeks,
  // Sunday in the first column.
  static string[][] MonthRows(int year, int month, bool shortDays) {
    // Single letters for the small year grids and three-letter names for the larger ones; either
    // way there are seven, one per column.
    string[] head = shortDays
      ? new[] { "S", "M", "T", "W", "T", "F", "S" }
      : new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
    // DayOfWeek numbers Sunday 0 to Saturday 6, so first is also the count of blank cells before
    // day 1.
    int first = (int)new DateTime(year, month, 1).DayOfWeek; // calendars count Sunday as the first column
    int days = DateTime.DaysInMonth(year, month);
    // Ceiling of (first + days) / 7: a 31-day month starting on a Friday (first = 5) needs (5 + 31
    // + 6) / 7 = 6 weeks, and a 28-day month starting on a Sunday needs 4.
    int weeks = (first + days + 6) / 7;
    var rows = new List<string[]> { head };
    for (int w = 0; w < weeks; w++) rows.Add(Enumerable.Range(0, 7).Select(c => {
      // With first = 5, cell w = 0, c = 5 gives day 1; cells before day 1 or after the last day
      // get an empty string.
      int day = w * 7 + c - first + 1;
      return day >= 1 && day <= days ? day.ToString() : "";
    }).ToArray());
    // The result has weeks + 1 rows of seven entries each: the header, then four to six weeks.
    return rows.ToArray();
  }

  // One big picture with a month under it, the month's name on a navy bar.
  static EditorDocument PhotoCalendar() {
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    // The picture placeholder spans the full width and the top 4.3 in, just above the navy caption
    // bar.
    PictureSpot(d, 0, 0, 11, 4.3, "[A favourite picture]", 0);
    B(d, R(0, 4.3, 11, 0.9), Navy); // caption bar
    T(d, R(0.6, 4.4, 6.0, 0.7), "January 2027", 30, true, Color.White, v: VerticalAlign.Middle, family: "Georgia", page: 0);
    // The header row plus the weeks of January 2027, with full day names.
    var month = MonthRows(2027, 1, false);
    // A Navy header fill makes the day names bold and white; the grid fills 9.8 by 2.75 in below
    // the bar.
    Grid(d, R(0.6, 5.35, 9.8, 2.75), month, Navy, 10, "Georgia");
    return d;
  }

  // A weekly planner: seven days with the weekend in gold, goals and notes.
  static EditorDocument WeeklyPlanner() {
    var d = EditorDocument.New(7772400, 10058400); // Letter portrait
    // The title and the right-aligned "Week of" line share the top strip above a Teal band at 1.4
    // in.
    T(d, R(0.7, 0.5, 5.0, 0.8), "Weekly Planner", 30, true, Teal, family: "Georgia");
    T(d, R(5.2, 0.7, 2.6, 0.5), "Week of [date]", 12, false, Grey, TextAlign.Right);
    B(d, R(0.7, 1.4, 7.1, 0.04), Teal);
    string[] days = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
    for (int i = 0; i < 7; i++) {   // Monday to Sunday, with room to write each day
      // Rows are 0.98 in apart and 0.8 tall, from 1.6 in; the last ends at 7.48 + 0.8 = 8.28,
      // above the goals heading at 8.6.
      double y = 1.6 + i * 0.98;
      // i < 5 covers Monday to Friday in Teal; Saturday and Sunday get Gold.
      B(d, R(0.7, y, 1.3, 0.8), i < 5 ? Teal : Gold);
      T(d, R(0.7, y, 1.3, 0.8), days[i], 11, true, Color.White, TextAlign.Center, VerticalAlign.Middle);
      // An outlined writing box runs from 2.0 to 7.8 in to the right of each day label, with a
      // placeholder inset inside it.
      Shp(d, "Rectangle", 2.0, y, 5.8, 0.8, null, Line, 0.75);
      T(d, R(2.1, y + 0.02, 5.6, 0.75), "[Plans for the day]", 10, false, Grey, italic: true);
    }
    T(d, R(0.7, 8.6, 3.4, 0.4), "This week's goals", 13, true, Teal, family: "Georgia");
    for (int i = 0; i < 3; i++) Rule(d, 0.7, 9.3 + i * 0.4, 3.4, Line);
    T(d, R(4.4, 8.6, 3.4, 0.4), "Notes", 13, true, Teal, family: "Georgia");
    for (int i = 0; i < 3; i++) Rule(d, 4.4, 9.3 + i * 0.4, 3.4, Line);
    return d;
  }

  // The whole year on one sheet: twelve small months, Sunday first.
  static EditorDocument YearAtAGlance() {
    var d = EditorDocument.New(10058400, 7772400); // Letter landscape
    T(d, R(0.5, 0.25, 6.0, 0.7), "2027 at a Glance", 28, true, Accent, family: "Georgia");
    // Each month block is 2.30 in wide and 2.00 in tall, holding a 0.30 in title and the grid
    // below it.
    double mw = 2.30, mh = 2.00;     // month width and height
    for (int m = 0; m < 12; m++) {
      // m % 4 picks the column and integer m / 4 the row: x 0.6, 3.1, 5.6, 8.1 and y 1.1, 3.4,
      // 5.7, so the last block ends at 10.4 in across and 7.7 in down.
      double x = 0.6 + (m % 4) * (mw + 0.2), y = 1.10 + (m / 4) * (mh + 0.30);
      // MonthNames[m] is the name of month m + 1, matching the MonthRows call below.
      T(d, R(x, y, mw, 0.3), MonthNames[m], 10.5, true, Accent, family: "Georgia");
      // Each grid gets the 1.7 in under its title; MonthRows returns five to seven rows, so row
      // height varies by month, e.g. 1.7 / 6 ≈ 0.283 in for five weeks. A null header fill keeps
      // the day letters plain, centred and in Ink.
      Grid(d, R(x, y + 0.30, mw, mh - 0.30), MonthRows(2027, m + 1, true), null, 7, align:
        new[] { TextAlign.Center, TextAlign.Center, TextAlign.Center, TextAlign.Center, TextAlign.Center, TextAlign.Center, TextAlign.Center },
        text: Ink);
    }
    return d;
  }

  /// <summary>
  /// Builders are only referenced here; a document is built when an entry's Build is called, and
  /// the category string groups entries such as the five under "Cards".
  /// </summary>
  public static readonly Design[] All =
  {
    new("Event Flyer", "Letter, portrait: headline, date and place, three highlights and a welcome bar", "Flyers", EventFlyer),
    new("Tri-Fold Brochure", "Letter landscape, 2 pages (outside and inside), three panels each", "Brochures", Brochure),
    new("Newsletter", "Letter, 2 pages: masthead, contents, a picture, and a story that runs on to page 2 with Continued notices", "Newsletters", Newsletter),
    new("Business Card", "3.5 × 2 in, 2 pages: the front and the back (print 10 to a sheet from File → Print)", "Cards", BusinessCard),
    new("Poster", "11 × 17 in, portrait: a bold announcement for a concert or event", "Posters", Poster),
    new("Certificate", "Letter landscape: a certificate of achievement with a seal and two signature lines", "Certificates", Certificate),
    new("Invitation", "5 × 7 in: a leafy invitation to a luncheon or party", "Cards", Invitation),
    new("Calendar", "Letter, portrait: one month as a grid, with notes", "Calendars", Calendar),
    new("Weekly Bulletin", "Letter, portrait: order of the day, announcements and a side column", "Bulletins", Bulletin),
    new("Menu", "Letter, portrait: two columns of dishes with prices", "Menus", Menu),
    new("School Newsletter", "Letter, 2 pages: masthead, principal's message, picture, dates, class news and a lunch menu", "Newsletters", SchoolNewsletter),
    new("Church Newsletter", "Letter, 2 pages: the pastor's word, service times, verse, events, prayer requests and groups", "Newsletters", ChurchNewsletter),
    new("One-Page Newsletter", "Letter, portrait: masthead, a two-column story, a picture and what is coming up", "Newsletters", OnePageNewsletter),
    new("Order of Service", "5.5 × 8.5 in, 2 pages: a cover and the order of worship (print as a booklet from File → Print)", "Bulletins", OrderOfService),
    new("Church Bulletin", "Letter, 2 pages: order of worship and this week's events; announcements, prayers and who is serving on the back", "Bulletins", ChurchBulletin),
    new("Gold Certificate", "Letter landscape: a formal certificate of excellence with a gold border", "Certificates", GoldCertificate),
    new("Participation Certificate", "Letter landscape: a bright certificate for everyone who took part", "Certificates", ParticipationCertificate),
    new("Student of the Month", "Letter landscape: a ribbon, stars and a heart for a student who shone", "Certificates", StudentOfTheMonth),
    new("Birthday Invitation", "5 × 7 in: balloons, the name and age, the day, time and place", "Cards", BirthdayInvitation),
    new("Formal Invitation", "5 × 7 in: a double border and classic wording for a wedding, dinner or gala", "Cards", FormalInvitation),
    new("Greeting Card", "5 × 7 in, 2 pages: a thank-you card, the front and the inside (print both sides and fold)", "Cards", GreetingCard),
    new("Photo Calendar", "Letter landscape: a big picture and a month below it", "Calendars", PhotoCalendar),
    new("Weekly Planner", "Letter, portrait: seven days with room for plans, goals and notes", "Calendars", WeeklyPlanner),
    new("Year at a Glance", "Letter landscape: all twelve months of 2027 on one page", "Calendars", YearAtAGlance),
  };
}
