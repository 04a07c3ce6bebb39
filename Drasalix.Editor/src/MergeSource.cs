namespace Drasalix.Editor;

/// <summary>
/// A workbook sheet or delimited text list providing the field values used
/// to merge variable data into a book.
///
/// Values are the file's cell texts, trimmed. Field names are taken from the
/// first row.
/// </summary>
public sealed class MergeSource
{
    public string Path { get; init; } = "";
    public List<string> Fields { get; init; } = new();
    public List<string[]> Records { get; init; } = new();   // each record aligned with Fields
    public List<bool> Included { get; init; } = new();

    public IEnumerable<int> IncludedIndexes => Enumerable.Range(0, Records.Count).Where(i => Included[i]);

    /// <summary>The field's value for a record, or null when the source does not declare the field.
    /// Declaring a field and carrying an empty value are distinct: an empty value is a real empty string.</summary>
    public string? ValueOrNull(int record, string field)
        => Fields.Exists(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase)) ? Value(record, field) : null;

    /// <summary>Value. Returns an empty string when the field is not present in the source.
    /// Use ValueOrNull to distinguish an absent field from an empty value.</summary>
    public string Value(int record, string field)
    {
        int i = Fields.FindIndex(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase));
        // An unknown field or an out-of-range record yields an empty string rather than an error.
        if (i < 0 || record < 0 || record >= Records.Count) return "";
        var r = Records[record];
        return i < r.Length ? r[i] : "";
    }

    public static MergeSource Load(string path, string? sheet = null)
    {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var raw = ext is ".xlsx" or ".xlsm" ? Xlsx.ReadSheet(path, sheet) : Delimited.Read(path);
        // Rows that are entirely blank are dropped before the header is chosen, so the header is
        // the first row with any content.
        raw = raw.Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
        if (raw.Count == 0) throw new InvalidDataException("The list is empty.");
        // The widest row sets the column count, so short rows, including the header, are padded.
        int width = raw.Max(r => r.Length);
        var fields = new List<string>();
        for (int i = 0; i < width; i++)
        {
            var f = i < raw[0].Length ? raw[0][i].Trim() : "";
            // Blank or repeated header names, compared without regard to case, become generated
            // column names, which keeps every field name distinct for lookup.
            if (f.Length == 0 || fields.Contains(f, StringComparer.OrdinalIgnoreCase)) f = "Column " + Xlsx.ColumnName(i);
            fields.Add(f);
        }
        var records = raw.Skip(1).Select(r => Enumerable.Range(0, width).Select(i => i < r.Length ? r[i].Trim() : "").ToArray()).ToList();
        // Every record starts out included.
        return new MergeSource { Path = path, Sheet = sheet, Fields = fields, Records = records, Included = records.Select(_ => true).ToList() };
    }

    public string? Sheet { get; init; }

    /// <summary>Worksheet names in a workbook file; empty when the file has no sheets to choose from.</summary>
    public static IReadOnlyList<string> Sheets(string path)
    {
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext is ".xlsx" or ".xlsm" ? Xlsx.SheetNames(path) : Array.Empty<string>();
    }
}
