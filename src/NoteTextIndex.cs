// in-memory index of note content for search. each note's text is read and
// parsed once (from disk, or from cached cloud content) and kept until the
// note changes
namespace basictranscription_csharp;

/// in-memory index of all note content. search filters against these cached
/// entries, so unchanged notes are not read or parsed again.
public static class NoteTextIndex
{
    public sealed record Entry(string Plain, string Folded, NoteBlocks.NoteOutline Outline);

    /// <summary>
    /// Stamp is compared for equality only; any change to it makes the next lookup re-parse and
    /// overwrite the entry, and entries are never evicted.
    /// </summary>
    private sealed record Cached(long Stamp, Entry Entry);

    /// <summary>
    /// Case-insensitive keys so the same Windows path in different casing shares one entry. Remote
    /// keys carry a "remote|" prefix so they cannot collide with a file path.
    /// </summary>
    private static readonly Dictionary<string, Cached> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
    private static readonly System.Text.RegularExpressions.Regex Whitespace =
        new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// plain text + outline of a local note, cached by (length, last-write time)
    /// so unchanged notes are parsed once across the whole session
    public static Entry? GetLocal(string path)
    {
        long stamp;
        try
        {
            var fi = new System.IO.FileInfo(path);
            if (!fi.Exists) return null;
            // Length and write time folded into one value; a rewrite that keeps both unchanged is
            // not seen as a change.
            stamp = fi.LastWriteTimeUtc.Ticks ^ fi.Length;
        }
        catch
        {
            return null;
        }

        // The lock covers only the lookup: two threads may both miss and parse the same note, and
        // the later Store simply wins.
        lock (Gate)
            if (Cache.TryGetValue(path, out var hit) && hit.Stamp == stamp)
                return hit.Entry; // already indexed at this version

        string plain;
        NoteBlocks.NoteOutline outline;
        try
        {
            byte[] bytes = Utilities.ReadAllBytesShared(path);
            if (RtfHelper.LooksLikeRtf(bytes, bytes.Length))
            {
                // strip markup rather than search raw RTF soup, so typing "rtf"
                // or "cf0" doesn't match / highlight inside control words
                plain = RtfHelper.StripToPlainText(bytes, bytes.Length);
                outline = OutlineOf(() => NoteBlocks.ParseOutline(RtfHelper.StripToParagraphs(bytes, bytes.Length)));
            }
            else
            {
                // Trailing NULs are trimmed so padded files do not leave junk at the end of the
                // search text.
                plain = System.Text.Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                // Copied to a local so the lambda captures a value that is not reassigned.
                var text = plain;
                outline = OutlineOf(() => NoteBlocks.ParseOutline(text));
            }
        }
        catch
        {
            return null;
        }
        return Store(path, stamp, plain, outline);
    }

    /// plain text + outline of a synced remote note, memoized by content length
    /// and hash (content changes on each refresh)
    public static Entry? GetRemote(string computerId, string noteKey)
    {
        if (!CloudSyncService.TryGetRemoteContent(computerId, noteKey, out string content, out bool isRtf))
            return null;

        var key = "remote|" + computerId + "|" + noteKey;
        // Length goes in the high 32 bits and the hash in the low 32. For example, length 10 with
        // hash 5 gives (10<<32)^5. String hashes are randomized per process, so this stamp is only
        // meaningful within one session.
        long stamp = ((long)content.Length << 32) ^ (uint)content.GetHashCode();
        lock (Gate)
            if (Cache.TryGetValue(key, out var hit) && hit.Stamp == stamp)
                return hit.Entry;

        var plain = isRtf ? RtfHelper.StripToPlainText(content) : content;
        var outline = isRtf
            ? OutlineOf(() =>
            {
                // cloud RTF text is carried as Latin-1; Encoding.UTF8 would
                // mangle the \'xx escapes that carry non-ASCII
                var b = System.Text.Encoding.Latin1.GetBytes(content);
                return NoteBlocks.ParseOutline(RtfHelper.StripToParagraphs(b, b.Length));
            })
            : OutlineOf(() => NoteBlocks.ParseOutline(content));
        return Store(key, stamp, plain, outline);
    }

    // one malformed RTF must not abort indexing: a failed parse yields an
    // empty outline
    private static NoteBlocks.NoteOutline OutlineOf(Func<NoteBlocks.NoteOutline> parse)
    {
        try { return parse(); }
        catch { return NoteBlocks.NoteOutline.Empty; }
    }

    /// <summary>
    /// Both paths normalize here: markers stripped, whitespace runs collapsed to one space, then
    /// trimmed. "a\n\n b" becomes "a b", and Folded is derived from that normalized text.
    /// </summary>
    private static Entry Store(string key, long stamp, string plain, NoteBlocks.NoteOutline outline)
    {
        plain = Whitespace.Replace(NoteBlocks.StripMarkers(plain), " ").Trim();
        var entry = new Entry(plain, NoteSearch.Fold(plain), outline);
        lock (Gate)
            Cache[key] = new Cached(stamp, entry);
        return entry;
    }
}
