/*
 * Keeps the application's settings as static properties with built-in defaults and stores them as
 * key=value lines in a config.ini under the roaming application-data folder. Load matches the text
 * before the first '=' against property names, reads booleans by comparing with "True" and reads
 * numbers with TryParse. Save rewrites the whole file from the current values. The two share
 * _loaded: Save writes only after a Load has started and not failed, so Load must run before any
 * Save, including the one EnsureComputerId makes.
 */
using System;
using System.IO;

namespace basictranscription_csharp
{
    public static class ConfigManager
    {
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BasicTranscription", "config.ini");

        /// <summary>
        /// Set at the start of Load and reset to false when Load catches an exception. While it is
        /// false, Save returns without writing, so a Save before any Load, or after a failed one,
        /// does nothing.
        /// </summary>
        private static bool _loaded;

        // Local-only data. Always %LOCALAPPDATA%\BasicTranscription.
        public static string LocalDataDir { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BasicTranscription");

        /// <summary>
        /// Defaults to a BasicTranscription folder under Documents. FileTranscriptionService copies
        /// uploads here and creates the folder when it is missing.
        /// </summary>
        public static string SavePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BasicTranscription");
        /// <summary>
        /// Hotkey parts are kept as plain text. Load copies any stored string without checking it,
        /// so turning these into keys and modifiers is left to the code that reads them.
        /// </summary>
        public static string HotkeyModifiers { get; set; } = "Control";
        public static string HotkeyKey { get; set; } = "R";
        public static string EditorHotkeyModifiers { get; set; } = "Control";
        public static string EditorHotkeyKey { get; set; } = "E";
        public static bool MouseChordEnabled { get; set; } = false;
        /// <summary>
        /// GetActiveApiKey treats only the exact text "Gemini" as selecting GeminiApiKey; any other
        /// value, including "gemini", selects WhisperApiKey.
        /// </summary>
        public static string ApiProvider { get; set; } = "Whisper";
        public static string WhisperApiKey { get; set; } = "";
        public static string GeminiApiKey { get; set; } = "";
        public static string Language { get; set; } = "auto";
        public static string LocalWhisperModel { get; set; } = "";
        public static string AutoLanguages { get; set; } = "";  // comma-separated picked languages for the Local Whisper "Auto" choice
        public static string DictationLanguage { get; set; } = "";  // languages offered in the dictation language picker (empty = all Whisper languages)
        /// <summary>
        /// Like every string setting, a value may itself contain '=': a stored line
        /// "Vocabulary=a=b" loads as "a=b" because Load splits on the first '=' only.
        /// </summary>
        public static string Vocabulary { get; set; } = "";  // names / terms Whisper should know
        public static bool LiveTranscription { get; set; } = true;
        public static bool TranscriptCardsEnabled { get; set; } = true;  // show floating per-session transcript cards while dictating (needs LiveTranscription)
        public static string AudioSource { get; set; } = "Microphone";  // "Microphone" | "System"
        public static bool OBSRecordEnabled { get; set; } = false;      // start/stop OBS Studio recording around dictation
        /// <summary>
        /// Load keeps the current value, 4455 unless it was already changed, when the stored text
        /// is not a valid integer.
        /// </summary>
        public static int OBSWebSocketPort { get; set; } = 4455;        // OBS → Tools → WebSocket Server Settings
        public static string OBSWebSocketPassword { get; set; } = "";
        public static bool OBSTutorialShown { get; set; } = false;      // one-time first-run OBS setup prompt already answered
        public static bool VideoWatchEnabled { get; set; } = false;     // watch folders for new videos → transcribe automatically
        public static string VideoWatchFolders { get; set; } = "";      // ';'-separated folders to watch (';' never appears in paths)
        public static bool IsLeftTabMinimized { get; set; } = false;
        public static double HyperPinStackX { get; set; } = -1;         // minimized HyperPin stack position (-1 = not set)
        public static double HyperPinStackY { get; set; } = -1;         // (persisted so the pins don't jump back after restart)
        public static bool HyperPinEnabled { get; set; } = true;

        /// <summary>
        /// Empty until EnsureComputerId fills it with a new GUID string. Load replaces it with any
        /// stored value, including a blank one.
        /// </summary>
        public static string ComputerId { get; set; } = "";            // stable per-install id
        public static bool MonkSyncEnabled { get; set; } = true;
        public static string SettingsUpdatedAt { get; set; } = "";     // timestamp of our last-known settings
        public static bool ShowAllComputers { get; set; } = true;      // History filter: true = all PCs, false = this computer only
        /// <summary>
        /// Characters of note text a list row shows, the same cut a save applies to its row.
        /// </summary>
        public static int PreviewChars { get; } = 200;

        /// <summary>
        /// True on a fresh install. Load sets it to false as soon as the settings file exists, and
        /// a FirstRun line in that file can then override that.
        /// </summary>
        public static bool FirstRun { get; set; } = true;
        public static bool ShowTutorial { get; set; } = true;
        public static bool AutoUpdate { get; set; } = true;
        public static bool HasUsedHotkey { get; set; } = false;
        public static bool HasUsedUpload { get; set; } = false;
        public static bool HasOpenedEditor { get; set; } = false;

        /// <summary>
        /// The API key to use for the currently-selected provider.
        /// </summary>
        public static string GetActiveApiKey()
        {
            // The comparison is ordinal and case-sensitive, so it matches the provider text
            // exactly as Load stored it.
            return ApiProvider == "Gemini" ? GeminiApiKey : WhisperApiKey;
        }
        
        /// <summary>
        /// Creates the per-install id once; a blank or whitespace-only id counts as missing. Save
        /// writes only after Load, so calling this before Load keeps the new id in memory only, and
        /// a later Load that finds a stored id replaces it.
        /// </summary>
        public static void EnsureComputerId()
        {
            if (!string.IsNullOrWhiteSpace(ComputerId)) return;
            ComputerId = Guid.NewGuid().ToString();
            Save(); // a fresh install must persist its id before any sync happens
        }

        /// <summary>
        /// Unknown keys and lines without '=' are skipped, and a duplicate key takes the last value
        /// in the file. Any I/O error is swallowed and leaves the remaining defaults in place; Save
        /// then writes nothing, so those defaults never replace the unread file.
        /// </summary>
        public static void Load()
        {
            // Set before the try so that a missing file still counts as loaded, and a later Save
            // then creates the file from the defaults.
            _loaded = true;
            try
            {
                // With no file, every property keeps its default and FirstRun stays true.
                if (!File.Exists(ConfigPath)) return;
                // An existing file marks a returning install. A FirstRun line further down can
                // still set this back.
                FirstRun = false;
                foreach (var line in File.ReadAllLines(ConfigPath))
                {
                    // A count of 2 splits only at the first '=', so the key never contains '='
                    // while the value keeps any later ones. Keys are matched exactly and
                    // case-sensitively, without trimming: " HotkeyKey=R" or "hotkeykey=R" falls
                    // through the switch and is ignored.
                    var parts = line.Split(new[] { '=' }, 2);
                    // Blank lines and lines without '=' yield one part and are skipped. "Key="
                    // yields an empty value, which is still assigned.
                    if (parts.Length != 2) continue;
                    switch (parts[0])
                    {
                        case nameof(SavePath): SavePath = parts[1]; break;
                        case nameof(HotkeyModifiers): HotkeyModifiers = parts[1]; break;
                        case nameof(HotkeyKey): HotkeyKey = parts[1]; break;
                        case nameof(EditorHotkeyModifiers): EditorHotkeyModifiers = parts[1]; break;
                        case nameof(EditorHotkeyKey): EditorHotkeyKey = parts[1]; break;
                        // For booleans, only the exact text "True" gives true, so "true", "1" or
                        // an empty value sets false rather than keeping the default.
                        case nameof(MouseChordEnabled): MouseChordEnabled = parts[1] == "True"; break;
                        case nameof(ApiProvider): ApiProvider = parts[1]; break;
                        case nameof(WhisperApiKey): WhisperApiKey = parts[1]; break;
                        case nameof(GeminiApiKey): GeminiApiKey = parts[1]; break;
                        case nameof(Language): Language = parts[1]; break;
                        case nameof(LocalWhisperModel): LocalWhisperModel = parts[1]; break;
                        case nameof(AutoLanguages): AutoLanguages = parts[1]; break;
                        case nameof(DictationLanguage): DictationLanguage = parts[1]; break;
                        case nameof(Vocabulary): Vocabulary = parts[1]; break;
                        case nameof(LiveTranscription): LiveTranscription = parts[1] == "True"; break;
                        case nameof(TranscriptCardsEnabled): TranscriptCardsEnabled = parts[1] == "True"; break;
                        case nameof(AudioSource): AudioSource = parts[1]; break;
                        case nameof(OBSRecordEnabled): OBSRecordEnabled = parts[1] == "True"; break;
                        case nameof(OBSWebSocketPort): if (int.TryParse(parts[1], out var p)) OBSWebSocketPort = p; break;
                        case nameof(OBSWebSocketPassword): OBSWebSocketPassword = parts[1]; break;
                        case nameof(OBSTutorialShown): OBSTutorialShown = parts[1] == "True"; break;
                        case nameof(VideoWatchEnabled): VideoWatchEnabled = parts[1] == "True"; break;
                        case nameof(VideoWatchFolders): VideoWatchFolders = parts[1]; break;
                        case nameof(IsLeftTabMinimized): IsLeftTabMinimized = parts[1] == "True"; break;
                        // Parsed with the invariant culture to match Save's InvariantCulture
                        // output, so "12.5" reads back as 12.5 even on a machine whose locale uses
                        // a decimal comma. An unparseable value keeps -1 or the earlier value.
                        case nameof(HyperPinStackX): if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pinX)) HyperPinStackX = pinX; break;
                        case nameof(HyperPinStackY): if (double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var pinY)) HyperPinStackY = pinY; break;
                        case nameof(HyperPinEnabled): HyperPinEnabled = parts[1] == "True"; break;
                        case nameof(ComputerId): ComputerId = parts[1]; break;
                        case nameof(MonkSyncEnabled): MonkSyncEnabled = parts[1] == "True"; break;
                        case nameof(SettingsUpdatedAt): SettingsUpdatedAt = parts[1]; break;
                        case nameof(ShowAllComputers): ShowAllComputers = parts[1] == "True"; break;
                        // Overrides the false that was set when the file was found, so a file that
                        // stores FirstRun=True keeps the first-run state.
                        case nameof(FirstRun): FirstRun = parts[1] == "True"; break;
                        case nameof(ShowTutorial): ShowTutorial = parts[1] == "True"; break;
                        case nameof(AutoUpdate): AutoUpdate = parts[1] == "True"; break;
                        case nameof(HasUsedHotkey): HasUsedHotkey = parts[1] == "True"; break;
                        case nameof(HasUsedUpload): HasUsedUpload = parts[1] == "True"; break;
                        case nameof(HasOpenedEditor): HasOpenedEditor = parts[1] == "True"; break;
                    }
                }
            }
            catch { _loaded = false; }
        }

        /// <summary>
        /// Writes every persisted property, one per line, and replaces the whole file. LocalDataDir
        /// and PreviewChars have no setter and are not written. Line order does not matter to Load,
        /// which matches by key.
        /// </summary>
        public static void Save()
        {
            // Never persist before Load() has run: writing the property defaults here would
            // overwrite the user's real settings with empty ones.
            if (!_loaded) return;
            try
            {
                // GetDirectoryName of ConfigPath is its BasicTranscription folder. CreateDirectory
                // does nothing when that folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                // Interpolating a bool writes "True" or "False", the exact text Load compares
                // against, and the doubles use the invariant culture for the same reason. Any
                // exception here is swallowed, so the caller is not told when a write fails.
                File.WriteAllLines(ConfigPath, new[]
                {
                    $"{nameof(SavePath)}={SavePath}",
                    $"{nameof(HotkeyModifiers)}={HotkeyModifiers}",
                    $"{nameof(HotkeyKey)}={HotkeyKey}",
                    $"{nameof(EditorHotkeyModifiers)}={EditorHotkeyModifiers}",
                    $"{nameof(EditorHotkeyKey)}={EditorHotkeyKey}",
                    $"{nameof(MouseChordEnabled)}={MouseChordEnabled}",
                    $"{nameof(ApiProvider)}={ApiProvider}",
                    $"{nameof(WhisperApiKey)}={WhisperApiKey}",
                    $"{nameof(GeminiApiKey)}={GeminiApiKey}",
                    $"{nameof(Language)}={Language}",
                    $"{nameof(LocalWhisperModel)}={LocalWhisperModel}",
                    $"{nameof(AutoLanguages)}={AutoLanguages}",
                    $"{nameof(DictationLanguage)}={DictationLanguage}",
                    $"{nameof(Vocabulary)}={Vocabulary}",
                    $"{nameof(LiveTranscription)}={LiveTranscription}",
                    $"{nameof(TranscriptCardsEnabled)}={TranscriptCardsEnabled}",
                    $"{nameof(AudioSource)}={AudioSource}",
                    $"{nameof(OBSRecordEnabled)}={OBSRecordEnabled}",
                    $"{nameof(OBSWebSocketPort)}={OBSWebSocketPort}",
                    $"{nameof(OBSWebSocketPassword)}={OBSWebSocketPassword}",
                    $"{nameof(OBSTutorialShown)}={OBSTutorialShown}",
                    $"{nameof(VideoWatchEnabled)}={VideoWatchEnabled}",
                    $"{nameof(VideoWatchFolders)}={VideoWatchFolders}",
                    $"{nameof(IsLeftTabMinimized)}={IsLeftTabMinimized}",
                    $"{nameof(HyperPinStackX)}={HyperPinStackX.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    $"{nameof(HyperPinStackY)}={HyperPinStackY.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    $"{nameof(HyperPinEnabled)}={HyperPinEnabled}",
                    $"{nameof(ComputerId)}={ComputerId}",
                    $"{nameof(MonkSyncEnabled)}={MonkSyncEnabled}",
                    $"{nameof(SettingsUpdatedAt)}={SettingsUpdatedAt}",
                    $"{nameof(ShowAllComputers)}={ShowAllComputers}",
                    $"{nameof(FirstRun)}={FirstRun}",
                    $"{nameof(ShowTutorial)}={ShowTutorial}",
                    $"{nameof(AutoUpdate)}={AutoUpdate}",
                    $"{nameof(HasUsedHotkey)}={HasUsedHotkey}",
                    $"{nameof(HasUsedUpload)}={HasUsedUpload}",
                    $"{nameof(HasOpenedEditor)}={HasOpenedEditor}"
                });
            }
            catch { }
        }
    }
}
