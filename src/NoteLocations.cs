using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace basictranscription_csharp;

/// <summary>
/// Where the reader left off, per note — persisted under %APPDATA% so
/// reopening a note restores it to its last place.
/// </summary>
public static class NoteLocations
{
    static readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BasicTranscription", "note-locations.json");

    /// <summary>Most-recently-seen notes kept; oldest beyond this are pruned on flush.</summary>
    public const int MaxNotes = 300;

    /// <summary>One remembered resting place.</summary>
    public sealed record Location(double Scroll, int Para, int Offset, DateTime SeenUtc);

    /// <summary>
    /// Keys compare case-insensitively, matching the OrdinalIgnoreCase check against _last.
    /// </summary>
    static Dictionary<string, Location> _notes = new(StringComparer.OrdinalIgnoreCase);
    static string? _last;
    static bool _loaded, _dirty;

    /// <summary>The most recently opened note.</summary>
    public static string? LastOpened { get { EnsureLoaded(); return _last; } }

    public static Location? Get(string key)
    {
        EnsureLoaded();
        return _notes.TryGetValue(key, out var l) ? l : null;
    }

    public static void Remember(string key, double scroll, int para, int offset)
    {
        EnsureLoaded();
        var now = DateTime.UtcNow;
        // Negative paragraph or offset values are stored as zero.
        var loc = new Location(scroll, Math.Max(0, para), Math.Max(0, offset), now);
        // A scroll drift under half a unit with the same paragraph and offset counts as not moved,
        // e.g. 120.2 to 120.6.
        var unchanged = _notes.TryGetValue(key, out var prev)
                        && Math.Abs(prev.Scroll - loc.Scroll) < 0.5
                        && prev.Para == loc.Para && prev.Offset == loc.Offset;
        _notes[key] = loc;
        // Timestamp-only refreshes mark the store dirty at most once per
        // minute; content moves always do.
        if (!unchanged || now - prev.SeenUtc > TimeSpan.FromMinutes(1)) _dirty = true;
    }

    /// <summary>
    /// Refreshes the note's timestamp and makes it the last opened note.
    /// </summary>
    public static void MarkOpened(string key)
    {
        EnsureLoaded();
        // Only an already-remembered note gets a new timestamp; an unknown key still becomes the
        // last opened.
        if (_notes.TryGetValue(key, out var l))
            _notes[key] = l with { SeenUtc = DateTime.UtcNow };
        if (string.Equals(_last, key, StringComparison.OrdinalIgnoreCase)) return;
        _last = key;
        _dirty = true;
    }

    /// <summary>Drop a note's remembered place.</summary>
    public static void Forget(string key)
    {
        EnsureLoaded();
        if (_notes.Remove(key)) _dirty = true;
        if (string.Equals(_last, key, StringComparison.OrdinalIgnoreCase))
        { _last = null; _dirty = true; }
    }

    /// <summary>Write the location file now if anything changed; bounded to the newest <see cref="MaxNotes"/>.</summary>
    public static void Flush()
    {
        // Nothing loaded means nothing could have changed, so a never-touched store is left alone
        // on disk.
        if (!_loaded || !_dirty) return;
        try
        {
            if (_notes.Count > MaxNotes)
            {
                // Keeps the newest 300 by SeenUtc; with 305 entries the 5 oldest go, and this
                // happens only at flush time.
                foreach (var stale in _notes.OrderByDescending(kv => kv.Value.SeenUtc)
                                            .Skip(MaxNotes).Select(kv => kv.Key).ToList())
                    _notes.Remove(stale);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file then moving it over the target means a failed write leaves
            // the previous file intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Stored { Last = _last, Notes = _notes }));
            File.Move(tmp, _path, overwrite: true);
            // Stays dirty when any step throws, so the next flush tries again.
            _dirty = false;
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// Drop everything in memory and re-read the location file from disk.
    /// </summary>
    public static void Reload()
    {
        _notes = new(StringComparer.OrdinalIgnoreCase);
        _last = null;
        _loaded = false;
        _dirty = false;
        EnsureLoaded();
    }

    static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading so a missing or broken file is not retried on every call.
        _loaded = true;
        try
        {
            if (!File.Exists(_path)) return;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path));
            if (stored?.Notes != null)
                foreach (var kv in stored.Notes)
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null && double.IsFinite(kv.Value.Scroll))
                        _notes[kv.Key] = kv.Value;
            _last = stored?.Last;
        }
        catch { /* unreadable/garbled store just starts fresh */ }
    }

    sealed class Stored
    {
        public string? Last { get; set; }
        public Dictionary<string, Location>? Notes { get; set; }
    }

    /// <summary>
    /// Saved point: which paragraph (document order) holds the caret and how
    /// many characters into it.
    /// </summary>
    public static (int Para, int Offset) Describe(FlowDocument doc, TextPointer? caret)
    {
        try
        {
            // A caret from another document cannot be resolved against these paragraphs, so it
            // falls back to the start.
            if (caret == null || !caret.IsInSameDocument(doc.ContentStart)) return (0, 0);
            var target = caret.Paragraph;
            int i = 0, lastIndex = -1, firstAfter = -1;
            foreach (var p in NoteBlocks.AllParagraphs(doc.Blocks))
            {
                if (target != null && ReferenceEquals(p, target))
                    return (i, NoteBlocks.TextOffsetOf(p, caret));
                // Finds the first paragraph starting at or after the caret, used when the caret
                // sits in a non-paragraph block.
                if (firstAfter < 0 && p.ContentStart.CompareTo(caret) >= 0)
                {
                    firstAfter = i;
                    // Caret outside any paragraph: anchor at the next one.
                    if (target == null) break;
                }
                lastIndex = i++;
            }
            if (firstAfter >= 0) return (firstAfter, 0);
            // Caret after every paragraph: the last one with int.MaxValue, which PointerFor clamps
            // to that paragraph's text length.
            return (Math.Max(0, lastIndex), int.MaxValue);         // clamps to that paragraph's end
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Resolve a saved point back to an insertion position.
    /// </summary>
    public static TextPointer? PointerFor(FlowDocument doc, int para, int offset)
    {
        try
        {
            // Counts paragraphs in the same order as Describe, so a saved index points at the same
            // paragraph while the document's structure is unchanged.
            var p = NoteBlocks.AllParagraphs(doc.Blocks).Skip(para).FirstOrDefault();
            if (p == null) return null;
            int len = NoteBlocks.TextOf(p).Length;
            var at = NoteBlocks.PointerAtTextOffset(p, Math.Clamp(offset, 0, len))
                     ?? p.ContentStart;
            // Moves to a spot where the caret can actually sit.
            return at.GetInsertionPosition(LogicalDirection.Forward);
        }
        catch { return null; }
    }
}
