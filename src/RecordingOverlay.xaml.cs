using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace basictranscription_csharp
{
    public partial class RecordingOverlay : Window
    {
        private readonly DispatcherTimer timer;
        private DateTime startTime;
        private static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(12);
        private static readonly TimeSpan WarningTime = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan CriticalTime = TimeSpan.FromMinutes(11);
        
        public event EventHandler? MaxDurationReached;
        
        // Continuous mode visualization
        private bool _isContinuousMode = false;
        private System.Windows.Shapes.Rectangle[]? _bars;
        private static readonly Random _barRng = new Random();

        // Focus-stealing prevention - don't steal focus from target app (Win32.MakeNoActivateToolWindow)
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOACTIVATE = 0x0010;  // Don't activate when changing Z-order

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        public RecordingOverlay()
        {
            InitializeComponent();
            Left = -10000; // pre-move off-screen so layout is hidden until Loaded places it
            Top  = -10000;

            // 8 bars for the Live visualization — kept as a direct reference so
            // UpdateAudioLevel can reach each bar without a FindName tree walk
            // on every audio frame.
            _bars = new System.Windows.Shapes.Rectangle[] { Bar1, Bar2, Bar3, Bar4, Bar5, Bar6, Bar7, Bar8 };
            
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            timer.Tick += Timer_Tick;
            startTime = DateTime.Now;
            timer.Start();
            
            // Prevent focus stealing before window is shown
            SourceInitialized += (s, e) =>
            {
                Win32.MakeNoActivateToolWindow(new WindowInteropHelper(this).Handle);
            };
            
            // Position at bottom of screen only once it has an actual size —
            // reading ActualWidth/Height before loading would mostly return 0.
            Loaded += (s, e) =>
            {
                PlaceAtBottom();
                var helper = new WindowInteropHelper(this);
                SetWindowPos(helper.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            };
            SizeChanged += (s, e) =>
            {
                if (IsLoaded) PlaceAtBottom();
            };
        }

        private void PlaceAtBottom()
        {
            // Screen.WorkingArea is in physical pixels while WPF Left/Top are in
            // DIPs; convert through the window's DPI so the overlay still sits
            // flush-bottom on a scaled display and not just at 100%.
            var dpi = VisualTreeHelper.GetDpi(this);
            var workArea = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;

            double screenWidth = workArea.Width / dpi.DpiScaleX;
            double screenHeight = workArea.Height / dpi.DpiScaleY;
            double offsetX = workArea.Left / dpi.DpiScaleX;
            double offsetY = workArea.Top / dpi.DpiScaleY;

            Left = offsetX + (screenWidth - ActualWidth) / 2;
            Top = offsetY + screenHeight - ActualHeight - 40;
        }

        public void ClearLiveText()
        {
            LiveText.Text = "";
            LiveTextBorder.Visibility = Visibility.Collapsed;
        }

        public void SetLiveText(string text)
        {
            // Truncate long preview to last 240 chars, prepend ellipsis
            text = text.Trim();
            if (text.Length == 0) return;
            if (text.Length > 240)
            {
                text = text.Substring(text.Length - 240);
                // Break at word boundary if possible
                int sp = text.IndexOf(' ');
                text = "…" + (sp > 0 ? text.Substring(sp + 1) : text);
            }
            LiveText.Text = text;
            LiveTextBorder.Visibility = Visibility.Visible;
        }

        public event Action<string>? ActionRequested;

        public void SetEngine(string text, bool languageClickable)
        {
            _languageClickable = languageClickable;
            EngineText.Text = languageClickable ? text + "  ▾" : text;
            EngineText.Foreground = new SolidColorBrush(
                languageClickable ? Color.FromRgb(0xF0, 0xF0, 0xF0) : Color.FromRgb(0x99, 0x99, 0x99));
            EngineChip.Background = new SolidColorBrush(
                languageClickable ? Color.FromRgb(0x2D, 0x2D, 0x2D) : Color.FromRgb(0x1C, 0x1C, 0x1C));
            EngineChip.Cursor = languageClickable ? System.Windows.Input.Cursors.Hand : null;
            EngineChip.Visibility = Visibility.Visible;
        }

        public void HideEngine()
        {
            EngineChip.Visibility = Visibility.Collapsed;
        }

        public void SetNotice(CloudNotice.Notice? notice)
        {
            if (notice == null)
            {
                NoticeHost.Child = null;
                NoticeHost.Visibility = Visibility.Collapsed;
                return;
            }
            NoticeHost.Child = CloudNotice.Build(notice, a => ActionRequested?.Invoke(a));
            NoticeHost.Visibility = Visibility.Visible;
        }

        private bool _languageClickable;

        private void EngineChip_Click(object sender, MouseButtonEventArgs e)
        {
            if (_languageClickable)
                ActionRequested?.Invoke("language");
        }
        
        public void SetFinishing()
        {
            timer.Stop();
            RecordingText.Text = "Finishing...";
            RecDot.Fill = new SolidColorBrush(Color.FromRgb(245, 158, 11)); // Amber
        }
        
        private void Timer_Tick(object? sender, EventArgs e)
        {
            // Re-assert the always-on-top Z-order so a WPF window that activates
            // later can't bury the overlay. Rides the existing 100ms tick, no
            // extra hook needed.
            var helper = new WindowInteropHelper(this);
            if (helper.Handle != IntPtr.Zero)
            {
                SetWindowPos(helper.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }

            var elapsed = DateTime.Now - startTime;
            
            // Format time
            if (elapsed.TotalMinutes < 1)
                ElapsedText.Text = $"0:{elapsed.Seconds:D2}";
            else
                ElapsedText.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:D2}";
            
            // Color code based on time
            if (elapsed >= CriticalTime)
            {
                ElapsedText.Foreground = new SolidColorBrush(Color.FromRgb(255, 68, 68));
            }
            else if (elapsed >= WarningTime)
            {
                ElapsedText.Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 51));
            }
            
            // Check for max duration
            if (elapsed >= MaxDuration)
            {
                timer.Stop();
                MaxDurationReached?.Invoke(this, EventArgs.Empty);
            }
        }
        
        // Audio level visualization for continuous mode
        public void UpdateAudioLevel(float level)
        {
            if (!_isContinuousMode || _bars == null) return;
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Update existing wave bars with audio-reactive heights using randomized scale and height cap
                foreach (var bar in _bars)
                {
                    bar.Height = Math.Max(3, Math.Min(20, 3 + level * 20 * (0.3 + _barRng.NextDouble() * 0.7)));
                }
            }));
        }

        // Update mode name display (hidden in minimal view)
        public void SetModeName(string name) { }
        
        // Close button handler
        public event EventHandler? CloseRequested;
        private void CloseBtn_Click(object sender, MouseButtonEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        
        // Recording mode
        public void SetRecordingMode()
        {
            Dispatcher.Invoke(() =>
            {
                _isContinuousMode = false;
                
                // Hide wave animation
                WavePanel.Visibility = Visibility.Collapsed;
                
                // Show recording indicators
                RecordingText.Text = "Recording...";
                RecordingText.Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240));
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(255, 68, 68)); // Red
                ElapsedText.Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119));
                
                // Update border colors to default dark theme
                OuterBorder.Background = new SolidColorBrush(Color.FromRgb(42, 42, 42));
                InnerBorder.Background = new SolidColorBrush(Color.FromArgb(238, 17, 17, 17)); // #ee111111
            });
        }
        
        // Prompt Mode
        public void SetPromptMode()
        {
            Dispatcher.Invoke(() =>
            {
                _isContinuousMode = false;
                WavePanel.Visibility = Visibility.Collapsed;
                RecordingText.Text = "Prompt Mode...";
                RecordingText.Foreground = new SolidColorBrush(Color.FromRgb(192, 132, 252)); // purple-400
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(124, 58, 237)); // violet-600
                ElapsedText.Foreground = new SolidColorBrush(Color.FromRgb(109, 40, 217)); // violet-700

                // Outer border gradient: violet → indigo
                var gradient = new LinearGradientBrush();
                gradient.StartPoint = new Point(0, 0);
                gradient.EndPoint = new Point(1, 1);
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(124, 58, 237), 0));
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(79, 70, 229), 1));
                OuterBorder.Background = gradient;
                InnerBorder.Background = new SolidColorBrush(Color.FromArgb(238, 13, 10, 24)); // violet-tinted background
            });
        }

        // Continuous mode
        public void SetContinuousMode()
        {
            Dispatcher.Invoke(() =>
            {
                _isContinuousMode = true;
                
                WavePanel.Visibility = Visibility.Visible;
                RecordingText.Text = "Live";
                RecordingText.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128));
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                ElapsedText.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                
                OuterBorder.Background = new SolidColorBrush(Color.FromRgb(26, 51, 32));
                InnerBorder.Background = new SolidColorBrush(Color.FromArgb(238, 10, 20, 12));

                // Reset all bar heights to the baseline when entering Live mode
                if (_bars != null)
                {
                    foreach (var bar in _bars)
                    {
                        bar.Height = 4;
                    }
                }
            });
        }
        
        // Speech detected (audio started flowing)
        public void SetContinuousSpeaking()
        {
            Dispatcher.Invoke(() =>
            {
                // Brighter green when speaking
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(74, 222, 128));
            });
        }
        
        // Processing chunk
        public void SetContinuousProcessing()
        {
            Dispatcher.Invoke(() =>
            {
                // Processing color — teal.
                RecDot.Fill = new SolidColorBrush(Color.FromRgb(0, 136, 119));
                RecordingText.Text = "Processing...";
                
                // Clear wave bars to baseline when chunk is processing
                if (_bars != null)
                {
                    foreach (var bar in _bars)
                    {
                        bar.Height = 3;
                    }
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            timer.Stop();
            base.OnClosed(e);
        }
    }
}
