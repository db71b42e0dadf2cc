using System.IO;
using System.Text.Json;

namespace basictranscription_csharp;

/// <summary>
/// The user's own arrangement of the lists, persisted user-wide in one
/// file: a rank per (computer, note) key. Notes without a rank sort after
/// the ranked ones.
/// </summary>
public static class NoteOrder
{
    static readonly string OrderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BasicTranscription", "note-order.json");

    /// <summary>
    /// A missing key means an unranked note that sorts after the ranked ones.
    /// </summary>
    static Dictionary<string, double> _ranks = new(StringComparer.OrdinalIgnoreCase);
    static bool _loaded;

    /// <summary>Compound key for a rank: computerId + '|' + noteKey.</summary>
    public static string Key(string computerId, string noteKey) => computerId + "|" + noteKey;

    static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(OrderPath)) return;
            var s = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(OrderPath));
            // The deserialized dictionary compares case-sensitively, so it is rebuilt with the
            // case-insensitive comparer.
            if (s != null) _ranks = new(s, StringComparer.OrdinalIgnoreCase);
        }
        catch { /* unreadable store just means no custom order */ }
    }

    static void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OrderPath)!);
            var tmp = OrderPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_ranks));
            File.Move(tmp, OrderPath, overwrite: true);
        }
        catch { /* non-critical */ }
    }

    /// <summary>
    /// Any stored rank counts as a manual order, even one left over for another computer.
    /// </summary>
    public static bool HasManualOrder { get { EnsureLoaded(); return _ranks.Count > 0; } }

    public static double? GetRank(string computerId, string noteKey)
    {
        EnsureLoaded();
        return _ranks.TryGetValue(Key(computerId, noteKey), out var r) ? r : null;
    }

    /// <summary>Adopt a fully explicit arrangement, replacing every stored rank.</summary>
    public static void SetSequence(IEnumerable<(string computerId, string noteKey)> sequence)
    {
        EnsureLoaded();
        // Ranks are 0, 1, 2… in sequence order; a pair repeated later in the sequence takes the
        // later rank.
        double rank = 0;
        var next = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, key) in sequence) next[Key(id, key)] = rank++;
        // Replaced rather than merged, so notes left out of the sequence lose their rank.
        _ranks = next;
        Persist();
    }

    /// <summary>
    /// Snapshot of (computerId | noteKey) → rank: the whole user's arrangement.
    /// </summary>
    public static Dictionary<string, double> Snapshot()
    {
        EnsureLoaded();
        return new(_ranks, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The list's order: ranked notes first, by rank; then the rest, pinned before unpinned and
    /// newest first within each. A note's time is its file's last write (cloud copies carry the
    /// original's), or its CreatedAt while it has no file here.
    /// </summary>
    public static IEnumerable<EditorItem> Apply(List<EditorItem> items, Dictionary<string, double> manualOrder)
    {
        return items
            .Select(item => (item,
                rank: manualOrder.TryGetValue(Key(item.OriginComputerId, item.NoteKey), out var r) ? r : (double?)null,
                time: File.Exists(item.TranscriptPath) ? File.GetLastWriteTime(item.TranscriptPath) : item.CreatedAt))
            .OrderBy(x => x.rank == null)
            .ThenBy(x => x.rank ?? 0)
            .ThenByDescending(x => x.item.IsPinned)
            .ThenByDescending(x => x.time)
            .Select(x => x.item)
            .ToList();
    }

    /// <summary>Drop a note's rank from the ordering file.</summary>
    public static void Forget(string computerId, string noteKey)
    {
        EnsureLoaded();
        if (_ranks.Remove(Key(computerId, noteKey))) Persist();
    }

    /// <summary>Back to no custom order.</summary>
    public static void Reset()
    {
        EnsureLoaded();
        // Nothing to clear means no file write.
        if (_ranks.Count == 0) return;
        _ranks.Clear();
        Persist();
    }
}
