using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Timer = System.Threading.Timer;

namespace basictranscription_csharp;

/// <summary>
/// Cross-PC note sync. Own notes live in the save folder; other computers' notes are cached under
/// the local data directory's cloud-cache folder together with their .pinned/.hyperpinned/.heat/.layout
/// sidecars, so the existing open/pin/delete machinery sees a cloud note as just another file.
///
/// Every state decision and every SaveState snapshot happens under Gate; a dirty entry is only
/// cleared by an upload carrying its own generation. Event dispatch runs outside Gate.
/// </summary>
public static class CloudSyncService
{
    private const string NotesTable = "basictranscription_notes";
    private const string DevicesTable = "basictranscription_devices";
    private const int UpsertChunkSize = 50;                 // <=50 rows per upsert request
    private const int PullPageSize = 1000;
    private const int DeviceUpsertEverySyncs = 60;          // cheap heartbeat keeps this device's row fresh
    /// <summary>How many periodic ticks may pass before we do a FULL pull+reconcile even if the
    /// cheap look hasn't changed.</summary>
    private const int FullCycleEveryTicks = 20;

    private static readonly string LocalDataDir = ConfigManager.LocalDataDir;
    private static readonly string CacheRoot = Path.Combine(LocalDataDir, "cloud-cache");
    private static readonly string StatePath = Path.Combine(LocalDataDir, "cloud-sync-state.json");
    private static readonly object Gate = new();

    // ---- process-lifetime state ----
    private static Timer? _periodicTimer;
    private static Timer? _debounceTimer;
    private static readonly SemaphoreSlim SyncLock = new(1, 1);
    private static volatile bool _pendingAgain;
    private static volatile string? _syncedLook;              // last successfully processed look
    /// <summary>Starts high so the first sync upserts the device; afterwards one per DeviceUpsertEverySyncs syncs.</summary>
    private static int _syncsSinceDeviceUpsert = int.MaxValue / 2;
    private static int _ticksSinceFullCycle;
    private static volatile string? _currentOpenKey;

    private static SyncState _state = new();                 // "the last uploaded my-note state"
    private static bool _stateLoaded;
    private static long _editGen;                            // incremented inside Gate
    private static readonly Dictionary<string, NoteRow> _remote = new();            // other computers' notes
    private static readonly Dictionary<string, NoteRow> _pendingRemote = new();     // merged-but-not-applied (open note)

    public static event Action? RemoteNotesChanged;
    public static event Action? LocalNotesChanged;
    public static event Action? SyncStatusChanged;

    public static string LastSyncStatus { get; private set; } = "";

    /// <summary>The note currently open in the editor; closing it applies any held-back remote update.</summary>
    public static (string ComputerId, string NoteKey)? CurrentOpenNote
    {
        get
        {
            var key = _currentOpenKey;
            return key != null ? SplitKey(key) : null;
        }
        set
        {
            var key = value is { } v ? Key(v.ComputerId, v.NoteKey) : null;
            if (key == _currentOpenKey) return;
            _currentOpenKey = key;
            // Runs off the caller's thread because the flush takes Gate and writes files. A sync
            // follows to pick up anything the open note held back.
            ThreadPool.QueueUserWorkItem(_ => FlushPendingCacheRefresh());
            RequestSync(500);
        }
    }

    static CloudSyncService()
    {
        MonkAuth.AuthStateChanged += () =>
        {
            // The cache is kept on sign-out while dirty edits or deletes remain, so they can still
            // be pushed later.
            if (!MonkAuth.IsSignedIn) Stop(!HasUnsyncedWork());
        };
    }

    // ---------------- lifecycle ----------------

