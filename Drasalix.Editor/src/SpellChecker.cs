using Drasalix.Core.Ir;

namespace Drasalix.Editor;

/// <summary>
/// English spell checking for editor paragraphs: an embedded compressed word list plus a standing
/// vocabulary, user words learned via "Add to dictionary" and session-ignored words, with an
/// edit-distance based suggestion list.
/// </summary>
public sealed class SpellChecker
{
    private static readonly Lazy<HashSet<string>> English = new(() =>
    {
        var set = new HashSet<string>(180_000, StringComparer.Ordinal);
        using var stream = typeof(SpellChecker).Assembly
            .GetManifestResourceStream("Drasalix.Editor.Spelling.en-words.txt.gz");
        if (stream is null) return set;
        using var gzip = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
        using var reader = new StreamReader(gzip);
        while (reader.ReadLine() is { } line)
            if (line.Length > 0) set.Add(line.Trim());
        foreach (var w in Extra.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            set.Add(w);
        return set;
    });

    private const string Extra =
        // common abbreviations / misc
        "a i ok tv pm am st mr mrs ms dr jr sr vs etc eg ie co inc ltd " +
        // weekdays / months
        "monday tuesday wednesday thursday friday saturday sunday mon tue tues wed thu thur thurs fri sat sun " +
        "january february march april may june july august september october november december " +
        "jan feb mar apr jun jul aug sep sept oct nov dec " +
        // holidays, nationalities, places and modern words
        "christmas easter thanksgiving halloween american british english french german spanish italian european " +
        "african asian america britain england france germany spain italy europe africa asia canada australia india " +
        "china japan mexico email online website internet app apps blog wifi smartphone login username newsletter " +
        "signup rsvp pdf url faq " +
        // British spellings
        "colour colours favourite favourites centre centres organise organised organisation organisations " +
        "neighbour neighbours programme programmes honour honours labour theatre theatres metre metres litre " +
        "litres realise realised recognise recognised travelled travelling cancelled catalogue catalogues " +
        "cheque cheques grey licence defence behaviour jewellery";
    private const string Letters = "abcdefghijklmnopqrstuvwxyz'";
    private static readonly string[] Endings = ["'s", "'re", "'ve", "'ll", "'d", "'m", "n't"];
    private static readonly HashSet<string> Contractions = new(StringComparer.Ordinal)
    { "can't", "won't", "shan't", "ain't", "let's", "o'clock", "y'all", "ma'am" };

    private readonly HashSet<string> _words;
    private readonly HashSet<string> _custom = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ignored = new(StringComparer.OrdinalIgnoreCase);
    private readonly string? _customPath;

    public SpellChecker(string? customWordsFile = null)
    {
        _words = English.Value;
        _customPath = customWordsFile;
        try
        {
            if (customWordsFile != null && File.Exists(customWordsFile))
                foreach (var w in File.ReadAllLines(customWordsFile))
                    if (w.Trim().Length > 0) _custom.Add(w.Trim());
        }
        catch { /* a corrupt custom-words file must not block editing */ }
    }

    /// <summary>Bumps whenever the word sets change.</summary>
    public int Version { get; private set; }

    /// <summary>Add to the user's dictionary, persisted to the custom-words file when one is set.</summary>
    public void AddToDictionary(string word)
    {
        if (!_custom.Add(word)) return;
        Version++;
        try
        {
            if (_customPath is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_customPath)!);
            File.WriteAllLines(_customPath, _custom.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        }
        catch { }
    }

    /// <summary>Ignore a word for this session only ("Ignore All").</summary>
    public void IgnoreAll(string word) { if (_ignored.Add(word)) Version++; }

    private bool Known(string lower) => _words.Contains(lower) || _custom.Contains(lower);

    public bool IsCorrect(string word)
    {
        // Curly apostrophes are folded to straight ones so both spellings match the word lists,
        // and outer quotes are trimmed, so "'tis'" is checked as "tis"; a word made only of
        // apostrophes becomes empty and counts as correct.
        word = word.Replace('’', '\'').Trim('\'');
        // Ignored and custom words match case-insensitively here, before lowercasing, because
        // those sets use OrdinalIgnoreCase while the embedded list is ordinal and holds lowercase
        // entries.
        if (word.Length == 0 || _ignored.Contains(word) || _custom.Contains(word)) return true;
        var lower = word.ToLowerInvariant();
        if (Known(lower) || Contractions.Contains(lower)) return true;
        // Strips one clitic ending and checks the stem: "dog's" checks "dog", "isn't" checks "is".
        // The length test keeps a bare ending such as "'s" from leaving an empty stem.
        foreach (var ending in Endings)
        {
            if (lower.Length > ending.Length &&
                lower.EndsWith(ending, StringComparison.Ordinal) &&
                Known(lower[..^ending.Length])) return true;
        }
        // Plural possessive: "dogs'" drops only the apostrophe and checks "dogs", because the
        // trailing quote was already trimmed above unless the word came in with a curly form.
        if (lower.EndsWith("s'", StringComparison.Ordinal) && Known(lower[..^1])) return true;
        // Hyphenated compounds pass when every part does; single-letter parts such as the "e" in
        // "e-mail" are always accepted, and empty parts from doubled hyphens are dropped.
        return lower.Contains('-') && lower.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .All(part => part.Length == 1 || IsCorrect(part));
    }

    /// <summary>
    /// Flag misspellings in a paragraph. Skips text inside French guillemets (foreign quoted
    /// dialogue), hyperlink runs, numbers, identifiers and mixed-case words. A capitalised word is
    /// only flagged at a sentence start, and only when a single edit of it is a known word.
    /// </summary>
    public List<Misspelling> Check(Paragraph p)
    {
        var issues = new List<Misspelling>();
        var text = p.Text;
        if (text.Length == 0) return issues;

        // Marks each character that belongs to a hyperlink run. This assumes the runs' texts
        // concatenate to exactly p.Text; a longer run total would index past the array.
        var link = new bool[text.Length];
        var at = 0;
        foreach (var run in p.Runs)
        {
            if (run.Hyperlink != null)
                for (int k = at; k < at + run.Text.Length; k++) link[k] = true;
            at += run.Text.Length;
        }

        bool sentenceStart = true;
        bool french = false;
        var i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            // Guillemets toggle without nesting, so an unclosed « suppresses checking to the end
            // of the paragraph.
            if (ch == '«') french = true;
            else if (ch == '»') french = false;

            if (char.IsLetter(ch))
            {
                int start = i;
                // An apostrophe or hyphen joins the word only when a letter follows it, so a
                // trailing "dogs'" or "well-" ends before the punctuation.
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || (text[i] is '\'' or '-' or '’') &&
                                           i + 1 < text.Length && char.IsLetter(text[i + 1]))) i++;
                var word = text[start..i];
                bool wasSentenceStart = sentenceStart;
                sentenceStart = false;

                // paths, URLs, e-mail addresses and file names: dotted, slashed or underscored
                // neighbours mean it's not ordinary prose.
                bool looksLikeIdentifier =
                    (i < text.Length && text[i] is '/' or '@' or '\\' or '_') ||
                    (start > 0 && text[start - 1] is '.' or '/' or '@' or '\\' or '_') ||
                    i + 2 < text.Length && text[i] == ':' && text[i + 1] == '/' && text[i + 2] == '/' ||
                    i + 1 < text.Length && text[i] == '.' && char.IsLetterOrDigit(text[i + 1]);
                // A word glued to a preceding digit is a suffix like the "th" in "5th" or the "kg"
                // in "10kg" and is never flagged.
                bool wordSuffix = start > 0 && char.IsDigit(text[start - 1]);
                // Words with any digit, or with a capital after the first letter (camelCase,
                // acronyms), are treated as names or codes and skipped.
                if (!french && !link[start] && !looksLikeIdentifier && !wordSuffix && word.Length >= 2
                    && !word.Any(char.IsDigit) && !word.Skip(1).Any(char.IsUpper) && !IsCorrect(word))
                {
                    // a capitalised word is only flagged at a sentence start, and only when
                    // a single edit of its lowercased form is a known word
                    bool capError = char.IsUpper(word[0]) && wasSentenceStart &&
                                    Edits(word.ToLowerInvariant()).Any(Known);
                    // Lowercase misspellings are always flagged; capitalised ones mid-sentence are
                    // assumed to be proper nouns.
                    if (!char.IsUpper(word[0]) || capError)
                        issues.Add(new Misspelling(start, word.Length, word));
                }
            }
            else
            {
                if (ch is '.' or '!' or '?' or ':' or '•' or '\u000B')
                    sentenceStart = true;
                i++;
            }
        }
        return issues;
    }

    /// <summary>Edit-distance-based suggestions for a misspelling, best first.</summary>
    public List<string> Suggest(string word, int max = 5)
    {
        var lower = word.Replace('’', '\'').ToLowerInvariant();
        var scored = new Dictionary<string, int>();

        // Keeps the lowest cost seen for each candidate, so a word reachable by one edit is never
        // downgraded by a two-edit path.
        void Add(string cand, int cost)
        {
            if (cand.Length == 0 || !Known(cand)) return;
            if (!scored.TryGetValue(cand, out var c) || cost < c) scored[cand] = cost;
        }

        // Distinct removes repeats (for example deleting either letter of a double letter), which
        // also keeps the two-edit loop from doing repeated work.
        var edits1 = Edits(lower).Distinct().ToList();
        foreach (var c in edits1) Add(c, 1);

        // split into two known words
        for (int k = 2; k < lower.Length - 1; k++)
            if (Known(lower[..k]) && Known(lower[k..]) && lower[..k].Length > 1 && lower[k..].Length > 1)
                scored.TryAdd(lower[..k] + " " + lower[k..], 2);

        // two edits, only when the candidates so far are few
        if (scored.Count < max && lower.Length <= 14)
            foreach (var c in edits1)
                foreach (var c2 in Edits(c)) Add(c2, 3);

        // Ranking: cost, then same first letter, then closest length, then alphabetical so ties
        // are stable. The split suggestion at cost 2 ranks below every single edit.
        return scored.OrderBy(kv => kv.Value)
            .ThenBy(kv => kv.Key.Length > 0 && kv.Key[0] == lower[0] ? 0 : 1)
            .ThenBy(kv => Math.Abs(kv.Key.Length - lower.Length))
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Take(max)
            .Select(kv => char.IsUpper(word[0])
                ? char.ToUpperInvariant(kv.Key[0]) + kv.Key[1..]
                : kv.Key)
            .ToList();
    }

    /// <summary>
    /// Produces lowercase candidates over a-z plus apostrophe; the output may contain duplicates
    /// and the word itself, for example when transposing two equal letters.
    /// </summary>
    private static IEnumerable<string> Edits(string w)
    {
        for (int i = 0; i + 1 < w.Length; i++)
            yield return w[..i] + w[i + 1] + w[i] + w[(i + 2)..];               // transposition
        for (int i = 0; i < w.Length; i++)
            yield return w[..i] + w[(i + 1)..];                                  // deletion
        for (int i = 0; i <= w.Length; i++)
            foreach (var c in Letters)
                yield return w[..i] + c + w[i..];                                // insertion
        for (int i = 0; i < w.Length; i++)
            foreach (var c in Letters)
                if (c != w[i]) yield return w[..i] + c + w[(i + 1)..];           // substitution
    }
}
