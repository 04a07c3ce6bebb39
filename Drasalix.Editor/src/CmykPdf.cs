using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Drasalix.Core.Ir;
using Drasalix.Writers;
using SkiaSharp;

namespace Drasalix.Editor;

/// <summary>Convert an RGB sRGB biro proof to the CMYK press PDF. Pure C#, no shell commands. Handles the
/// shapes DrasaLix's own writer produces. Images are decoded (JPEG/Flate), their sRGB samples mapped
/// through the ICC profile when one is given and re-deflated as DeviceCMYK; CMYK source images pass
/// through. Spot colours (/Spot<n> names) become Separation colour spaces holding the ink's CMYK, with PDF/X output-intent info.</summary>
public static partial class CmykPdf
{
    /// <summary>
    /// Latin-1 maps each byte to exactly one char and back, so string indexes in the decoded file
    /// equal byte offsets and binary stream bytes survive the round trip through a string.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;
    /// <summary>
    /// Matches only generation-0 object headers; the trailing whitespace is part of the match, so
    /// the body starts at the first real token.
    /// </summary>
    [GeneratedRegex(@"(?<num>\d+) 0 obj\s*", RegexOptions.Compiled)] private static partial Regex ObjStart();
    /// <summary>
    /// A fill (rg) or stroke (RG) RGB operator with three numeric operands; the lookahead requires
    /// whitespace, a name or an array after the operator, so longer tokens starting with rg are not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"(?<r>-?[\d.]+) (?<g>-?[\d.]+) (?<b>-?[\d.]+) (?<op>rg|RG)(?=[\s/\[])", RegexOptions.Compiled)] private static partial Regex RgbOp();
    /// <summary>
    /// Three-component /C0 or /C1 arrays of an exponential function; CMYK arrays do not match
    /// because the closing bracket must follow the third number.
    /// </summary>
    [GeneratedRegex(@"/(?<key>C0|C1) \[(?<r>-?[\d.]+) (?<g>-?[\d.]+) (?<b>-?[\d.]+)\]", RegexOptions.Compiled)] private static partial Regex FunctionColour();
    /// <summary>
    /// A CMYK fill or stroke operator in the form Convert writes; WriteSeparations reads these back
    /// per plate.
    /// </summary>
    [GeneratedRegex(@"(?<c>-?[\d.]+) (?<m>-?[\d.]+) (?<y>-?[\d.]+) (?<k>-?[\d.]+) (?<op>k|K)(?=[\s/\[])", RegexOptions.Compiled)] private static partial Regex CmykOp();

    /// <summary>
    /// The defaults give a plain CMYK file with no PDF/X marking, no boxes, no spots and no
    /// separations.
    /// </summary>
    public sealed class Options
    {
        /// <summary>
        /// Used for colour mapping when present, and required for any PDF/X output, where its bytes
        /// become the output-intent profile and its Description the output condition name.
        /// </summary>
        public IccProfile? Profile { get; set; }
        public PdfX PdfX { get; set; }
        public bool Separations { get; set; }
        /// <summary>
        /// Distance in points from each MediaBox edge to the TrimBox; zero or less adds neither
        /// box.
        /// </summary>
        public float TrimInsetPt { get; set; }
        /// <summary>
        /// Distance from each MediaBox edge to the BleedBox, capped at the trim inset so the bleed
        /// box never lies inside the trim box.
        /// </summary>
        public float BleedInsetPt { get; set; }
        /// <summary>Named spot colours becoming real Separation colour spaces.</summary>
        public IReadOnlyList<SpotColor> Spots { get; set; } = [];
        /// <summary>
        /// Written to the Info dictionary when it has no /Title, to the XMP dc:title, and with a
        /// suffix to the separations file.
        /// </summary>
        public string Title { get; set; } = "";
    }
    /// <summary>
    /// X4 is also chosen when transparency is found, even if X1a was requested.
    /// </summary>
    public enum PdfX { None, X1a, X4 }
    /// <summary>The biro's "registration" stand-in.</summary>
    public static readonly SKColor RegistrationRgb = new(0, 0, 1);

    /// <summary>
    /// Plain formula with K = 1 - max(r,g,b). Example: (0.5, 0.25, 0.25) gives K 0.5, C
    /// (1-0.5-0.5)/0.5 = 0, M and Y (1-0.25-0.5)/0.5 = 0.5. Near-black returns pure K to avoid
    /// dividing by almost zero.
    /// </summary>
    public static (double C, double M, double Y, double K) ToCmyk(double r, double g, double b)
    {
        var k = 1 - Math.Max(r, Math.Max(g, b));
        if (k >= 0.999) return (0, 0, 0, 1);
        return (Math.Round((1 - r - k) / (1 - k), 4), Math.Round((1 - g - k) / (1 - k), 4), Math.Round((1 - b - k) / (1 - k), 4), Math.Round(k, 4));
    }

    /// <summary>
    /// At most four decimals, no exponent and always a dot, as PDF syntax needs; 0.50000 gives
    /// "0.5" and 1 gives "1".
    /// </summary>
    static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses a PDF number and clamps it to 0..1, so an operand of 1.2 is treated as 1; a malformed
    /// number throws.
    /// </summary>
    static double P(string s) => Math.Clamp(double.Parse(s, CultureInfo.InvariantCulture), 0, 1);

    public static Result Convert(string rgbPdf, string cmykPdf) => Convert(rgbPdf, cmykPdf, new Options());