    public static void Start()
    {
        if (!MonkAuth.IsSignedIn || !ConfigManager.MonkSyncEnabled) return;
        ConfigManager.EnsureComputerId();
        LoadState();
        lock (Gate)
        {
            // ??= keeps a second Start from creating another timer.
            _periodicTimer ??= new Timer(_ => _ = PeriodicTickAsync(), null,
                TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
            // A forced cycle is always due on a fresh start: force the first device upsert and let
            // the first PeriodicTick's look (which was never recorded) trigger a full sync.
            _syncsSinceDeviceUpsert = int.MaxValue / 2;
        }
        RequestSync(0);
    }

    public static void Stop(bool clearCache)
    {
        lock (Gate)
        {
            _periodicTimer?.Dispose(); _periodicTimer = null;
            _debounceTimer?.Dispose(); _debounceTimer = null;
            _remote.Clear();
            _pendingRemote.Clear();
            _syncedLook = null;
        }
        // The cache is deleted outside Gate. Any failure is ignored, and cached files may be left
        // behind.
        if (clearCache) { try { if (Directory.Exists(CacheRoot)) Directory.Delete(CacheRoot, true); } catch { } }
        SetStatus("");
        RemoteNotesChanged?.Invoke();
    }

    /// <summary>BEFORE sign-out clears the tokens: flush pending local edits to the account we are
    /// leaving. Best-effort.</summary>
    public static async Task FlushBeforeSignOutAsync()
    {
        if (!MonkAuth.IsSignedIn || !ConfigManager.MonkSyncEnabled) return;
        await SyncLock.WaitAsync();
        try
        {
            LoadState();
            // The pull runs first because the push needs the server map to decide which rows to
            // skip.
            var server = await PullAsync();
            if (server != null) await PushAsync(server);
        }
        catch { }
        finally { SyncLock.Release(); }
    }

    // ---------------- scheduling ----------------

    public static void RequestSync(int delayMs = 1000)
    {
        if (!MonkAuth.IsSignedIn || !ConfigManager.MonkSyncEnabled) return;
        lock (Gate)
        {
            // One shared timer is re-armed by every request, so a burst of requests collapses into
            // a single sync.
            _debounceTimer ??= new Timer(_ => _ = SyncOnceAsync(), null, Timeout.Infinite, Timeout.Infinite);
            _debounceTimer.Change(Math.Max(0, delayMs), Timeout.Infinite);
        }
    }

    public static void NotifyLocalChanged() => RequestSync(1500);

    /// <summary>A cached remote note was edited locally: record it as dirty and schedule a push.</summary>
    public static void NotifyRemoteEdited(string computerId, string noteKey)
    {
        LoadState();
        var key = Key(computerId, noteKey);
        var appliedPending = false;
        try
        {
            var cachePath = CachePathFor(computerId, noteKey);
            if (!File.Exists(cachePath)) return;
            NoteRow? priorPending, prior;
            lock (Gate) { _pendingRemote.TryGetValue(key, out priorPending); _remote.TryGetValue(key, out prior); }
            var row = BuildRowFromFile(cachePath, computerId, prior?.ComputerName, prior);
            // A failed read of the cache file leaves the entry untouched: nothing is marked dirty,
            // though a sync is still requested below.
            if (row == null) return;
            // Equal hashes mean the user saved without changing the body. If a held-back server
            // row exists, it replaces the cache body so that the push carries the newer server
            // text instead of the stale local copy.
            if (priorPending != null && prior != null && row.ContentHash == prior.ContentHash)
            {
                // The cache body is unchanged while a remote update was held back: apply that
                // pending content now instead of re-pushing the old bytes.
                WriteContentOnly(cachePath, priorPending);
                var restored = BuildRowFromFile(cachePath, computerId, priorPending.ComputerName, priorPending);
                if (restored != null)
                {
                    row = restored;
                    prior = priorPending;
                    appliedPending = true;
                }
            }
            var now = DateTimeOffset.UtcNow;
            row.UpdatedAt = now;
            lock (Gate)
            {
                _remote[key] = row;
                _pendingRemote.Remove(key);
                // Gen grows only under Gate. PushAsync clears this entry only if the gen it
                // uploaded is still the current one, so an edit made while an upload is in flight
                // stays dirty.
                var gen = ++_editGen;
                _state.DirtyRemote[key] = new DirtyEntry
                {
                    UpdatedAt = now, Gen = gen,
                    ComputerName = row.ComputerName ?? prior?.ComputerName ?? "",
                    Kind = row.Kind, CreatedAt = row.CreatedAt, DurationSeconds = row.DurationSeconds ?? 0,
                };
            }
            SaveState();
        }
        catch { }
        if (appliedPending) RemoteNotesChanged?.Invoke();
        RequestSync(1500);
    }

    /// <summary>A cloud note was deleted here: drop its cache files and queue the row delete.</summary>
    public static void DeleteRemoteNote(string computerId, string noteKey)
    {
        LoadState();
        var key = Key(computerId, noteKey);
        lock (Gate)
        {
            _remote.Remove(key); _pendingRemote.Remove(key);
            // A pending edit is dropped because the note is being deleted.
            _state.DirtyRemote.Remove(key);                          // note ceased to exist remotely
            if (!_state.PendingDeletes.Contains(key)) _state.PendingDeletes.Add(key);
        }
        DeleteCacheFiles((computerId, noteKey));
        SaveState();
        RemoteNotesChanged?.Invoke();
        RequestSync(500);
    }

    /// <summary>An own note was deleted locally: forget its uploaded state and queue the cloud row
    /// delete, even when the row was never pushed in this session.</summary>
    public static void NotifyOwnDeleted(string noteKey)
    {
        // An empty key would build a key for no real note, so it is ignored.
        if (string.IsNullOrEmpty(noteKey)) return;
        LoadState();
        var key = Key(ConfigManager.ComputerId, noteKey);
        lock (Gate)
        {
            _state.Notes.Remove(key);
            if (!_state.PendingDeletes.Contains(key)) _state.PendingDeletes.Add(key);
        }
        SaveState();
        RequestSync(500);
    }

    private static bool HasUnsyncedWork()
    {
        LoadState();
        lock (Gate) return _state.DirtyRemote.Count > 0 || _state.PendingDeletes.Count > 0;
    }

    // ---------------- accessors ----------------

    public static List<NoteRow> GetRemoteNotes()
    {
        lock (Gate) return _remote.Values.ToList();
    }

    /// <summary>List rows for the other computers' notes. Each opens from its cache path like a
    /// local note; its badge names the computer it came from.</summary>
    public static IEnumerable<EditorItem> BuildRemoteItems(string thisComputerId)
    {
        var items = new List<EditorItem>();
        foreach (var row in GetRemoteNotes())
        {
            if (row.ComputerId == thisComputerId || row.DeletedAt.HasValue) continue;
            var plain = NoteTextIndex.GetRemote(row.ComputerId, row.NoteKey)?.Plain ?? "";
            items.Add(new EditorItem
            {
                Icon = "📝",
                DisplayName = row.NoteKey,
                TranscriptPath = CachePathFor(row.ComputerId, row.NoteKey),
                Date = (row.UpdatedAt ?? row.CreatedAt)?.LocalDateTime.ToString("MM/dd HH:mm") ?? "",
                CreatedAt = row.CreatedAt?.LocalDateTime ?? DateTime.MinValue,
                TranscriptPreview = Utilities.PreviewOf(plain, ConfigManager.PreviewChars),
                Characters = row.Content?.Length ?? 0,
                Words = Utilities.WordsIn(plain),
                IsRemote = true,
                OriginComputer = row.ComputerName ?? "",
                OriginComputerId = row.ComputerId,
                NoteKey = row.NoteKey,
                ComputerBadge = row.ComputerName ?? "",
                IsPinned = row.Pinned || row.HyperPinned,
                IsHyperPinned = row.HyperPinned,
            });
        }
        return items;
    }

    public static bool TryGetRemoteContent(string computerId, string noteKey, out string content, out bool isRtf)
    {
        lock (Gate)
        {
            if (_remote.TryGetValue(Key(computerId, noteKey), out var row))
            {
                content = row.Content ?? ""; isRtf = row.IsRtf;
                return true;
            }
        }
        content = ""; isRtf = false;
        return false;
    }

    public static string CachePathFor(string computerId, string noteKey)
        => Path.Combine(CacheRoot, Sanitize(computerId), Sanitize(noteKey) + ".txt");

    /// <summary>Opening a cloud note = the existing open/paste flow; materialize the body on demand.</summary>
    public static string EnsureCached(string computerId, string noteKey)
    {
        var path = CachePathFor(computerId, noteKey);
        try
        {
            if (!File.Exists(path))
            {
                NoteRow? row;
                lock (Gate) _remote.TryGetValue(Key(computerId, noteKey), out row);
                if (row != null) WriteNoteFile(path, row);
            }
        }
        catch { }
        return path;
    }

    // ---------------- internals ----------------

    /// <summary>15s background tick: cheap queries first, a full pull/reconcile only when something
    /// changed, forced at least every FullCycleEveryTicks ticks.</summary>
    internal static async Task PeriodicTickAsync()
    {
        if (!MonkAuth.IsSignedIn || !ConfigManager.MonkSyncEnabled) return;
        // The semaphore is only peeked here. A race with a starting sync just costs one extra
        // look.
        if (SyncLock.CurrentCount == 0) return;                 // sync already running
        var look = await LookAsync();
        bool dirty;
        lock (Gate) dirty = _state.DirtyRemote.Count > 0 || _state.PendingDeletes.Count > 0;
        // The look matches what the last successful sync recorded, so all that remains is the tick
        // counter. Every FullCycleEveryTicks ticks (20 × 15s ≈ 5 min) a full sync still runs.
        if (look != null && look == _syncedLook && !dirty && ++_ticksSinceFullCycle < FullCycleEveryTicks)
        {
            // Quiet ticks advance the heartbeat counter too, so the device row stays fresh even
            // without full syncs.
            _syncsSinceDeviceUpsert++;
            SetStatus($"Synced at {DateTime.Now:HH:mm}");
            return;
        }
        // Something looks changed, there is unsynced work, or a forced full cycle is due.
        RequestSync(0);
    }

    /// <summary>Max updated_at + count of live rows, plus a fingerprint of the local save folder
    /// (null on any error => treat as changed).</summary>
    private static async Task<string?> LookAsync()
    {
        var live = await SupabaseRest.RawWithCountAsync(NotesTable, "select=updated_at&deleted_at=is.null&order=updated_at.desc&limit=1");
        if (live == null) return null;
        try
        {
            long folderCount = 0, folderStamp = 0;
            var dir = new DirectoryInfo(ConfigManager.SavePath);
            if (dir.Exists)
                foreach (var f in dir.EnumerateFiles())
                {
                    folderCount++;
                    // Summed hashes ignore file order. Any rename, resize or rewrite in the folder
                    // almost surely changes the total.
                    folderStamp += HashCode.Combine(f.Name, f.Length, f.LastWriteTimeUtc.Ticks);
                }
            return $"{live}|{folderCount}|{folderStamp}";
        }
        catch { return null; }
    }

    private static async Task SyncOnceAsync()
    {
        if (!MonkAuth.IsSignedIn || !ConfigManager.MonkSyncEnabled) return;
        // A request that arrives during a running sync is not dropped: the flag reschedules one
        // more sync in the finally block.
        if (!await SyncLock.WaitAsync(0)) { _pendingAgain = true; return; }
        try
        {
            SetStatus("Syncing...");
            LoadState();
            // Cleared first so that an aborted or failed cycle makes the next periodic tick run a
            // full sync.
            _syncedLook = null;
            _ticksSinceFullCycle = 0;
            var look = await LookAsync();        // recorded only when we actually got through the cycle
            var server = await PullAsync();      // pull + reconcile runs even if the push half fails
            if (server == null) { SetStatus("Sync failed (will retry): " + (SupabaseRest.LastError ?? "pull")); return; }
            var pushedOk = await PushAsync(server);
            // The look is taken before the pull, so changes that land during this sync differ from
            // it and trigger another cycle.
            if (pushedOk) _syncedLook = look;
            // Forced on the first sync, and every DeviceUpsertEverySyncs afterwards.
            if (++_syncsSinceDeviceUpsert >= DeviceUpsertEverySyncs && pushedOk)
            {
                if (await UpsertDeviceAsync()) _syncsSinceDeviceUpsert = 0;
            }
            SetStatus(pushedOk ? $"Synced at {DateTime.Now:HH:mm}" : "Sync failed (will retry): " + (SupabaseRest.LastError ?? "push"));
        }
        catch (Exception ex) { SetStatus("Sync failed (will retry): " + ex.Message); }
        finally
        {
            SyncLock.Release();
            if (_pendingAgain) { _pendingAgain = false; RequestSync(500); }
        }
    }

    /// <summary>Pages the whole account's live rows, then merges non-open remote notes and
    /// reconciles our own host. Returns the server map for push gating.</summary>
    private static async Task<Dictionary<string, NoteRow>?> PullAsync()
    {
        var thisId = ConfigManager.ComputerId;
        var all = new List<NoteRow>();
        // Pages are ordered with note_key as a tiebreak, so offset paging is stable across rows
        // with equal updated_at. A short page ends the loop, and zero rows also ends it.
        for (var offset = 0; ; offset += PullPageSize)
        {
            var page = await SupabaseRest.SelectAsync<NoteRow>(NotesTable,
                $"select=*&deleted_at=is.null&order=updated_at.desc,note_key.asc&limit={PullPageSize}&offset={offset}");
            if (page == null) return null;
            all.AddRange(page);
            if (page.Count < PullPageSize) break;
        }

        var serverAll = new Dictionary<string, NoteRow>();
        var remote = new Dictionary<string, NoteRow>();
        var ownChanged = false;
        foreach (var row in all)
        {
            if (string.IsNullOrEmpty(row.ComputerId) || string.IsNullOrEmpty(row.NoteKey)) continue;
            // Rows without a hash get one computed from the UTF-8 content, the same way
            // BuildRowFromFile does, so comparisons stay consistent.
            row.ContentHash ??= Sha256Hex(row.Content ?? "");
            var key = Key(row.ComputerId, row.NoteKey);
            serverAll[key] = row;
            if (row.ComputerId == thisId) ownChanged |= ReconcileOwnRow(row);
            else remote[key] = row;
        }

        var changed = MergeRemote(remote);
        SaveState();
        if (changed) RemoteNotesChanged?.Invoke();
        if (ownChanged) LocalNotesChanged?.Invoke();
        return serverAll;
    }

    /// <summary>Merges other computers' rows; every decision and snapshot under Gate.</summary>
    private static bool MergeRemote(Dictionary<string, NoteRow> incoming)
    {
        var changed = false;
        lock (Gate)
        {
            foreach (var (key, row) in incoming)
            {
                var isNew = !_remote.TryGetValue(key, out var prior);
                // A locally deleted note is not cached again while its delete is waiting to be
                // pushed.
                if (_state.PendingDeletes.Contains(key))
                {
                    _remote.Remove(key);
                    _pendingRemote.Remove(key);
                    continue;
                }
                // An unpushed local edit wins over the incoming row. Any held-back server body is
                // discarded.
                if (_state.DirtyRemote.ContainsKey(key))
                {
                    _pendingRemote.Remove(key);
                    continue;
                }
                var fresher = isNew
                    || (row.UpdatedAt ?? DateTimeOffset.MinValue) > (prior!.UpdatedAt ?? DateTimeOffset.MinValue);
                if (!fresher) { _pendingRemote.Remove(key); continue; }

                var (cid, nkey) = SplitKey(key);
                if (IsOpen(cid, nkey))
                    _pendingRemote[key] = row;               // keep the open note's body unchanged
                else
                {
                    _pendingRemote.Remove(key);
                    try { MaterializeCache(row); } catch { }
                    _remote[key] = row;
                    changed = true;
                }
            }
            // Server deletion propagation for remote notes that have no unpushed local edit.
            foreach (var key in _remote.Keys.ToList())
                if (!incoming.ContainsKey(key) && !_state.DirtyRemote.ContainsKey(key))
                {
                    _remote.Remove(key);
                    DeleteCacheFiles(SplitKey(key));
                    changed = true;
                }
            // A vanished/tombstoned row must not come back later as a pending cache apply.
            foreach (var key in _pendingRemote.Keys.ToList())
                if (!incoming.ContainsKey(key)) _pendingRemote.Remove(key);
        }
        return changed;
    }

    /// <summary>Closing a pending-apply note: materialize the body only if the server state has not
    /// been superseded since — a fresher remote row must NOT be overwritten with the older body.</summary>
    private static void FlushPendingCacheRefresh()
    {
        var changed = false;
        lock (Gate)
        {
            foreach (var key in _pendingRemote.Keys.ToList())
            {
                var (cid, nkey) = SplitKey(key);
                if (IsOpen(cid, nkey)) continue;             // still open
                var row = _pendingRemote[key];
                _pendingRemote.Remove(key);
                // If a fresher row reached _remote while this one was held, the held row is older
                // and is discarded. Equal timestamps also discard it.
                if (_remote.TryGetValue(key, out var current)
                    && (row.UpdatedAt ?? DateTimeOffset.MinValue) <= (current.UpdatedAt ?? DateTimeOffset.MinValue)) continue;
                try { MaterializeCache(row); } catch { }
                _remote[key] = row;
                changed = true;
            }
        }
        if (changed) RemoteNotesChanged?.Invoke();
    }

    /// <summary>Returns true when every dirty upsert and tombstone succeeded this round.</summary>
    private static async Task<bool> PushAsync(Dictionary<string, NoteRow> serverByKey)
    {
        var userId = MonkAuth.UserId;
        var thisId = ConfigManager.ComputerId;
        var allOk = true;

        // Candidates = edits since last push + notes we have never pushed (first run/migration).
        var candidates = new List<(NoteRow Row, string Key, bool IsNew, long Gen)>();
        var save = ConfigManager.SavePath;
        if (Directory.Exists(save))
        {
            foreach (var txt in Directory.GetFiles(save, "*.txt"))
            {
                var stem = Path.GetFileNameWithoutExtension(txt);
                var key = Key(thisId, stem);
                // A .txt file still in the save folder cancels any queued delete for that key
                // before deletes run further down. So a note re-created under the same stem is
                // uploaded, not removed.
                lock (Gate) _state.PendingDeletes.Remove(key);   // own file still exists => no delete
                var row = BuildRowFromFile(txt, thisId, Environment.MachineName, null);
                if (row == null) continue;
                row.UserId = userId;
                // A host without the .wav gets a duration of 0. The server's nonzero duration is
                // kept so that this host does not upload the 0 over it.
                if ((row.DurationSeconds ?? 0) == 0
                    && !File.Exists(Path.ChangeExtension(txt, ".wav"))
                    && serverByKey.TryGetValue(key, out var fromServer)
                    && (fromServer.DurationSeconds ?? 0) > 0)
                    row.DurationSeconds = fromServer.DurationSeconds;   // wav not available here
                var fileUpdated = new DateTimeOffset(File.GetLastWriteTimeUtc(txt), TimeSpan.Zero);
                NoteState? ours;
                lock (Gate) _state.Notes.TryGetValue(key, out ours);
                // Unchanged relative to what we last uploaded => nothing to upload at all.
                if (ours != null && !ours.Deleted && ours.Hash == row.ContentHash && ours.Meta == MetaOf(row)) continue;
                // Same shared state => no empty echo.
                if (serverByKey.TryGetValue(key, out var sv)
                    && sv.ContentHash == row.ContentHash && MetaOf(sv) == MetaOf(row))
                {
                    lock (Gate) _state.Notes[key] = StateOf(sv);
                    continue;
                }
                // Server strictly fresher than this host's last write: don't let a stale scan
                // overwrite a newer remote note.
                if (sv != null && (sv.UpdatedAt ?? DateTimeOffset.MinValue) > fileUpdated) continue;
                row.UpdatedAt = fileUpdated;
                candidates.Add((row, key, true, 0));
            }
        }

        List<KeyValuePair<string, DirtyEntry>> dirtyEntries;
        lock (Gate) dirtyEntries = _state.DirtyRemote.ToList();
        foreach (var (key, de) in dirtyEntries)
        {
            var (cid, nkey) = SplitKey(key);
            var cachePath = CachePathFor(cid, nkey);
            // A dirty entry whose cache file is gone cannot be rebuilt, so it is dropped rather
            // than retried forever.
            if (!File.Exists(cachePath)) { lock (Gate) _state.DirtyRemote.Remove(key); continue; }
            // Skip only when the server is STRICTLY fresher than the recorded edit time.
            if (serverByKey.TryGetValue(key, out var sv) && (sv.UpdatedAt ?? DateTimeOffset.MinValue) > de.UpdatedAt)
            {
                lock (Gate) _state.DirtyRemote.Remove(key); continue;
            }
            NoteRow? prior;
            lock (Gate) _remote.TryGetValue(key, out prior);
            prior ??= SynthBase(de, cid);
            var row = BuildRowFromFile(cachePath, cid, de.ComputerName, prior);
            if (row == null) continue;
            row.UserId = userId;
            row.UpdatedAt = de.UpdatedAt;                 // local edit time, not now()
            candidates.Add((row, key, false, de.Gen));
        }

        foreach (var chunk in Chunk(candidates, UpsertChunkSize))
        {
            var ok = await SupabaseRest.UpsertAsync(NotesTable, chunk.Select(c => c.Row),
                "user_id,computer_id,note_key");
            // A failed chunk leaves its dirty entries and missing Notes state in place, so the
            // next sync retries those rows. Chunks that succeeded are still recorded.
            if (!ok) { allOk = false; continue; }
            lock (Gate)
            {
                foreach (var (row, key, isNew, gen) in chunk)
                {
                    if (isNew) _state.Notes[key] = StateOf(row);
                    else
                    {
                        // A newer local edit may have landed while this upload was in flight:
                        // the entry with the newer gen must not be cleared.
                        if (_state.DirtyRemote.TryGetValue(key, out var de) && de.Gen == gen)
                            _state.DirtyRemote.Remove(key);
                        // Updating _remote with the uploaded row makes the next pull see equal
                        // UpdatedAt and treat the echo as not fresher.
                        _remote[key] = row;                 // keep "ours" equal to our own file
                    }
                }
            }
        }

        // ---- hard deletes of queued tombstones ----
        List<string> deletes;
        lock (Gate) deletes = _state.PendingDeletes.ToList();
        foreach (var key in deletes)
        {
            if (!await HardDeleteAsync(userId, key)) allOk = false;
        }

        SaveState();
        return allOk;
    }

    /// <summary>DELETE a tombstoned row; on success its state and tombstone are dropped.</summary>
    private static async Task<bool> HardDeleteAsync(string userId, string key)
    {
        var (cid, nkey) = SplitKey(key);
        var filter = $"user_id=eq.{Uri.EscapeDataString(userId)}&computer_id=eq.{Uri.EscapeDataString(cid)}&note_key=eq.{Uri.EscapeDataString(nkey)}";
        if (!await SupabaseRest.DeleteAsync(NotesTable, filter)) return false;
        lock (Gate)
        {
            _state.Notes.Remove(key);
            _state.PendingDeletes.Remove(key);
        }
        return true;
    }

    /// <summary>Own row seen on the server. Restores a missing local note that was never uploaded
    /// from here, or adopts a strictly fresher server edit once the note is closed. Returns whether
    /// local state changed.</summary>
    private static bool ReconcileOwnRow(NoteRow row)
    {
        var thisId = ConfigManager.ComputerId;
        // Keys that Sanitize would alter cannot be file stems here, so they are never written into
        // the save folder.
        if (row.NoteKey != Sanitize(row.NoteKey)) return false;   // own keys are plain file stems
        var file = Path.Combine(ConfigManager.SavePath, row.NoteKey + ".txt");
        var key = Key(thisId, row.NoteKey);
        NoteState? knownState;
        lock (Gate) _state.Notes.TryGetValue(key, out knownState);
        try
        {
            if (!File.Exists(file))
            {
                // A queued delete means the user removed the note here; restoring it from the
                // server would undo that.
                lock (Gate) { if (_state.PendingDeletes.Contains(key)) return false; }
                // The note was uploaded from here and is now missing locally, which reads as a
                // local delete, not a note to restore.
                if (knownState is { Deleted: false }) return false;   // ours but no local body now
                Directory.CreateDirectory(ConfigManager.SavePath);
                WriteNoteFile(file, row);
                lock (Gate) _state.Notes[key] = StateOf(row);
                return true;
            }
            var localRow = BuildRowFromFile(file, thisId, null, null);
            if (localRow == null) return false;
            if (localRow.ContentHash == row.ContentHash && MetaOf(localRow) == MetaOf(row))
            {
                lock (Gate) _state.Notes[key] = StateOf(row); // echo/heartbeat: same bytes, state caught up
                return false;
            }
            var fileUpdated = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
            var serverNewer = (row.UpdatedAt ?? DateTimeOffset.MinValue) > fileUpdated;
            // The open note is never overwritten. A later sync applies the server edit after the
            // note is closed.
            if (serverNewer && !IsOpen(thisId, row.NoteKey))
            {
                WriteNoteFile(file, row);              // atomic bytes + pin/heat sidecars
                lock (Gate) _state.Notes[key] = StateOf(row);
                return true;
            }
            return false;
        }
        catch { return false; }
    }

    // ---------------- device heartbeat ----------------

    private static async Task<bool> UpsertDeviceAsync()
    {
        var dev = new DeviceRow
        {
            UserId = MonkAuth.UserId,
            ComputerId = ConfigManager.ComputerId,
            Name = Environment.MachineName,
            Platform = "windows",
            AppVersion = Utilities.ReadAppVersion(),
            LastSeen = DateTimeOffset.UtcNow,
        };
        return await SupabaseRest.UpsertAsync(DevicesTable, new[] { dev }, "user_id,computer_id");
    }

    // ---------------- row building ----------------

    /// <summary>Builds a NoteRow for a note file. With existing == null this is the
    /// first-run/migration scan: kind, timestamp and duration come from the stem and the .wav size;
    /// with an existing row those are carried over. The content is always re-read in full.
    /// WAV contents are never read.</summary>
    private static NoteRow? BuildRowFromFile(string txtPath, string computerId, string? computerName, NoteRow? existing)
    {
        try
        {
            var stem = Path.GetFileNameWithoutExtension(txtPath);
            var bytes = Utilities.ReadAllBytesShared(txtPath);
            var isRtf = RtfHelper.LooksLikeRtf(bytes, bytes.Length);
            // RTF is read as Latin-1, which maps each byte to one char, so writing it back with
            // Latin-1 returns the same bytes.
            var content = isRtf
                ? Encoding.Latin1.GetString(bytes)
                : Encoding.UTF8.GetString(bytes);

            string kind;
            DateTimeOffset createdAt;
            double duration;
            if (existing != null)
            {
                kind = existing.Kind;
                // A missing CreatedAt falls back to the current local time.
                createdAt = existing.CreatedAt ?? DateTimeOffset.Now;
                duration = existing.DurationSeconds ?? 0;
            }
            else
            {
                // Stems starting with "LiveSession" are live sessions; everything else is a recording.
                kind = stem.StartsWith("LiveSession", StringComparison.OrdinalIgnoreCase) ? "livesession" : "recording";
                // If the stem has no valid timestamp, the file's local creation time is used
                // instead.
                createdAt = ParseStemTimestamp(stem) ?? new DateTimeOffset(File.GetCreationTime(txtPath));
                var wav = Path.ChangeExtension(txtPath, ".wav");
                // Assumes a 44-byte header and 32000 bytes per second; for example, a 320044-byte
                // file gives 10.0 s. Files under 44 bytes give 0.
                duration = File.Exists(wav) ? Math.Max(0.0, (new FileInfo(wav).Length - 44) / 32000.0) : 0;
            }

            var lastInteractionMs = PinManager.GetLastInteractionMs(txtPath);
            var heat = lastInteractionMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(lastInteractionMs) : (DateTimeOffset?)null;

            return new NoteRow
            {
                ComputerId = computerId,
                ComputerName = computerName ?? existing?.ComputerName ?? Environment.MachineName,
                NoteKey = stem,
                Kind = kind,
                Content = content,
                IsRtf = isRtf,
                CreatedAt = createdAt,
                DurationSeconds = duration,
                Pinned = PinManager.IsPinned(txtPath),
                HyperPinned = PinManager.IsHyperPinned(txtPath),
                Heat = heat,
                Layout = PinManager.ReadLayoutRaw(txtPath),
                ContentHash = Sha256Hex(content),
                DeletedAt = null,
            };
        }
        catch { return null; }
    }

    private static NoteRow SynthBase(DirtyEntry de, string computerId) => new()
    {
        ComputerId = computerId,
        ComputerName = de.ComputerName,
        Kind = de.Kind,
        CreatedAt = de.CreatedAt,
        DurationSeconds = de.DurationSeconds,
    };

    private static void MaterializeCache(NoteRow row)
    {
        var path = CachePathFor(row.ComputerId, row.NoteKey);
        if (File.Exists(path)) WriteNoteFile(path, row);
    }

    /// <summary>Content .txt only; sidecars untouched. No event.</summary>
    private static void WriteContentOnly(string path, NoteRow row)
    {
        var bytes = row.IsRtf ? Encoding.Latin1.GetBytes(row.Content ?? "") : Encoding.UTF8.GetBytes(row.Content ?? "");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicWrite(path, bytes);
    }

    /// <summary>Writes the body (atomic) then sidecars from the row. No events beyond the watcher.</summary>
    private static void WriteNoteFile(string path, NoteRow row)
    {
        var bytes = row.IsRtf ? Encoding.Latin1.GetBytes(row.Content ?? "") : Encoding.UTF8.GetBytes(row.Content ?? "");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicWrite(path, bytes);

        PinManager.SetHyperPinned(path, row.HyperPinned);
        // The pinned flag is written true whenever hyper-pinned is true, so the two sidecars never
        // disagree.
        PinManager.SetPinned(path, row.Pinned || row.HyperPinned);     // hyper implies pinned
        var heatMs = row.Heat?.ToUnixTimeMilliseconds() ?? 0;
        if (heatMs > 0) PinManager.WriteHeat(path, heatMs); else PinManager.ClearHeat(path);
        PinManager.WriteLayoutRaw(path, row.Layout);

        // Carry the original note's timestamps onto the copy, so it sorts like the original.
        try
        {
            if (row.CreatedAt is { } created) File.SetCreationTime(path, created.LocalDateTime);
            if (row.UpdatedAt is { } modified) File.SetLastWriteTime(path, modified.LocalDateTime);
        }
        catch { }
    }

    private static void DeleteCacheFiles((string ComputerId, string NoteKey) id)
    {
        try
        {
            var path = CachePathFor(id.ComputerId, id.NoteKey);
            foreach (var suffix in new[] { "", ".pinned", ".hyperpinned", ".heat", ".layout" })
                if (File.Exists(path + suffix)) File.Delete(path + suffix);
        }
        catch { }
    }

    /// <summary>Parses the epoch-milliseconds suffix after the last '-' of a stem.
    /// The 2000–2100 range guards an arbitrary large number in a user-named stem.</summary>
    private static DateTimeOffset? ParseStemTimestamp(string stem)
    {
        var dash = stem.LastIndexOf('-');
        // The bounds are 2000-01-01 and 2100-01-01 UTC in epoch milliseconds. For example,
        // "Note-1700000000000" parses to a time in 2023.
        const long minMs = 946684800000L, maxMs = 4102444800000L;
        if (dash < 0 || dash == stem.Length - 1
            || !long.TryParse(stem.AsSpan(dash + 1), out var ms) || ms < minMs || ms > maxMs) return null;
        try { return DateTimeOffset.FromUnixTimeMilliseconds(ms); } catch { return null; }
    }

    // ---------------- state + helpers ----------------

    /// <summary>State is per signed-in account: signing in as someone else drops it, the remote maps
    /// and the cache, so a different account can't inherit deletions or change-skip markers.</summary>
    private static void LoadState()
    {
        lock (Gate)
        {
            if (!_stateLoaded)
            {
                try
                {
                    if (File.Exists(StatePath))
                        _state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(StatePath)) ?? new SyncState();
                }
                catch { _state = new SyncState(); }
                _stateLoaded = true;
                // Restoring _editGen from disk keeps new gens above any persisted dirty entry
                // after a restart.
                foreach (var de in _state.DirtyRemote.Values) if (de.Gen > _editGen) _editGen = de.Gen;
            }
            var uid = MonkAuth.UserId ?? "";
            // No user id (signed out) keeps the loaded state; only a different signed-in account
            // resets it.
            if (!string.IsNullOrEmpty(uid) && _state.UserId != uid)
            {
                _state = new SyncState { UserId = uid };
                _remote.Clear();
                _pendingRemote.Clear();
                try { if (Directory.Exists(CacheRoot)) Directory.Delete(CacheRoot, true); } catch { }
            }
        }
    }

