using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace basictranscription_csharp
{
    public partial class HyperPinStack : Window
    {
        /// <summary>
        /// Icon height matches the 22-unit add button, so the strip stays one column wide inside
        /// its 46-unit window.
        /// </summary>
        private const double IconSize = 22;
        private const double IconSpacing = 3;

        // Heat palette
        private static readonly Color HotColor = Color.FromRgb(0xFF, 0x88, 0x00);
        private static readonly Color ColdColor = Color.FromRgb(0x0A, 0x0A, 0x0A);
        /// <summary>
        /// Time for an icon to fade fully from hot to cold; past 12 hours every icon paints the
        /// same cold color.
        /// </summary>
        private const double CooldownMs = 12.0 * 60 * 60 * 1000; // 12 hours

        // Glyphs
        private static readonly string[] Glyphs =
        {
            "◆", "●", "■", "★", "▲", "▼", "◇", "○", "□", "☆", "△", "▽",
            "◈", "◉", "◊", "✦", "✧", "❖", "◯", "⬡", "⬢", "⬣", "◎", "◐", "◑", "◒", "◓",
            "♠", "♣", "♥", "♦"
        };

        private readonly DispatcherTimer _heatTimer;

        /// <summary>
        /// The timer starts only once the window has loaded and stops when it closes, so no tick
        /// can repaint a closed window.
        /// </summary>
        public HyperPinStack()
        {
            InitializeComponent();

            // Refresh heat colors periodically so colors fade over time even without user action
            _heatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _heatTimer.Tick += (s, e) => RefreshHeatColors();

            Loaded += (s, e) =>
            {
                ApplyPersistedPosition();
                _heatTimer.Start();
                Refresh();
            };
            Closed += (s, e) => _heatTimer.Stop();
        }

        /// <summary>
        /// A negative saved coordinate means no position has been stored yet, so the default spot
        /// is used. A stored position is still clamped to the current work area, since that area
        /// can shrink between runs.
        /// </summary>
        private void ApplyPersistedPosition()
        {
            var workArea = SystemParameters.WorkArea;
            double x = ConfigManager.HyperPinStackX;
            double y = ConfigManager.HyperPinStackY;

            if (x < 0 || y < 0)
            {
                // Default: right edge, middle of work area
                Left = workArea.Right - 48;
                Top = workArea.Top + (workArea.Height / 2) - 100;
            }
            else
            {
                Left = x;
                Top = y;
            }

            // Off-screen guard
            if (Left + 46 > workArea.Right) Left = workArea.Right - 48;
            // The stack sizes to its content, so its height is unknown here; 60 and 200 are rough
            // allowances rather than measured sizes.
            if (Top + 60 > workArea.Bottom) Top = workArea.Bottom - 200;
            if (Left < workArea.Left) Left = workArea.Left + 4;
            if (Top < workArea.Top) Top = workArea.Top + 4;
        }

        private void StackBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove blocks until the mouse button is released, so the lines after it read
                // the final position.
                DragMove();

                // Save new position after drag completes
                ConfigManager.HyperPinStackX = Left;
                ConfigManager.HyperPinStackY = Top;
                ConfigManager.Save();
            }
        }

        /// <summary>
        /// This rebuilds every icon from scratch. With no entries the window is hidden, not closed,
        /// so a later Refresh can show it again.
        /// </summary>
        public void Refresh()
        {
            IconsPanel.Children.Clear();

            var entries = HyperPinService.GetAllEntries();

            // Hottest on top (descending by last interaction)
            entries = entries
                .OrderByDescending(en => PinManager.GetLastInteractionMs(en.Path))
                .ToList();

            foreach (var entry in entries)
            {
                IconsPanel.Children.Add(BuildIcon(entry));
            }

            // Hide the whole stack if no entries
            Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        private Border BuildIcon(HyperPinEntry entry)
        {
            var txtPath = entry.Path;
            // The glyph and the tooltip are fixed when the icon is built; only a Refresh picks up
            // renamed or edited files.
            var glyph = AbstractGlyphFor(txtPath);
            var preview = ExtractPreview(txtPath);

            var text = new TextBlock
            {
                Text = glyph,
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var border = new Border
            {
                Width = IconSize,
                Height = IconSize,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 1.5, 0, 1.5),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = text,
                Tag = entry,
                ToolTip = preview
            };

            ApplyHeat(border, txtPath);

            // Consume press events so the top Window's drag-to-move doesn't
            // swallow the click. WPF fires MouseLeftButtonDown before
            // MouseLeftButtonUp — by handling DOWN, we block the bubble-up
            // so DragMove never sees it, and Icon_Click still gets UP normally.
            border.MouseLeftButtonDown += (s, e) => { e.Handled = true; };
            border.MouseLeftButtonUp += Icon_Click;
            border.MouseRightButtonUp += Icon_RightClick;

            return border;
        }

        private static string AbstractGlyphFor(string txtPath)
        {
            // Stable per-filename glyph so each pin has a consistent visual identity
            var name = System.IO.Path.GetFileName(txtPath);
            // Math.Abs(int.MinValue) throws OverflowException, so a name that hashes to
            // int.MinValue makes this line throw. Ordinal string hashes are randomized per process
            // in .NET, so a given file can get a different glyph after each restart.
            int hash = Math.Abs(StringComparer.Ordinal.GetHashCode(name));
            return Glyphs[hash % Glyphs.Length];
        }

        /// <summary>
        /// The tooltip is cut to the first 200 characters plus "..."; a read error gives an empty
        /// tooltip instead of an exception.
        /// </summary>
        private static string ExtractPreview(string txtPath)
        {
            try
            {
                if (!System.IO.File.Exists(txtPath)) return "(missing)";
                var raw = System.IO.File.ReadAllText(txtPath).Trim();
                if (raw.Length > 200) return raw.Substring(0, 200) + "...";
                return raw.Length == 0 ? "(empty)" : raw;
            }
            catch { return ""; }
        }

        private static void ApplyHeat(Border icon, string txtPath)
        {
            long lastMs = PinManager.GetLastInteractionMs(txtPath);
            long nowMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            double heat;
            // Heat runs from 0 (hot) to 1 (cold). For example, a note last touched 6 hours ago
            // gives 0.5, a color halfway between orange and near-black.
            if (lastMs == 0) heat = 1.0; // no history = fully cold
            else heat = Math.Clamp((nowMs - lastMs) / CooldownMs, 0.0, 1.0); // a future time (clock skew) is hot

            byte r = (byte)(HotColor.R + (ColdColor.R - HotColor.R) * heat);
            byte g = (byte)(HotColor.G + (ColdColor.G - HotColor.G) * heat);
            byte b = (byte)(HotColor.B + (ColdColor.B - HotColor.B) * heat);
            icon.Background = new SolidColorBrush(Color.FromRgb(r, g, b));

            // Bright white border if a note for this pin is currently open
            bool thisNoteIsOpen = HyperPinService.Instance?.FindOpenNote(txtPath) != null;
            if (thisNoteIsOpen)
            {
                icon.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
                icon.BorderThickness = new Thickness(2);
            }
            else
            {
                // The border alpha follows heat: a hot icon gets an invisible outline, and a fully
                // cold one gets alpha 120.
                icon.BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(120 * heat), 0xFF, 0xFF, 0xFF));
                icon.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Call periodically (or when notes close) to repaint heat colors across all icons.
        /// </summary>
        public void RefreshHeatColors()
        {
            foreach (var child in IconsPanel.Children)
            {
                if (child is Border b && b.Tag is HyperPinEntry entry)
                {
                    ApplyHeat(b, entry.Path);
                }
            }
        }

        public void RefreshIcon(string txtPath)
        {
            foreach (var child in IconsPanel.Children)
            {
                if (child is Border b && b.Tag is HyperPinEntry entry && entry.Path == txtPath)
                {
                    ApplyHeat(b, entry.Path);
                }
            }
        }

        private void Icon_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border icon && icon.Tag is HyperPinEntry entry)) return;
            string txtPath = entry.Path;

            Log($"Icon_Click fired for {System.IO.Path.GetFileName(txtPath)}" + (entry.IsRemote ? $" (remote:{entry.ComputerName})" : ""));

            // TOGGLE behavior: if the note for this pin is already open, close it.
            // Otherwise close any others and open this one.
            var existing = HyperPinService.Instance?.FindOpenNote(txtPath);
            // Both checks run before either branch changes state, so a note that was just closed
            // is seen as recently closed here.
            bool wasRecentlyClosed = HyperPinService.Instance?.WasRecentlyClosed(txtPath) ?? false;
            if (existing != null)
            {
                Log("toggling closed — same icon clicked twice");
                existing.CloseSilently();
                return;
            }

            // If the note just closed, ignore this click as a stale
            // mouse-up that was still in flight from the close event. Prevents the
            // close-then-reopen race.
            if (wasRecentlyClosed)
            {
                Log("ignoring click — this note just closed (toggle-off race)");
                return;
            }

            // Close any other open notes first
            HyperPinService.Instance?.CloseAllOpenNotes();

            var note = new HyperPinNote(entry)
            {
                // Override XAML centering and set explicit position
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            var savedLayout = PinManager.GetLayout(txtPath);
            double w, h;
            if (savedLayout.HasValue)
            {
                note.Left = savedLayout.Value.X;
                note.Top = savedLayout.Value.Y;
                note.Width = w = savedLayout.Value.W;
                note.Height = h = savedLayout.Value.H;
                Log($"using saved layout {note.Left},{note.Top} {w}x{h}");
            }
            else
            {
                w = 320; h = 220;
                var anchor = icon.PointToScreen(new Point(0, 0));
                // PointToScreen gives device pixels; the window is placed in DIPs.
                anchor = PresentationSource.FromVisual(icon)?.CompositionTarget?.TransformFromDevice.Transform(anchor) ?? anchor;
                note.Left = anchor.X - w - 10;
                note.Top = anchor.Y - 20;
                Log($"anchor pre-clamp {note.Left},{note.Top}");
            }

            // The clamp runs after any saved layout is applied, so a layout saved on a larger work
            // area still lands on screen.
            var workArea = SystemParameters.WorkArea;
            if (note.Left + w > workArea.Right) note.Left = workArea.Right - w - 10;
            if (note.Top + h > workArea.Bottom) note.Top = workArea.Bottom - h - 10;
            if (note.Left < workArea.Left) note.Left = workArea.Left + 10;
            if (note.Top < workArea.Top) note.Top = workArea.Top + 10;
            Log($"final position {note.Left},{note.Top} (workArea {workArea.Left},{workArea.Top} {workArea.Width}x{workArea.Height})");

            // The note is registered before Show so that FindOpenNote already sees it while it
            // opens.
            HyperPinService.Instance?.RegisterOpenNote(note);
            note.Show();
            // Force WPF to honor our Manual position by toggling Topmost off and on
            // after the window has handles. If we don't, the first click sometimes
            // ignores Left/Top and centers anyway.
            note.Topmost = false;
            note.Topmost = true;
            note.Activate();
            Log("Show() + Activate() + Topmost-bounce called");
        }

        private static void Log(string msg)
        {
            try
            {
                string logPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "basictranscription_hyperpin.log");
                System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        private void Icon_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border icon && icon.Tag is HyperPinEntry entry)) return;
            string txtPath = entry.Path;

            // Unpinning tells the sync side too: a remote pin informs its origin computer, and a
            // local pin is marked as changed.
            PinManager.SetHyperPinned(txtPath, false);
            if (entry.IsRemote)
                CloudSyncService.NotifyRemoteEdited(entry.OriginComputerId, entry.NoteKey);
            else
                HyperPinService.MarkLocalPinChanged(txtPath);
            Refresh();
        }

        private void AddButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent the Window's drag-to-move from eating this click
            e.Handled = true;
        }

        private void AddButton_Click(object sender, MouseButtonEventArgs e)
        {
            Log("AddButton clicked — creating new HyperPin");
            // New notes also close any currently-open note (per the single-open rule)
            HyperPinService.Instance?.CloseAllOpenNotes();
            // EnsureCreated is used here instead of Instance, so the add button works even before
            // the service exists.
            HyperPinService.EnsureCreated().CreateNewHyperPinNote();
        }

        private void HideButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent the Window's drag-to-move from eating this click
            e.Handled = true;
        }

        private void HideButton_Click(object sender, MouseButtonEventArgs e)
        {
            Log("HideButton clicked — disabling HyperPin stack");
            HyperPinService.EnsureCreated().SetEnabled(false);
        }
    }
}
