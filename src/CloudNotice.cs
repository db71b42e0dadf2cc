/*
 * Builds the WPF banner for a cloud transcription problem and carries out its buttons. Current
 * combines ConfigManager.ApiProvider, CloudStatus.Problem and whether the offline model is present
 * into a Notice, or null when there is nothing to show. Build turns a Notice into a Border whose
 * buttons pass their action string back to the caller, and Run switches on that string. Changed is
 * raised when CloudStatus changes, from Run and from RaiseChanged; listeners are expected to call
 * Current again and rebuild. The brushes are created once, frozen and shared by every banner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace basictranscription_csharp;

/// <summary>
/// The banner shown when the cloud provider cannot transcribe: one
/// sentence saying why, and the few things that would fix it.
/// </summary>
public static class CloudNotice
{
    /// <summary>
    /// Where to add OpenAI credits.
    /// </summary>
    public const string BillingUrl = "https://platform.openai.com/settings/organization/billing/overview";

    /// <summary>
    /// Raised when the banner needs to appear, disappear or say another
    /// thing. The window rebuilds from <see cref="Current"/>.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// The static constructor runs once before first use, so the subscription to
    /// CloudStatus.Changed is made only once.
    /// </summary>
    static CloudNotice()
    {
        // An alpha of 242 out of 255 makes the background about 95% opaque.
        _back = Frozen(System.Windows.Media.Color.FromArgb(242, 42, 28, 5));
        _edge = Frozen(System.Windows.Media.Color.FromRgb(180, 83, 9));
        _title = Frozen(System.Windows.Media.Color.FromRgb(251, 191, 36));
        _text = Frozen(System.Windows.Media.Color.FromRgb(232, 224, 208));
        _btnBack = Frozen(System.Windows.Media.Color.FromRgb(69, 46, 8));
        _btnHover = Frozen(System.Windows.Media.Color.FromRgb(92, 61, 11));
        _btnMain = Frozen(System.Windows.Media.Color.FromRgb(217, 119, 6));
        _btnMainHov = Frozen(System.Windows.Media.Color.FromRgb(245, 158, 11));
        _dark = Frozen(System.Windows.Media.Color.FromRgb(26, 16, 0));

        CloudStatus.Changed += () => Changed?.Invoke();
    }

    /// <summary>
    /// Each button pairs the label shown with the action string that Run understands.
    /// </summary>
    public sealed record Notice(string Title, string Detail, IReadOnlyList<(string Label, string Action)> Buttons);

    /// <summary>
    /// What the window should show for the provider it is configuring,
    /// or null when there is nothing to say.
    /// </summary>
    public static Notice? Current()
    {
        // The local provider needs no cloud, so no banner is shown for it.
        if (ConfigManager.ApiProvider == "LocalWhisper")
            return null;

        if (CloudStatus.Problem is not { } problem)
            return null;

        // Any provider other than "Gemini" is named OpenAI.
        var name = ConfigManager.ApiProvider == "Gemini" ? "Gemini" : "OpenAI";

        // For example, NoKey with Gemini gives "No Gemini API key"; any problem other than
        // NoCredits or NoKey falls to the refused wording.
        var title = problem switch
        {
            CloudProblem.NoCredits => $"{name} has no credits left",
            CloudProblem.NoKey => $"No {name} API key",
            _ => $"{name} refused the API key"
        };

        var modelReady = LocalWhisperTranscriptionService.IsModelDownloaded;
        var detail = modelReady
            ? "Transcribing offline instead, which is much slower."
            : "The offline model is not downloaded either, so nothing can be transcribed until one of these is done.";

        var buttons = new List<(string, string)>();
        // The credits button appears only for OpenAI, because BillingUrl is OpenAI's billing page.
        if (problem == CloudProblem.NoCredits && name == "OpenAI")
            buttons.Add(("Add credits", "credits"));
        // NoKey gives "Add a key", NoCredits "Use another key", anything else "Change key"; all
        // three map to "key".
        buttons.Add((problem == CloudProblem.NoKey ? "Add a key" : problem == CloudProblem.NoCredits ? "Use another key" : "Change key", "key"));
        buttons.Add((modelReady ? "Use offline" : "Get the offline model", "offline"));

        return new Notice(title, detail, buttons);
    }

    public static void Run(string action)
    {
        // An action string matching no case does nothing.
        switch (action)
        {
            case "credits":
                // UseShellExecute lets the system open the URL in the default browser; a failure
                // to launch is ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BillingUrl) { UseShellExecute = true }); } catch { }
                break;

            case "key":
                new SettingsWindow().Show();
                break;

            case "offline":
                if (!LocalWhisperTranscriptionService.IsModelDownloaded)
                {
                    // The model is downloaded from the settings window.
                    new SettingsWindow().Show();
                    break;
                }
                // After switching, Current returns null for LocalWhisper, so raising Changed
                // removes the banner.
                ConfigManager.ApiProvider = "LocalWhisper";
                ConfigManager.Save();
                Changed?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Something changed where a problem may be gone, so every banner
    /// should be redrawn.
    /// </summary>
    public static void RaiseChanged() => Changed?.Invoke();

    private static readonly System.Windows.Media.Brush _back, _edge, _title, _text, _btnBack, _btnHover, _btnMain, _btnMainHov, _dark;

    /// <summary>
    /// A frozen brush cannot change and can be used from any thread, which lets these static
    /// brushes be shared.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    public static Border Build(Notice n, Action<string> onAction)
    {
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Only the first button gets the main style; with the ordering in Current that is "Add
        // credits" when present, otherwise the key button.
        bool first = true;
        foreach (var (label, action) in n.Buttons)
        {
            // The lambda captures this iteration's action, so each button reports its own string.
            buttons.Children.Add(MakeButton(label, first, () => onAction(action)));
            first = false;
        }

        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = n.Title, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = _title });
        body.Children.Add(new TextBlock { Text = n.Detail, FontSize = 12, Foreground = _text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        body.Children.Add(buttons);

        return new Border
        {
            Background = _back,
            BorderBrush = _edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Child = body
        };
    }

    private static Border MakeButton(string label, bool main, Action click)
    {
        var back = main ? _btnMain : _btnBack;
        var hover = main ? _btnMainHov : _btnHover;

        var b = new Border
        {
            Background = back,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = main ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                Foreground = main ? _dark : _text
            }
        };

        // Hover swaps between the two brushes chosen above, and releasing the left button counts
        // as the click.
        b.MouseEnter += (_, _) => b.Background = hover;
        b.MouseLeave += (_, _) => b.Background = back;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }
}
