/*
 * The application object of a tray dictation app. Startup runs once and in order: it allows a
 * single instance, sets up crash logging, config, sign-in and sync, the video folder watcher, the
 * tray icon, global hotkeys, polling timers, an optional low-level mouse hook, and a prebuilt
 * hidden editor window. A recording can be started by holding the hotkey, by double-tapping Ctrl
 * for toggle mode, or by pressing both mouse buttons together; a triple Ctrl tap starts continuous
 * mode, which cuts audio into chunks at pauses. StopRecordingAndTranscribe turns the audio into
 * text and then runs a voice command, an LLM prompt on the captured selection, or a paste into the
 * window that was in front when recording began. The shared fields isRecording, recorder,
 * recordingOverlay and targetWindowHandle tie these paths together.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FenvoNor;
using NHotkey;
using NHotkey.Wpf;

namespace basictranscription_csharp
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created near the end of startup, so handlers that can fire earlier reach it through
        /// null-conditional calls.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Cleared by the window's Closed handler, so ShowTrayWindow builds a fresh one after a
        /// close and otherwise reuses the same instance.
        /// </summary>
        private TrayWindow? trayWindow;
        /// <summary>
        /// The single editor instance. Only EnsureEditor sets it, and the instance's own Closed
        /// handler clears it.
        /// </summary>
        private MainWindow? fullscreenEditor;
        /// <summary>
        /// Overlay of the current hold or toggle recording, or of continuous mode.
        /// StopRecordingAndTranscribe moves it into a local and nulls this field, so a new
        /// recording can open its own overlay while the old one is still transcribing.
        /// </summary>
        private RecordingOverlay? recordingOverlay;
        /// <summary>
        /// At most one recorder at a time. Continuous mode disposes it and builds a new one for
        /// every chunk.
        /// </summary>
        private AudioRecorder? recorder;
        /// <summary>
        /// Live session of the current hold recording. StopRecordingAndTranscribe takes it into a
        /// local and clears the field; StartRecording disposes any leftover session before starting
        /// a new one.
        /// </summary>
        private LiveSession? _live;
        // The visible pill and the session feeding it.
        private RecordingOverlay? _pill;
        /// <summary>
        /// Cleared together with _pill, and only when the overlay being closed is still the current
        /// pill, so closing an older overlay never detaches a newer one.
        /// </summary>
        private LiveSession? _pillSession;
        /// <summary>
        /// Set before StartRecording's first await and cleared at the start of
        /// StopRecordingAndTranscribe. Hotkey repeats, taps and mouse chords check it so they
        /// cannot start a second recording.
        /// </summary>
        private bool isRecording = false;
        /// <summary>
        /// Text that was selected when recording began. When it is non-empty, the transcript is
        /// read as a voice command or as an LLM instruction for that text.
        /// </summary>
        private string? capturedSelection;
        /// <summary>
        /// True when the editor was visible and active at the start, so the result goes back into
        /// the editor even if it has been hidden since.
        /// </summary>
        private bool _recordingTargetIsEditor;
        private RealTimePaster paster = new RealTimePaster();
        private readonly LLMService llmService = new LLMService();
        private VideoFolderWatcherService? _videoWatcher;
        /// <summary>
        /// The foreground window captured at the start. The stop path and continuous chunks paste
        /// there, unless it is zero, belongs to this process, or is no longer visible.
        /// </summary>
        private nint targetWindowHandle = IntPtr.Zero;

        /// <summary>
        /// Static, so the named mutex stays referenced for the whole life of the process and later
        /// launches keep seeing it.
        /// </summary>
        static System.Threading.Mutex? mutex = null;
        /// <summary>
        /// ParseHotkeyConfig overwrites these four defaults. Enum.TryParse sets its out value to
        /// default (Key.None or ModifierKeys.None) when parsing fails, and a None modifier then
        /// keeps RegisterHotkeys from registering that hotkey.
        /// </summary>
        private System.Windows.Input.Key configuredKey = System.Windows.Input.Key.OemTilde;
        private System.Windows.Input.ModifierKeys configuredModifiers = System.Windows.Input.ModifierKeys.Windows;
        private System.Windows.Input.Key configuredEditorKey = System.Windows.Input.Key.Enter;
        private System.Windows.Input.ModifierKeys configuredEditorModifiers = System.Windows.Input.ModifierKeys.Alt;

        /// <summary>
        /// Ticks only while a keyboard hold recording runs. _keyUpStreak counts consecutive ticks
        /// on which the hotkey was seen up.
        /// </summary>
        private DispatcherTimer? keyReleaseTimer;
        private int _keyUpStreak;

        /// <summary>
        /// State for detecting Ctrl taps by polling. _prevCtrlDown holds the previous sample,
        /// _ctrlTapOtherKeyPressed marks a press that was part of a shortcut, _ctrlTapCount counts
        /// clean taps until the finalize timer fires, and _isToggleMode marks a recording started
        /// by a double tap.
        /// </summary>
        private DispatcherTimer? ctrlDoubleTapTimer;
        private DispatcherTimer? ctrlTapFinalizeTimer;
        private bool _prevCtrlDown;
        private bool _ctrlTapOtherKeyPressed;
        private int _ctrlTapCount;
        private bool _isToggleMode;

        /// <summary>
        /// Continuous-mode flags, marked volatile. _vadProcessingChunk is set when a chunk is
        /// handed off and stays set until the next chunk has started, so level callbacks during
        /// that time are ignored.
        /// </summary>
        private volatile bool _isContinuousMode;
        private volatile bool _vadProcessingChunk;
        /// <summary>
        /// Level-based speech detector counters, reset at the start of each chunk.
        /// </summary>
        private int _vadSpeechFrames;
        private int _vadSilenceFrames;
        private bool _vadHadSpeech;
        /// <summary>
        /// Text file that collects every chunk transcript of one continuous session. It is null
        /// when the folder could not be created or when the mode is off.
        /// </summary>
        private string? _continuousSessionFile;

        /// <summary>
        /// Kept in a field so the delegate given to SetWindowsHookEx is not garbage-collected while
        /// the hook is installed.
        /// </summary>
        private LowLevelMouseProc? _mouseHookProc;
        private nint _mouseHookHandle = IntPtr.Zero;
        /// <summary>
        /// Button state is tracked from the hook's own messages, not queried. _mouseChordActive
        /// stays true from the moment the chord starts until either button is released.
        /// </summary>
        private volatile bool _lButtonDown, _rButtonDown;
        private volatile bool _mouseChordActive;
        /// <summary>
        /// Environment.TickCount64 value before which a new chord is ignored; it is set one second
        /// past each chord release.
        /// </summary>
        private long _mouseChordCooldownUntil;

        /// <summary>
        /// Flashing for pending tips. normalIcon and highlightIcon are generated once in
        /// StartTrayFlashing and reused by SetTrayStatus.
        /// </summary>
        private DispatcherTimer? trayFlashTimer;
        private System.Drawing.Icon? normalIcon;
        private System.Drawing.Icon? highlightIcon;
        private bool trayFlashState;

        /// <summary>
        /// Normal is the plain icon, Processing blinks a yellow dot, and Done shows a green dot for
        /// three seconds.
        /// </summary>
        private enum TrayStatus { Normal, Processing, Done }
        private TrayStatus _trayStatus = TrayStatus.Normal;
        private DispatcherTimer? _statusDotTimer;
        private bool _statusFlashState;

        /// <summary>
        /// Five minutes of audio at two bytes per sample: 60 × SampleRate × 2 × 5. At a SampleRate
        /// of 16000 this comes to 9,600,000 bytes. Longer recordings go to FileTranscriptionService
        /// instead of the in-memory call.
        /// </summary>
        private const int FileTranscriptionThresholdBytes = 60 * AudioRecorder.SampleRate * 2 * 5; // 5 min of WAV audio

        /// <summary>
        /// Id of the registered "TaskbarCreated" message. The shell broadcasts it when the taskbar
        /// is recreated, and tray icons have to be added again after that.
        /// </summary>
        private uint _wmTaskbarCreated;
        private System.Windows.Window? _messageWindow;
        /// <summary>
        /// Kept in a field so the periodic update timer is not collected and stopped.
        /// </summary>
        private System.Threading.Timer? _updateTimer;

        /// <summary>
        /// Created on the first editor hotkey press. It ignores the repeated hotkey notifications
        /// that arrive while the chord is held.
        /// </summary>
        private HeldKeyGate? _editorKeyGate;

        // The editor is costly to build and to show the first time. It is
        // built and shown once up front, off screen, so the first open is
        // instant; between openings it stays hidden.
        private bool _editorDrawn;
        /// <summary>
        /// True while the editor is shown off screen, either for the first prebuild or for a CPU
        /// redraw. EditorOnScreen treats that state as not on screen, and OpenFullscreenEditor
        /// clears it to take over the window.
        /// </summary>
        private bool _editorPrebuilding;
        /// <summary>
        /// How long the editor must stay hidden before rendering goes back to software.
        /// </summary>
        private static readonly TimeSpan GraphicsCardIdle = TimeSpan.FromMinutes(10);
        private DispatcherTimer? _graphicsCardTimer;
        /// <summary>
        /// Set during RedrawHiddenEditorWithCpu, so the editor's IsVisibleChanged handler does not
        /// switch back to the graphics card for that off-screen show.
        /// </summary>
        private bool _redrawingWithCpu;

        /// <summary>
        /// Order matters here. Config is loaded before anything reads ConfigManager, sign-in is
        /// restored before the sync check, hotkeys are parsed before they are registered, and the
        /// tutorial dialog blocks the rest of startup until it closes.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Software rendering for the whole app; the editor switches to the
            // graphics card while it is on screen.
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            // Once, the install is relocated to the per-user folder; this copy
            // then exits.
            if (Migrator.MaybeRelocateToPerUser())
            {
                // The relocated copy takes over, and this process ends before it takes the
                // single-instance mutex.
                Shutdown();
                return;
            }

            // Requests initial ownership of a named mutex. createdNew is false when another
            // running process already created it.
            mutex = new System.Threading.Mutex(true, "BasicTranscription_CSharp_UniqueInstance", out bool createdNew);
            if (!createdNew)
            {
                // Another copy is running. The tray has to reach it, or a
                // second launch is the obvious way to find out where it went.
                try
                {
                    // OpenExisting throws when the first instance has not created the event yet.
                    // That case is caught, and the second launch simply exits.
                    using var open = EventWaitHandle.OpenExisting("BasicTranscription_CSharp_ShowTray");
                    open.Set();
                }
                catch { }
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // The first instance waits on the named auto-reset event with no timeout (-1) and
            // re-arms after each signal (executeOnlyOnce false). Every later launch that sets it
            // opens the tray window, marshalled onto the UI thread.
            ThreadPool.RegisterWaitForSingleObject(
                new EventWaitHandle(false, EventResetMode.AutoReset, "BasicTranscription_CSharp_ShowTray"),
                (_, _) => Dispatcher.BeginInvoke(() => ShowTrayWindow(false)), null, -1, false);

            // Unhandled exceptions from any thread are appended to the crash log on the desktop.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                File.AppendAllText(CrashLogPath, args.ExceptionObject?.ToString() + "\n");
            };

            // Exceptions on the UI dispatcher go to the same log. args.Handled is left as it is.
            DispatcherUnhandledException += (s, args) =>
            {
                File.AppendAllText(CrashLogPath, args.Exception?.ToString() + "\n");
            };

            // Closing a window never quits the app; only Shutdown() does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Saves any pending editor edit before a logoff or shutdown ends the process.
            SessionEnding += (_, e2) =>
            {
                try { fullscreenEditor?.FlushPendingSaveNow(); } catch { }
            };

            ConfigManager.Load();
            ConfigManager.EnsureComputerId();
            // Recovers cached editor saves left from an earlier run, before any editor is built.
            basictranscription_csharp.MainWindow.RecoverCachedSavesOnStartup();

            MonkAuth.Restore();
            // This event may fire off the UI thread, so the pin stack is refreshed through the
            // dispatcher.
            CloudSyncService.LocalNotesChanged += () =>
                Dispatcher.BeginInvoke(() => HyperPinService.Instance?.RefreshStack());

            // Now that sign-in is restored, the pipeline has somewhere to go.
            if (MonkAuth.IsSignedIn && ConfigManager.MonkSyncEnabled)
                CloudSyncService.Start();

            // Local word-fix edits are reported to AccountSettings. When settings arrive from the
            // account, CloudNotice is raised on the UI thread.
            WordFixes.Changed += AccountSettings.LocalChanged;
            AccountSettings.Applied += () =>
                Dispatcher.BeginInvoke((Action)CloudNotice.RaiseChanged);
            // Settings are synced again each time the auth state changes to signed in. The
            // unconditional SyncAsync below covers the state found at startup.
            MonkAuth.AuthStateChanged += () =>
            {
                if (MonkAuth.IsSignedIn) AccountSettings.SyncAsync();
            };
            AccountSettings.SyncAsync();

            // The watcher reports from its own threads, so every handler marshals to the
            // dispatcher before touching the tray icon.
            _videoWatcher = new VideoFolderWatcherService();
            _videoWatcher.TranscriptionStarted += (videoName) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    SetTrayStatus(TrayStatus.Processing);
                });
            };
            _videoWatcher.VideoTranscribed += (videoName, notePath) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    SetTrayStatus(TrayStatus.Done);
                    notifyIcon?.ShowBalloonTip(3000, "Video transcribed", videoName, System.Windows.Forms.ToolTipIcon.Info);
                });
            };
            // Captured by the failure handler and kept across events, so a toast shows only when
            // the error differs from the previous one. For the errors A, A, B, A, toasts appear
            // for A, B and A.
            string? lastFailureErr = null;
            _videoWatcher.TranscriptionFailed += (videoName, err) =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    SetTrayStatus(TrayStatus.Normal);
                    // Don't spam toasts — show at most one per unique error.
                    if (err == lastFailureErr) return;
                    lastFailureErr = err;
                    notifyIcon?.ShowBalloonTip(1500, "", "Skipped: " + videoName, System.Windows.Forms.ToolTipIcon.None);
                });
            };
            // The model prompt appears at most once per run. Whatever the answer, closing the
            // settings window restarts watching.
            bool whisperPromptShown = false;
            _videoWatcher.ModelNotReady += () =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (whisperPromptShown) return;
                    whisperPromptShown = true;
                    var result = System.Windows.MessageBox.Show(
                        $"Video folder watching is enabled, but the Local Whisper model ({LocalWhisperTranscriptionService.SelectedModel.DisplayName}) isn't installed yet.\n\nDownload it now? ({LocalWhisperTranscriptionService.SelectedModel.SizeLabel}, free, runs offline)",
                        "Local Whisper not installed",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        var settingsWindow = new SettingsWindow();
                        settingsWindow.Closed += (_, _) => _videoWatcher.StartWatching();
                        settingsWindow.Show();
                    }
                });
            };
            _videoWatcher.StartWatching();

            // ShowDialog blocks until the tutorial closes. The tray icon, hotkeys and timers are
            // set up only after that.
            if (ConfigManager.ShowTutorial)
            {
                var tutorial = new TutorialWindow();
                tutorial.ShowDialog();
            }

            var version = ReadVersion();
            // The first icon comes from GenerateTrayIcon; SetTrayStatus and the flashing timers
            // replace it later.
            notifyIcon = new System.Windows.Forms.NotifyIcon()
            {
                Icon = GenerateTrayIcon(false),
                Visible = true,
                Text = $"BasicTranscription v{version}",
            };
            notifyIcon.MouseClick += NotifyIcon_MouseClick;
            notifyIcon.ContextMenuStrip = BuildTrayContextMenu();

            // Raised when MonkAuth ends the sign-in by itself; the long warning balloon says how
            // to sign back in.
            MonkAuth.ForcedSignOut += () => Dispatcher.BeginInvoke(() =>
            {
                notifyIcon?.ShowBalloonTip(8000, "Signed out of Monk",
                    "Your notes have stopped syncing across computers. Open Settings → Monk Account to sign back in.",
                    System.Windows.Forms.ToolTipIcon.Warning);
            });

            // A refusal would otherwise go unheard: the app quietly stops sending.
            CloudStatus.Refused += reason => Dispatcher.BeginInvoke(() =>
            {
                // The balloon text comes from the current CloudNotice rather than from the reason
                // argument; when there is no current notice, nothing is shown.
                var notice = CloudNotice.Current();
                if (notice != null)
                    notifyIcon?.ShowBalloonTip(8000, notice.Title, notice.Detail,
                        System.Windows.Forms.ToolTipIcon.Warning);
            });

            // Refreshes the notice slot of the pill only while a recording pill is up; transcript
            // cards get the change in every case.
            CloudNotice.Changed += () => Dispatcher.BeginInvoke(() =>
            {
                if (_pill != null) ShowNoticeOnPill(_pill, _pillSession);
                TranscriptCards.NoticeChanged();
            });

            TranscriptCards.RestoreOnStartup();
            // Writes the integration file with the version read above.
            RegisterWithAsvalin(version);

            // Must run before RegisterHotkeys, which reads the parsed key and modifier fields.
            ParseHotkeyConfig();
            RegisterHotkeys();

            HyperPinService.EnsureCreated().StartIfNeeded();

            // Polls every 50 ms; four up readings in a row end a hold recording, about 200 ms
            // after release.
            keyReleaseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            keyReleaseTimer.Tick += KeyReleaseTimer_Tick;

            // Samples Ctrl every 30 ms for the whole life of the app to count taps; nothing else
            // stops it before exit.
            ctrlDoubleTapTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            ctrlDoubleTapTimer.Tick += CtrlDoubleTapDetectionTick;
            ctrlDoubleTapTimer.Start();

            // Fires 350 ms after the last clean Ctrl release and turns the collected taps into a
            // double or triple tap.
            ctrlTapFinalizeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            ctrlTapFinalizeTimer.Tick += CtrlTapFinalizeTimer_Tick;

            // Build and show the editor once, off screen, once startup has
            // settled — the first open then has it built and drawn already, so
            // it appears without any flash of it being constructed.
            var prebuild = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            // Runs once, at ApplicationIdle priority, four seconds after startup, then stops
            // itself.
            prebuild.Tick += (_, _) =>
            {
                prebuild.Stop();
                PrebuildEditor();
            };
            prebuild.Start();

            // Adds the autostart registry entry if it is missing.
            TryEnableRunOnStartup();

            if (ConfigManager.AutoUpdate)
            {
                // Checks for updates 30 seconds after startup and every 60 seconds after that, on
                // a thread-pool timer.
                _updateTimer = new System.Threading.Timer(async _ =>
                {
                    await UpdateService.CheckAndUpdateAsync();
                }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
            }

            if (ConfigManager.MouseChordEnabled) InstallMouseHook();
            // The tray icon flashes until every first-run tip is done.
            if (HasPendingTips()) StartTrayFlashing();

            _wmTaskbarCreated = Win32.RegisterWindowMessage("TaskbarCreated");
            // A zero-size, borderless, off-screen top-level window; the TaskbarCreated message is
            // broadcast to top-level windows, so the app needs one to receive it.
            _messageWindow = new System.Windows.Window
            {
                Width = 0, Height = 0,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                Left = -32000, Top = -32000,
                Title = "BTMsgWnd"
            };
            // Showing once and hiding again creates the window's HWND without leaving it visible.
            _messageWindow.Show();
            _messageWindow.Hide();
            var hwndSrc = HwndSource.FromHwnd(new WindowInteropHelper(_messageWindow).EnsureHandle());
            // MessageWindowProc receives the window's raw messages from here on.
            hwndSrc?.AddHook(MessageWindowProc);
        }

        /// <summary>
        /// Runs after Shutdown. It saves editor edits, removes the mouse hook, stops the timers,
        /// and hides then disposes the tray icon so it does not linger in the notification area.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            try { fullscreenEditor?.FlushPendingSaveNow(); } catch { }
            UninstallMouseHook();
            keyReleaseTimer?.Stop();
            ctrlDoubleTapTimer?.Stop();
            ctrlTapFinalizeTimer?.Stop();
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
            }
        }

        /// <summary>
        /// Crash and error traces go to a file on the desktop; StartRecording and ShowTrayWindow
        /// write here too.
        /// </summary>
        private static string CrashLogPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "basictranscription_crash.log");

        /// <summary>
        /// Desktop file read by LogContinuous.
        /// </summary>
        private static string ContinuousLogPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "basictranscription_live.log");

        /* What happened during a recording and how long the hand-off took — the one
            number that tells a decode that hung from one that was fast. */
        private static void LogLive(string msg)
        {
            // Keeps the log under about 256 KB by deleting it once it is larger: a file of 262,145
            // bytes is removed, and this message starts a new one. Every failure is swallowed, so
            // logging never interrupts a recording.
            try
            {
                var path = System.IO.Path.Combine(ConfigManager.LocalDataDir, "live-transcription.log");
                System.IO.Directory.CreateDirectory(ConfigManager.LocalDataDir);
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 256 * 1024)
                    System.IO.File.Delete(path);
                System.IO.File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        // Trace of continuous dictation, one line per step.
        internal static void LogContinuous(string msg)
        {
            try
            {
                // Millisecond timestamps, appended with no size limit; failures are ignored.
                System.IO.File.AppendAllText(ContinuousLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        private static string ReadVersion() => Utilities.ReadAppVersion();

        /// <summary>
        /// Builds the tray right-click menu; NotifyIcon_MouseClick handles left clicks separately.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip BuildTrayContextMenu()
        {
            var menu = new System.Windows.Forms.ContextMenuStrip();

            // CheckOnClick flips Checked before Click is raised, so SetEnabled receives the new
            // state.
            var hyperPinItem = new System.Windows.Forms.ToolStripMenuItem("HyperPin Stack")
            {
                CheckOnClick = true,
                Checked = ConfigManager.HyperPinEnabled
            };
            hyperPinItem.Click += (_, _) => HyperPinService.EnsureCreated().SetEnabled(hyperPinItem.Checked);
            // Re-read on every opening, because the HyperPin setting can change outside this menu.
            menu.Opening += (_, _) => hyperPinItem.Checked = ConfigManager.HyperPinEnabled;
            menu.Items.Add(hyperPinItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            var settingsItem = new System.Windows.Forms.ToolStripMenuItem("Settings");
            settingsItem.Click += (_, _) => OpenSettings();
            menu.Items.Add(settingsItem);

            var attachItem = new System.Windows.Forms.ToolStripMenuItem("Attach file to transcribe");
            attachItem.Click += (_, _) => AttachFileToTranscribe();
            menu.Items.Add(attachItem);

            var trashItem = new System.Windows.Forms.ToolStripMenuItem("Open Trash Folder");
            trashItem.Click += (_, _) => NoteTrash.Open();
            menu.Items.Add(trashItem);

            // The feedback menu gets a token source, the sign-in used by the feedback form, and
            // the dark theme below.
            HmFeedback.Configure("basictranscription", null, MonkAuth.GetValidAccessTokenAsync, null,
                FeedbackSignInAsync, FeedbackTheme(), "BasicTranscription");
            menu.Items.Add(HmFeedback.TrayMenuItem(() => System.Windows.Application.Current.MainWindow, null));

            var quitItem = new System.Windows.Forms.ToolStripMenuItem("Quit");
            // ShutdownMode is explicit, so this is the only way the menu ends the app;
            // Application_Exit cleans up after it.
            quitItem.Click += (_, _) => System.Windows.Application.Current.Shutdown();
            menu.Items.Add(quitItem);

            return menu;
        }

        /// <summary>
        /// A null error means the sign-in worked, and sync and account settings then start. Any
        /// other value is an error message that is returned for the caller to show.
        /// </summary>
        public static async Task<string> FeedbackSignInAsync(string email, string password)
        {
            var error = await MonkAuth.SignInAsync(email, password);
            if (error == null)
            {
                CloudSyncService.Start();
                AccountSettings.SyncAsync();
            }
            return error;
        }

        /// <summary>
        /// Dark palette for the feedback window; C is shorthand for an opaque RGB colour.
        /// </summary>
        public static HmTheme FeedbackTheme()
        {
            Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

            return new HmTheme
            {
                Bg = C(14, 14, 14),
                Fg = C(237, 237, 237),
                Muted = C(139, 139, 139),
                Line = C(42, 42, 42),
                FieldBg = C(24, 24, 24),
                ButtonBg = C(31, 31, 31),
                Primary = C(237, 237, 237),
                PrimaryFg = C(14, 14, 14),
                Bad = C(224, 122, 122),
                Ok = C(181, 217, 195),
                Rounded = true,
                OnHandle = Win32.UseDarkTitleBar
            };
        }

        /// <summary>
        /// Writes the current executable path under the HKCU Run key only when no value of that
        /// name exists, so an existing entry is never overwritten. A missing key or access errors
        /// leave autostart unchanged.
        /// </summary>
        private static void TryEnableRunOnStartup()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (key != null && key.GetValue("BasicTranscription_CSharp") == null)
                {
                    key.SetValue("BasicTranscription_CSharp", Environment.ProcessPath ?? "");
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites a small JSON file under the roaming AppData integrations folder on every
        /// startup. Backslashes in SavePath are doubled so the path stays a valid JSON string.
        /// </summary>
        private static void RegisterWithAsvalin(string version)
        {
            try
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Asvalin", "integrations");
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, "basictranscription.json");
                var json = $"{{\r\n  \"app\": \"BasicTranscription\",\r\n  \"icon\": \"\\uD83C\\uDF9E\",\r\n  \"savePath\": \"{ConfigManager.SavePath.Replace("\\", "\\\\")}\",\r\n  \"website\": \"https://transcription.example\",\r\n  \"version\": \"{version}\"\r\n}}";
                System.IO.File.WriteAllText(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Without highlight, the loaded app.ico is returned as it is. With highlight, the icon is
        /// drawn onto a 32×32 ARGB bitmap with a blue dot in the top-right corner. The dot is
        /// max(32 / 3, 8) = 10 px wide, placed at x = 22.
        /// </summary>
        private System.Drawing.Icon GenerateTrayIcon(bool highlight = false)
        {
            var appIcon = Win32.LoadNativeIcon(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico"), 32);
            
            if (appIcon != null)
            {
                if (!highlight)
                    return appIcon;

                // Disposes the loaded icon at the end of this block, after it has been drawn onto
                // the bitmap.
                using var disposeIcon = appIcon;
                using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var g = System.Drawing.Graphics.FromImage(bmp);
                g.Clear(System.Drawing.Color.Transparent);
                g.DrawIcon(appIcon, new System.Drawing.Rectangle(0, 0, 32, 32));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var dotBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xFF, 0x00, 0xAA, 0xFF));
                int dotSize = System.Math.Max(bmp.Width / 3, 8);
                g.FillEllipse(dotBrush, bmp.Width - dotSize, 0, dotSize, dotSize);
                // GetHicon creates an unmanaged icon handle; the clone is what gets returned, and
                // the handle is released with DestroyIcon.
                var hIcon = bmp.GetHicon();
                var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
                Win32.DestroyIcon(hIcon);
                return icon;
            }

            // If the icon cannot be loaded from app.ico, fallback to basic drawn icon.
            using var b = new System.Drawing.Bitmap(32, 32);
            using var g2 = System.Drawing.Graphics.FromImage(b);
            g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g2.Clear(System.Drawing.Color.DarkGray);
            if (highlight)
            {
                using var dotBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xFF, 0x00, 0xAA, 0xFF));
                g2.FillEllipse(dotBrush, 22, 0, 10, 10);
            }

            var hIcon2 = b.GetHicon();
            var icon2 = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon2).Clone();
            Win32.DestroyIcon(hIcon2);
            return icon2;
        }

        /// <summary>
        /// Same drawing as the highlight branch of GenerateTrayIcon, but with the given dot colour
        /// and a dot in every case; the loaded app.ico is disposed by hand.
        /// </summary>
        private System.Drawing.Icon GenerateTrayIconWithDot(System.Drawing.Color dotColor)
        {
            var appIcon = Win32.LoadNativeIcon(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico"), 32);

            if (appIcon != null)
            {
                using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var g = System.Drawing.Graphics.FromImage(bmp);
                g.Clear(System.Drawing.Color.Transparent);
                g.DrawIcon(appIcon, new System.Drawing.Rectangle(0, 0, 32, 32));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var dotBrush = new System.Drawing.SolidBrush(dotColor);
                int dotSize = System.Math.Max(bmp.Width / 3, 8);
                g.FillEllipse(dotBrush, bmp.Width - dotSize, 0, dotSize, dotSize);
                var hIcon = bmp.GetHicon();
                var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
                Win32.DestroyIcon(hIcon);
                appIcon.Dispose();
                return icon;
            }

            // Fallback to basic drawn icon.
            using var b = new System.Drawing.Bitmap(32, 32);
            using var g2 = System.Drawing.Graphics.FromImage(b);
            g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g2.Clear(System.Drawing.Color.DarkGray);
            using var fallbackDotBrush = new System.Drawing.SolidBrush(dotColor);
            g2.FillEllipse(fallbackDotBrush, 22, 0, 10, 10);

            var hIcon2 = b.GetHicon();
            var icon2 = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon2).Clone();
            Win32.DestroyIcon(hIcon2);
            return icon2;
        }

        /// <summary>
        /// Every change is queued on the dispatcher, so calls from several threads apply one after
        /// another. Each call first stops the timer of the previous status, so at most one blink or
        /// revert timer runs.
        /// </summary>
        private void SetTrayStatus(TrayStatus status)
        {
            // Serialize on the UI dispatcher: several FileSystemWatcher events for
            // the same file call in at once and fought over _trayStatus/_statusDotTimer.
            Dispatcher.BeginInvoke(() =>
            {
                _statusDotTimer?.Stop(); _statusDotTimer = null;
                _trayStatus = status;

                if (status == TrayStatus.Normal)
                {
                    // While the tips flash is in its highlighted phase, the highlighted icon stays
                    // so the flashing continues; otherwise the cached or freshly generated plain
                    // icon is shown.
                    if (notifyIcon != null)
                        notifyIcon.Icon = (trayFlashTimer?.IsEnabled == true && trayFlashState) ? highlightIcon : (normalIcon ?? GenerateTrayIcon(false));
                }
                else if (status == TrayStatus.Processing)
                {
                    // Processing blinks every 400 ms between a yellow-dot icon and the plain icon,
                    // starting with yellow.
                    var yellowIcon = GenerateTrayIconWithDot(System.Drawing.Color.FromArgb(255, 0xFF, 0xC8, 0x00));
                    var baseIcon = normalIcon ?? GenerateTrayIcon(false);
                    _statusFlashState = true;
                    if (notifyIcon != null) notifyIcon.Icon = yellowIcon;
                    _statusDotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                    _statusDotTimer.Tick += (_, _) =>
                    {
                        _statusFlashState = !_statusFlashState;
                        if (notifyIcon != null) notifyIcon.Icon = _statusFlashState ? yellowIcon : baseIcon;
                    };
                    _statusDotTimer.Start();
                }
                else if (status == TrayStatus.Done)
                {
                    // Done shows a green dot and reverts to Normal after three seconds, but only
                    // if Done is still the status when the timer fires.
                    if (notifyIcon != null) notifyIcon.Icon = GenerateTrayIconWithDot(System.Drawing.Color.FromArgb(255, 0x22, 0xC5, 0x5E));
                    _statusDotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                    _statusDotTimer.Tick += (_, _) =>
                    { _statusDotTimer?.Stop(); if (_trayStatus == TrayStatus.Done) SetTrayStatus(TrayStatus.Normal); };
                    _statusDotTimer.Start();
                }
            });
        }

        /// <summary>
        /// Shows the blue-dot icon for 150 ms, then puts back the icon that was showing before.
        /// Continuous mode calls it once per delivered chunk.
        /// </summary>
        private async void FlashTrayIconOnce()
        {
            if (notifyIcon == null) return;
            var blue = GenerateTrayIcon(true);
            var current = notifyIcon.Icon;
            notifyIcon.Icon = blue;
            await System.Threading.Tasks.Task.Delay(150);
            notifyIcon.Icon = current;
        }

        /// <summary>
        /// True while any first-run tip is open: no API key of either kind, the hotkey never used,
        /// or a file never uploaded. With a Gemini key set and the hotkey used but no upload yet,
        /// the result is true.
        /// </summary>
        public static bool HasPendingTips() =>
            (string.IsNullOrWhiteSpace(ConfigManager.WhisperApiKey) &&
             string.IsNullOrWhiteSpace(ConfigManager.GeminiApiKey)) ||
            !ConfigManager.HasUsedHotkey || !ConfigManager.HasUsedUpload;

        /// <summary>
        /// Generates and caches the plain and highlighted icons, then switches between them every
        /// second.
        /// </summary>
        private void StartTrayFlashing()
        {
            normalIcon = GenerateTrayIcon(false);
            highlightIcon = GenerateTrayIcon(true);
            trayFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            trayFlashTimer.Tick += (_, _) =>
            {
                trayFlashState = !trayFlashState;
                if (notifyIcon != null) notifyIcon.Icon = trayFlashState ? highlightIcon : normalIcon;
            };
            trayFlashTimer.Start();
        }

        /// <summary>
        /// Stops the flashing and shows the plain icon; the cached icons stay for SetTrayStatus.
        /// </summary>
        public void StopTrayFlashing()
        {
            trayFlashTimer?.Stop();
            trayFlashTimer = null;
            if (notifyIcon != null && normalIcon != null) notifyIcon.Icon = normalIcon;
        }

        /// <summary>
        /// Reads the four hotkey settings from config. An unparsable string leaves the field at
        /// None, as described at the field defaults.
        /// </summary>
        private void ParseHotkeyConfig()
        {
            Enum.TryParse(ConfigManager.HotkeyKey, out configuredKey);
            Enum.TryParse(ConfigManager.HotkeyModifiers, out configuredModifiers);
            Enum.TryParse(ConfigManager.EditorHotkeyKey, out configuredEditorKey);
            Enum.TryParse(ConfigManager.EditorHotkeyModifiers, out configuredEditorModifiers);
        }

        /// <summary>
        /// A configurable hotkey is registered only when it has a modifier. A registration failure,
        /// for example a chord already taken by another program, is reported in a message box and
        /// the app carries on without that hotkey.
        /// </summary>
        private void RegisterHotkeys()
        {
            if (configuredModifiers != System.Windows.Input.ModifierKeys.None)
            {
                try
                {
                    HotkeyManager.Current.AddOrReplace("Transcription", configuredKey, configuredModifiers, OnHotkeyPressed);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        "Failed to register recording hotkey: " + ex.Message + "\n\nThe hotkey might be in use by another application.",
                        "Hotkey Registration", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (configuredEditorModifiers != System.Windows.Input.ModifierKeys.None)
            {
                try
                {
                    HotkeyManager.Current.AddOrReplace("FullscreenEditor", configuredEditorKey, configuredEditorModifiers, true, OnEditorHotkeyPressed);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        "Failed to register editor hotkey: " + ex.Message + "\n\nThe hotkey might be in use by another application.",
                        "Hotkey Registration", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            try
            {
                // New HyperPin note on Win+N, falling back to Ctrl+Alt+N. If both fail, no message
                // is shown.
                HotkeyManager.Current.AddOrReplace("HyperPinNew", Key.N, ModifierKeys.Windows, OnHyperPinHotkey);
            }
            catch
            {
                try { HotkeyManager.Current.AddOrReplace("HyperPinNew", Key.N, ModifierKeys.Control | ModifierKeys.Alt, OnHyperPinHotkey); } catch { }
            }
        }

        private void OnHyperPinHotkey(object? sender, HotkeyEventArgs e)
        {
            HyperPinService.EnsureCreated().CreateNewHyperPinNote();
            e.Handled = true;
        }

        /// <summary>
        /// Removes only the two configurable hotkeys before registering them again from config. The
        /// HyperPin hotkey stays as it is.
        /// </summary>
        public void ReRegisterHotkey()
        {
            try { HotkeyManager.Current.Remove("Transcription"); } catch { }
            try { HotkeyManager.Current.Remove("FullscreenEditor"); } catch { }

            ParseHotkeyConfig();
            RegisterHotkeys();
        }

        /// <summary>
        /// Only starts a recording. The recording stops when KeyReleaseTimer_Tick sees the key go
        /// up, which gives push-to-talk. Key repeats while held find isRecording set and do
        /// nothing, and the hotkey is ignored during continuous mode.
        /// </summary>
        private void OnHotkeyPressed(object? sender, HotkeyEventArgs e)
        {
            e.Handled = true;
            if (_isContinuousMode) return;
            if (!isRecording)
            {
                StartRecording();
            }
        }

        /// <summary>
        /// Marks the hotkey handled, then toggles the editor only on a press that HeldKeyGate
        /// accepts.
        /// </summary>
        private void OnEditorHotkeyPressed(object? sender, HotkeyEventArgs e)
        {
            e.Handled = true;

            // A held chord sends more than one WM_HOTKEY, and one per
            // notification is how the editor got shown and immediately hidden
            // again.
            _editorKeyGate ??= new HeldKeyGate(
                () => KeyInterop.VirtualKeyFromKey(configuredEditorKey));
            if (!_editorKeyGate.TryPress()) return;

            ToggleFullscreenEditor();
        }

        /// <summary>
        /// Reads the physical state of the main key through the high bit of GetAsyncKeyState; the
        /// modifiers are not checked. A single down reading resets the streak, so the readings up,
        /// up, down, up give a streak of 1, and four up readings in a row stop the recording.
        /// </summary>
        private void KeyReleaseTimer_Tick(object? sender, EventArgs e)
        {
            bool isPhysicallyDown = (Win32.GetAsyncKeyState(KeyInterop.VirtualKeyFromKey(configuredKey)) & 0x8000) != 0;

            if (isPhysicallyDown)
            {
                _keyUpStreak = 0;
                return;
            }

            _keyUpStreak++;
            if (_keyUpStreak >= 4 && isRecording)
            {
                keyReleaseTimer?.Stop();
                _keyUpStreak = 0;
                StopRecordingAndTranscribe();
            }
        }

        /// <summary>
        /// VK 0x11 is Ctrl. While Ctrl is held, keys 0x08 to 0x8F are scanned, skipping Shift,
        /// Ctrl, Alt and both Win keys. Any other key down marks the press as a shortcut such as
        /// Ctrl+C, not a tap. Mouse buttons sit below 0x08, so clicking while holding Ctrl still
        /// counts as a tap.
        /// </summary>
        private void CtrlDoubleTapDetectionTick(object? sender, EventArgs e)
        {
            bool ctrlDown = (Win32.GetAsyncKeyState(0x11) & 0x8000) != 0;
            // On the press edge, the shortcut flag from the previous press is cleared.
            if (!_prevCtrlDown && ctrlDown) _ctrlTapOtherKeyPressed = false;

            if (ctrlDown && _prevCtrlDown && !_ctrlTapOtherKeyPressed)
            {
                for (int vk = 0x08; vk < 0x90; vk++)
                {
                    if (vk == 0x10 || vk == 0x11 || vk == 0x12 || vk == 0x5B || vk == 0x5C) continue;
                    if ((Win32.GetAsyncKeyState(vk) & 0x8000) != 0)
                    {
                        _ctrlTapOtherKeyPressed = true;
                        break;
                    }
                }
            }

            // On release, a clean tap adds to the count and restarts the 350 ms finalize timer; a
            // shortcut press clears the count and cancels the pending finalize.
            if (_prevCtrlDown && !ctrlDown)
            {
                if (!_ctrlTapOtherKeyPressed)
                {
                    _ctrlTapCount++;
                    if (ctrlTapFinalizeTimer != null)
                    {
                        ctrlTapFinalizeTimer.Stop();
                        ctrlTapFinalizeTimer.Start();
                    }
                }
                else
                {
                    _ctrlTapCount = 0;
                    ctrlTapFinalizeTimer?.Stop();
                }
            }
            _prevCtrlDown = ctrlDown;
        }

        /// <summary>
        /// Acts only on exactly two or three taps. One tap, or four or more, is dropped, and the
        /// count restarts from zero.
        /// </summary>
        private void CtrlTapFinalizeTimer_Tick(object? sender, EventArgs e)
        {
            ctrlTapFinalizeTimer!.Stop();
            int taps = _ctrlTapCount;
            _ctrlTapCount = 0;
            if (taps == 2) OnCtrlDoubleTap();
            else if (taps == 3) OnCtrlTripleTap();
        }

        /// <summary>
        /// The first double tap starts a toggle recording, which keyReleaseTimer does not watch. A
        /// second double tap stops it, but only when toggle mode started it; a hold recording
        /// ignores double taps.
        /// </summary>
        private void OnCtrlDoubleTap()
        {
            if (_isContinuousMode) return;
            if (!isRecording)
            {
                _isToggleMode = true;
                StartRecording();
            }
            else if (_isToggleMode)
            {
                keyReleaseTimer?.Stop();
                StopRecordingAndTranscribe();
            }
        }

        /// <summary>
        /// A triple tap turns continuous mode off, or on when no other recording is running.
        /// </summary>
        private void OnCtrlTripleTap()
        {
            if (_isContinuousMode) StopContinuousMode();
            else if (!isRecording) StartContinuousMode();
        }

        /// <summary>
        /// The paste target is captured once for the whole session. The session file is named after
        /// the Unix time in milliseconds; if the folder cannot be created, no file is written. The
        /// OBSService start runs on the thread pool, and the watcher is told the session has
        /// already ended when the start failed or the recording is not owned by the app.
        /// </summary>
        private void StartContinuousMode()
        {
            _isContinuousMode = true;
            _vadProcessingChunk = false;
            targetWindowHandle = Win32.GetForegroundWindow();
            try
            {
                var sessionDir = ConfigManager.SavePath;
                System.IO.Directory.CreateDirectory(sessionDir);
                _continuousSessionFile = System.IO.Path.Combine(sessionDir, $"LiveSession-{DateTimeOffset.Now.ToUnixTimeMilliseconds()}.txt");
            }
            catch { _continuousSessionFile = null; }

            recordingOverlay = new RecordingOverlay();
            // Closing the overlay ends the whole continuous session.
            recordingOverlay.CloseRequested += (_, _) =>
                Dispatcher.BeginInvoke(StopContinuousMode);
            recordingOverlay.Show();
            recordingOverlay.SetContinuousMode();
            _ = Task.Run(async () =>
            {
                _videoWatcher?.NotifyObsSessionStart();
                var err = await OBSService.StartRecordAsync();
                if (err != null || !OBSService.RecordingOwnedByApp)
                    _videoWatcher?.NotifyObsSessionEnd();
            });
            StartContinuousChunk();
        }

        /// <summary>
        /// Ends the session at once: the audio of the current chunk is stopped and dropped, the
        /// overlay closes, the paste target is forgotten, and the OBSService recording is stopped
        /// on the thread pool.
        /// </summary>
        private void StopContinuousMode()
        {
            _isContinuousMode = false;
            _vadProcessingChunk = false;
            _continuousSessionFile = null;
            if (recorder != null)
            {
                try { recorder.Stop(); } catch { }
                recorder.Dispose();
                recorder = null;
            }
            recordingOverlay?.Close();
            recordingOverlay = null;
            _ = Task.Run(async () =>
            {
                await OBSService.StopRecordAsync();
                _videoWatcher?.NotifyObsSessionEnd();
            });
            targetWindowHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Each chunk gets a new recorder and clean detector counters. Level events drive both the
        /// meter and the detector. If the device cannot be opened, the mode ends and an error
        /// balloon is shown.
        /// </summary>
        private void StartContinuousChunk()
        {
            if (!_isContinuousMode) return;
            _vadSpeechFrames = 0;
            _vadSilenceFrames = 0;
            _vadHadSpeech = false;
            recorder = new AudioRecorder();
            recorder.AudioLevelChanged += (_, level) =>
            {
                recordingOverlay?.UpdateAudioLevel(level);
                OnContinuousModeAudioLevel(level);
            };
            // Only the exact config value "System" selects system audio; any other value uses the
            // microphone.
            AudioSource source = ConfigManager.AudioSource == "System" ? AudioSource.System : AudioSource.Microphone;
            try { recorder.Start(source); }
            catch (Exception ex)
            {
                try { recorder?.Dispose(); } catch { }
                recorder = null;
                StopContinuousMode();
                notifyIcon?.ShowBalloonTip(4000, "Live Transcription Error",
                    "Could not open audio device: " + ex.Message,
                    System.Windows.Forms.ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// A level above 0.01 counts as speech. Speech is confirmed after 3 loud frames in a row,
        /// which switches the overlay to speaking. After that, 24 quiet frames in a row end the
        /// chunk, and any loud frame resets the quiet count. Quiet frames before speech is
        /// confirmed count nothing, so a silent stretch never sends a chunk.
        /// </summary>
        private void OnContinuousModeAudioLevel(float level)
        {
            if (!_isContinuousMode || _vadProcessingChunk) return;
            const float threshold = 0.01f;
            const int speechOn = 3;
            const int silenceFrames = 24; // silent frames that end a chunk
            if (level > threshold)
            {
                _vadSilenceFrames = 0;
                _vadSpeechFrames++;
                if (!_vadHadSpeech && _vadSpeechFrames >= speechOn)
                {
                    _vadHadSpeech = true;
                    Dispatcher.BeginInvoke(() => recordingOverlay?.SetContinuousSpeaking());
                }
            }
            else
            {
                _vadSpeechFrames = 0;
                if (_vadHadSpeech)
                {
                    _vadSilenceFrames++;
                    if (_vadSilenceFrames >= silenceFrames)
                    {
                        _vadSilenceFrames = 0;
                        _vadHadSpeech = false;
                        // The flag is set before the hand-off is queued, so level events that are
                        // still arriving cannot queue a second one.
                        _vadProcessingChunk = true;
                        Dispatcher.BeginInvoke(ProcessContinuousChunkAsync);
                    }
                }
            }
        }

        /// <summary>
        /// Stops and disposes this chunk's recorder. Chunks under MinAudioBytes are skipped; the
        /// rest are transcribed and stripped of silence placeholders. Text that is still wanted
        /// goes to the session file and then to the editor or the target window. The next chunk
        /// starts at the end if the mode is still on.
        /// </summary>
        private async void ProcessContinuousChunkAsync()
        {
            if (!_isContinuousMode || recorder == null) { _vadProcessingChunk = false; return; }
            var chunkAudio = recorder.Stop();
            recorder.Dispose();
            recorder = null;
            recordingOverlay?.SetContinuousProcessing();
            recordingOverlay?.UpdateAudioLevel(0);
            LogContinuous($"=== chunk start: bytes={chunkAudio.Length}, min={AudioRecorder.MinAudioBytes}");
            // Too-short chunks are never sent for transcription; the balloon only reports the
            // skip.
            if (chunkAudio.Length < AudioRecorder.MinAudioBytes)
            {
                LogContinuous("SKIPPED: under min audio bytes");
                notifyIcon?.ShowBalloonTip(1500, "Live", "Chunk too short — skipped.", System.Windows.Forms.ToolTipIcon.None);
            }
            else if (_isContinuousMode)
            {
                try
                {
                    var raw = await TranscriptionServiceFactory.Create().TranscribeAsync(chunkAudio);
                    var transcript = Utilities.StripSilencePlaceholders(raw);
                    LogContinuous($"transcript: \"{(transcript.Length > 60 ? transcript.Substring(0,60) + "..." : transcript)}\"");
                    if (string.IsNullOrWhiteSpace(transcript))
                    {
                        LogContinuous("SKIPPED: empty transcript after silence-strip");
                        notifyIcon?.ShowBalloonTip(1500, "Live", "Empty transcript.", System.Windows.Forms.ToolTipIcon.None);
                    }
                    else if (_isContinuousMode)  // user might have stopped mid-transcription
                    {
                        if (_continuousSessionFile != null)
                        {
                            // Each transcript is appended with a trailing space so that chunks
                            // read as running text in the session file.
                            try { await System.IO.File.AppendAllTextAsync(_continuousSessionFile, transcript + " "); }
                            catch (Exception fe) { LogContinuous($"session-file append failed: {fe.Message}"); }
                        }
                        // While the editor is really on screen, text goes into it at the cursor,
                        // ahead of any external window.
                        if (EditorOnScreen)
                        {
                            LogContinuous("dest: fullscreen editor");
                            fullscreenEditor!.InsertTextAtCursor(transcript + " ");
                        }
                        else
                        {
                            var pasteText = transcript + " ";
                            nint pasteTarget = targetWindowHandle;
                            LogContinuous($"target captured: {pasteTarget}, isOwn={IsOwnWindow(pasteTarget)}, visible={(pasteTarget != IntPtr.Zero && Win32.IsWindowVisible(pasteTarget))}");
                            // The target from the session start is replaced by the current
                            // foreground window when it is gone, hidden, or one of this app's own
                            // windows.
                            if (pasteTarget == IntPtr.Zero || IsOwnWindow(pasteTarget) || !Win32.IsWindowVisible(pasteTarget))
                            {
                                pasteTarget = Win32.GetForegroundWindow();
                                LogContinuous($"fallback to foreground: {pasteTarget}, isOwn={IsOwnWindow(pasteTarget)}");
                            }
                            try
                            {
                                // The clipboard gets the text as well, so it can still be pasted
                                // by hand if typing does not reach the window.
                                Win32.SetClipboardWithRetry(pasteText);
                                LogContinuous("clipboard set OK");
                            }
                            catch (Exception ce) { LogContinuous($"clipboard set FAILED: {ce.Message}"); }
                            if (pasteTarget != IntPtr.Zero && !IsOwnWindow(pasteTarget))
                            {
                                // The window is brought to the front, with 100 ms to settle, and
                                // modifiers still held from the tap gesture are released before
                                // typing. The characters are typed with SendInput on a thread-pool
                                // thread instead of Ctrl+V.
                                Win32.ForceForeground(pasteTarget);
                                await Task.Delay(100);
                                Win32.ReleaseStuckModifiers();
                                await Task.Delay(20);
                                LogContinuous("typing chars via SendInput…");
                                await Task.Run(() => Win32.TypeUnicodeText(pasteText));
                                LogContinuous("typing done");
                                // The window that received text becomes the target for the next
                                // chunk.
                                targetWindowHandle = pasteTarget;
                                notifyIcon?.ShowBalloonTip(1500, "Live", $"Pasted: {(transcript.Length > 40 ? transcript.Substring(0,40) + "..." : transcript)}", System.Windows.Forms.ToolTipIcon.Info);
                            }
                            else
                            {
                                LogContinuous("no valid target — clipboard only");
                                notifyIcon?.ShowBalloonTip(1500, "Live", "Text in clipboard (no target). Press Ctrl+V manually.", System.Windows.Forms.ToolTipIcon.Warning);
                            }
                        }
                        FlashTrayIconOnce();
                    }
                }
                catch (Exception ex)
                {
                    LogContinuous($"EXCEPTION: {ex}");
                    // Errors whose message mentions short audio are logged but get no balloon.
                    if (!ex.Message.Contains("too short", StringComparison.OrdinalIgnoreCase) &&
                        !ex.Message.Contains("Minimum audio length", StringComparison.OrdinalIgnoreCase))
                        notifyIcon?.ShowBalloonTip(3000, "Transcription Error", ex.Message, System.Windows.Forms.ToolTipIcon.Error);
                }
            }
            // The next recorder starts before the flag is cleared, so level events belong to the
            // new chunk with freshly reset counters.
            if (_isContinuousMode)
            {
                recordingOverlay?.SetContinuousMode();
                StartContinuousChunk();
            }
            _vadProcessingChunk = false;
        }
        
        private void ToggleRecording()
        {
            if (isRecording)
            {
                StopRecordingAndTranscribe();
            }
            else
            {
                StartRecording();
            }
        }

        /// <summary>
        /// async void: errors are caught below and written to the crash log. isRecording is set
        /// before the first await, so a second trigger during the selection capture returns at
        /// once. The mouse chord passes 0 instead of the hotkey's virtual key to the selection
        /// capture.
        /// </summary>
        private async void StartRecording(bool mouseTriggered = false)
        {
            if (isRecording) return;
            isRecording = true;

            SetTrayStatus(TrayStatus.Normal);

            try
            {
                // Only an editor that is both visible and active counts as the target.
                _recordingTargetIsEditor = fullscreenEditor != null &&
                    fullscreenEditor.IsVisible && fullscreenEditor.IsActive;
                targetWindowHandle = Win32.GetForegroundWindow();

                capturedSelection = await SelectionHelper.CaptureSelectionAsync(
                    mouseTriggered ? 0 : KeyInterop.VirtualKeyFromKey(configuredKey));

                paster.Reset();
                recorder = new AudioRecorder();
                recordingOverlay = new RecordingOverlay();

                recorder.AudioLevelChanged += (_, level) =>
                {
                    recordingOverlay?.UpdateAudioLevel(level);
                };

                // Any session left from an earlier recording is disposed first. TryStart may
                // return null; the recording then runs without live text, and the stop path uses
                // the saved audio.
                _live?.Dispose();
                _live = LiveSession.TryStart();
                // Captured in locals, so callbacks that fire later reach this recording's pill and
                // session even after the fields have moved on to another recording.
                var pill = recordingOverlay;
                var session = _live;
                if (session != null)
                {
                    // The recorder's PCM feeds the live session. Text and engine changes come back
                    // through the dispatcher to the pill.
                    recorder.PcmAvailable += session.Feed;
                    session.TextChanged += (text) =>
                        Dispatcher.BeginInvoke(() => pill.SetLiveText(text));
                    session.EngineChanged += () =>
                        Dispatcher.BeginInvoke(() => ShowNoticeOnPill(pill, session));
                }
                // Recorded as the visible pill, so CloudNotice changes can refresh its notice
                // slot.
                _pill = pill;
                _pillSession = session;
                ShowNoticeOnPill(pill, session);
                pill.ActionRequested += a => OnPillAction(pill, session, a);

                // Reaching the overlay's duration limit stops the recording just as a key release
                // would.
                recordingOverlay.MaxDurationReached += (_, _) =>
                {
                    Dispatcher.BeginInvoke(StopRecordingAndTranscribe);
                };
                // Acts only while this overlay is still the current recording's, so closing an
                // overlay left over from an earlier recording does not stop a newer one.
                recordingOverlay.CloseRequested += (_, _) =>
                {
                    if (ReferenceEquals(recordingOverlay, pill))
                        Dispatcher.BeginInvoke(StopRecordingAndTranscribe);
                };
                recordingOverlay.Show();

                // With a selection, the pill switches to prompt mode, and the editor keeps its
                // selection highlighted while it loses focus.
                if (!string.IsNullOrWhiteSpace(capturedSelection))
                {
                    recordingOverlay.SetPromptMode();
                    if (fullscreenEditor != null && fullscreenEditor.IsVisible)
                    {
                        fullscreenEditor.EnableInactiveSelectionHighlight();
                    }
                }
                else
                {
                    recordingOverlay.SetRecordingMode();
                }

                AudioSource source = ConfigManager.AudioSource == "System" ? AudioSource.System : AudioSource.Microphone;
                recorder.Start(source);

                // Only a keyboard hold recording is ended by polling the key. Toggle and mouse
                // recordings end by a double tap, a chord release or the overlay.
                _keyUpStreak = 0;
                if (!_isToggleMode && !mouseTriggered)
                {
                    keyReleaseTimer?.Start();
                }
                // A chord released during the selection capture found no recorder to stop, so
                // the recording ends here instead.
                if (mouseTriggered && !_mouseChordActive) { StopRecordingAndTranscribe(); return; }

                // Starts the OBSService recording in the background, the same way as in
                // StartContinuousMode.
                _ = Task.Run(async () =>
                {
                    _videoWatcher?.NotifyObsSessionStart();
                    var err = await OBSService.StartRecordAsync();
                    if (err != null || !OBSService.RecordingOwnedByApp)
                        _videoWatcher?.NotifyObsSessionEnd();
                });
            }
            catch (Exception ex)
            {
                // Undoes everything the failed start set up, so the next trigger starts from a
                // clean state.
                isRecording = false;
                capturedSelection = null;
                targetWindowHandle = IntPtr.Zero;
                _recordingTargetIsEditor = false;
                recorder?.Dispose(); // the device may have failed to open, so it is released here
                recorder = null;
                _live?.Dispose();
                _live = null;
                recordingOverlay?.Close();
                recordingOverlay = null;
                _pill = null;
                _pillSession = null;
                File.AppendAllText(CrashLogPath, $"StartRecording error: {ex}\n");
            }
        }

        /// <summary>
        /// True when the provider is set to local Whisper, or when the cloud refused and the local
        /// model is already downloaded.
        /// </summary>
        private static bool TranscribesOffline() =>
            ConfigManager.ApiProvider == "LocalWhisper" ||
            (CloudStatus.IsRefused &&
             LocalWhisperTranscriptionService.IsModelDownloaded);

        /// <summary>
        /// Any provider other than "Gemini" is labelled OpenAI when not offline.
        /// </summary>
        private static string EngineLabel(bool offline) =>
            offline ? "Offline" : ConfigManager.ApiProvider == "Gemini" ? "Gemini" : "OpenAI";

        /* The engine name is kept out of the pill; its slot shows the current
            cloud notice, if there is one. */
        private static void ShowNoticeOnPill(RecordingOverlay pill, LiveSession? session)
        {
            // The session parameter is not read; the pill always hides the engine and shows the
            // current notice, or null when there is none.
            pill.HideEngine();
            pill.SetNotice(CloudNotice.Current());
        }

        private void OnPillAction(RecordingOverlay pill, LiveSession? session, string action)
        {
            // Runs the notice action the pill asked for, then redraws the pill with whatever
            // notice is current afterwards.
            CloudNotice.Run(action);
            ShowNoticeOnPill(pill, session);
        }

        // The pill closes as the key goes up; decoding, pasting and the
        // transcript card follow once the recording is saved.
        private async void StopRecordingAndTranscribe()
        {
            // Also returns when no recorder exists, for example when a chord was released before
            // StartRecording created one.
            if (!isRecording || recorder == null) return;
            isRecording = false;
            keyReleaseTimer?.Stop();

            // Stop returns the whole recording as bytes; the recorder object is disposed only
            // after the file has been saved.
            var audioData = recorder.Stop();
            _ = Task.Run(async () =>
            {
                await OBSService.StopRecordAsync();
                _videoWatcher?.NotifyObsSessionEnd();
            });
            var session = _live;
            _live = null;
            RecordingOverlay? overlay = recordingOverlay;
            recordingOverlay = null;
            // The pill closes as soon as the recording stops, before transcription. ClosePill can
            // be called again later; after the first call it does nothing.
            ClosePill();
            var selectedText = capturedSelection;
            var selectTarget = targetWindowHandle;
            var selectTargetIsEditor = _recordingTargetIsEditor;
            capturedSelection = null;
            targetWindowHandle = IntPtr.Zero;
            _recordingTargetIsEditor = false;
            _isToggleMode = false;
            // Time since release. A paste is abandoned when more than three seconds have passed
            // and focus has moved away.
            var released = Stopwatch.StartNew();

            // Audio shorter than MinAudioBytes is dropped without a file, a transcript or a
            // balloon.
            if (audioData.Length < AudioRecorder.MinAudioBytes)
            {
                session?.Dispose();
                ClosePill();
                recorder.Dispose();
                recorder = null;
                SetTrayStatus(TrayStatus.Normal);
                return;
            }

            string filePath;
            try
            {
                // SaveToFile returns the path. The transcript file later takes the same name with
                // a .txt extension.
                filePath = recorder.SaveToFile(audioData);
            }
            catch (Exception ex)
            {
                session?.Dispose();
                ClosePill();
                recorder.Dispose();
                recorder = null;
                SetTrayStatus(TrayStatus.Normal);
                notifyIcon?.ShowBalloonTip(4000, "Save Failed", ex.Message, System.Windows.Forms.ToolTipIcon.Error);
                return;
            }
            recorder.Dispose();
            recorder = null;

            SetTrayStatus(TrayStatus.Processing);

            // The first hotkey recording completes a tip; the flashing stops once no other tip is
            // open.
            if (!ConfigManager.HasUsedHotkey)
            {
                ConfigManager.HasUsedHotkey = true;
                ConfigManager.Save();
                if (!HasPendingTips()) StopTrayFlashing();
            }

            try
            {
                try
                {
                    string? text = null;
                    bool accepted = false;
                    bool offline = false;
                    // FinishAsync returns null when the live session has no result, and an
                    // exception counts the same way after it is logged. The log turns bytes into
                    // seconds at 32,000 bytes per second, so 96,000 bytes reads 3.0 s.
                    if (session != null)
                    {
                        var took = Stopwatch.StartNew();
                        try { text = await session.FinishAsync(); }
                        catch (Exception ex) { LogLive($"finish threw: {ex.Message}"); }
                        LogLive($"{session.EngineName}: {(text != null ? $"{text.Length} chars" : "no result, using the recording")} {took.ElapsedMilliseconds} ms after release, {audioData.Length / 32000.0:F1} s of audio");
                        offline = session.IsOffline;
                        session.Dispose();
                    }
                    // accepted means the live session produced the text; its own IsOffline value
                    // then decides the engine label.
                    accepted = text != null;

                    ClosePill();

                    // The decoder takes the file instead when the live session
                    // gave nothing back.
                    if (text == null)
                    {
                        // When the live session gave nothing: recordings longer than five minutes
                        // go through the saved file, and shorter ones are sent from memory.
                        text = audioData.Length > FileTranscriptionThresholdBytes
                            ? await new FileTranscriptionService().TranscribeFileAsync(filePath)
                            : await TranscriptionServiceFactory.Create().TranscribeAsync(audioData);
                    }

                    var transcript = Utilities.StripSilencePlaceholders(text);
                    // Who produced the text, judged on what came back rather than on
                    // what was chosen.
                    var engine = EngineLabel(accepted ? offline : TranscribesOffline());

                    if (!string.IsNullOrWhiteSpace(transcript))
                    {
                        // Voice commands are only looked for when text was selected. Without a
                        // selection, every transcript is dictation.
                        var voiceCommand = string.IsNullOrWhiteSpace(selectedText)
                            ? VoiceCommand.None
                            : DetectVoiceCommand(transcript);

                        switch (voiceCommand)
                        {
                            // Copy puts the selected text, not the transcript, on the clipboard.
                            case VoiceCommand.Copy:
                                Win32.SetClipboardWithRetry(selectedText!);
                                SetTrayStatus(TrayStatus.Done);
                                notifyIcon?.ShowBalloonTip(1500, "", "Copied", System.Windows.Forms.ToolTipIcon.None);
                                break;
                            case VoiceCommand.Read:
                                await SpeakTextAsync(selectedText!);
                                SetTrayStatus(TrayStatus.Done);
                                break;
                            // The selection is summarised by the LLM and read aloud. A failure
                            // shows a warning and resets the tray.
                            case VoiceCommand.SummarizeAndRead:
                                try
                                {
                                    var summary = await llmService.ProcessPromptAsync(
                                        selectedText!, "Summarize this concisely in a few sentences");
                                    await SpeakTextAsync(summary);
                                    SetTrayStatus(TrayStatus.Done);
                                }
                                catch (Exception ex)
                                {
                                    notifyIcon?.ShowBalloonTip(3000, "Processing Error", ex.Message, System.Windows.Forms.ToolTipIcon.Warning);
                                    SetTrayStatus(TrayStatus.Normal);
                                }
                                break;
                            // With a selection, the transcript becomes the instruction for the
                            // LLM. If that call fails, the raw transcript is used and usedPrompt
                            // stays false.
                            default:
                                {
                                    string finalText = transcript;
                                    bool usedPrompt = false;

                                    if (!string.IsNullOrWhiteSpace(selectedText))
                                    {
                                        try
                                        {
                                            finalText = await llmService.ProcessPromptAsync(selectedText, transcript);
                                            usedPrompt = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            notifyIcon?.ShowBalloonTip(3000, "Processing Error", ex.Message, System.Windows.Forms.ToolTipIcon.Warning);
                                        }
                                    }

                                    // Markdown is stripped only from LLM output sent outside the
                                    // editor; the editor receives the markdown itself through
                                    // InsertMarkdownAtCursor.
                                    var pasteBack = usedPrompt ? MarkdownParser.StripMarkdown(finalText) : finalText;

                                    // The editor was the target when recording began, so it is
                                    // shown, maximised and activated again even if it was hidden
                                    // meanwhile.
                                    if (selectTargetIsEditor && fullscreenEditor != null)
                                    {
                                        if (!fullscreenEditor.IsVisible)
                                        {
                                            EditorUsesGraphicsCard();
                                            fullscreenEditor.Show();
                                            fullscreenEditor.WindowState = System.Windows.WindowState.Maximized;
                                        }
                                        fullscreenEditor.Activate();
                                        if (usedPrompt) fullscreenEditor.InsertMarkdownAtCursor(finalText);
                                        else fullscreenEditor.InsertTextAtCursor(finalText);
                                    }
                                    else if (fullscreenEditor != null && fullscreenEditor.IsVisible && fullscreenEditor.IsActive)
                                    {
                                        if (usedPrompt) fullscreenEditor.InsertMarkdownAtCursor(finalText);
                                        else fullscreenEditor.InsertTextAtCursor(finalText);
                                    }
                                    else
                                    {
                                        // The captured window falls back to the current foreground
                                        // window. If the transcript arrives five seconds after
                                        // release and another window is in front by then, the
                                        // paste is dropped and the text goes only to the
                                        // clipboard.
                                        nint pasteTarget = selectTarget;
                                        if (pasteTarget == IntPtr.Zero || IsOwnWindow(pasteTarget) ||
                                            !Win32.IsWindowVisible(pasteTarget))
                                        {
                                            pasteTarget = Win32.GetForegroundWindow();
                                        }
                                        bool abortPaste = released.Elapsed > TimeSpan.FromSeconds(3) &&
                                                          Win32.GetForegroundWindow() != pasteTarget;
                                        if (pasteTarget != IntPtr.Zero && !IsOwnWindow(pasteTarget) && !abortPaste)
                                        {
                                            // The window is brought forward and then given 200 ms,
                                            // the clipboard is set, then 100 ms, stuck modifiers
                                            // are released, then 30 ms, and Ctrl+V is sent.
                                            Win32.ForceForeground(pasteTarget);
                                            await Task.Delay(200);
                                            Win32.SetClipboardWithRetry(pasteBack);
                                            await Task.Delay(100);
                                            Win32.ReleaseStuckModifiers();
                                            await Task.Delay(30);
                                            Win32.SendCtrlV();
                                        }
                                        else
                                        {
                                            Win32.SetClipboardWithRetry(pasteBack);
                                            // After an abandoned paste with transcript cards on,
                                            // the card shows the text, so no balloon is needed.
                                            if (!abortPaste || !ConfigManager.TranscriptCardsEnabled)
                                            {
                                                notifyIcon?.ShowBalloonTip(2500, "Text copied",
                                                    abortPaste
                                                        ? "The text is in your clipboard."
                                                        : "No paste target found — text is in your clipboard.",
                                                    System.Windows.Forms.ToolTipIcon.Info);
                                            }
                                        }
                                    }

                                    SetTrayStatus(TrayStatus.Done);
                                    // Either the text appears on a transcript card labelled with
                                    // its engine, or a short balloon confirms the paste.
                                    if (ConfigManager.TranscriptCardsEnabled)
                                    {
                                        TranscriptCards.Add(pasteBack, engine);
                                    }
                                    else
                                    {
                                        notifyIcon?.ShowBalloonTip(1500, "", usedPrompt ? "Prompt applied" : "Text pasted",
                                            System.Windows.Forms.ToolTipIcon.None);
                                    }
                                }
                                break;
                        }

                        // The .txt file holds the transcript as spoken, not the LLM result; sync
                        // is then told that local notes changed.
                        await File.WriteAllTextAsync(Path.ChangeExtension(filePath, ".txt"), transcript);
                        CloudSyncService.NotifyLocalChanged();
                    }
                    else
                    {
                        // A blank transcript still leaves a .txt file, marked as having no speech.
                        await File.WriteAllTextAsync(Path.ChangeExtension(filePath, ".txt"), "[No speech detected]");
                        CloudSyncService.NotifyLocalChanged();
                        SetTrayStatus(TrayStatus.Normal);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is written into the .txt file beside the recording. Errors about
                    // short audio get no balloon.
                    SetTrayStatus(TrayStatus.Normal);
                    try
                    {
                        await File.WriteAllTextAsync(Path.ChangeExtension(filePath, ".txt"),
                            $"[Transcription failed: {ex.Message}]");
                    }
                    catch { }
                    if (!ex.Message.Contains("too short", StringComparison.OrdinalIgnoreCase) &&
                        !ex.Message.Contains("Minimum audio length", StringComparison.OrdinalIgnoreCase))
                        notifyIcon?.ShowBalloonTip(3000, "Transcription Error", ex.Message, System.Windows.Forms.ToolTipIcon.Error);
                }
            }
            finally
            {
                // Makes sure the pill is closed on every path, including exceptions.
                ClosePill();
            }

            // Safe to call more than once: the overlay is nulled after the first close. _pill is
            // cleared only if this overlay is still the visible pill.
            void ClosePill()
            {
                if (overlay != null && ReferenceEquals(overlay, _pill))
                {
                    _pill = null;
                    _pillSession = null;
                }
                overlay?.Close();
                overlay = null;
            }
        }

        /// <summary>
        /// Only the left button opens the tray window; the right button is left to the context
        /// menu.
        /// </summary>
        private void NotifyIcon_MouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            Dispatcher.BeginInvoke(() => ShowTrayWindow(false));
        }

        /// <summary>
        /// Opens the tray window and its file picker, queued on the dispatcher.
        /// </summary>
        internal void AttachFileToTranscribe()
        {
            Dispatcher.BeginInvoke(() => ShowTrayWindow(pickFiles: true));
        }

        /// <summary>
        /// Reuses the open tray window or builds a new one. Opening it stops the tips flashing.
        /// Failures are logged, not shown.
        /// </summary>
        private void ShowTrayWindow(bool pickFiles)
        {
            try
            {
                if (trayWindow == null)
                {
                    trayWindow = new TrayWindow();
                    trayWindow.Closed += (_, _) => trayWindow = null;
                }
                StopTrayFlashing();
                trayWindow.ShowAtCursor();
                if (pickFiles) trayWindow.PickAudioFiles();
            }
            catch (Exception ex)
            {
                File.AppendAllText(CrashLogPath, $"TrayWindow error: {ex}\n");
            }
        }

        /// <summary>
        /// Each call opens a separate settings window.
        /// </summary>
        private void OpenSettings()
        {
            var settingsWindow = new SettingsWindow();
            settingsWindow.Show();
        }

        /// <summary>
        /// A visible editor counts as on screen only when it is not being drawn off screen.
        /// </summary>
        private bool EditorOnScreen => fullscreenEditor is { IsVisible: true } && !_editorPrebuilding;

        /// <summary>
        /// Creating the window switches rendering to the graphics card first, because a new editor
        /// is about to be shown.
        /// </summary>
        private MainWindow EnsureEditor()
        {
            if (fullscreenEditor != null) return fullscreenEditor;
            EditorUsesGraphicsCard();
            // A new Window can take Application.MainWindow over; it is handed
            // back so the editor stays an ordinary window.
            var main = System.Windows.Application.Current.MainWindow;
            var window = new MainWindow();
            if (main != null && !ReferenceEquals(main, window))
                System.Windows.Application.Current.MainWindow = main;
            // Ignores the close of a window that is no longer the current editor. Otherwise it
            // clears the editor state and starts the countdown back to software rendering.
            window.Closed += (_, _) =>
            {
                if (!ReferenceEquals(fullscreenEditor, window)) return;
                fullscreenEditor = null;
                _editorDrawn = _editorPrebuilding = false;
                GraphicsCardBackSoon();
            };
            // Showing the editor selects the graphics card; hiding it starts the idle countdown. A
            // hide while rendering is already software, or during a CPU redraw, changes nothing.
            window.IsVisibleChanged += (_, args) =>
            {
                if (_redrawingWithCpu) return;
                bool shown = args.NewValue is bool visible && visible;
                if (!shown && RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly) return;
                if (shown) EditorUsesGraphicsCard();
                else GraphicsCardBackSoon();
            };
            fullscreenEditor = window;
            return window;
        }

        /// <summary>
        /// Shows the editor unactivated at (-10000, -10000) at the size of the primary screen,
        /// loads the latest note, and waits for ApplicationIdle so the content has been rendered.
        /// It then hides the window, ready to appear maximised. If OpenFullscreenEditor cleared the
        /// flag in the meantime, or the editor was replaced, the window is left as the new owner
        /// set it.
        /// </summary>
        private async void PrebuildEditor()
        {
            if (fullscreenEditor != null) return;
            var window = EnsureEditor();
            _editorPrebuilding = true;
            window.ShowActivated = false;
            window.WindowState = WindowState.Normal;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -10000;
            window.Top = -10000;
            window.Width = System.Windows.SystemParameters.PrimaryScreenWidth;
            window.Height = System.Windows.SystemParameters.PrimaryScreenHeight;
            window.Show();
            try { await window.RefreshAndSelectLatestAsync(); } catch { }
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            if (!_editorPrebuilding || !ReferenceEquals(fullscreenEditor, window)) return;
            _editorPrebuilding = false;
            window.Hide();
            window.ShowActivated = true;
            window.WindowState = WindowState.Maximized;
            _editorDrawn = true;
        }

        /// <summary>
        /// Builds the editor if needed and switches to the graphics card. The first open completes
        /// a tip. The editor is then revealed in one of three ways, depending on whether a prebuild
        /// is running, the window has been drawn before, or neither.
        /// </summary>
        public void OpenFullscreenEditor(string? transcriptPath = null)
        {
            bool fresh = fullscreenEditor == null;
            var editor = EnsureEditor();
            EditorUsesGraphicsCard();
            if (!ConfigManager.HasOpenedEditor)
            {
                ConfigManager.HasOpenedEditor = true;
                ConfigManager.Save();
                trayWindow?.RefreshTipsPublic();
            }

            // The window is already shown off screen; setting Maximized brings it onto the screen,
            // and the prebuild then sees the cleared flag and stops.
            if (_editorPrebuilding)
            {
                // The prebuild is down to its last few milliseconds: abandon it
                // and reveal what is there.
                _editorPrebuilding = false;
                editor.ShowActivated = true;
                editor.WindowState = WindowState.Maximized;
                _editorDrawn = true;
            }
            else if (!editor.IsVisible)
            {
                if (_editorDrawn)
                {
                    editor.Show();
                }
                else
                {
                    // First reveal of an instance that was never prebuilt:
                    // shown off screen first, then maximized.
                    editor.WindowState = WindowState.Normal;
                    editor.Left = -10000;
                    editor.Top = -10000;
                    editor.Show();
                    editor.WindowState = WindowState.Maximized;
                    _editorDrawn = true;
                }
            }
            // A new instance, or a request for a specific transcript, reloads and selects; an
            // already loaded editor keeps its current note.
            if (fresh || transcriptPath != null) editor.RefreshAndSelectLatest(transcriptPath);
            editor.Activate();
            editor.Focus();
            CloudSyncService.RequestSync(300);
        }

        /* The graphics card while the editor is on screen; after a spell with
            it hidden, the app goes back to software rendering. */
        private void EditorUsesGraphicsCard()
        {
            // Cancels any pending switch back to software rendering and sets the Default mode only
            // if it is not already set.
            _graphicsCardTimer?.Stop();
            if (System.Windows.Media.RenderOptions.ProcessRenderMode != RenderMode.Default)
                System.Windows.Media.RenderOptions.ProcessRenderMode = RenderMode.Default;
        }

        /* Once the editor has stayed hidden for the idle period, switch back to
            software rendering and redraw the hidden editor with it. Nothing is
            switched while the editor is visible. */
        private void GraphicsCardBackSoon()
        {
            // The timer is created once and restarted on every hide, so each hide waits a full ten
            // minutes. A hide, a reopen four minutes later and another hide push the switch to ten
            // minutes after the second hide. When the tick finds the editor visible, rendering is
            // left as it is.
            if (_graphicsCardTimer == null)
            {
                _graphicsCardTimer = new DispatcherTimer { Interval = GraphicsCardIdle };
                _graphicsCardTimer.Tick += (_, _) =>
                {
                    _graphicsCardTimer.Stop();
                    if (fullscreenEditor is { IsVisible: true }) return;
                    RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
                    RedrawHiddenEditorWithCpu();
                };
            }
            _graphicsCardTimer.Stop();
            _graphicsCardTimer.Start();
        }

        /// <summary>
        /// After the switch to software rendering, the hidden editor is shown off screen and
        /// unactivated again so its next reveal is already drawn. _redrawingWithCpu keeps
        /// IsVisibleChanged from selecting the graphics card for this show. _editorPrebuilding
        /// keeps EditorOnScreen false and lets OpenFullscreenEditor take the window over
        /// mid-redraw.
        /// </summary>
        private async void RedrawHiddenEditorWithCpu()
        {
            var editor = fullscreenEditor;
            if (editor == null || editor.IsVisible || _editorPrebuilding) return;
            _redrawingWithCpu = true;
            _editorPrebuilding = true;
            try
            {
                editor.ShowActivated = false;
                editor.WindowState = WindowState.Normal;
                editor.WindowStartupLocation = WindowStartupLocation.Manual;
                editor.Left = -10000;
                editor.Top = -10000;
                editor.Width = SystemParameters.PrimaryScreenWidth;
                editor.Height = SystemParameters.PrimaryScreenHeight;
                editor.Show();
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            }
            finally { _redrawingWithCpu = false; }
            // Restores the hidden, maximised state only if no open took over and the editor was
            // not replaced.
            if (!_editorPrebuilding || !
                ReferenceEquals(fullscreenEditor, editor)) return;
            _editorPrebuilding = false;
            editor.Hide();
            editor.ShowActivated = true;
            editor.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Hides an editor that is really on screen; in every other case, including an off-screen
        /// prebuild, it opens the editor.
        /// </summary>
        private void ToggleFullscreenEditor()
        {
            if (EditorOnScreen)
                fullscreenEditor!.Hide();
            else
                OpenFullscreenEditor();
        }

        /// <summary>
        /// Compares the window's owning process id with this process, so the overlay, tray window
        /// and editor are never used as paste targets. Zero returns false.
        /// </summary>
        private bool IsOwnWindow(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            return pid == Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Installs a low-level mouse hook (WH_MOUSE_LL is 14) once; later calls do nothing while a
        /// handle exists. The callback runs on this thread, so the thread's message loop delivers
        /// it.
        /// </summary>
        public void InstallMouseHook()
        {
            if (_mouseHookHandle != IntPtr.Zero) return;
            _mouseHookProc = MouseHookProc;
            using (var proc = Process.GetCurrentProcess())
            using (var mainModule = proc.MainModule!)
                _mouseHookHandle = Win32.SetWindowsHookEx(
                    14 /* WH_MOUSE_LL */, _mouseHookProc,
                    Win32.GetModuleHandle(mainModule.ModuleName), 0);
        }

        /// <summary>
        /// Removes the hook and resets all chord state, so a later install starts clean.
        /// </summary>
        public void UninstallMouseHook()
        {
            if (_mouseHookHandle == IntPtr.Zero) return;
            Win32.UnhookWindowsHookEx(_mouseHookHandle);
            _mouseHookHandle = IntPtr.Zero;
            _lButtonDown = _rButtonDown = _mouseChordActive = false;
            _mouseChordCooldownUntil = 0;
        }

        /// <summary>
        /// 0x0201 to 0x0205 are the left and right button down and up messages. When both buttons
        /// are down and nothing is recording, a recording starts and the event is swallowed by
        /// returning 1. While the chord is active, every mouse event is swallowed. Releasing either
        /// button stops the recording and blocks new chords for 1000 ms.
        /// </summary>
        private nint MouseHookProc(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0)
            {
                int msg = wParam.ToInt32();
                if (msg == 0x0201) _lButtonDown = true;
                else if (msg == 0x0202) _lButtonDown = false;
                else if (msg == 0x0204) _rButtonDown = true;
                else if (msg == 0x0205) _rButtonDown = false;

                if (_lButtonDown && _rButtonDown && !_mouseChordActive &&
                    !isRecording && !_isContinuousMode &&
                    Environment.TickCount64 > _mouseChordCooldownUntil)
                {
                    _mouseChordActive = true;
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Checked again on the UI thread, since state may change between the hook
                        // call and the queued start.
                        if (!isRecording && !_isContinuousMode)
                            StartRecording(mouseTriggered: true);
                    });
                    return 1;
                }
                if (_mouseChordActive)
                {
                    if (!_lButtonDown || !_rButtonDown)
                    {
                        _mouseChordActive = false;
                        // Both buttons are marked up, so a chord needs two fresh presses once the
                        // one-second cooldown has passed.
                        _lButtonDown = _rButtonDown = false;
                        _mouseChordCooldownUntil = Environment.TickCount64 + 1000;
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (isRecording) StopRecordingAndTranscribe();
                        });
                    }
                    return 1;
                }
            }
            // Messages outside a chord, and any call with a negative nCode, go on to the next hook
            // unchanged.
            return Win32.CallNextHookEx(_mouseHookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// When the taskbar is recreated, the tray icon is hidden and shown again so the shell adds
        /// it back. The message is not marked handled.
        /// </summary>
        private nint MessageWindowProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (_wmTaskbarCreated != 0 && msg == (int)_wmTaskbarCreated && notifyIcon != null)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try { notifyIcon.Visible = false; notifyIcon.Visible = true; }
                    catch { }
                });
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Restarts the folder watcher, for example after its settings change.
        /// </summary>
        public void RestartVideoWatcher()
        {
            _videoWatcher?.StartWatching();
        }

        private enum VoiceCommand { None, Read, SummarizeAndRead, Copy }

        /// <summary>
        /// The text is trimmed, lowercased, and stripped of trailing . ! ? and commas, then split
        /// on spaces. Only 1 to 6 words can form a command. "copy" or "read" must be the first
        /// word, while "summarize" may appear anywhere. "Read and summarize this" therefore gives
        /// SummarizeAndRead, and a seven-word sentence gives None and becomes an LLM prompt.
        /// </summary>
        private static VoiceCommand DetectVoiceCommand(string transcript)
        {
            var lower = transcript.Trim().ToLowerInvariant().TrimEnd('.', '!', '?', ',');
            var words = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words.Length > 6) return VoiceCommand.None;
            if (words[0] == "copy") return VoiceCommand.Copy;
            if (lower.Contains("summarize")) return VoiceCommand.SummarizeAndRead;
            if (words[0] == "read") return VoiceCommand.Read;
            return VoiceCommand.None;
        }

        /// <summary>
        /// Speaks on a thread-pool thread, because Speak blocks until the whole text has been said.
        /// A new synthesizer is created for each call and disposed afterwards.
        /// </summary>
        private static System.Threading.Tasks.Task SpeakTextAsync(string text)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                using var synthesizer = new SpeechSynthesizer();
                synthesizer.SetOutputToDefaultAudioDevice();
                synthesizer.Speak(text);
            });
        }
    }
}