    /// <summary>Convert an RGB sRGB biro proof to the CMYK press PDF. When a profile is given,
    /// every sRGB sample (rg/RG operators, image pixels, shading functions) is mapped through that
    /// profile's transform, so the ink values reflect the press profile rather than a naive sRGB->CMYK.</summary>
    public static Result Convert(string rgbPdf, string cmykPdf, Options o)
    {
        var bytes = File.ReadAllBytes(rgbPdf);
        var text = Latin1.GetString(bytes);
        // colours counts replaced process-colour operators and spotUses counts operators turned
        // into spot tints; raw stays true only while nothing had to be skipped.
        var colours = 0; var pictures = 0; var gradients = 0; var spotUses = 0; var raw = true;
        var conv = new Converter(o);

        var objs = new List<Obj>();
        // Headers are kept only at the start of a line, so "N 0 obj" appearing mid-line inside
        // text is not taken as an object boundary.
        var matches = ObjStart().Matches(text).Where(m => m.Index == 0 || text[m.Index - 1] is '\n' or '\r').ToList();
        // The last trailer keyword in the file is used, and the last object's body ends at the
        // final xref before it.
        var trailerAt = text.LastIndexOf("trailer", StringComparison.Ordinal);
        if (matches.Count == 0 || trailerAt < 0) throw new InvalidDataException("Not a PDF this converter understands.");
        // Next unused object number, recomputed on each call because objects are added along the
        // way, so new objects get consecutive numbers.
        int Max() => objs.Max(x => x.Num) + 1;
        string Repl(System.Text.RegularExpressions.Match m)
        {
            var fill = m.Groups["op"].Value == "rg";
            var spot = conv.Spot(m.Groups["r"].Value, m.Groups["g"].Value, m.Groups["b"].Value);
            if (spot > 0) { spotUses++; return fill ? $"/Spot{spot} cs 1 scn" : $"/Spot{spot} CS 1 SCN"; }
            colours++;
            return conv.Text(m.Groups["r"].Value, m.Groups["g"].Value, m.Groups["b"].Value) + (fill ? " k" : " K");
        }
        for (var i = 0; i < matches.Count; i++)
        {
            var m = matches[i];
            // The body runs from just after the header to the next header, or for the last object
            // to the last xref keyword before the trailer.
            var body = (m.Index + m.Length, i + 1 < matches.Count ? matches[i + 1].Index : text.LastIndexOf("xref", trailerAt, StringComparison.Ordinal));
            var seg = text[body.Item1..body.Item2];
            var o2 = new Obj { Num = int.Parse(m.Groups["num"].Value) };
            var sIdx = seg.IndexOf("stream", StringComparison.Ordinal);
            if (sIdx >= 0 && seg.StartsWith("<<") && Regex.IsMatch(seg[..sIdx], @">>\s*$"))
            {
                // A valid stream dictionary ends with >> ("stream" preceded by prose
                // that merely contains the word would otherwise be read as one, with
                // no dictionary at all).
                o2.Dict = seg[..sIdx].TrimEnd();
                // Only a direct /Length is binary-safe. An indirect one (/Length 10 0 R) cannot be read here,
                // so leave the object untouched rather than guess where it ends.
                var lenM = Regex.Match(o2.Dict, @"/Length (\d+)(?!\d| 0 R)");
                if (!lenM.Success) { raw = false; o2.Dict = ""; o2.Tail = seg; objs.Add(o2); continue; }
                // The stream is sliced from the original byte array rather than the text; the
                // offsets line up because of the Latin-1 decoding.
                var len = int.Parse(lenM.Groups[1].Value);
                var data = body.Item1 + sIdx + "stream".Length;
                // PDF allows CRLF or LF after the stream keyword; both end-of-line bytes are
                // skipped so the data starts at its first real byte.
                if (text[data] == '\r') data++;
                if (text[data] == '\n') data++;
                o2.Stream = bytes[data..(data + len)];
            }
            else o2.Tail = seg.TrimEnd();
            // Only the closing endobj is dropped; WritePdf writes a fresh one for every object.
            if (o2.Tail.EndsWith("endobj")) o2.Tail = o2.Tail[..^6].TrimEnd();
            objs.Add(o2);
        }
        var trailer = text[(trailerAt + "trailer".Length)..];
        // The trailer dictionary is cut from the first << to the first >> after the keyword, which
        // is the whole dictionary only when it holds no nested dictionary.
        var trailerDict = trailer[trailer.IndexOf("<<")..(trailer.IndexOf(">>") + 2)];
        // Any transparency turns a PDF/X output into PDF/X-4.
        var hadTransparency = false;
        // For stream objects only the dictionary is inspected, not the data. Any one hit sets the
        // flag: soft-masked images, constant alpha below 0.999 (so /ca 0.5 counts and /CA 1 does
        // not), blend modes other than Normal or Compatible, soft masks other than /None, or
        // transparency groups.
        foreach (var ob in objs)
        {
            var src = ob.Stream is null ? ob.Tail : ob.Dict;
            if (src.Contains("/Subtype /Image") && src.Contains("/SMask")) hadTransparency = true;
            if (src.Contains("/Type /ExtGState") || src.Contains("/BM ") || src.Contains("/ca ") || src.Contains("/CA "))
            {
                foreach (System.Text.RegularExpressions.Match am in Regex.Matches(src, @"/(ca|CA) (-?[\d.]+)")) if (P(am.Groups[2].Value) < 0.999) hadTransparency = true;
                if (Regex.IsMatch(src, @"/BM /(?!Normal|Compatible)\w") || Regex.IsMatch(src, @"/SMask (?!/None)[</\d]")) hadTransparency = true;
            }
            if (src.Contains("/S /Transparency")) hadTransparency = true;
        }
        foreach (var ob in objs)
        {
            if (ob.Stream is not null)
            {
                // Embedded font files (/Length1) and stencil image masks carry no colour of their
                // own and are left untouched.
                if (ob.Dict.Contains("/Length1") || (ob.Dict.Contains("/Subtype /Image") && ob.Dict.Contains("/ImageMask true"))) continue;
                if (ob.Dict.Contains("/Subtype /Image"))
                {
                    // An image already in CMYK or grey passes through ConvertImage unchanged, so
                    // it is not counted as a converted picture.
                    var alreadyCmyk = ob.Dict.Contains("/DeviceCMYK") || ob.Dict.Contains("/DeviceGray");
                    if (!ConvertImage(ob, conv)) raw = false; else if (!alreadyCmyk) pictures++;
                }
                else if (ob.Dict.Contains("/N 3") || ob.Dict.Contains("/N 4") || ob.Dict.Contains("/N 1") || !ob.Dict.Contains("/FlateDecode")) continue;
                else
                {
                    byte[] plain;
                    try { plain = Inflate(ob.Stream); } catch (Exception) { raw = false; continue; }
                    var page = Latin1.GetString(plain);
                    // Cheap test before the regex pass; a stream with no RGB operator keeps its
                    // original compressed bytes.
                    if (!page.Contains(" rg") && !page.Contains(" RG")) continue;
                    var before = colours;
                    var converted = RgbOp().Replace(page, Repl);
                    // spotUses is a running total over all streams, so once any spot has been
                    // found every later stream with rg/RG is re-deflated even if it converted
                    // nothing. The /Length must match the new deflated size.
                    if (colours != before || spotUses != 0) { ob.Stream = Deflate(Latin1.GetBytes(converted)); ob.Dict = Regex.Replace(ob.Dict, @"/Length \d+", "/Length " + ob.Stream.Length); }
                }
            }
            else if (ob.Tail.Contains("/Shading") || ob.Tail.Contains("/FunctionType"))
            {
                var changed = false;
                // Only non-stream objects that look like shadings or functions are searched, so
                // both ends of each gradient are converted through the same Converter.
                ob.Tail = FunctionColour().Replace(ob.Tail, m =>
                {
                    changed = true;
                    return "/" + m.Groups["key"].Value + " [" + conv.Text(m.Groups["r"].Value, m.Groups["g"].Value, m.Groups["b"].Value) + "]";
                });
                // gradients counts changed objects, not individual C0/C1 arrays; the shading's
                // colour space is switched so it matches the four-component function output.
                if (changed) { gradients++; ob.Tail = ob.Tail.Replace("/ColorSpace /DeviceRGB", "/ColorSpace /DeviceCMYK"); }
            }
        }
        // The page objects take the spot colour spaces and the trim and bleed boxes.
        var pageObjs = objs.Where(x => x.Stream is null && x.Tail.Contains("/Type /Page") && !x.Tail.Contains("/Type /Pages")).ToList();
        var spotObjs = new List<int>();
        if (spotUses > 0)
        {
            // Every spot in Options gets a Separation object in list order, whether used or not,
            // so /SpotN refers to Spots[N-1] just as Converter.Spot's 1-based result does. The
            // tint function maps 0 to no ink and 1 to the ink's CMYK.
            for (var i = 0; i < o.Spots.Count; i++)
            {
                var s = o.Spots[i];
                var cs = new Obj { Num = Max(), Tail = $"[/Separation /{PdfName(s.Name)} /DeviceCMYK <</FunctionType 2 /Domain [0 1] /C0 [0 0 0 0] /C1 [{F(s.C)} {F(s.M)} {F(s.Y)} {F(s.K)}] /N 1>>]" };
                objs.Add(cs); spotObjs.Add(cs.Num);
            }
            // Builds the resource entries, for example "/Spot1 12 0 R /Spot2 13 0 R".
            var list = string.Join(" ", spotObjs.Select((n, i) => $"/Spot{i + 1} {n} 0 R"));
            foreach (var p in pageObjs)
            {
                // The names can only be merged into an inline resource dictionary; any other page
                // is left without them and the result is flagged incomplete.
                if (!p.Tail.Contains("/Resources <<")) { raw = false; continue; }
                // Joins an existing /ColorSpace dictionary, or otherwise opens a new one at the
                // start of the resources.
                p.Tail = p.Tail.Contains("/ColorSpace <<") ? p.Tail.Replace("/ColorSpace <<", "/ColorSpace <<" + list + " ") : p.Tail.Replace("/Resources <<", "/Resources <</ColorSpace <<" + list + ">> ");
            }
        }
        foreach (var p in pageObjs)
        {
            var mb = Regex.Match(p.Tail, @"/MediaBox \[(-?[\d.]+) (-?[\d.]+) (-?[\d.]+) (-?[\d.]+)\]");
            if (mb.Success && o.TrimInsetPt > 0 && !p.Tail.Contains("/TrimBox"))
            {
                var l = double.Parse(mb.Groups[1].Value, CultureInfo.InvariantCulture);
                var b = double.Parse(mb.Groups[2].Value, CultureInfo.InvariantCulture);
                var rg = double.Parse(mb.Groups[3].Value, CultureInfo.InvariantCulture);
                var t = double.Parse(mb.Groups[4].Value, CultureInfo.InvariantCulture);
                // Example: MediaBox [0 0 612 792] with trim 9 and bleed 3 gives TrimBox [9 9 603
                // 783] and BleedBox [3 3 609 789]; with bleed 0 the BleedBox equals the MediaBox.
                double ix = o.TrimInsetPt, iy = Math.Min(o.BleedInsetPt, o.TrimInsetPt);
                p.Tail = p.Tail.Replace(mb.Value, mb.Value + $" /TrimBox [{F(l + ix)} {F(b + ix)} {F(rg - ix)} {F(t - ix)}] /BleedBox [{F(l + iy)} {F(b + iy)} {F(rg - iy)} {F(t - iy)}]");
            }
            // For PDF/X output every page's annotation array is removed.
            if (o.PdfX != PdfX.None) p.Tail = Regex.Replace(p.Tail, @"\s*/Annots \[[^\]]*\]", "");
        }
        // PDF version and X-marking metadata.
        var version = "%PDF-1.4";
        string? pdfXVersion = null;
        if (o.PdfX != PdfX.None)
        {
            if (o.Profile is null) throw new InvalidOperationException("PDF/X needs a CMYK profile for the output intent.");
            // X-4 also raises the header to PDF 1.6; X-1a stays at 1.4.
            var x4 = o.PdfX == PdfX.X4 || hadTransparency;
            pdfXVersion = x4 ? "PDF/X-4" : "PDF/X-1a:2003";
            if (x4) version = "%PDF-1.6";
            var title = PdfString(o.Profile.Description);
            // {0} is filled with the length only after deflating, since the dictionary must state
            // the compressed size.
            var icc = new Obj { Num = Max(), Dict = "<</N 4 /Filter /FlateDecode /Length {0}>>", Stream = Deflate(o.Profile.Bytes) };
            icc.Dict = string.Format(icc.Dict, icc.Stream.Length);
            objs.Add(icc);
            var oi = new Obj { Num = Max(), Tail = $"<</Type /OutputIntent /S /GTS_PDFX /OutputConditionIdentifier {title} /Info {title} /RegistryName (http://www.color.org) /DestOutputProfile {icc.Num} 0 R>>" };
            objs.Add(oi);
            var now = DateTime.Now;
            // The local date in PDF form, D:yyyyMMddHHmmss, followed by the local UTC offset
            // written as hh'mm'.
            var pdfDate = now.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (now - now.ToUniversalTime()).ToString(@"\+hh\'mm\'", CultureInfo.InvariantCulture).Replace("+-", "-");
            var xmp = Xmp(o.Title, pdfXVersion, now, x4);
            var meta = new Obj { Num = Max(), Stream = Encoding.UTF8.GetBytes(xmp) };
            meta.Dict = $"<</Type /Metadata /Subtype /XML /Length {meta.Stream.Length}>>";
            objs.Add(meta);
            var rootRef = Regex.Match(trailerDict, @"/Root (\d+) 0 R");
            // The catalog is located through the trailer's /Root reference; without one the
            // conversion fails.
            var catalog = objs.FirstOrDefault(x => x.Stream is null && x.Num.ToString() == rootRef.Groups[1].Value) ?? throw new InvalidDataException("No catalog");
            // Any existing output intents are dropped first so the catalog carries exactly one.
            catalog.Tail = Regex.Replace(catalog.Tail, @"\s*/OutputIntents \[[^\]]*\]", "");
            catalog.Tail = catalog.Tail.Replace("/Type /Catalog", $"/Type /Catalog /OutputIntents [{oi.Num} 0 R] /Metadata {meta.Num} 0 R");
            var infoRef = Regex.Match(trailerDict, @"/Info (\d+) 0 R");
            Obj info;
            // The Info dictionary named in the trailer is reused; otherwise a new empty one is
            // created and referenced from the trailer.
            if (infoRef.Success && objs.FirstOrDefault(x => x.Stream is null && x.Num.ToString() == infoRef.Groups[1].Value) is { } oldInfo) info = oldInfo;
            else { info = new Obj { Num = Max(), Tail = "<<>>" }; objs.Add(info); trailerDict = trailerDict.Replace(">>", $" /Info {info.Num} 0 R>>"); }
            if (!info.Tail.Contains("/Title")) info.Tail = info.Tail.Replace("<<", "<</Title " + PdfString(o.Title));
            // Old X-marking, trapping and date keys are removed before being written again, so
            // repeated conversions do not duplicate them.
            info.Tail = Regex.Replace(info.Tail, @"\s*/(GTS_PDFXVersion|GTS_PDFXConformance|Trapped|CreationDate|ModDate) [^/>]*", "");
            // X-1a gets both the version and the conformance key, X-4 only the version; both are
            // marked untrapped.
            info.Tail = info.Tail.Insert(info.Tail.LastIndexOf(">>", StringComparison.Ordinal), $" /GTS_PDFXVersion ({pdfXVersion})" + (x4 ? "" : $" /GTS_PDFXConformance ({pdfXVersion})") + $" /Trapped /False /CreationDate ({pdfDate}) /ModDate ({pdfDate})");
        }
        // Written before the plates; WriteSeparations reads this same object list, including the
        // PDF/X objects just added.
        WritePdf(cmykPdf, version, objs, trailerDict);

        // Separations: four process plates, then one plate per spot ink.
        string? plateFile = null; List<string>? plates = null;
        if (o.Separations)
        {
            plates = ["Cyan", "Magenta", "Yellow", "Black"];
            plates.AddRange(o.Spots.Select(s => s.Name));
            // Placed next to the output, for example "out/book.pdf" gives "out/book -
            // separations.pdf".
            plateFile = Path.Combine(Path.GetDirectoryName(cmykPdf) ?? "", Path.GetFileNameWithoutExtension(cmykPdf) + " - separations.pdf");
            WriteSeparations(plateFile, objs, pageObjs, trailerDict, plates, o);
        }
        return new(cmykPdf, colours, pictures, gradients, raw, pdfXVersion, hadTransparency, spotUses, plateFile, plates);
    }

