using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace basictranscription_csharp;

public class VideoFolderWatcherService : IDisposable
{
    /// <summary>
    /// Files created from 30 s before a session starts until 30 s after it ends count as OBS
    /// output.
    /// </summary>
    private const int OBSSessionBufferSeconds = 30;
    private const int DebounceMilliseconds = 5000; // wait 5s after file stops being written

    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".ts", ".mts", ".m2ts"];

    // Files are transcribed once, then remembered so startup
    // doesn't re-transcribe the whole existing history.
    private static readonly string ProcessedFilesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BasicTranscription", "processed_videos.txt");

    private static readonly TimeSpan TranscriptionTimeout = TimeSpan.FromMinutes(10);

    public event Action<string>? TranscriptionStarted;
    public event Action<string, string>? VideoTranscribed;
    public event Action<string, string>? TranscriptionFailed;
    /// <summary>Fired when file-watching is enabled but the Whisper model isn't
    /// downloaded yet; no watchers are started in that case.</summary>
    public event Action? ModelNotReady;

    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// Case-insensitive so paths that differ only in case, as Windows allows, are treated as one
    /// file.
    /// </summary>
    private readonly HashSet<string> _processedFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, System.Timers.Timer> _debounceTimers = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(DateTime Start, DateTime End)> _obsSessions = new();
    private DateTime? _obsSessionStart;
    private readonly object _lock = new();
    private Task _scan = Task.CompletedTask; // the latest startup scan, which the next one waits for
    private int _scanGeneration; // bumped by StopWatching, so a scan from an earlier start stops

    public VideoFolderWatcherService()
    {
        LoadProcessedFiles();
    }

    public void StartWatching()
    {
        // Stopping first means a restart never doubles watchers or leaves old debounce timers
        // running.
        StopWatching();
        if (!ConfigManager.VideoWatchEnabled) return;

        // Don't arm watchers we can't back: every file event would transcribe
        // to a guaranteed failure while the model is missing.
        if (!LocalWhisperTranscriptionService.IsModelDownloaded)
        {
            ModelNotReady?.Invoke();
            return;
        }

        // Folders are ';'-separated; blank entries and folders that don't exist are skipped.
        var folders = ConfigManager.VideoWatchFolders.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder)) continue;

            var watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            // Several filters are OR'd, so any listed extension raises events.
            foreach (var ext in VideoExtensions)
                watcher.Filters.Add("*" + ext);

            watcher.Created += OnFileEvent;
            watcher.Changed += OnFileEvent; // catches files still being written

            _watchers.Add(watcher);
        }

        // The new scan waits for the previous one, which stops once StopWatching has bumped the
        // generation.
        _scan = ScanExistingFilesAsync(_scan);
    }

    public void StopWatching()
    {
        lock (_lock)
        {
            _scanGeneration++;
            foreach (var t in _debounceTimers.Values) { t.Stop(); t.Dispose(); }
            _debounceTimers.Clear();
        }
        foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
        _watchers.Clear();
    }

    public void Dispose() => StopWatching();

    // ── OBS suppression ───────────────────────────────────────────────────────

    /// <summary>Called when OBS Studio starts.</summary>
    public void NotifyObsSessionStart()
    {
        lock (_lock) { _obsSessionStart = DateTime.UtcNow; }
    }

    /// <summary>Called when OBS Studio stops.</summary>
    public void NotifyObsSessionEnd()
    {
        lock (_lock)
        {
            // An end without a recorded start is ignored.
            if (_obsSessionStart.HasValue)
            {
                _obsSessions.Add((_obsSessionStart.Value, DateTime.UtcNow));
                _obsSessionStart = null;
                // At most 200 ended sessions are kept; the oldest goes first.
                if (_obsSessions.Count > 200)
                    _obsSessions.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Returns true if the file's creation time (UTC) falls within ±OBSSessionBufferSeconds
    /// of any active or recently ended OBS session. Should be called while holding _lock.
    /// </summary>
    private bool IsObsTriggeredFile(string path)
    {
        DateTime creationUtc;
        try { creationUtc = File.GetCreationTimeUtc(path); }
        catch { return false; }

        // For example, a session from t to t+600 s blocks files created from t−30 s to t+630 s. An
        // open session blocks everything from its start−30 s onward.
        foreach (var (start, end) in _obsSessions)
        {
            if (creationUtc >= start.AddSeconds(-OBSSessionBufferSeconds) &&
                creationUtc <= end.AddSeconds(OBSSessionBufferSeconds))
                return true;
        }
        if (_obsSessionStart.HasValue)
        {
            if (creationUtc >= _obsSessionStart.Value.AddSeconds(-OBSSessionBufferSeconds))
                return true;
        }

        return false;
    }

    // ── File events ───────────────────────────────────────────────────────────

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        string path = e.FullPath;
        lock (_lock)
        {
            if (_processedFiles.Contains(path)) return;

            // If a timer is running push it out — file is still being written
            if (_debounceTimers.TryGetValue(path, out var existing))
            {
                // Restarting resets the full 5 s countdown.
                existing.Stop();
                existing.Start();
                return;
            }

            // Wait until the file stops generating events before processing it
            var timer = new System.Timers.Timer(DebounceMilliseconds) { AutoReset = false };
            // Elapsed fires on a thread-pool thread, so the handler takes the lock itself.
            timer.Elapsed += (_, _) => OnFileStabilized(path);
            _debounceTimers[path] = timer;
            timer.Start();
        }
    }

    private void OnFileStabilized(string path)
    {
        bool shouldTranscribe;
        lock (_lock)
        {
            // The timer is removed first so a later event for this path starts a fresh debounce.
            _debounceTimers.Remove(path, out var t);
            t?.Dispose();

            if (_processedFiles.Contains(path)) return;

            // Block any file whose creation timestamp falls within an OBS session.
            shouldTranscribe = !IsObsTriggeredFile(path);
            // OBS recordings are recorded as processed so neither events nor later scans
            // reconsider them.
            if (!shouldTranscribe)
                MarkProcessed(path);
        }
        if (shouldTranscribe)
            _ = TranscribeVideoAsync(path);
    }

    // ── Scanning / transcription ──────────────────────────────────────────────

    /// <summary>Scan watched folders for videos that were never transcribed.</summary>
    private async Task ScanExistingFilesAsync(Task previous)
    {
        // The generation is captured before waiting, so a StopWatching during the wait also stops
        // this scan.
        int scan = _scanGeneration;
        // The earlier scan stops after its file in progress, which it has marked processed by
        // then, so no video is transcribed twice.
        await previous;
        var folders = ConfigManager.VideoWatchFolders.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder)) continue;

            IEnumerable<string> files;
            try
            {
                files = Directory.GetFiles(folder)
                    .Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(File.GetCreationTimeUtc); // oldest first → chronological order
            }
            catch { continue; }

            foreach (var path in files)
            {
                bool shouldTranscribe;
                lock (_lock)
                {
                    if (scan != _scanGeneration) return;
                    if (_processedFiles.Contains(path)) continue;
                    shouldTranscribe = !IsObsTriggeredFile(path);
                    if (!shouldTranscribe)
                    {
                        MarkProcessed(path);
                    }
                }
                // Awaited so existing files are transcribed one at a time, oldest first.
                if (shouldTranscribe) await TranscribeVideoAsync(path);
            }
        }
    }

    private async Task TranscribeVideoAsync(string videoPath)
    {
        string videoName = Path.GetFileName(videoPath);
        TranscriptionStarted?.Invoke(videoName);

        // WaitAsync only abandons the wait after 10 minutes; the transcription task itself gets no
        // token.
        using var cts = new CancellationTokenSource(TranscriptionTimeout);
        try
        {
            var service = new FileTranscriptionService();
            // Uses the local Whisper model.
            string rawTranscript = await service.TranscribeFileAsync(
                videoPath, onProgress: null, service: new LocalWhisperTranscriptionService())
                .WaitAsync(cts.Token);

            // An empty result is not marked processed, so a later scan tries the file again.
            if (string.IsNullOrWhiteSpace(rawTranscript))
            {
                TranscriptionFailed?.Invoke(videoName, "Whisper returned no text — file may be silent or corrupt.");
                return;
            }

            string savePath = ConfigManager.SavePath;
            Directory.CreateDirectory(savePath);

            // Remove characters that are illegal in Windows file names
            char[] invalid = Path.GetInvalidFileNameChars();
            // For example, "clip:1" becomes "clip1".
            string safeName = new string(Path.GetFileNameWithoutExtension(videoName)
                .Where(c => !invalid.Contains(c)).ToArray());

            // The millisecond suffix keeps repeat transcripts of the same video from overwriting
            // each other.
            string fileName = $"VideoTranscript-{safeName}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.txt";
            string outPath = Path.Combine(savePath, fileName);
            await File.WriteAllTextAsync(outPath, $"Source video: {videoName}\n\n{rawTranscript}");

            // Marked only after the transcript is saved, so failures and timeouts are retried by
            // the next scan.
            lock (_lock) { MarkProcessed(videoPath); }
            VideoTranscribed?.Invoke(videoName, outPath);
        }
        catch (OperationCanceledException)
        {
            TranscriptionFailed?.Invoke(videoName, "Timed out after 10 minutes — file may be too large or corrupt.");
        }
        catch (Exception ex)
        {
            TranscriptionFailed?.Invoke(videoName, ex.Message);
        }
    }

    private void MarkProcessed(string path)
    {
        _processedFiles.Add(path);
        // One path per line, appended. If the write fails, the in-memory set still blocks repeats
        // until the app restarts.
        try { File.AppendAllLines(ProcessedFilesPath, [path]); }
        catch { }
    }

    private void LoadProcessedFiles()
    {
        try
        {
            if (!File.Exists(ProcessedFilesPath)) return;
            foreach (string line in File.ReadAllLines(ProcessedFilesPath))
                if (!string.IsNullOrWhiteSpace(line))
                    _processedFiles.Add(line.Trim());
        }
        catch { }
    }
}
