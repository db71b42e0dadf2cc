/*
 * Holds one recording's display state (file and transcript paths, preview text, relative time,
 * duration, creation time, pin and pending-delete flags) and raises PropertyChanged after each
 * setter assigns its field, so bound views refresh. Setters notify even when the new value equals
 * the old one.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace basictranscription_csharp
{
    public class RecordingItem : INotifyPropertyChanged
    {
        private string _filePath = "";
        private string _transcriptPath = "";
        private string _transcriptPreview = "";
        private string _timeAgo = "";
        private string _duration = "";
        /// <summary>
        /// Holds default(DateTime) until CreatedAt is assigned.
        /// </summary>
        private DateTime _createdAt;
        private bool _isConfirmingDelete;
        private bool _isPinned;

        public string FilePath { get => _filePath; set { _filePath = value; OnPropertyChanged(); } }
        public string TranscriptPath { get => _transcriptPath; set { _transcriptPath = value; OnPropertyChanged(); } }
        public string TranscriptPreview { get => _transcriptPreview; set { _transcriptPreview = value; OnPropertyChanged(); } }
        public string TimeAgo { get => _timeAgo; set { _timeAgo = value; OnPropertyChanged(); } }
        public string Duration { get => _duration; set { _duration = value; OnPropertyChanged(); } }
        public DateTime CreatedAt { get => _createdAt; set { _createdAt = value; OnPropertyChanged(); } }
        public bool IsConfirmingDelete { get => _isConfirmingDelete; set { _isConfirmingDelete = value; OnPropertyChanged(); } }
        public bool IsPinned { get => _isPinned; set { _isPinned = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so IsPinned's setter sends
        /// "IsPinned" without a string literal; nothing is raised when no handler is attached.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
