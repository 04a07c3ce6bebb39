using System.Text.RegularExpressions;
using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>Mail merge: «FieldName» tokens are replaced with one record's values when a copy
/// is laid out.</summary>
public static class MailMerge
{
    /// <summary>One «FieldName» token: up to 80 characters, not all of them blank.</summary>
    public static readonly Regex FieldPattern = new(@"«((?=[^«»]*[^«»\s])[^«»]{1,80})»", RegexOptions.Compiled);

    public static string Token(string field) => "«" + field + "»";

    /// <summary>Canonical field name -> the other names a data file uses for the same thing.
    /// Matching ignores case, spaces and punctuation, so "ZIP CODE" → PostalCode works as-is.</summary>
    private static readonly string[][] Synonyms =
    [
        ["FirstName", "First", "GivenName", "Forename", "FName", "Given"],
        ["LastName", "Last", "Surname", "FamilyName", "LName", "Family"],
        ["Name", "FullName", "Recipient", "Contact", "Member"],
        ["Title", "JobTitle", "Position", "Role", "Designation", "Job"],
        ["Company", "Organisation", "Organization", "Business", "Employer", "Firm", "Org"],
        ["Phone", "Telephone", "Mobile", "Cell", "PhoneNumber", "Tel", "Contact Number"],
        ["Email", "EmailAddress", "Mail", "EMail", "E-mail"],
        ["Address", "Address1", "AddressLine1", "Street", "StreetAddress", "Address Line 1"],
        ["Address2", "AddressLine2", "Address Line 2"],
        ["City", "Town", "Suburb"],
        ["State", "Province", "County", "Region"],
        ["ZIP", "ZipCode", "PostalCode", "Postcode", "PostCode", "Pin", "Pincode", "PINCode"],
        ["Country", "Nation"],
        ["Course", "Program", "Programme", "Class", "Training", "Workshop", "Event"],
        ["Date", "CompletionDate", "IssuedOn", "Issued", "On", "When", "EventDate"],
    ];

    public static string Substitute(string text, Func<string, string?> value)
    {
        if (text.IndexOf('«') < 0) return text;
        // A field the callback returns null for keeps its «Field» token in the text.
        return FieldPattern.Replace(text, m => value(m.Groups[1].Value) ?? m.Value);
    }

    /// <summary>Substitutes a frame's paragraphs so a token split across runs still resolves.
    /// Where only the joined text of a paragraph yields a substitution, the paragraph becomes
    /// one run in its first run's style. Paragraphs without tokens keep their runs.</summary>
    public static IReadOnlyList<Paragraph> Substitute(IReadOnlyList<Paragraph> paras, Func<string, string?> value)
    {
        // With no token anywhere, the same list instance is returned, not a copy.
        if (!paras.Any(p => p.Runs.Any(r => r.Text.Contains('«')))) return paras;
        var result = paras.Select(p => new Paragraph
        {
            Align = p.Align, SpaceBefore = p.SpaceBefore, SpaceAfter = p.SpaceAfter, LineSpacing = p.LineSpacing,
            LineHeightExact = p.LineHeightExact, IndentLeft = p.IndentLeft, IndentRight = p.IndentRight,
            IndentFirstLine = p.IndentFirstLine, ListBullet = p.ListBullet, TabStops = p.TabStops,
            Runs = MergeRuns(p.Runs, value)
        }).ToList();
        // A paragraph that held a token and came out blank is dropped, as long as one remains.
        if (result.Count > 1)
            for (var i = result.Count - 1; i >= 0 && result.Count > 1; i--)
                if (paras[i].Runs.Any(r => r.Text.Contains('«')) && result[i].Text.Trim().Length == 0)
                    result.RemoveAt(i);
        return result;
    }

    private static List<Run> MergeRuns(List<Run> runs, Func<string, string?> value)
    {
        var whole = string.Concat(runs.Select(r => r.Text));
        // Returns fresh runs even when nothing matches, so the merged copy never shares Run
        // objects with the template.
        if (!FieldPattern.IsMatch(whole)) return runs.Select(r => new Run { Text = r.Text, Style = r.Style, Hyperlink = r.Hyperlink }).ToList();
        // Keep the run structure where the tokens are intact; only runs holding a token change.
        var out2 = new List<Run>();
        foreach (var r in runs)
            out2.Add(FieldPattern.IsMatch(r.Text) ? new Run { Text = Substitute(r.Text, value), Style = r.Style, Hyperlink = r.Hyperlink }
                                                  : new Run { Text = r.Text, Style = r.Style, Hyperlink = r.Hyperlink });
        // A token split across runs only resolves in the joined text.
        var joined = string.Concat(out2.Select(r => r.Text));
        var resolved = Substitute(whole, value);
        // Once the joined text substitutes, the per-run styles and hyperlinks of the paragraph are
        // lost. The result is one run in the first run's style. runs is non-empty here because
        // whole matched a token.
        if (resolved != joined) return [new Run { Text = resolved, Style = runs[0].Style }];
        return out2;
    }

