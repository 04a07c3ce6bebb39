using System.Text;

namespace Drasalix.Editor;

/// <summary>CSV/TSV reader for the merge data.
/// Lines end in LF, CR or CRLF; quotes inside quoted fields are doubled; the delimiter is sniffed from the header.</summary>
public static class Delimited
{
    public static List<string[]> Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        // Latin-1 maps every byte to a character, so the fallback cannot throw.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }   // strict: invalid bytes throw...
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }   // ...and fall back to Latin-1
        // GetString keeps a leading byte-order mark, so it is stripped here or it would become
        // part of the first header name.
        text = text.TrimStart('\uFEFF');
        var firstLine = text.Split('\n')[0];
        // Sniffs from the first line only: the delimiter that occurs most there wins.
        // OrderByDescending is stable, so ties go to tab, then semicolon, then comma. A file with
        // CR-only line ends has no '\n', so its whole text counts as the first line.
        var delim = new[] { '\t', ';', ',' }.OrderByDescending(c => firstLine.Count(x => x == c)).First();
        // A header with none of the three characters is read as comma-separated, one column per
        // line.
        if (firstLine.Count(x => x == delim) == 0) delim = ',';
        var rows = new List<string[]>();
        var fields = new List<string>();
        var cur = new StringBuilder();
        var quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"' && cur.Length == 0) quoted = true;
            else if (c == delim) { fields.Add(cur.ToString()); cur.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF is consumed as one line break. A bare CR or LF also ends a row, and an
                // empty line yields a row of one empty field.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                fields.Add(cur.ToString()); cur.Clear();
                rows.Add(fields.ToArray()); fields = [];
            }
            else cur.Append(c);
        }
        // Keeps a last row that has no trailing line break. A file ending in a newline adds no
        // extra empty row.
        if (cur.Length > 0 || fields.Count > 0) { fields.Add(cur.ToString()); rows.Add(fields.ToArray()); }
        return rows;
    }
}