    /// <summary>
    /// One PDF object. Stream objects hold their dictionary in Dict and data in Stream; every other
    /// object, including a stream whose /Length could not be read, holds its whole body in Tail.
    /// </summary>
    private sealed class Obj
    {
        public int Num;
        public string Dict = "", Tail = "";
        public byte[]? Stream;
        /// <summary>A shallow copy. The stream array is replaced, never modified, so sharing it needs no deep copy.</summary>
        public Obj Clone() => new() { Num = Num, Dict = Dict, Stream = Stream, Tail = Tail };
    }

    /// <summary>One plate per ink: every object is copied into each plate's own number range and its
    /// colours reduced to the grey of that plate's ink.</summary>
    private static void WriteSeparations(string path, List<Obj> source, List<Obj> pages, string trailerDict, List<string> plates, Options o)
    {
        // Each plate gets its own block of span object numbers, so copies never collide.
        var span = source.Max(x => x.Num) + 1;
        // Objects used as soft masks, found by their original numbers; they keep their grey values
        // on every plate.
        var masks = source.SelectMany(x => Regex.Matches(x.Dict + x.Tail, @"/SMask (\d+) 0 R").Select(sm => int.Parse(sm.Groups[1].Value))).ToHashSet();
        var colourChanged = new List<Obj>();
        // For each source page, the numbers of its copies in plate order, so
        // pageChildren[page][plate] is that plate's page.
        var pageChildren = new List<int>[pages.Count];
        for (var i = 0; i < pages.Count; i++) pageChildren[i] = [];
        // The new page tree, catalog and Info follow the last block. Example: span 50 and 5 plates
        // use 0..249 for copies, then 250, 251 and 252.
        var nextPages = span * plates.Count;
        var nextCatalog = nextPages + 1;
        for (var plate = 0; plate < plates.Count; plate++)
        {
            // Example: with span 50, object 7 on plate 2 becomes 107, and every "7 0 R" in its
            // copies becomes "107 0 R".
            var offset = span * plate;
            // Every object other than a spot-colour definition follows the plate's number range.
            string Map(string s) => Regex.Replace(s, @"(\d+) 0 R", m => (int.Parse(m.Groups[1].Value) + offset) + " 0 R");
            // Turns a CMYK operator into the grey of this plate's ink, grey = 1 - ink. Example: "0
            // 0.3 0 0 k" gives "0.7 g" on the Magenta plate and "1 g" on Cyan; spot plates see no
            // process ink.
            string Convert(System.Text.RegularExpressions.Match m)
            {
                var c = P(m.Groups["c"].Value); var mg = P(m.Groups["m"].Value); var y = P(m.Groups["y"].Value); var k = P(m.Groups["k"].Value);
                // All four inks at full strength (the registration colour) stay full strength on
                // every plate, spot plates included.
                var paper = c >= 0.999 && mg >= 0.999 && y >= 0.999 && k >= 0.999;
                var value = paper ? 1 : plate switch { 0 => c, 1 => mg, 2 => y, 3 => k, _ => 0 };
                return F(1 - value) + (m.Groups["op"].Value == "k" ? " g" : " G");
            }
            // A spot tint marks only its own ink's plate.
            string ConvertSpot(System.Text.RegularExpressions.Match m)
            {
                // Plate 4 is the first spot plate, so /Spot1 marks plate 4. Example: "/Spot2 cs
                // 0.6 scn" becomes "0.4 g" on plate 5 and "1 g" on every other plate.
                var onThisPlate = int.Parse(m.Groups["n"].Value) - 1 == plate - 4;
                var tint = onThisPlate ? P(m.Groups["t"].Value) : 0;
                return F(1 - tint) + (m.Groups["op"].Value == "scn" ? " g" : " G");
            }
            foreach (var ob0 in source)
            {
                // Separation colour spaces are not copied; pages drop their references to them
                // below.
                if (ob0.Stream is null && ob0.Tail.StartsWith("[/Separation", StringComparison.Ordinal)) continue;
                var ob = ob0.Clone();
                ob.Num += offset;
                ob.Dict = Map(ob.Dict); ob.Tail = Map(ob.Tail);
                if (ob.Stream is not null)
                {
                    // A soft mask keeps its grey values on every plate, so transparency stays where it was.
                    if (ob.Dict.Contains("/Subtype /Image") && !ob.Dict.Contains("/ImageMask true") && !ob.Dict.Contains("/Length1") && !masks.Contains(ob0.Num)) PlateImage(ob, plate);
                    else if (ob.Dict.Contains("/FlateDecode") && !ob.Dict.Contains("/Length1") && !ob.Dict.Contains("/N 4") && !ob.Dict.Contains("/N 3") && !ob.Dict.Contains("/Subtype /Image"))
                    {
                        byte[] plain;
                        // A content stream that fails to inflate is copied unchanged.
                        try { plain = Inflate(ob.Stream); } catch (Exception) { colourChanged.Add(ob); continue; }
                        var page = Latin1.GetString(plain);
                        // Cheap test; streams with no CMYK or spot operator keep their compressed
                        // bytes.
                        if (page.Contains(" k") || page.Contains(" K") || page.Contains("scn") || page.Contains("SCN"))
                        {
                            page = CmykOp().Replace(page, Convert);
                            page = SpotOp().Replace(page, ConvertSpot);
                            ob.Stream = Deflate(Latin1.GetBytes(page));
                            ob.Dict = Regex.Replace(ob.Dict, @"/Length \d+", "/Length " + ob.Stream.Length);
                        }
                    }
                }
                else
                {
                    if (ob.Tail.Contains("/Shading") || ob.Tail.Contains("/FunctionType"))
                    {
                        // Each CMYK end colour becomes one grey value for this plate; spot plates
                        // get white at both ends.
                        ob.Tail = FunctionCmyk().Replace(ob.Tail, m =>
                        {
                            var value = plate < 4 ? P(m.Groups[plate switch { 0 => "c", 1 => "m", 2 => "y", _ => "k" }].Value) : 0;
                            return "/" + m.Groups["key"].Value + " [" + F(1 - value) + "]";
                        });
                        ob.Tail = ob.Tail.Replace("/ColorSpace /DeviceCMYK", "/ColorSpace /DeviceGray");
                    }
                    var si = pages.IndexOf(ob0);
                    // Each page copy hangs under the new page tree; its spot references, any
                    // colour-space dictionary left empty, and annotations are removed, and its
                    // number is recorded under its source page.
                    if (si >= 0) { ob.Tail = Regex.Replace(ob.Tail, @"/Parent \d+ 0 R", $"/Parent {nextPages} 0 R"); ob.Tail = Regex.Replace(ob.Tail, @"/Spot\d+ \d+ 0 R\s*", ""); ob.Tail = Regex.Replace(ob.Tail, @"/ColorSpace <<\s*>>\s*", ""); ob.Tail = Regex.Replace(ob.Tail, @"\s*/Annots \[[^\]]*\]", ""); pageChildren[si].Add(ob.Num); }
                }
                // Every copied object is kept, including the copied old catalog and page tree; the
                // new trailer only points at the new catalog.
                colourChanged.Add(ob);
            }
        }
        var children = new List<int>();
        var labels = new StringBuilder();
        for (var di = 0; di < pages.Count; di++)
            for (var plate = 0; plate < plates.Count; plate++)
            {
                // Pages run source page by source page, each page through all plates in order;
                // labels use zero-based page indexes, for example "0 <</P (Page 1 - Cyan)>>".
                labels.Append($"{children.Count} <</P {PdfString($"Page {di + 1} - {plates[plate]}")}>> ");
                children.Add(pageChildren[di][plate]);
            }
        colourChanged.Add(new Obj { Num = nextPages, Tail = $"<</Type /Pages /Count {children.Count} /Kids [{string.Join(" ", children.Select(k => k + " 0 R"))}]>>" });
        colourChanged.Add(new Obj { Num = nextCatalog, Tail = $"<</Type /Catalog /Pages {nextPages} 0 R /PageLabels <</Nums [{labels.ToString().TrimEnd()}]>>>>" });
        var newInfo = new Obj { Num = nextCatalog + 1, Tail = "<</Title " + PdfString(o.Title + " - separations") + " /Creator (DrasaLix) /Producer (DrasaLix)>>" };
        colourChanged.Add(newInfo);
        WritePdf(path, "%PDF-1.4", colourChanged, $"<</Root {nextCatalog} 0 R /Info {newInfo.Num} 0 R>>");
    }
    /// <summary>
    /// Reduces a CMYK or grey image to one 8-bit grey channel for this plate; images of any other
    /// kind, or without dimensions, keep their data.
    /// </summary>
    private static void PlateImage(Obj ob, int plate)
    {
        var w = Regex.Match(ob.Dict, @"/Width (\d+)"); var h = Regex.Match(ob.Dict, @"/Height (\d+)");
        if (!w.Success || !h.Success) return;
        var nw = int.Parse(w.Groups[1].Value); var nh = int.Parse(h.Groups[1].Value);
        var cmyk = ob.Dict.Contains("/DeviceCMYK"); var gray = ob.Dict.Contains("/DeviceGray") && !ob.Dict.Contains("/Subtype /Image /ImageMask");
        if (!cmyk && !gray) return;
        // A grey image keeps its data on the Black plate and becomes white on every other plate.
        if (gray && plate == 3) return;                          // grey images print on the Black plate only
        // Starts white (255), which is what spot plates and grey images off the Black plate keep.
        var onePlate = new byte[nw * nh];
        if (cmyk && plate < 4)
        {
            byte[] data;
            try { data = Inflate(ob.Stream!); } catch (Exception) { return; }
            // A CMYK image must inflate to at least four bytes per pixel; otherwise it is left
            // unchanged on this plate.
            if (data.Length < nw * nh * 4) return;
            // The ink byte is inverted into grey, for example an ink of 204 (80%) becomes 51.
            for (var i = 0; i < nw * nh; i++) onePlate[i] = (byte)(255 - data[i * 4 + plate]);
        }
        else Array.Fill(onePlate, (byte)255);
        ob.Stream = Deflate(onePlate);
        ob.Dict = Regex.Replace(ob.Dict, @"/ColorSpace (/DeviceCMYK|/DeviceGray)", "/ColorSpace /DeviceGray");
        // The new data is plain Flate, so any former filter and its parameters must go.
        ob.Dict = Regex.Replace(ob.Dict, @"/Filter /\w+", "/Filter /FlateDecode");
        ob.Dict = Regex.Replace(ob.Dict, @"\s*/DecodeParms <<[^>]*>>", "");
        ob.Dict = Regex.Replace(ob.Dict, @"/Length \d+", "/Length " + ob.Stream.Length);
    }
    /// <summary>Writes the objects in number order with a full xref: it enumerates 0..size,
    /// listing any number that is missing as free.</summary>
    private static void WritePdf(string path, string header, List<Obj> objs, string trailerDict)
    {
        // Writes the header, every object in number order, then the xref and trailer.
        using var f = File.Create(path);
        using var w = new BinaryWriter(f);
        void Put(string s) => w.Write(Latin1.GetBytes(s));
        // The second line holds bytes above 127, the usual PDF sign that the file is binary.
        Put(header + "\n%âãÏÓ\n");
        var offs = new SortedDictionary<int, long>();
        foreach (var ob in objs.OrderBy(x => x.Num))
        {
            offs[ob.Num] = f.Position;
            Put(ob.Num + " 0 obj\n");
            if (ob.Stream is not null) { Put(ob.Dict + "\nstream\n"); w.Write(ob.Stream); Put("\nendstream\n"); }
            else Put(ob.Tail.TrimEnd() + "\n");
            Put("endobj\n");
        }
        // Size is one past the highest number; each gap in the numbering gets a free entry below.
        var size = offs.Keys.Max() + 1;
        var xref = f.Position;
        Put($"xref\n0 {size}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes; offsets are byte positions of each "N 0 obj" line.
        for (var n = 1; n < size; n++) Put(offs.TryGetValue(n, out var off) ? $"{off:D10} 00000 n \n" : "0000000000 65535 f \n");
        // Size belongs to the xref that writes it; never duplicate the input's value.
        var dict = Regex.Replace(trailerDict, @"\s*/Size \d+", "");
        dict = dict.Replace("<<", $"<</Size {size} ", StringComparison.Ordinal);
        Put("trailer\n" + dict + "\n");
        Put($"startxref\n{xref}\n%%EOF\n");
    }

    /// <summary>A PDF/X document identifies itself in the metadata as well as the Info dictionary.</summary>
    private static string Xmp(string title, string xVersion, DateTime now, bool x4)
    {
        // The K specifier adds the local UTC offset, matching the Info dates.
        var stamp = now.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
        // The title is XML-escaped so characters such as & or < keep the packet well formed.
        var safe = System.Security.SecurityElement.Escape(title) ?? "";
        // X-4 names its version in the pdfxid namespace; X-1a uses the pdfx namespace with both
        // version and conformance.
        var id = x4 ? $"<rdf:Description rdf:about=\"\" xmlns:pdfxid=\"http://www.npes.org/pdfx/ns/id/\"><pdfxid:GTS_PDFXVersion>{xVersion}</pdfxid:GTS_PDFXVersion></rdf:Description>"
            : $"<rdf:Description rdf:about=\"\" xmlns:pdfx=\"http://ns.adobe.com/pdfx/1.3/\"><pdfx:GTS_PDFXVersion>{xVersion}</pdfx:GTS_PDFXVersion><pdfx:GTS_PDFXConformance>{xVersion}</pdfx:GTS_PDFXConformance></rdf:Description>";
        // Per the XMP packet convention, the whitespace padding and end="w" let the packet be
        // edited in place without rewriting the file.
        return "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">" + safe + "</rdf:li></rdf:Alt></dc:title></rdf:Description>"
            + $"<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"><xmp:CreateDate>{stamp}</xmp:CreateDate><xmp:ModifyDate>{stamp}</xmp:ModifyDate><xmp:MetadataDate>{stamp}</xmp:MetadataDate><xmp:CreatorTool>DrasaLix</xmp:CreatorTool></rdf:Description>"
            + "<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\"><pdf:Producer>DrasaLix</pdf:Producer><pdf:Trapped>False</pdf:Trapped></rdf:Description>"
            + id + "</rdf:RDF></x:xmpmeta>\n" + new string(' ', 2000) + "\n<?xpacket end=\"w\"?>";
    }

    /// <summary>
    /// Printable ASCII other than delimiters is kept, other chars below 256 become #XX, and higher
    /// ones become #3F. Example: "Gold Ink" gives "Gold#20Ink"; an empty name gives "Spot".
    /// </summary>
    private static string PdfName(string s)
    {
        var b = new StringBuilder();
        foreach (var c in s)
            if (c > 32 && c < 127 && !"()<>[]{}/%#".Contains(c)) b.Append(c);
            else if (c < 256) b.Append('#').Append(((int)c).ToString("X2"));
            else b.Append("#3F");
        return b.Length == 0 ? "Spot" : b.ToString();
    }

    /// <summary>
    /// Parentheses and backslash are escaped, other chars below 256 that are not printable ASCII
    /// are written as three octal digits (é becomes \351), and higher ones become "?".
    /// </summary>
    private static string PdfString(string s)
    {
        var o = new StringBuilder("(");
        foreach (var c in s)
            if (c is '(' or ')' or '\\') o.Append('\\').Append(c);
            else if (c < 32 || c > 126) o.Append(c < 256 ? "\\" + System.Convert.ToString((int)c, 8).PadLeft(3, '0') : "?");
            else o.Append(c);
        return o.Append(')').ToString();
    }

    // ---------- decode and re-encode images ----------

    /// <summary>Maps every distinct sRGB sample in an image through the conversion once. CMYK and grey
    /// sources are returned as-is; anything the decoder can't handle stays RGB and returns false.</summary>
    private static bool ConvertImage(Obj o, Converter conv)
    {
        // Already-CMYK and grey images count as handled without being touched.
        if (o.Dict.Contains("/DeviceCMYK") || o.Dict.Contains("/DeviceGray")) return true;
        var wm = Regex.Match(o.Dict, @"/Width (\d+)"); var hm = Regex.Match(o.Dict, @"/Height (\d+)");
        if (!wm.Success || !hm.Success) return false;
        int w = int.Parse(wm.Groups[1].Value), hgt = int.Parse(hm.Groups[1].Value);
        // A decoding failure leaves the image RGB rather than stopping the conversion.
        byte[] rgb;
        try
        {
            if (o.Dict.Contains("/DCTDecode"))
            {
                // JPEG data is decoded through SkiaSharp into a packed RGB buffer of the
                // dictionary's size.
                using var bmp = SKBitmap.Decode(o.Stream);
                if (bmp is null) return false;
                rgb = new byte[w * hgt * 3];
                for (int y = 0; y < hgt; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var px = bmp.GetPixel(x, y); int i = (y * w + x) * 3;
                        rgb[i] = px.Red; rgb[i + 1] = px.Green; rgb[i + 2] = px.Blue;
                    }
            }
            else if (o.Dict.Contains("/FlateDecode") && o.Dict.Contains("/BitsPerComponent 8"))
            {
                rgb = Inflate(o.Stream!);
                if (rgb.Length < w * hgt * 3) return false;
            }
            else return false; // other filters stay as they are
        }
        catch (Exception) { return false; }
        // Convert each distinct colour once; identical pixels share one result.
        var cmyk = new byte[w * hgt * 4];
        // Cache of converted colours, so a large image with few colours calls the profile only a
        // few times.
        var key = new Dictionary<int, (byte C, byte M, byte Y, byte K)>();
        for (int p = 0; p < w * hgt; p++)
        {
            // The three bytes packed into one int, for example (255, 128, 0) becomes 0xFF8000.
            var k = rgb[p * 3] << 16 | rgb[p * 3 + 1] << 8 | rgb[p * 3 + 2];
            if (!key.TryGetValue(k, out var v))
            {
                var (c, m, yy, kk) = conv.Convert(rgb[p * 3] / 255.0, rgb[p * 3 + 1] / 255.0, rgb[p * 3 + 2] / 255.0);
                // Ink fractions are scaled to bytes, so 0.5 becomes 128.
                v = ((byte)Math.Round(c * 255), (byte)Math.Round(m * 255), (byte)Math.Round(yy * 255), (byte)Math.Round(kk * 255));
                key[k] = v;
            }
            (cmyk[p * 4], cmyk[p * 4 + 1], cmyk[p * 4 + 2], cmyk[p * 4 + 3]) = v;
        }
        o.Stream = Deflate(cmyk);
        // The new data is plain 8-bit CMYK Flate, so an ICC or RGB colour space, the old filter,
        // the JPEG colour transform and decode parameters are all replaced or removed.
        o.Dict = Regex.Replace(o.Dict, @"/ColorSpace (\[/ICCBased \d+ 0 R\]|/DeviceRGB)", "/ColorSpace /DeviceCMYK");
        o.Dict = Regex.Replace(o.Dict, @"/Filter /\w+", "/Filter /FlateDecode");
        o.Dict = Regex.Replace(o.Dict, @"\s*/ColorTransform \d", "");
        o.Dict = Regex.Replace(o.Dict, @"\s*/DecodeParms <<[^>]*>>", "");
        o.Dict = Regex.Replace(o.Dict, @"/Length \d+", "/Length " + o.Stream.Length);
        // Added when missing, since a JPEG dictionary need not state it but Flate data does.
        if (!o.Dict.Contains("/BitsPerComponent")) o.Dict = o.Dict.Replace(">>", " /BitsPerComponent 8>>");
        return true;
    }

    /// <summary>The outcome of a conversion: what was converted, whether it was complete, and the files written.</summary>
    public sealed record Result(string Path, int ColoursConverted, int PicturesConverted, int GradientsConverted,
        bool Complete, string? PdfXVersion = null, bool HadTransparency = false, int SpotUses = 0, string? SeparationsPath = null, IReadOnlyList<string>? Plates = null);

    /// <summary>
    /// Expects zlib-wrapped data, as FlateDecode stores it; corrupt data throws, and every caller
    /// catches that.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var z = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        z.CopyTo(output);
        return output.ToArray();
    }
    /// <summary>
    /// leaveOpen lets the output be read after the zlib stream is disposed, and the disposal
    /// flushes its final block before ToArray.
    /// </summary>
    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        using (var z = new ZLibStream(output, CompressionLevel.Optimal, true)) z.Write(data);
        return output.ToArray();
    }

    /// <summary>Maps sRGB values to CMYK through the profile, or the plain formula without one, and
    /// recognises the RGB stand-ins of the spot colours.</summary>
    private sealed class Converter(Options o)
    {
        // Pure black is black ink only, the registration stand-in prints on all four inks, white is no ink.
        private (double C, double M, double Y, double K) NeutralCmyk(double r, double g, double b)
        {
            // Pure black is black ink only.
            if (r <= 0.002 && g <= 0.002 && b <= 0.002) return (0, 0, 0, 1);
            if (r <= 0.002 && g <= 0.002 && b is > 0.002 and < 0.006) return (1, 1, 1, 1);
            // White is no ink.
            if (r >= 0.998 && g >= 0.998 && b >= 0.998) return (0, 0, 0, 0);
            // The profile result is rounded to four decimals like the formula's.
            if (o.Profile is { } profile)
            {
                var (c, m, y, k) = profile.FromRgb(r, g, b);
                return (Math.Round(c, 4), Math.Round(m, 4), Math.Round(y, 4), Math.Round(k, 4));
            }
            return ToCmyk(r, g, b);
        }

        public (double C, double M, double Y, double K) Convert(double r, double g, double b)
            => NeutralCmyk(r, g, b);

        /// <summary>
        /// Parses PDF operands and returns the four values as operator text, for example "0 0.5 1
        /// 0".
        /// </summary>
        public string Text(string r, string g, string b)
        {
            var (c, m, y, k) = NeutralCmyk(CmykPdf.P(r), CmykPdf.P(g), CmykPdf.P(b));
            return F(c) + " " + F(m) + " " + F(y) + " " + F(k);
        }

        public int Spot(string r, string g, string b)
        {
            int R = (int)Math.Round(P(r) * 255), G = (int)Math.Round(P(g) * 255), B = (int)Math.Round(P(b) * 255);
            for (var i = 0; i < o.Spots.Count; i++)
                if (o.Spots[i].Color is { R: var cr, G: var cg, B: var cb } && cr == R && cg == G && cb == B) return i + 1;
            return 0;
        }
    }

    [GeneratedRegex(@"(\d+) 0 R", RegexOptions.Compiled)]
    private static partial Regex Reference();
    /// <summary>
    /// Matches the spot operators Repl writes, for example "/Spot1 cs 1 scn".
    /// </summary>
    [GeneratedRegex(@"/Spot(?<n>\d+) (?<cs>cs|CS) (?<t>-?[\d.]+) (?<op>scn|SCN)", RegexOptions.Compiled)]
    private static partial Regex SpotOp();
    /// <summary>
    /// Four-component function end colours, as Convert writes them for gradients.
    /// </summary>
    [GeneratedRegex(@"/(?<key>C0|C1) \[(?<c>-?[\d.]+) (?<m>-?[\d.]+) (?<y>-?[\d.]+) (?<k>-?[\d.]+)\]", RegexOptions.Compiled)]
    private static partial Regex FunctionCmyk();
}
