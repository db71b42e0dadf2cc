using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Whisper.net;

namespace basictranscription_csharp;

/// <summary>
/// The settings the user sets by hand. Each control writes its setting as soon as it changes and
/// makes the call that puts the change into effect, so there is no Save button.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// False while the controls are being filled, so filling them writes nothing back.
    /// </summary>
    private bool _ready;

    private static App TheApp => (App)Application.Current;

    public SettingsWindow()
    {
        InitializeComponent();

        Select(ProviderBox, ConfigManager.ApiProvider);
        FillLanguages();
        foreach (var model in LocalWhisperTranscriptionService.Models)
            ModelBox.Items.Add(new ComboBoxItem { Content = $"{model.DisplayName} ({model.SizeLabel})", Tag = model.Id });
        Select(ModelBox, LocalWhisperTranscriptionService.SelectedModel.Id);
        ShowModelStatus();

        HotkeyBox.Text = TutorialWindow.FormatHotkey(ConfigManager.HotkeyModifiers, ConfigManager.HotkeyKey);
        EditorHotkeyBox.Text = TutorialWindow.FormatHotkey(ConfigManager.EditorHotkeyModifiers, ConfigManager.EditorHotkeyKey);
        MouseChordBox.IsChecked = ConfigManager.MouseChordEnabled;
        Select(AudioSourceBox, ConfigManager.AudioSource);
        LiveTranscriptionBox.IsChecked = ConfigManager.LiveTranscription;
        TranscriptCardsBox.IsChecked = ConfigManager.TranscriptCardsEnabled;

        ObsBox.IsChecked = ConfigManager.OBSRecordEnabled;
        ObsPortBox.Text = ConfigManager.OBSWebSocketPort.ToString();
        ObsPasswordBox.Password = ConfigManager.OBSWebSocketPassword;

        VideoWatchBox.IsChecked = ConfigManager.VideoWatchEnabled;
        foreach (var folder in ConfigManager.VideoWatchFolders.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            VideoFoldersList.Items.Add(folder);

        SavePathBox.Text = ConfigManager.SavePath;
        AutoUpdateBox.IsChecked = ConfigManager.AutoUpdate;
        SyncBox.IsChecked = ConfigManager.MonkSyncEnabled;

        ShowAccount();
        // Sign-in state and the sync status also change from elsewhere (a forced sign-out, a
        // refresh, a sync), on any thread.
        Action onAccount = () => Dispatcher.BeginInvoke(ShowAccount);
        MonkAuth.AuthStateChanged += onAccount;
        CloudSyncService.SyncStatusChanged += onAccount;
        // The account's copy and learned words change the synced settings too.
        Action onSynced = () => Dispatcher.BeginInvoke(ShowSynced);
        AccountSettings.Applied += onSynced;
        WordFixes.Changed += onSynced;
        Closed += (_, _) =>
        {
            MonkAuth.AuthStateChanged -= onAccount;
            CloudSyncService.SyncStatusChanged -= onAccount;
            AccountSettings.Applied -= onSynced;
            WordFixes.Changed -= onSynced;
        };

        // Last, as it lets the controls write from here on.
        ShowSynced();
    }

    private static void Select(ComboBox box, string tag) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag);

    private static string Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    // ── Transcription ─────────────────────────────────────────────────────────

    private void FillLanguages()
    {
        LanguageBox.Items.Add(new ComboBoxItem { Content = "Auto (the languages you speak, below)", Tag = "auto" });
        IEnumerable<string> codes;
        // Whisper's list comes from its native library; if that cannot load, only the current
        // choice is offered.
        try { codes = WhisperFactory.GetSupportedLanguages().ToList(); }
        catch { codes = []; }
        foreach (var code in codes)
            LanguageBox.Items.Add(new ComboBoxItem { Content = Utilities.LanguageName(code), Tag = code });
    }

    /// <summary>
    /// Shows what ConfigManager holds for the synced settings, so a later edit writes no old value
    /// back over the account's.
    /// </summary>
    private void ShowSynced()
    {
        _ready = false;
        WhisperKeyBox.Password = ConfigManager.WhisperApiKey;
        GeminiKeyBox.Password = ConfigManager.GeminiApiKey;
        // A language missing from the list (Whisper's failed to load, or the account's) is offered too.
        if (!LanguageBox.Items.OfType<ComboBoxItem>().Any(i => (string)i.Tag == ConfigManager.Language))
            LanguageBox.Items.Insert(1, new ComboBoxItem { Content = Utilities.LanguageName(ConfigManager.Language), Tag = ConfigManager.Language });
        Select(LanguageBox, ConfigManager.Language);
        AutoLanguagesBox.Text = ConfigManager.AutoLanguages;
        ShowAutoLanguageNames();
        VocabularyBox.Text = ConfigManager.Vocabulary;
        _ready = true;
    }

    private void ShowAutoLanguageNames() =>
        AutoLanguagesNames.Text = string.Join(", ", Utilities.ParseLanguageCodes(AutoLanguagesBox.Text).Select(Utilities.LanguageName));

    private void Provider_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ConfigManager.ApiProvider = Selected(ProviderBox);
        ConfigManager.Save();
        // The cloud banner depends on the provider (none at all for the offline one).
        CloudNotice.RaiseChanged();
    }

    /// <summary>
    /// The keys, vocabulary and languages are also kept under the account, so a change is stamped
    /// and pushed there.
    /// </summary>
    private void Synced_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ConfigManager.WhisperApiKey = WhisperKeyBox.Password;
        ConfigManager.GeminiApiKey = GeminiKeyBox.Password;
        ConfigManager.Language = Selected(LanguageBox) is { Length: > 0 } language ? language : "auto";
        ConfigManager.AutoLanguages = AutoLanguagesBox.Text;
        ConfigManager.Vocabulary = VocabularyBox.Text;
        ShowAutoLanguageNames();
        AccountSettings.LocalChanged();
        // A refusal holds only for the key refused, so a new key ends the notice.
        CloudNotice.RaiseChanged();
    }

    private void Model_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ConfigManager.LocalWhisperModel = Selected(ModelBox);
        ConfigManager.Save();
        ShowModelStatus();
        // The banner tells whether the offline model is there.
        CloudNotice.RaiseChanged();
    }

    private void ShowModelStatus()
    {
        bool downloaded = LocalWhisperTranscriptionService.IsModelDownloaded;
        ModelStatus.Text = downloaded ? "Downloaded, ready to use offline." : "Not downloaded.";
        DownloadButton.IsEnabled = !downloaded;
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        DownloadButton.IsEnabled = false;
        ModelBox.IsEnabled = false;
        ModelProgress.Value = 0;
        ModelProgress.Visibility = Visibility.Visible;
        string? error = null;
        try
        {
            await LocalWhisperTranscriptionService.DownloadModelAsync(p => Dispatcher.BeginInvoke(() => ModelProgress.Value = p));
        }
        catch (Exception ex) { error = "Download failed: " + ex.Message; }
        ModelProgress.Visibility = Visibility.Collapsed;
        ModelBox.IsEnabled = true;
        ShowModelStatus();
        if (error != null) ModelStatus.Text = error;
        CloudNotice.RaiseChanged();
        // Folder watching waits for the model, so it is armed now that the model may be there.
        TheApp.RestartVideoWatcher();
    }

    // ── Recording ─────────────────────────────────────────────────────────────

    private void Hotkey_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A modifier alone is still on its way to the real key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // The app registers no hotkey without a modifier, so a bare key is not taken.
        if (Keyboard.Modifiers == ModifierKeys.None) return;
        e.Handled = true;

        string modifiers = Keyboard.Modifiers.ToString(), keyName = key.ToString();
        if (sender == HotkeyBox)
        {
            ConfigManager.HotkeyModifiers = modifiers;
            ConfigManager.HotkeyKey = keyName;
        }
        else
        {
            ConfigManager.EditorHotkeyModifiers = modifiers;
            ConfigManager.EditorHotkeyKey = keyName;
        }
        ((TextBox)sender).Text = TutorialWindow.FormatHotkey(modifiers, keyName);
        ConfigManager.Save();
        TheApp.ReRegisterHotkey();
    }

    private void MouseChord_Click(object sender, RoutedEventArgs e)
    {
        ConfigManager.MouseChordEnabled = MouseChordBox.IsChecked == true;
        ConfigManager.Save();
        if (ConfigManager.MouseChordEnabled) TheApp.InstallMouseHook();
        else TheApp.UninstallMouseHook();
    }

    /// <summary>
    /// Settings read fresh each time they are used, so saving them is all a change needs.
    /// </summary>
    private void Plain_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ConfigManager.AudioSource = Selected(AudioSourceBox) is { Length: > 0 } source ? source : "Microphone";
        ConfigManager.LiveTranscription = LiveTranscriptionBox.IsChecked == true;
        ConfigManager.TranscriptCardsEnabled = TranscriptCardsBox.IsChecked == true;
        if (int.TryParse(ObsPortBox.Text, out var port)) ConfigManager.OBSWebSocketPort = port;
        ConfigManager.OBSWebSocketPassword = ObsPasswordBox.Password;
        ConfigManager.AutoUpdate = AutoUpdateBox.IsChecked == true;
        ConfigManager.Save();
    }

    // ── OBS ───────────────────────────────────────────────────────────────────

    private void Obs_Click(object sender, RoutedEventArgs e)
    {
        ConfigManager.OBSRecordEnabled = ObsBox.IsChecked == true;
        // The OBS walkthrough is offered once, the first time recording with OBS is turned on.
        if (ConfigManager.OBSRecordEnabled && !ConfigManager.OBSTutorialShown)
        {
            ConfigManager.OBSTutorialShown = true;
            new OBSTutorialWindow().Show();
        }
        ConfigManager.Save();
    }

    private async void ObsTest_Click(object sender, RoutedEventArgs e)
    {
        ObsTestButton.IsEnabled = false;
        ObsTestResult.Text = "Connecting…";
        var error = await OBSService.TestConnectionAsync();
        ObsTestResult.Text = error ?? "Connected to OBS.";
        ObsTestButton.IsEnabled = true;
    }

    // ── Video folders ─────────────────────────────────────────────────────────

    private void VideoWatch_Click(object sender, RoutedEventArgs e)
    {
        ConfigManager.VideoWatchEnabled = VideoWatchBox.IsChecked == true;
        ConfigManager.Save();
        TheApp.RestartVideoWatcher();
    }

    private void AddVideoFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog(this) != true || VideoFoldersList.Items.Contains(dialog.FolderName)) return;
        VideoFoldersList.Items.Add(dialog.FolderName);
        SaveVideoFolders();
    }

    private void RemoveVideoFolder_Click(object sender, RoutedEventArgs e)
    {
        if (VideoFoldersList.SelectedItem is not { } folder) return;
        VideoFoldersList.Items.Remove(folder);
        SaveVideoFolders();
    }

    private void SaveVideoFolders()
    {
        // ';' is the separator VideoFolderWatcherService splits on.
        ConfigManager.VideoWatchFolders = string.Join(";", VideoFoldersList.Items.Cast<string>());
        ConfigManager.Save();
        TheApp.RestartVideoWatcher();
    }

    // ── General ───────────────────────────────────────────────────────────────

    private void BrowseSavePath_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = ConfigManager.SavePath };
        if (dialog.ShowDialog(this) != true) return;
        ConfigManager.SavePath = dialog.FolderName;
        ConfigManager.Save();
        SavePathBox.Text = ConfigManager.SavePath;
    }

    private void Sync_Click(object sender, RoutedEventArgs e)
    {
        ConfigManager.MonkSyncEnabled = SyncBox.IsChecked == true;
        ConfigManager.Save();
        // The cache of other computers' notes is kept, so turning sync back on is quick.
        if (ConfigManager.MonkSyncEnabled) CloudSyncService.Start();
        else CloudSyncService.Stop(clearCache: false);
    }

    // ── Account ───────────────────────────────────────────────────────────────

    private void ShowAccount()
    {
        bool signedIn = MonkAuth.IsSignedIn;
        SignedInPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInText.Text = "Signed in as " + MonkAuth.Email;
        SyncStatusText.Text = CloudSyncService.LastSyncStatus;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = false;
        AccountError.Text = "";
        // The same sign-in the feedback form uses: it also starts the note sync and the settings sync.
        var error = await App.FeedbackSignInAsync(EmailBox.Text.Trim(), AccountPasswordBox.Password);
        SignInButton.IsEnabled = true;
        if (error != null)
        {
            AccountError.Text = error;
            return;
        }
        AccountPasswordBox.Clear();
        ShowAccount();
    }
}
