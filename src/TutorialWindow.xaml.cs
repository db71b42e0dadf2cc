/*
 * Shows the first-run tutorial with the user's configured hotkeys written into its text. Any way
 * of closing it marks the first run as over and saves the config, and only the "don't show again"
 * path also turns the tutorial off.
 */
using System.Windows;
using System.Windows.Input;

namespace basictranscription_csharp;

public partial class TutorialWindow : Window
{
    public TutorialWindow()
    {
        InitializeComponent();

        string key = FormatHotkey(ConfigManager.HotkeyModifiers, ConfigManager.HotkeyKey);
        HeroKey.Text = key;
        HoldKey.Text = "Hold " + key;
        PromptKey.Text = "Select, " + key;
        EditorKey.Text = FormatHotkey(ConfigManager.EditorHotkeyModifiers, ConfigManager.EditorHotkeyKey);
    }

    /// <summary>
    /// Turns a comma-separated modifier list into a short label, e.g. ("Control, Windows", "r")
    /// becomes "Ctrl+Win+R". Empty modifiers give just "R".
    /// </summary>
    internal static string FormatHotkey(string modifiers, string key)
    {
        string keys = modifiers.Replace("Control", "Ctrl")
                               .Replace("Windows", "Win")
                               .Replace(", ", "+");
        return keys.Length == 0 ? key.ToUpperInvariant() : keys + "+" + key.ToUpperInvariant();
    }

    private void GetStarted_Click(object sender, RoutedEventArgs e) => Finish(true);
    private void DontShowAgain_Click(object sender, RoutedEventArgs e) => Finish(false);

    /// <summary>
    /// FirstRun is cleared on every path, while ShowTutorial is only ever switched off here and
    /// never back on.
    /// </summary>
    private void Finish(bool showAgain)
    {
        ConfigManager.FirstRun = false;
        if (!showAgain) ConfigManager.ShowTutorial = false;
        ConfigManager.Save();
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove lets the borderless window be dragged from any spot, and it may only be called
        // while the left button is down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Finish(true);
    }
}
