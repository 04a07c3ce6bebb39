/*
 * Reads an .xlsx package as a zip archive and turns one worksheet into a jagged list of strings,
 * with no spreadsheet engine involved. The workbook's sheet list is resolved through its
 * relationships part to find each sheet's XML path. The shared string table and the set of
 * date-formatted styles are loaded next, and then the sheet's rows and cells are walked in
 * document order. Each cell is rendered by its type, and numbers are formatted in the current
 * culture. Skipped rows and columns are padded with empty entries so that list positions match
 * zero-based sheet coordinates.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Drasalix.Editor;

/// <summary>A deliberately small reader for .xlsx data — the values and dates live, formulas read
/// back as their last calculated value. No extra dependency, no Excel install needed.</summary>
public static class Xlsx
{
    /// <summary>
    /// S is the SpreadsheetML element namespace, R qualifies the r:id attribute on sheet elements,
    /// and Pr is the namespace of the package relationships part.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Pr = "http://schemas.openxmlformats.org/package/2006/relationships";

    // The sheet size the spreadsheet format allows: rows 1 to 1,048,576 and columns A to XFD.
    const int MaxRows = 1048576;
    const int MaxColumns = 16384;

    /// <summary>The spreadsheet letters for a zero-based column index (0 is A, 26 is AA).</summary>
    public static string ColumnName(int index)
    {
        string name = "";
        // Bijective base 26, with no zero digit: index 27 gives n=28, so (27 % 26) is 'B', then
        // n=1 gives 'A', producing "AB"; a negative index yields "".
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>The zero-based column of a cell reference such as "C7".</summary>
    static int ColumnIndex(string cellRef)
    {
        int n = 0;
        foreach (char ch in cellRef)
        {
            if (!char.IsLetter(ch)) break;
            // Only the leading letters count, so "AA1" gives 26+1=27 and returns 26.
            n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            // Past the limit, or on wraparound from a very long run of letters, MaxColumns is
            // returned, which ReadSheet rejects as out of range.
            if (n < 0 || n > MaxColumns) return MaxColumns;
        }
        return n - 1;
    }

    static XDocument? Part(ZipArchive zip, string name)
    {
        // Entry names carry no leading slash, while absolute relationship targets do; null lets
        // each caller choose a fallback or an error.
        var e = zip.GetEntry(name.TrimStart('/'));
        return e == null ? null : XDocument.Load(e.Open());
    }

    /// <summary>The sheets in tab order, with their archive paths.</summary>
    static List<(string Name, string Path)> SheetList(ZipArchive zip)
    {
        var book = Part(zip, "xl/workbook.xml") ?? throw new InvalidDataException("Not an Excel workbook.");
        // Maps relationship Id to Target so that each sheet's r:id can be resolved to a part path.
        var rels = Part(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(Pr + "Relationship")
            .ToDictionary(r => ((string?)r.Attribute("Id"))!, r => ((string?)r.Attribute("Target"))!)
            ?? new Dictionary<string, string>();
        return book.Root!.Element(S + "sheets")!.Elements(S + "sheet").Select(s =>
        {
            var rid = (string?)s.Attribute(R + "id") ?? "";
            var target = rels.GetValueOrDefault(rid, "");
            // Relative targets are relative to xl/, where workbook.xml lives, so
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            if (target.StartsWith('/')) target = target.TrimStart('/');
            else target = "xl/" + target;
            return (((string?)s.Attribute("name"))!, target);
        }).ToList();
    }

    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return SheetList(zip).Select(s => s.Name).ToList();
    }

    /// <summary>Every cell of one sheet (the first when <paramref name="sheet"/> is null) as text,
    /// addressed by zero-based row and column. Rows end at their last used cell.</summary>
    public static List<string[]> ReadSheet(string path, string? sheet = null)
    {
        using var zip = ZipFile.OpenRead(path);
        var sheets = SheetList(zip);
        // An unknown sheet name also yields the default tuple, whose null Path raises the "no
        // sheets" error.
        var target = sheet == null ? sheets.FirstOrDefault() : sheets.FirstOrDefault(s => s.Name == sheet);
        var data = target.Path ?? throw new InvalidDataException("The workbook has no sheets.");

        // Cells of type "s" hold a position in this list.
        var strings = Part(zip, "xl/sharedStrings.xml")?.Root?.Elements(S + "si").Select(Text).ToList() ?? new();
        var dates = DateStyles(Part(zip, "xl/styles.xml"));

        var doc = Part(zip, data) ?? throw new InvalidDataException("Sheet not found.");
        var rows = new List<string[]>();
        foreach (var rw in doc.Root!.Element(S + "sheetData")?.Elements(S + "row") ?? [])
        {
            // Row numbers are 1-based; a row without "r" follows the rows read so far.
            int rowIndex = (int?)rw.Attribute("r") ?? rows.Count + 1;
            if (rowIndex > MaxRows) throw new InvalidDataException("Row number out of range.");
            while (rows.Count < rowIndex - 1) rows.Add([]);
            var cells = new SortedDictionary<int, string>();
            int next = 0;
            foreach (var c in rw.Elements(S + "c"))
            {
                // A cell without a reference takes the column after the previous cell.
                int col = c.Attribute("r") is { } r ? ColumnIndex((string?)r ?? "") : next;
                if (col >= MaxColumns) throw new InvalidDataException("Column out of range.");
                next = col + 1;
                string? type = (string?)c.Attribute("t");
                string? raw = (string?)c.Element(S + "v");
                int style = (int?)c.Attribute("s") ?? 0;
                // A shared-string index out of range falls through to the numeric and raw cases; a
                // date-styled whole number prints as a short date, and a fraction such as 1.5
                // prints with its time of day.
                cells[col] = type switch
                {
                    "s" when int.TryParse(raw, out int i) && i < strings.Count => strings[i],
                    "inlineStr" => Text(c.Element(S + "is")),
                    "b" => raw == "1" ? "TRUE" : "FALSE",
                    "str" or "e" => raw ?? "",
                    _ when raw != null && dates.Contains(style) && double.TryParse(raw,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double d) =>
                        DateTime.FromOADate(d).ToString(d % 1 == 0 ? "d" : "g", CultureInfo.CurrentCulture),
                    // Integral values come back without the decimal noise a binary double carries.
                    _ when raw != null && double.TryParse(raw,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double v) =>
                        v.ToString("0.##########", CultureInfo.CurrentCulture),
                    _ => raw ?? "",
                };
            }
            // With cells only at columns 0 and 3, the array has four entries and the gaps are "".
            rows.Add(Enumerable.Range(0, cells.Count == 0 ? 0 : cells.Keys.Max() + 1)
                .Select(i => cells.GetValueOrDefault(i, "")).ToArray());
        }
        return rows;
    }

    static string Text(XElement? si)
    {
        if (si == null) return "";
        var t = si.Element(S + "t");
        // Rich text is stored as runs, each with its own t element, so the runs are concatenated.
        return t != null ? (string?)t ?? "" : string.Concat(si.Elements(S + "r").Select(r => (string?)r.Element(S + "t") ?? ""));
    }

    /// <summary>The set of cell-format indexes that carry a date or time format.</summary>
    static HashSet<int> DateStyles(XDocument? styles)
    {
        var result = new HashSet<int>();
        var root = styles?.Root;
        if (root == null) return result;
        var custom = root.Element(S + "numFmts")?.Elements(S + "numFmt")
            .ToDictionary(n => (int)n.Attribute("numFmtId")!, n => (string?)n.Attribute("formatCode") ?? "")
            ?? [];
        bool IsDate(int id)
        {
            // These are the built-in format ids reserved for date and time formats.
            if (id is (>= 14 and <= 22) or (>= 45 and <= 47)) return true;
            if (!custom.TryGetValue(id, out var code)) return false;
            // Quoted literals and bracketed sections are removed first, so "[h]:mm" still matches
            // on m, while "0.00\"d\"" reduces to "0.00" and counts as numeric.
            var body = Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]", "");
            return Regex.IsMatch(body, "[dmyhs]", RegexOptions.IgnoreCase) && !body.Contains('0') && !body.Contains('#');
        }

        int i = 0;
        foreach (var xf in root.Element(S + "cellXfs")?.Elements(S + "xf") ?? [])
        {
            // A cell's "s" attribute is an index into cellXfs, so the element's position is what
            // gets recorded.
            if (IsDate((int?)xf.Attribute("numFmtId") ?? 0)) result.Add(i);
            i++;
        }
        return result;
    }
}
