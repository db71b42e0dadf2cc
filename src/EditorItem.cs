using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

namespace basictranscription_csharp
{
    public class EditorItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _filePath = "";
        private string _transcriptPath = "";
        private string _transcriptPreview = "";
        private string _timeAgo = "";
        private string _duration = "";
        private bool _isSelected;
        private bool _isConfirmingDelete;
        private bool _isPinned;
        private bool _isHyperPinned;
        private string _computerBadge = "";

        /// <summary>Which machine wrote the note. Local notes carry this machine's id,
        /// cloud notes carry the computer they came from.</summary>
        public string OriginComputerId { get; set; } = "";
        /// <summary>Note key (filename stem) — the stable half of the synced identity.</summary>
        public string NoteKey { get; set; } = "";
        /// <summary>Name of the machine that wrote the note; OriginComputerId is its id.</summary>
        public string OriginComputer { get; set; } = "";

        // Set once when the list is loaded: the row's glyph, name, last-write time and size.
        public string Icon { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Date { get; set; } = "";
        public long Characters { get; set; }
        public int Words { get; set; }

        public string FilePath { get => _filePath; set { _filePath = value; OnPropertyChanged(); } }
        public string TranscriptPath { get => _transcriptPath; set { _transcriptPath = value; OnPropertyChanged(); } }
        public string TranscriptPreview { get => _transcriptPreview; set { _transcriptPreview = value; OnPropertyChanged(); } }
        public string TimeAgo { get => _timeAgo; set { _timeAgo = value; OnPropertyChanged(); } }
        public string Duration { get => _duration; set { _duration = value; OnPropertyChanged(); } }
        public DateTime CreatedAt { get; set; }
        /// <summary>True when this row is another machine's note imported from the cloud account
        /// (the text was cached when it synced).</summary>
        public bool IsRemote { get; set; }
        /// <summary>The machine's name, shown as a small badge on rows. Empty when not shown.</summary>
        public string ComputerBadge
        {
            get => _computerBadge;
            // BadgeVisibility is computed from ComputerBadge, so bindings to it must be told it
            // changed too.
            set { _computerBadge = value; OnPropertyChanged(); OnPropertyChanged(nameof(BadgeVisibility)); }
        }
        /// <summary>
        /// An empty badge hides the badge entirely rather than showing a blank chip.
        /// </summary>
        public Visibility BadgeVisibility => string.IsNullOrEmpty(ComputerBadge) ? Visibility.Collapsed : Visibility.Visible;
        public bool IsConfirmingDelete { get => _isConfirmingDelete; set { _isConfirmingDelete = value; OnPropertyChanged(); } }

        public bool IsSelected
        {
            get => _isSelected;
            // Background and border are derived from IsSelected, so both are raised here or a row
            // keeps its old highlight.
            set { _isSelected = value;
                  OnPropertyChanged();
                  OnPropertyChanged(nameof(BackgroundBrush));
                  OnPropertyChanged(nameof(BorderBrush));
            }
        }

        public bool IsPinned { get => _isPinned; set { _isPinned = value; OnPropertyChanged(); } }
        public bool IsHyperPinned
        {
            get => _isHyperPinned;
            // Opacity and brush both follow IsHyperPinned and need their own change notices.
            set { _isHyperPinned = value; OnPropertyChanged();
                  OnPropertyChanged(nameof(HyperPinOpacity));
                  OnPropertyChanged(nameof(HyperPinBrush));
            }
        }

        // ---- Pre-resolved render properties ---------------------------------
        // Brushes are frozen and shared across all rows.
        private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
        {
            // A frozen brush cannot change and can be shared by every row and read from any
            // thread.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // #555555 / #FFCC00 — HyperPinBrush.
        private static readonly SolidColorBrush FaintIconBrush  = FrozenBrush(0x55, 0x55, 0x55);
        private static readonly SolidColorBrush ActiveIconBrush = FrozenBrush(0xFF, 0xCC, 0x00);

        /// <summary>
        /// Yellow when hyper-pinned, dim grey otherwise; HyperPinOpacity dims it further to 0.35.
        /// </summary>
        public Brush HyperPinBrush => IsHyperPinned ? ActiveIconBrush : FaintIconBrush;

        // #1A1A1A / #444444 — selected row background and border.
        private static readonly SolidColorBrush SelectedBgBrush     = FrozenBrush(0x1A, 0x1A, 0x1A);
        private static readonly SolidColorBrush SelectedBorderBrush = FrozenBrush(0x44, 0x44, 0x44);

        /// <summary>
        /// Unselected rows get the shared transparent brush, so only selected rows show a fill or
        /// border.
        /// </summary>
        public Brush BackgroundBrush => IsSelected ? SelectedBgBrush : Brushes.Transparent;
        public Brush BorderBrush => IsSelected ? SelectedBorderBrush : Brushes.Transparent;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        // Snippet shown under the preview when this row matched a search.
        private string _searchSnippet = "";
        public string SearchSnippet
        {
            get => _searchSnippet;
            // SnippetVisibility follows the snippet, so clearing it to empty collapses the snippet
            // line.
            set { _searchSnippet = value; OnPropertyChanged(); OnPropertyChanged(nameof(SnippetVisibility)); }
        }
        public Visibility SnippetVisibility => string.IsNullOrEmpty(SearchSnippet) ? Visibility.Collapsed : Visibility.Visible;

        public double HyperPinOpacity => IsHyperPinned ? 1.0 : 0.35;
    }
}
