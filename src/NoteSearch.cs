using System.Buffers;
using System.Text;

namespace basictranscription_csharp;

/// <summary>
/// Allocation-light helpers for the inline search. Each character is folded
/// one-for-one (case and accent folding, dotted/dotless i to 'i', no-break
/// space to space), so offsets into folded text are offsets into the original.
/// </summary>
public static class NoteSearch
{
    static char[] BuildFoldMap()
    {
        // One entry per UTF-16 code unit, so folding is a single array lookup per character.
        var map = new char[0x10000];
        for (int i = 0; i <= 0xFFFF; i++)
        {
            char c = (char)i;
            // Surrogate halves stay unchanged so astral characters pass through intact and the
            // length never changes.
            if (char.IsSurrogate(c)) { map[i] = c; continue; }       // surrogates map to themselves
            char lower = char.ToLowerInvariant(c);
            char f = lower;
            // Accents are only stripped in this range; the decomposed base letter replaces the
            // character, e.g. é folds to e.
            if (lower >= 0x80 && lower < 0x2000)
            {
                try
                {
                    var d = lower.ToString().Normalize(NormalizationForm.FormD);
                    // Only a letter or digit base is taken, so a character whose decomposition
                    // does not start with one keeps just its lowercase form.
                    if (d.Length > 0 && char.IsLetterOrDigit(d[0])) f = char.ToLowerInvariant(d[0]);
                }
                catch { /* unassigned code point normalizes to itself */ }
            }
            map[i] = f;
        }
        // These overrides run after the loop so they win over whatever ToLowerInvariant and
        // decomposition produced.
        map[0x131] = 'i';   // dotless ı → i
        map[0x130] = 'i';   // dotted İ → i
        map[0x00A0] = ' ';  // a no-break space reads as the space it looks like
        return map;
    }
    static readonly char[] FoldMap = BuildFoldMap();

    public static char Fold(char c) => FoldMap[c];

    /// <summary>
    /// The searchable form of a string; same length as the input so match
    /// offsets map straight back to the original text.
    /// </summary>
    public static string Fold(string s)
    {
        // A null input comes back as an empty string, never null.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        return string.Create(s.Length, s,
            static (span, src) =>
            {
                for (int i = 0; i < src.Length; i++) span[i] = FoldMap[src[i]];
            });
    }

    /// <summary>Start offsets of non-overlapping matches, at most <paramref name="max"/>.</summary>
    public static List<int> FindAll(string foldedText, string foldedQuery, int max)
    {
        var hits = new List<int>();
        // An empty query would match at every position, so it yields no hits.
        if (foldedQuery.Length == 0 || max <= 0) return hits;
        int from = 0;
        while (from <= foldedText.Length - foldedQuery.Length)
        {
            int at = foldedText.IndexOf(foldedQuery, from, StringComparison.Ordinal);
            if (at < 0) break;
            hits.Add(at);
            if (hits.Count >= max) break;
            // Jumping past the whole match keeps hits non-overlapping, e.g. "aa" in "aaaa" gives 0
            // and 2.
            from = at + foldedQuery.Length;
        }
        return hits;
    }

    public static int Count(string foldedText, string foldedQuery) =>
        foldedQuery.Length == 0 ? 0 : FindAll(foldedText, foldedQuery, int.MaxValue).Count;

    /// <summary>
    /// A short excerpt around a match, cut at word boundaries where possible,
    /// with an ellipsis on each trimmed side.
    /// </summary>
    public static string Snippet(string plain, int index, int length)
    {
        // Up to 34 characters before the match; a space in that window moves the start past it so
        // no partial word leads.
        int start = Math.Max(0, index - 34);
        if (start > 0)
        {
            int space = plain.IndexOf(' ', start);
            if (space >= 0 && space < index) start = space + 1;
        }
        int end = Math.Min(plain.Length, index + length + 70);
        if (end < plain.Length)
        {
            // Searches backward from end only through the text after the match, so the cut never
            // falls inside the match.
            int space = plain.LastIndexOf(' ', end - 1, Math.Max(0, end - (index + length)));
            if (space > index + length) end = space;
        }
        var body = plain.Substring(start, end - start).Trim();
        return (start > 0 ? "…" : "") + body + (end < plain.Length ? "…" : "");
    }
}
