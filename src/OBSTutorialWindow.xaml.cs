/*
 * Runs a six-slide walkthrough window that teaches the user to turn on the OBS WebSocket server
 * and link it in settings, each slide showing a title, a caption, a diagram built in code and
 * spoken narration. The constructor fills _slides, builds the dot row, then shows slide 0, and
 * every path that changes the slide goes through ShowSlide. ShowSlide updates the text, dots and
 * buttons, replaces the diagram and starts PlayNarrationAsync. Narration clips come from a
 * per-slide mp3 cache on disk or, when one is missing and a key is configured, from a
 * text-to-speech web request, and are played through NAudio. _current and _narrationRequest are
 * shared between navigation and the async audio path, so a clip plays only if it belongs to the
 * slide on screen and to the newest request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using NAudio.Wave;

namespace basictranscription_csharp;

public partial class OBSTutorialWindow : Window
{
    // ── Slide data ────────────────────────────────────────────────────────────

    private sealed record SlideData(
        string Title,
        string Subtitle,
        string Caption,
        string Narration,
        Func<UIElement> BuildDiagram);

    /// <summary>
    /// Built once in the constructor and never changed afterward. Its order is the slide order, and
    /// its Count drives the step counter, the dot row and the last-slide tests in NextBtn_Click and
    /// ShowSlide.
    /// </summary>
    private readonly List<SlideData> _slides;
    /// <summary>
    /// Index of the slide on screen, kept within 0 to _slides.Count - 1 because only ShowSlide sets
    /// it, and its callers pass either 0 or an index that Navigate has checked. PlayNarrationAsync
    /// compares against it after its await.
    /// </summary>
    private int _current;

    /// <summary>
    /// Static, so every tutorial window opened in the process shares one client for the speech
    /// requests instead of creating one per download.
    /// </summary>
    private static readonly HttpClient _http = new();

    /// <summary>
    /// Clips are stored under the user's roaming application data folder, so they outlive the
    /// window and later runs of the tutorial play them from disk without any request.
    /// </summary>
    private static readonly string CacheDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BasicTranscription", "tutorial_audio");

    /// <summary>
    /// Output device and decoder stream for the clip now playing. Both are null when nothing plays,
    /// and StopAudio is the only place that releases and clears them.
    /// </summary>
    private IWavePlayer? _waveOut;
    private WaveStream? _audioStream;
    private int _narrationRequest; // each play or close bumps it, so an older download never starts playing

    // ── Constructor ───────────────────────────────────────────────────────────

    public OBSTutorialWindow()
    {
        // Must run first because it creates the named XAML elements, such as DotIndicator,
        // SlideTitleText and NextBtn, that the setup below writes to.
        InitializeComponent();

        // Each entry pairs the on-screen Caption with a longer Narration for speech, and
        // BuildDiagram is a method group that is called afresh every time its slide is shown.
        // Cached narration files are named by list position, so after reordering or editing
        // entries the clips already in CacheDir still play for their old positions.
        _slides = new List<SlideData>
        {
            new(
                Title:     "Auto-record with OBS",
                Subtitle:  "What we're setting up",
                Caption:   "BasicTranscription can trigger OBS to start and stop recording your screen and webcam every time you dictate — hands-free.",
                Narration: "BasicTranscription can automatically trigger OBS to start recording your screen and webcam whenever you begin dictating, and stop when you're done. " +
                           "This walkthrough shows you exactly how to connect the two apps in about two minutes.",
                BuildDiagram: Diagrams.Intro
            ),
            new(
                Title:     "Open OBS → Tools",
                Subtitle:  "Step 1 of 4 in OBS",
                Caption:   "Launch OBS Studio. In the menu bar at the top, click Tools.",
                Narration: "First, open OBS Studio. Look at the menu bar across the top of the window and click on Tools.",
                BuildDiagram: Diagrams.ObsToolsMenu
            ),
            new(
                Title:     "WebSocket Server Settings",
                Subtitle:  "Step 2 of 4 in OBS",
                Caption:   "In the Tools menu, click WebSocket Server Settings.",
                Narration: "In the Tools menu that drops down, click on WebSocket Server Settings. This opens a small configuration dialog.",
                BuildDiagram: Diagrams.ObsWebSocketMenuItem
            ),
            new(
                Title:     "Enable the WebSocket server",
                Subtitle:  "Step 3 of 4 in OBS",
                Caption:   "Tick 'Enable WebSocket server'. Leave the port at 4455. Click Apply, then OK.",
                Narration: "In the WebSocket Server Settings dialog, check the box that says Enable WebSocket server. " +
                           "The port defaults to 4455 — leave it as is. Then click Apply and OK to save.",
                BuildDiagram: Diagrams.ObsWebSocketDialog
            ),
            new(
                Title:     "Connect BasicTranscription",
                Subtitle:  "Step 4 of 4 — back here",
                Caption:   "In Settings, turn on 'Record Screen + Video with OBS'. Enter port 4455. Add your password if you set one.",
                Narration: "Now back in BasicTranscription settings, scroll down to the OBS section. " +
                           "Check the Record Screen and Video with OBS toggle, enter the port — 4455 by default — and fill in the password only if you set one in OBS.",
                BuildDiagram: Diagrams.BtSettings
            ),
            new(
                Title:     "You're all set!",
                Subtitle:  "Recording is now automatic",
                Caption:   "Every time you dictate, OBS starts recording. When you stop, OBS stops too. Your audio and video stay in sync.",
                Narration: "That's everything! From now on, every time you press your dictation hotkey, OBS will start recording automatically. " +
                           "When you stop dictating, OBS stops too, so your audio transcript and screen recording are always perfectly in sync.",
                BuildDiagram: Diagrams.Done
            ),
        };

        // The dots must exist before ShowSlide(0), because ShowSlide calls UpdateDots, which only
        // recolours items that DotIndicator already holds.
        BuildDotIndicator();
        // Showing the first slide here also starts its narration while the window is still being
        // constructed.
        ShowSlide(0);

        // Closing the window by any route, whether Skip, Finish or the title bar, releases the
        // audio device, and a narration still downloading never starts.
        Closed += (_, _) => { _narrationRequest++; StopAudio(); };
    }

    // ── Navigation ────────────────────────────────────────────────────────────

    private void BackBtn_Click(object sender, RoutedEventArgs e) => Navigate(_current - 1);
    private void NextBtn_Click(object sender, RoutedEventArgs e)
    {
        // On the last slide this button reads Finish, so it closes the window instead of moving
        // on; the Closed handler then stops the audio.
        if (_current == _slides.Count - 1)
        {
            Close();
            return;
        }
        Navigate(_current + 1);
    }
    /// <summary>
    /// Skip closes the window from any slide and leaves the audio cleanup to the Closed handler.
    /// </summary>
    private void SkipBtn_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Replay restarts the current slide's narration without rebuilding the slide. The returned
    /// task is discarded, so the download and playback run on their own and the handler returns at
    /// once.
    /// </summary>
    private void ReplayBtn_Click(object sender, RoutedEventArgs e) => _ = PlayNarrationAsync(_current);

    private void Navigate(int index)
    {
        // Out-of-range indexes are ignored. Back on slide 0 is already disabled by ShowSlide, and
        // this guard keeps _current valid even if a click arrives anyway.
        if (index < 0 || index >= _slides.Count) return;
        ShowSlide(index);
    }

    // ── Slide rendering ───────────────────────────────────────────────────────

    private void ShowSlide(int index)
    {
        // _current is set before anything else, so the narration started at the end of this
        // method, or an older one finishing its download, compares against the new slide.
        _current = index;
        var slide = _slides[index];

        SlideTitleText.Text    = slide.Title;
        SlideSubtitleText.Text = slide.Subtitle;
        CaptionText.Text       = slide.Caption;
        // Shows a 1-based position: for example, index 3 of the six slides reads 4 / 6.
        StepCounterText.Text   = $"{index + 1} / {_slides.Count}";

        // Calling BuildDiagram creates a new visual tree each time, so returning to a slide
        // rebuilds its diagram and restarts any pulsing animation from the beginning.
        DiagramHost.Content = slide.BuildDiagram();

        // Back is enabled from the second slide onward.
        BackBtn.IsEnabled = index > 0;
        // On the last slide Next becomes a Finish button in its own colour, which matches the
        // close behaviour in NextBtn_Click. Every other slide restores the default text and
        // colour, so moving back from the end undoes the change.
        NextBtn.Content   = index == _slides.Count - 1 ? "Finish ✓" : "Next →";
        NextBtn.Background = index == _slides.Count - 1
            ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
            : new SolidColorBrush(Color.FromRgb(37, 99, 235));

        UpdateDots(index);
        // Fire-and-forget: the slide is fully shown before any audio work starts, and
        // PlayNarrationAsync stops the previous slide's clip before its first await.
        _ = PlayNarrationAsync(index);
    }

    private void BuildDotIndicator()
    {
        // Cleared first so the row holds exactly one dot per slide, however many times this runs.
        DotIndicator.Items.Clear();
        for (int i = 0; i < _slides.Count; i++)
        {
            // Each dot starts in the inactive colour, and UpdateDots later recolours the dots by
            // position.
            var d = new Ellipse
            {
                Width = 7, Height = 7,
                Margin = new Thickness(3, 0, 3, 0),
                Fill = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                Tag = i
            };
            DotIndicator.Items.Add(d);
        }
    }

    private void UpdateDots(int active)
    {
        // i counts every item, not only the Ellipses, so the position being tested always matches
        // the item's place in DotIndicator. With active = 2, the third item gets the active colour
        // and all the others get the inactive one.
        int i = 0;
        foreach (object obj in DotIndicator.Items)
        {
            if (obj is Ellipse el)
                el.Fill = new SolidColorBrush(i == active
                    ? Color.FromRgb(37, 99, 235)
                    : Color.FromRgb(51, 51, 51));
            i++;
        }
    }

    // ── TTS audio ─────────────────────────────────────────────────────────────

    private void StopAudio()
    {
        // Stop comes before Dispose so that playback halts before the device is torn down, and the
        // reader is disposed after the device that reads from it.
        _waveOut?.Stop();
        _waveOut?.Dispose();
        // Nulling both fields makes repeated calls do nothing through the null-conditional calls,
        // as happens when Closed fires after the audio was already stopped.
        _waveOut = null;
        _audioStream?.Dispose();
        _audioStream = null;
    }

    private async Task PlayNarrationAsync(int slideIndex)
    {
        // Taking a new request number before the await lets a later call cancel this one. For
        // example, slide 2's call takes 5, the user presses Next and slide 3's call takes 6; when
        // slide 2's download finishes, 5 no longer equals 6, so it returns without playing.
        int request = ++_narrationRequest;
        // Stopping now, rather than after the download, silences the previous clip as soon as the
        // user moves on, even while this clip still has to be fetched.
        StopAudio();
        // Returns a cached file at once, or null when no clip can be had, such as when there is no
        // key or the request fails.
        string? file = await GetOrGenerateAudioAsync(slideIndex, _slides[slideIndex].Narration);
        // A null result, or a path with no file behind it, ends the call with no sound and no
        // error shown.
        if (file == null || !File.Exists(file)) return;
        // The index is checked again after the await because the user may have moved to another
        // slide while the file was being fetched or generated. Without this check, narration for a
        // slide that is no longer shown would start playing. A newer play of the same slide
        // (Replay) or a closed window also ends this one.
        if (_current != slideIndex || request != _narrationRequest) return;  // user navigated away

        // A failure while opening the file or the device is caught, and StopAudio releases
        // whatever was already created, so the fields never keep a half-set-up player.
        try
        {
            // Decodes the mp3 with NAudio's reader, where the builder callback supplies an ACM
            // frame decompressor for the file's wave format. If the file cannot be read as mp3,
            // this throws and the slide stays silent.
            _audioStream = new Mp3FileReaderBase(file, wf => new AcmMp3FrameDecompressor(wf));
            // WaveOutEvent plays on its own background thread, so Play returns at once. The
            // objects stay in the fields after the clip ends, until the next StopAudio.
            _waveOut     = new WaveOutEvent();
            _waveOut.Init(_audioStream);
            _waveOut.Play();
        }
        catch { StopAudio(); }
    }

    /// <summary>
    /// Returns the path of the slide's mp3, generating and caching it on first use. The result is
    /// null when there is no key, when the status is not a success, or when any exception is
    /// caught; callers treat null as no narration.
    /// </summary>
    private static async Task<string?> GetOrGenerateAudioAsync(int index, string text)
    {
        // Creating a directory that already exists does nothing, so this runs on every call.
        Directory.CreateDirectory(CacheDir);
        // File names depend only on the index, for example obs_4.mp3 for slide 4, so text is used
        // only when that file is missing.
        string path = System.IO.Path.Combine(CacheDir, $"obs_{index}.mp3");
        // A cache hit returns before any key or network check, so clips already on disk play even
        // without a key or a connection.
        if (File.Exists(path)) return path;

        string apiKey = ConfigManager.WhisperApiKey;
        // With no key the method gives up quietly and writes nothing, so a later call made after a
        // key is set still generates the clip.
        if (string.IsNullOrWhiteSpace(apiKey)) return null;

        // Declared outside the try so that the catch can delete a temporary file created before
        // the failure.
        string? part = null;
        try
        {
            // The anonymous object's property names become the JSON field names, so they must keep
            // their snake_case spelling, such as response_format. The speed of 0.95 makes the
            // narration slightly slower than normal. The mp3 format has to match the Mp3FileReaderBase
            // used for playback.
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                model           = "tts-1",
                voice           = "nova",
                input           = text,
                response_format = "mp3",
                speed           = 0.95
            });

            // A new message is built on every call, because an HttpRequestMessage can be sent only
            // once; the using disposes it together with its content.
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://api.openai.com/v1/audio/speech");
            // The key goes in a Bearer authorization header on this request only, not in the
            // shared client's default headers.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            // ByteArrayContent carries no content type of its own, so the JSON type is set
            // explicitly on the next line.
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            // Any exception during the send, such as having no connection, is caught below and
            // yields null.
            using var resp = await _http.SendAsync(req);
            // A non-success status returns before any file is created, so an error body is never
            // cached as a clip.
            if (!resp.IsSuccessStatusCode) return null;
            // The whole response body is read into memory before the write. A cached file
            // therefore never comes from a response that failed partway through reading. It is
            // written beside the clip and moved into place whole: a Replay during the first
            // download runs a second one for the same slide, and neither write may collide with
            // the other or hand a half-written clip to a play.
            part = path + $".{Guid.NewGuid():N}.part";
            await File.WriteAllBytesAsync(part, await resp.Content.ReadAsByteArrayAsync());
            // overwrite: true lets the second of two overlapping downloads replace the clip the
            // first one already moved into place, instead of throwing because the file exists.
            File.Move(part, path, overwrite: true);
            return path;
        }
        catch { if (part != null) File.Delete(part); return null; }
    }

    // ── Diagram builders ──────────────────────────────────────────────────────
    // Each public static method returns the WPF visual shown for one slide.

    private static class Diagrams
    {
        // ── Shared helpers ─────────────────────────────────────────────────

        /// <summary>Mimics an OBS dark window with a title bar and content area.</summary>
        private static Border ObsWindow(string title, double width, double height, UIElement content)
        {
            // The header strip shows the window title above the content, the way a title bar
            // would.
            var header = new Border
            {
                Background   = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                Padding      = new Thickness(12, 8, 12, 8),
                Child        = new TextBlock
                {
                    Text       = title,
                    Foreground = Brushes.White,
                    FontSize   = 12,
                    FontWeight = FontWeights.SemiBold
                }
            };

            // Docking the header at the top leaves the content, added last, to fill the remaining
            // space, because DockPanel fills with its last child by default.
            var panel = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
            panel.Children.Add(content);

            // Outer frame with a width and height that each caller fixes, for example 560 by 300
            // for the main window mock and 380 by 260 for the settings dialog.
            return new Border
            {
                Width       = width,
                Height      = height,
                Background  = new SolidColorBrush(Color.FromRgb(39, 39, 39)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Child       = panel
            };
        }

        /// <summary>Coloured highlight ring with a pulsing glow, used to draw attention to a UI element.</summary>
        private static Border Highlight(UIElement child, Color color)
        {
            // ShadowDepth 0 centres the shadow under the element, so it shows as a glow on all
            // sides rather than as a shadow offset to one side.
            var shadow = new DropShadowEffect
            {
                Color       = color,
                BlurRadius  = 12,
                ShadowDepth = 0,
                Opacity     = 0.9
            };

            var ring = new Border
            {
                BorderBrush     = new SolidColorBrush(color),
                BorderThickness = new Thickness(2),
                CornerRadius    = new CornerRadius(3),
                Child           = child,
                Effect          = shadow
            };

            // The pulse fades the whole ring, including the child inside it, and not just the
            // glow.
            PulseHighlight(ring);
            return ring;
        }

        private static void PulseHighlight(UIElement element)
        {
            // Opacity runs from 0.55 to 1.0 in 0.9 seconds and back again, so one full pulse takes
            // 1.8 seconds and it repeats without end.
            var anim = new DoubleAnimation(0.55, 1.0, TimeSpan.FromSeconds(0.9))
            {
                AutoReverse    = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            // BeginAnimation animates the element's Opacity directly, so there is no storyboard to
            // start or stop.
            element.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        /// <summary>Creates an OBS-like menu bar label.</summary>
        private static TextBlock MenuLabel(string text, bool active = false) => new()
        {
            Text       = text,
            Foreground = active
                ? new SolidColorBrush(Color.FromRgb(255, 204, 68))
                : new SolidColorBrush(Color.FromRgb(204, 204, 204)),
            FontSize   = 13,
            Padding    = new Thickness(14, 7, 14, 7),
            Background = active
                ? new SolidColorBrush(Color.FromRgb(51, 51, 51))
                : Brushes.Transparent
        };

        // ── Slide 0: Intro ─────────────────────────────────────────────────

        public static UIElement Intro()
        {
            // Three columns: the two star columns split the leftover width equally, and the Auto
            // middle column is only as wide as the arrow, so the cards sit symmetrically around
            // it.
            var grid = new Grid { Margin = new Thickness(40) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // MakeAppCard parses the accent strings with ColorConverter, so they must be valid
            // colour strings.
            var btCard  = MakeAppCard("🎙️", "BasicTranscription", "#2563eb",
                "Dictates • Transcribes • Pastes");
            var arrow   = new TextBlock
            {
                Text = "⟷", FontSize = 32,
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(20, 0, 20, 0)
            };
            var obsCard = MakeAppCard("🎥", "OBS Studio", "#7c3aed",
                "Records screen • Records webcam");

            Grid.SetColumn(btCard, 0);
            Grid.SetColumn(arrow, 1);
            Grid.SetColumn(obsCard, 2);

            grid.Children.Add(btCard);
            grid.Children.Add(arrow);
            grid.Children.Add(obsCard);

            // Simple callout below
            var note = new TextBlock
            {
                Text = "Connected via OBS WebSocket — zero extra clicks, perfectly in sync.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 24, 0, 0)
            };

            // Stacks the card row above the note and centres both vertically in the diagram area.
            var outer = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            outer.Children.Add(grid);
            outer.Children.Add(note);
            return outer;
        }

        private static UIElement MakeAppCard(string emoji, string name, string hexColor, string sub)
        {
            // Turns the hex string into a Color; a string that cannot be parsed would throw here,
            // while the slide is being built.
            var accent = (Color)ColorConverter.ConvertFromString(hexColor);
            // The accent appears only in the border, whose brush is set to 40% opacity so that it
            // stays faint against the dark card.
            var card = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x1e)),
                BorderBrush     = new SolidColorBrush(accent) { Opacity = 0.4 },
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(24, 20, 24, 20)
            };

            // Emoji, name and tagline are stacked and centred, and the tagline wraps when the card
            // is narrow.
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = emoji, FontSize = 42, HorizontalAlignment = HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock
            {
                Text       = name,
                FontSize   = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin     = new Thickness(0, 10, 0, 4)
            });
            sp.Children.Add(new TextBlock
            {
                Text       = sub,
                FontSize   = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            });
            card.Child = sp;
            return card;
        }

        // ── Slide 1: OBS Tools menu ────────────────────────────────────────

        public static UIElement ObsToolsMenu()
        {
            // Simulate OBS main window with menu bar
            var menuBar = new StackPanel
            {
                Orientation  = Orientation.Horizontal,
                Background   = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                Margin       = new Thickness(0, 0, 0, 0)
            };

            // Other menu items first
            foreach (string label in new[] { "File", "Edit", "View" })
                menuBar.Children.Add(MenuLabel(label));

            // "Tools" — highlighted (yellow glow to show the user where to click)
            var toolsItem = Highlight(MenuLabel("Tools", active: true), Color.FromRgb(255, 187, 0));
            // Tools comes fourth, after File, Edit and View, and it is the only label in the bar
            // wrapped in a pulsing Highlight.
            menuBar.Children.Add(toolsItem);

            // The remaining menus follow so that the bar reads like a full menu.
            foreach (string label in new[] { "Profile", "Scene Collection", "Help" })
                menuBar.Children.Add(MenuLabel(label));

            // Yellow arrow label pointing up
            var arrowLabel = new TextBlock
            {
                Text       = "↑  Click here",
                FontSize   = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 187, 0)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin     = new Thickness(220, 14, 0, 0)
            };

            // Content stack: the hint text on top, then the mock body with the menu bar, the arrow
            // and the preview.
            var content = new StackPanel { Margin = new Thickness(14) };
            content.Children.Add(new TextBlock
            {
                Text       = "OBS main window — look for the menu bar at the top",
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
                FontSize   = 11,
                Margin     = new Thickness(0, 0, 0, 10)
            });

            // Mock OBS body below
            var body = new StackPanel();
            body.Children.Add(menuBar);
            // The arrow is placed by its fixed left margin of 220 and is not tied to the Tools
            // label, so changing the labels before Tools, or their padding, moves Tools away from
            // it.
            body.Children.Add(arrowLabel);

            // Mock preview area
            var preview = new Border
            {
                Height          = 120,
                Margin          = new Thickness(0, 12, 0, 0),
                Background      = new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x1e)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = "[ OBS preview area ]",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                }
            };
            body.Children.Add(preview);

            content.Children.Add(body);
            // The finished content is wrapped in the mock main-window frame with its title bar.
            return ObsWindow("OBS Studio  –  Scene: Desktop", 560, 300, content);
        }

        // ── Slide 2: WebSocket menu item highlighted ───────────────────────

        public static UIElement ObsWebSocketMenuItem()
        {
            // Show a dropdown simulation with WebSocket Server Settings highlighted
            var dropdown = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x2a, 0x2a, 0x2a)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(0, 4, 0, 4),
                Margin  = new Thickness(0, 0, 0, 0),
                Width   = 230
            };

            // Items in dropdown order: four plain entries, a separator, the highlighted WebSocket
            // entry, then Scripts.
            var menuItems = new StackPanel();

            // Regular dim items
            foreach (string label in new[] { "Stats", "Log Files", "Auto-Configuration Wizard", "Virtual Camera" })
            {
                // Plain entries use the same colour, size and padding as MenuLabel's inactive
                // look.
                menuItems.Children.Add(new TextBlock
                {
                    Text       = label,
                    Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                    FontSize   = 13,
                    Padding    = new Thickness(14, 7, 14, 7)
                });
            }

            // Separator
            menuItems.Children.Add(new Border
            {
                Height     = 1,
                Background = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                Margin     = new Thickness(8, 4, 8, 4)
            });

            // WebSocket Server Settings — HIGHLIGHTED with a yellow glow
            var wsItem = new TextBlock
            {
                Text       = "WebSocket Server Settings",
                Foreground = new SolidColorBrush(Color.FromRgb(255, 221, 119)),
                Background = new SolidColorBrush(Color.FromRgb(56, 56, 56)),
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Padding    = new Thickness(14, 8, 14, 8)
            };
            // The Highlight ring wraps the item, so the pulse fades the text along with the glow.
            menuItems.Children.Add(Highlight(wsItem, Color.FromRgb(255, 187, 0)));

            // More regular items
            menuItems.Children.Add(new TextBlock
            {
                Text       = "Scripts",
                Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)),
                FontSize   = 13,
                Padding    = new Thickness(14, 7, 14, 7)
            });

            dropdown.Child = menuItems;

            // Arrow + label
            var arrow = new TextBlock
            {
                Text       = "← Click here",
                FontSize   = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 187, 0)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(14, 0, 0, 0)
            };

            // Dropdown and arrow sit side by side, with the arrow centred vertically against the
            // dropdown's height.
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(dropdown);
            row.Children.Add(arrow);

            var content = new StackPanel { Margin = new Thickness(40, 20, 40, 20) };
            content.Children.Add(new TextBlock
            {
                Text       = "Tools menu is open — find WebSocket Server Settings",
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
                FontSize   = 11,
                Margin     = new Thickness(0, 0, 0, 16)
            });
            content.Children.Add(row);

            // Returned without the ObsWindow frame, so this slide shows the dropdown on its own.
            return content;
        }

        // ── Slide 3: WebSocket dialog ──────────────────────────────────────

        public static UIElement ObsWebSocketDialog()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(20, 16, 20, 16)
            };

            // Checkbox row — the key element, highlighted
            var checkRow = CheckRow("Enable WebSocket server", ticked: true,
                highlighted: true);
            // The ticked, pulsing checkbox row comes first, since ticking it is the step this
            // slide teaches.
            panel.Children.Add(checkRow);

            // Port row
            var portPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 10) };
            portPanel.Children.Add(new TextBlock
            {
                Text       = "Server Port",
                Foreground = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd)),
                FontSize   = 13,
                Width      = 120,
                VerticalAlignment = VerticalAlignment.Center
            });
            // A Border holding a TextBlock stands in for the port text box, showing the 4455 named
            // in the captions.
            portPanel.Children.Add(new Border
            {
                Width           = 80,
                Background      = new SolidColorBrush(Color.FromRgb(0x1a, 0x1a, 0x1a)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(8, 5, 8, 5),
                Child = new TextBlock
                {
                    Text       = "4455",
                    Foreground = Brushes.White,
                    FontSize   = 13
                }
            });
            panel.Children.Add(portPanel);

            // Secondary checkbox
            panel.Children.Add(CheckRow("Enable authentication", ticked: false));

            // OK / Apply buttons row
            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Apply, then OK, each with a left margin of 8, so the right-aligned buttons are
            // spaced apart.
            foreach (string label in new[] { "Apply", "OK" })
            {
                btnRow.Children.Add(new Border
                {
                    Background      = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                    BorderBrush     = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(3),
                    Padding         = new Thickness(18, 7, 18, 7),
                    Margin          = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 12 }
                });
            }
            panel.Children.Add(btnRow);

            // Hint below the dialog content
            var arrow = new TextBlock
            {
                Text = "↑  Check this box first", FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xcc, 0x66)),
                Margin = new Thickness(0, 0, 0, 0)
            };

            // The hint sits outside the padded panel, beneath the buttons, with the same side
            // margins of 20 so that it lines up with the panel's content.
            var arrowPanel = new StackPanel { Margin = new Thickness(20, 0, 20, 20) };
            arrowPanel.Children.Add(arrow);

            // Wrap in OBS-style dialog window
            var outer = new StackPanel();
            outer.Children.Add(panel);
            outer.Children.Add(arrowPanel);

            // Frames the panel and hint as a smaller dialog-sized mock window with its own title.
            return ObsWindow("OBS WebSocket Server Settings", 380, 260, outer);
        }

        private static Border CheckRow(string label, bool ticked, bool highlighted = false)
        {
            // Box and label in one row; the vertical margin spaces consecutive rows apart.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };

            // An unticked box has no child, so it renders as an empty outlined square.
            var box = new Border
            {
                Width           = 16,
                Height          = 16,
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(2),
                Margin          = new Thickness(0, 0, 10, 0),
                Child           = ticked
                    ? new TextBlock { Text = "✓", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(34, 204, 102)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    : null
            };

            row.Children.Add(box);
            row.Children.Add(new TextBlock
            {
                Text       = label,
                Foreground = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd)),
                FontSize   = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The wrapper is what gets pulsed, so a highlighted row fades as a whole. Unlike
            // Highlight, it adds no coloured ring or glow.
            var wrapper = new Border { Child = row, Padding = new Thickness(0, 2, 0, 2) };
            if (highlighted) PulseHighlight(wrapper);
            return wrapper;
        }

        // ── Slide 4: BasicTranscription settings ──────────────────────────

        public static UIElement BtSettings()
        {
            // Mock OBS settings group box with the toggle ticked
            var groupBox = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(34, 34, 34)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(14),
                Width           = 460
            };

            // Rows of the group box: the toggle row first, then one row per field.
            var gridInner = new StackPanel();

            // "Record Screen + Video with OBS" — ticked and highlighted
            var obsCheckRow = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The label column takes the spare width and the Auto column holds the checkbox at its
            // natural size on the right.
            obsCheckRow.ColumnDefinitions.Add(new ColumnDefinition());
            obsCheckRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labelPanel.Children.Add(new TextBlock { Text = "Record Screen + Video with OBS", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
            labelPanel.Children.Add(new TextBlock { Text = "Automatically starts and stops OBS recording", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)), Margin = new Thickness(0, 3, 0, 0) });

            var tickedBox = new Border
            {
                Width           = 20, Height = 20,
                Background      = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(3),
                Child = new TextBlock { Text = "✓", FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Only the checkbox, not its label, gets the pulsing ring, drawn in the same colour as
            // the box.
            var tickedHighlighted = Highlight(tickedBox, Color.FromRgb(37, 99, 235));

            Grid.SetColumn(labelPanel, 0);
            Grid.SetColumn(tickedHighlighted, 1);
            obsCheckRow.Children.Add(labelPanel);
            obsCheckRow.Children.Add(tickedHighlighted);
            gridInner.Children.Add(obsCheckRow);

            // Port + password fields
            foreach ((string fieldLabel, string fieldValue) in new[] {
                ("WebSocket Port", "4455"),
                ("Password (optional)", "")
            })
            {
                // Each field row has a fixed label column 160 wide, so both input boxes start at
                // the same horizontal position.
                var fieldRow = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                fieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                fieldRow.ColumnDefinitions.Add(new ColumnDefinition());

                var lbl = new TextBlock
                {
                    Text       = fieldLabel,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)),
                    FontSize   = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The input is a Border showing fieldValue; for the password row the value is
                // empty, which gives a blank box.
                var inp = new Border
                {
                    Background      = new SolidColorBrush(Color.FromRgb(0x0f, 0x0f, 0x0f)),
                    BorderBrush     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                    BorderThickness = new Thickness(1),
                    Padding         = new Thickness(8, 5, 8, 5),
                    Child = new TextBlock { Text = fieldValue, Foreground = new SolidColorBrush(Color.FromRgb(0xdd, 0xdd, 0xdd)), FontSize = 12 }
                };

                Grid.SetColumn(lbl, 0);
                Grid.SetColumn(inp, 1);
                fieldRow.Children.Add(lbl);
                fieldRow.Children.Add(inp);
                gridInner.Children.Add(fieldRow);
            }

            groupBox.Child = gridInner;

            // App header above
            var appBar = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(30, 20, 30, 20)
            };

            // Breadcrumb text shown above the group box.
            appBar.Children.Add(new TextBlock
            {
                Text = "BasicTranscription → Settings",
                Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 14)
            });

            appBar.Children.Add(groupBox);

            return appBar;
        }

        // ── Slide 5: Done ──────────────────────────────────────────────────

        public static UIElement Done()
        {
            var panel = new StackPanel
            {
                VerticalAlignment   = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // A corner radius of 36, half the 72 width and height, turns the square Border into a
            // circle.
            var checkCircle = new Border
            {
                Width           = 72, Height = 72,
                Background      = new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                CornerRadius    = new CornerRadius(36),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock
                {
                    Text       = "✓",
                    FontSize   = 38,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                }
            };

            // Pulse to draw the eye
            PulseHighlight(checkCircle);

            // Circle, then headline, then a two-line message, where the \n splits the message at a
            // fixed point instead of relying on wrapping alone.
            panel.Children.Add(checkCircle);
            panel.Children.Add(new TextBlock
            {
                Text       = "OBS integration is active",
                FontSize   = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin     = new Thickness(0, 20, 0, 12)
            });
            panel.Children.Add(new TextBlock
            {
                Text       = "Press your dictation hotkey → OBS starts recording.\nRelease → OBS stops. Audio + video always in sync.",
                FontSize   = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            return panel;
        }
    }
}