    private static void SaveState()
    {
        try { lock (Gate) { Directory.CreateDirectory(LocalDataDir); AtomicWrite(StatePath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_state))); } }
        catch { }
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            // If the move fails, the fallback below writes the target directly, so the write may
            // no longer be atomic.
            Utilities.MoveOverPreservingCreationTime(tmp, path);
        }
        catch
        {
            try { File.WriteAllBytes(path, bytes); } catch { }
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    private static void SetStatus(string s)
    {
        LastSyncStatus = s;
        SyncStatusChanged?.Invoke();
    }

    private static bool IsOpen(string computerId, string noteKey)
    {
        var open = CurrentOpenNote;
        return open is { } o && o.ComputerId == computerId && o.NoteKey == noteKey;
    }

    /// <summary>Composite key "computerId|noteKey"; SplitKey splits at the first '|'.</summary>
    private static string Key(string computerId, string noteKey) => computerId + "|" + noteKey;

    private static (string ComputerId, string NoteKey) SplitKey(string key)
    {
        var i = key.IndexOf('|');
        // Key splits at the first '|', so a '|' inside the note key survives but one inside a
        // computer id would not.
        return i < 0 ? (key, "") : (key[..i], key[(i + 1)..]);
    }

    private static string MetaOf(NoteRow row) =>
        $"{row.Pinned}|{row.HyperPinned}|{row.Heat?.ToUnixTimeMilliseconds() ?? 0}|{row.Layout ?? ""}|{(int)(row.DurationSeconds ?? 0)}";

    private static NoteState StateOf(NoteRow row) => new()
    {
        Hash = row.ContentHash ?? "",
        Meta = MetaOf(row),
        UpdatedAt = row.UpdatedAt ?? DateTimeOffset.UtcNow,
        Deleted = false,
    };

    private static string Sha256Hex(string content)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(content));
        var sb = new StringBuilder(h.Length * 2);
        foreach (var b in h) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static string Sanitize(string name)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        return name;
    }

    private static IEnumerable<List<T>> Chunk<T>(List<T> list, int size)
    {
        for (var i = 0; i < list.Count; i += size) yield return list.GetRange(i, Math.Min(size, list.Count - i));
    }

    // ---------------- internal state records (not the wire protocol) ----------------

    private sealed class SyncState
    {
        public string UserId { get; set; } = "";                 // state owner; mismatch => fresh state
        public Dictionary<string, NoteState> Notes { get; set; } = new();
        public Dictionary<string, DirtyEntry> DirtyRemote { get; set; } = new();
        public List<string> PendingDeletes { get; set; } = new();
    }

    private sealed class NoteState
    {
        public string Hash { get; set; } = "";
        public string Meta { get; set; } = "";
        public DateTimeOffset UpdatedAt { get; set; }
        public bool Deleted { get; set; }
    }

    private sealed class DirtyEntry
    {
        public DateTimeOffset UpdatedAt { get; set; }            // local edit time, not now() at push time
        public long Gen { get; set; }
        public string ComputerName { get; set; } = "";          // synthetic-base fields (no remote row available)
        public string Kind { get; set; } = "recording";
        public DateTimeOffset? CreatedAt { get; set; }
        public double DurationSeconds { get; set; }
    }
}