    /// <summary>Fields a document's text runs actually use, in first-appearance order.
    /// Picture fields are found by PictureFieldsUsed.</summary>
    public static IEnumerable<string> FieldsUsed(PubDocument doc) =>
        AllParagraphs(doc).SelectMany(p => FieldPattern.Matches(p.Text).Select(m => m.Groups[1].Value))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<Paragraph> AllParagraphs(PubDocument doc) =>
        doc.Pages.Concat(doc.MasterPages).SelectMany(p => Drasalix.Core.Engine.Normalizer.Flatten(p.Elements)).SelectMany(e => e switch
        {
            TextFrameElement tf => tf.Paragraphs,
            TableElement tb => tb.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Paragraphs),
            _ => []
        });

    /// <summary>A copy of the document with one record's values in its text.</summary>
    public static PubDocument MergedCopy(EditorDocument d, MergeSource src, int record,
        ICollection<string>? missingPictures = null)
    {
        // Each record is merged into its own print copy, so records never see one another's
        // values.
        var copy = PrintPlanner.PrintCopy(d);
        var cache = new PictureCache(src, copy, missingPictures);
        Catalogue.Fill(copy.Pages.Concat(copy.MasterPages).SelectMany(p => p.Elements),
            src, record, UsesList(d.Doc, src), cache);
        return copy;
    }

    /// <summary>The merged pages: a document with a catalogue area merges as one list;
    /// otherwise each included record's copy, in record order.</summary>
    public static List<PageRef> MergedPages(EditorDocument d, MergeSource src, ICollection<string>? missingPictures = null)
    {
        var cat = Catalogue.Of(d.Doc);
        if (cat != null)
        {
            var merged = Catalogue.Merge(d, src, cat, missingPictures);
            return merged.Pages.Select(p => new PageRef(merged, p)).ToList();
        }
        return src.IncludedIndexes.SelectMany(i =>
        {
            var one = MergedCopy(d, src, i, missingPictures);
            return one.Pages.Select(p => new PageRef(one, p));
        }).ToList();
    }

    /// <summary>The whole merge as one publication: every included record's copy of the
    /// document, record after record, with page ids made unique across the copies.</summary>
    public static PubDocument MergedPublication(EditorDocument d, MergeSource src, ICollection<string>? missingPictures = null)
    {
        var cat = Catalogue.Of(d.Doc);
        // A catalogue document returns Catalogue.Merge's result as is, without the page
        // renumbering below.
        if (cat != null) return Catalogue.Merge(d, src, cat, missingPictures);
        var doc = PrintPlanner.PrintCopy(d);
        // Only the pages are cleared; master pages and resources of the print copy stay.
        doc.Pages.Clear();
        var n = 0;
        foreach (var i in src.IncludedIndexes)
        {
            var one = MergedCopy(d, src, i, missingPictures);
            foreach (var p in one.Pages)
            {
                // Ids run merge0, merge1, … across all records, because n is not reset per copy.
                // This keeps page ids unique in the combined document.
                p.Id = $"merge{n++}";
                doc.Pages.Add(p);
            }
            foreach (var (key, res) in one.Resources)
                doc.Resources.TryAdd(key, res);      // record copies share picture resources
        }
        return doc;
    }

    /// <summary>Merge fields the pictures use, in first-appearance order.</summary>
    public static IEnumerable<string> PictureFieldsUsed(PubDocument doc) =>
        doc.Pages.Concat(doc.MasterPages).SelectMany(p => Drasalix.Core.Engine.Normalizer.Flatten(p.Elements))
           .OfType<ImageElement>().Select(i => i.MergeField)
           .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The letters and digits of a name.</summary>
    private static string Norm(string s) => new(s.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Proposes connections between the template's «Fields» and the data's columns,
    /// for the ones not already matched: the name with letters and digits only, then the
    /// practical synonyms.</summary>
    public static List<(string Field, string Column)> MapFields(PubDocument doc, MergeSource src)
    {
        var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When two columns normalise alike, such as "Zip Code" and "ZipCode", the first one wins.
        foreach (var c in src.Fields) columns.TryAdd(Norm(c), c);
        var pairs = new List<(string, string)>();
        foreach (var field in FieldsUsed(doc))
        {
            // Fields that already name a column, ignoring case, need no mapping and are skipped.
            if (src.Fields.Any(c => c.Equals(field, StringComparison.OrdinalIgnoreCase))) continue;
            if (columns.TryGetValue(Norm(field), out var exact)) { pairs.Add((field, exact)); continue; }
            // Only the first synonym group containing the field is used. Its names are tried in
            // listed order, so "Pin" can map to a "Postcode" column when that column comes earlier
            // in the group than any other present.
            var group = Synonyms.FirstOrDefault(g => g.Any(n => Norm(n).Equals(Norm(field), StringComparison.OrdinalIgnoreCase)));
            if (group != null && group.Select(n => columns.GetValueOrDefault(Norm(n))).FirstOrDefault(c => c != null) is { } alt)
                pairs.Add((field, alt));
        }
        return pairs;
    }

    /// <summary>Renames «Field» tokens in the document; returns the count changed.</summary>
    public static int RenameFields(EditorDocument d, IReadOnlyList<(string From, string To)> renames)
    {
        if (renames.Count == 0) return 0;
        var n = 0;
        // The renames are made inside one Edit call, so they form a single editable step.
        d.Edit("Match fields to the list", () =>
        {
            foreach (var p in AllParagraphs(d.Doc))
                foreach (var r in p.Runs)
                    foreach (var (from, to) in renames)
                        if (r.Text.Contains(Token(from), StringComparison.OrdinalIgnoreCase))
                        {
                            // n counts each run and rename pair that matched, not each replaced
                            // occurrence.
                            r.Text = r.Text.Replace(Token(from), Token(to), StringComparison.OrdinalIgnoreCase);
                            n++;
                        }
        });
        return n;
    }

    /// <summary>An address block from the data's fields, by the conventional names
    /// (Name/FullName, Company, Address/Street, City/Town, State/Province, ZIP/PostalCode,
    /// Country...): the name, company, address lines, then the locality line.</summary>
    public static string AddressBlock(MergeSource src)
    {
        static string Key(string s) => new(s.Where(char.IsLetterOrDigit).ToArray());
        // Column names are compared with their letters and digits only, so "First Name" matches
        // "FirstName".
        string? Pick(params string[] names) => src.Fields.FirstOrDefault(f => names.Any(n => string.Equals(Key(f), n, StringComparison.OrdinalIgnoreCase)));
        var lines = new List<string>();
        // name: title/first/last joined, or the full-name field
        var greeting = new[] { Pick("Title", "Salutation"), Pick("FirstName", "First", "GivenName", "Forename"),
            Pick("LastName", "Last", "Surname", "FamilyName") }.Where(x => x != null).ToList();
        var full = Pick("Name", "FullName", "Recipient");
        // The name line is built from parts only when at least two are present. A lone first name
        // falls back to the full-name field, and with neither there is no name line.
        if (greeting.Count >= 2) lines.Add(string.Join(" ", greeting.Select(n => Token(n!))));
        else if (full != null) lines.Add(Token(full));
        if (Pick("Company", "Organization", "Organisation", "Business") is { } co) lines.Add(Token(co));
        foreach (var a in new[] { Pick("Address", "Address1", "AddressLine1", "Street", "StreetAddress"), Pick("Address2", "AddressLine2") })
            if (a != null) lines.Add(Token(a));
        var loc = new[] { Pick("City", "Town"), Pick("State", "Province", "County", "Region"),
            Pick("Zip", "ZipCode", "PostalCode", "Postcode", "PostCode") }.Where(x => x != null).Select(x => Token(x!)).ToList();
        if (loc.Count > 0)
            lines.Add(loc.Count == 3 ? $"{loc[0]}, {loc[1]} {loc[2]}" : string.Join(" ", loc));   // "City, ST 99999"
        if (Pick("Country") is { } country) lines.Add(Token(country));
        // Falls back to the first four fields when no known name matched.
        if (lines.Count == 0) lines.AddRange(src.Fields.Take(4).Select(Token));   // nothing recognisable: the first fields
        return string.Join("\n", lines);
    }

    /// <summary>
    /// True when any text or picture field names a column exactly, ignoring case. Synonym matches
    /// do not count.
    /// </summary>
    public static bool UsesList(PubDocument doc, MergeSource src) =>
        FieldsUsed(doc).Concat(PictureFieldsUsed(doc))
            .Any(f => src.Fields.Any(c => c.Equals(f, StringComparison.OrdinalIgnoreCase)));

    public static string? ValueForOutput(MergeSource src, int record, string field, bool blankUnknown)
    {
        var v = src.ValueOrNull(record, field);
        // With blankUnknown, a field without a value becomes empty, so its token vanishes.
        // Otherwise null leaves the token visible.
        return v ?? (blankUnknown ? "" : null);
    }
}
