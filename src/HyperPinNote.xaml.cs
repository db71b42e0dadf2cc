/*
 * A sticky-note window that loads one note file into a rich text editor, writes edits back as RTF,
 * and remembers its position and size through PinManager. Each edit restarts a 500 ms save timer,
 * and each move or resize restarts a 300 ms layout timer, so a burst of changes produces one
 * write; the Closing handler writes both at once. The flags _isClosing, _deleted and _loadFailed
 * are shared across the handlers and decide whether a close, a delete or a failed load may still
 * write the file or the layout. Saves, deletes and unpins are reported to CloudSyncService, using
 * the remote or the local call depending on _isRemote.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace basictranscription_csharp
{
    /// <summary>
    /// A single pinned "sticky note" window for the HyperPin feature.
    /// Each instance edits exactly one transcript .txt file directly.
    /// Position and size are persisted via PinManager.
    /// </summary>
    public partial class HyperPinNote : Window
    {
        /// <summary>
        /// True for a cached copy of another computer's note; saves, deletes and unpins then use
        /// the remote CloudSyncService calls keyed by _originComputerId and _noteKey.
        /// </summary>
        private readonly bool _isRemote;

        public string TxtPath { get; }
        private readonly DispatcherTimer _saveTimer;
        private readonly DispatcherTimer _layoutTimer;
        private readonly DispatcherTimer _savedDimTimer;

        /// <summary>
        /// Set while LoadContent fills the editor, so the TextChanged events it raises neither
        /// schedule a save nor report an interaction.
        /// </summary>
        private bool _suppressSave;
        /// <summary>
        /// Set by the editor's GotKeyboardFocus and PreviewMouseDown handlers, including the focus
        /// given in the Loaded handler; Window_Deactivated closes the window only once it is set.
        /// </summary>
        private bool _userInteracted;
        /// <summary>
        /// Once set, layout changes are no longer deferred, deactivation no longer closes the
        /// window, and SaveNow leaves the status text alone.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// True between the first and second click of the delete button, and reset by the 3 s
        /// confirm timer.
        /// </summary>
        private bool _confirmingDelete;
        private bool _deleted; // set once the note is trashed, so closing writes neither it nor its layout back
        private bool _loadFailed; // set when the file could not be read, so the blank editor is never saved over it

        private DispatcherTimer _deleteConfirmResetTimer;

        private readonly string _originComputerId = "";
        private readonly string _noteKey = "";
        /// <summary>
        /// Stamped on Loaded; Window_Deactivated ignores any deactivation within 400 ms of it.
        /// </summary>
        private DateTime _shownAt = DateTime.MinValue;

        /// <summary>
        /// Frozen brushes are read-only, so one static instance can be shared by every note window.
        /// </summary>
        private static SolidColorBrush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static readonly SolidColorBrush _savingBrush = Frozen(Color.FromRgb(0xCC, 0xAA, 0x00));
        private static readonly SolidColorBrush _savedBrush  = Frozen(Color.FromRgb(0x44, 0xCC, 0x44));
        private static readonly SolidColorBrush _savedDimBrush = Frozen(Color.FromRgb(0x44, 0x44, 0x44));
        private static readonly SolidColorBrush _errorBrush  = Frozen(Color.FromRgb(0xCC, 0x44, 0x44));

        public HyperPinNote(string txtPath)
            : this(new HyperPinEntry { Path = txtPath }) { }

        public HyperPinNote(HyperPinEntry entry)
        {
            InitializeComponent();
            TxtPath = entry.Path;
            _isRemote = entry.IsRemote;
            _originComputerId = entry.OriginComputerId;
            _noteKey = entry.NoteKey;

            // Each edit restarts this timer, so the save happens 500 ms after the last change
            // rather than once per keystroke.
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick += (s, e) => { _saveTimer.Stop(); SaveNow(); };

            // Greys out "Saved" 1.5 s after a save, but leaves a newer "Saving..." or error
            // message alone.
            _savedDimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            _savedDimTimer.Tick += (s, e) =>
            {
                _savedDimTimer.Stop();
                if (SaveStatusText.Text == "Saved")
                    SaveStatusText.Foreground = _savedDimBrush;
            };

            _layoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _layoutTimer.Tick += (s, e) => { _layoutTimer.Stop(); PersistLayoutNow(); };

            Loaded += (s, e) =>
            {
                _shownAt = DateTime.Now;
                LoadContent();
                // Activation and focus are posted at Input priority, which is lower than the
                // Loaded and render work still pending, so they take effect once the window is up.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Activate();
                    EditorBox.Focus();
                    Keyboard.Focus(EditorBox);
                }), DispatcherPriority.Input);
            };

            EditorBox.GotKeyboardFocus += (s, e) => { _userInteracted = true; };
            EditorBox.PreviewMouseDown += (s, e) => { _userInteracted = true; };

            LocationChanged += (s, e) => DeferPersistLayout();
            SizeChanged += (s, e) => DeferPersistLayout();

            // Every close path passes through here. Unless the note was deleted, it writes the
            // pending text and layout at once, because the timers it stops would otherwise drop
            // them.
            Closing += (s, e) =>
            {
                _isClosing = true;
                _layoutTimer.Stop();
                _saveTimer.Stop();
                if (_deleted) return;
                SaveNow();
                PersistLayoutNow();
            };
        }

        /// <summary>
        /// Restarting the timer turns a drag or resize into one layout write 300 ms after the last
        /// movement; it is skipped while closing because Closing writes the layout directly.
        /// </summary>
        private void DeferPersistLayout()
        {
            if (_isClosing) return;
            _layoutTimer.Stop();
            _layoutTimer.Start();
        }

        private void PersistLayoutNow()
        {
            // Width or Height is NaN when unset, and sizes under 50 are skipped, so an unsized or
            // tiny window never overwrites a stored layout.
            if (!double.IsNaN(Width) && !double.IsNaN(Height) && Width >= 50 && Height >= 50)
                PinManager.SaveLayout(TxtPath, Left, Top, Width, Height);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void EditorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Changes made by LoadContent are ignored; a user edit shows "Saving..." and reports
            // the interaction so the dock can refresh its heat colours.
            if (_suppressSave) return;
            _saveTimer.Stop();
            _saveTimer.Start();
            SaveStatusText.Text = "Saving...";
            SaveStatusText.Foreground = _savingBrush;
            PinManager.RecordInteraction(TxtPath);
            HyperPinService.Instance?.NotifyInteraction(TxtPath);
        }

        private void LoadContent()
        {
            // The finally block clears this flag even when loading throws.
            _suppressSave = true;
            try
            {
                EditorBox.Document.Blocks.Clear();
                // A missing file leaves the editor empty without setting _loadFailed, so the first
                // save creates the file.
                if (!File.Exists(TxtPath)) return;

                byte[] bytes = Utilities.ReadAllBytesShared(TxtPath);
                // A file that starts with the RTF header "{\rtf" is loaded as rich text; anything
                // else, including a file shorter than five bytes, is read as UTF-8 plain text.
                bool isRtf = bytes.Length >= 5
                    && bytes[0] == (byte)'{' && bytes[1] == (byte)'\\'
                    && bytes[2] == (byte)'r' && bytes[3] == (byte)'t'
                    && bytes[4] == (byte)'f';

                if (isRtf)
                {
                    using var ms = new MemoryStream(bytes);
                    new TextRange(EditorBox.Document.ContentStart, EditorBox.Document.ContentEnd)
                        .Load(ms, DataFormats.Rtf);
                    // After an RTF load every block is forced to white text, overriding the
                    // colours stored in the file.
                    foreach (var block in EditorBox.Document.Blocks)
                        block.Foreground = Brushes.White;
                }
                else
                {
                    // Trailing NUL characters are removed: for example, bytes for "hi" followed by
                    // two zero bytes give "hi".
                    string content = Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                    EditorBox.Document.Blocks.Add(
                        new Paragraph(new Run(content)));
                }
            }
            catch
            {
                // Leave blank on load failure, and never save that blank over the unread file
                _loadFailed = true;
            }
            finally
            {
                _suppressSave = false;
            }
        }

        private void SaveNow()
        {
            // After a failed load the editor does not hold the file's content, so saving would
            // replace the unread file.
            if (_loadFailed) return;
            try
            {
                var range = new TextRange(EditorBox.Document.ContentStart, EditorBox.Document.ContentEnd);
                using var ms = new MemoryStream();
                // The file is always written as RTF, whatever its extension, so a plain-text note
                // is converted on its first save and later loads take the RTF branch.
                range.Save(ms, DataFormats.Rtf);
                Utilities.WriteAllBytesShared(TxtPath, ms.ToArray());
                if (_isRemote)
                    CloudSyncService.NotifyRemoteEdited(_originComputerId, _noteKey);
                else
                    CloudSyncService.NotifyLocalChanged();
                // While closing, the status text and the dim timer are left untouched, since the
                // window is going away.
                if (!_isClosing)
                {
                    SaveStatusText.Text = "Saved";
                    SaveStatusText.Foreground = _savedBrush;
                    _savedDimTimer.Stop();
                    _savedDimTimer.Start();
                }
            }
            catch (Exception ex)
            {
                // The error is shown in the status bar and swallowed; during close it is dropped
                // without any message.
                if (!_isClosing)
                {
                    SaveStatusText.Text = "Error: " + ex.Message;
                    SaveStatusText.Foreground = _errorBrush;
                }
            }
        }

        /// <summary>
        /// Delete takes two clicks: the first arms a 3 s confirmation, and a second click inside
        /// that window deletes the note.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!_confirmingDelete)
            {
                _confirmingDelete = true;
                DeleteButtonContent.Text = "Sure?";
                DeleteButton.Foreground = _errorBrush;
                _deleteConfirmResetTimer?.Stop();
                // A new timer is made each time the button is armed, and the previous one is
                // stopped first so its tick cannot reset a newer confirmation.
                _deleteConfirmResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _deleteConfirmResetTimer.Tick += (s, ev) =>
                {
                    _deleteConfirmResetTimer.Stop();
                    _confirmingDelete = false;
                    DeleteButtonContent.Text = "\U0001F5D1";
                    DeleteButton.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                };
                _deleteConfirmResetTimer.Start();
                return;
            }

            // Deletion stops all timers and does not save; _deleted keeps the Closing handler
            // from saving too, which would write the trashed note and its layout back.
            _isClosing = true;
            _deleted = true;
            _layoutTimer.Stop();
            _saveTimer.Stop();
            _savedDimTimer.Stop();
            _deleteConfirmResetTimer?.Stop();

            // A remote note is deleted through the cloud service. A local note is moved to the
            // trash, and the sync service is told only if that move succeeded.
            if (_isRemote)
            {
                CloudSyncService.DeleteRemoteNote(_originComputerId, _noteKey);
            }
            else
            {
                if (NoteTrash.TrashNote(TxtPath))
                    CloudSyncService.NotifyOwnDeleted(Path.GetFileNameWithoutExtension(TxtPath));
            }
            HyperPinService.Instance?.RefreshStack();
            Close();
        }

        /// <summary>
        /// Saves immediately, then clears the pin flag; since _deleted stays false, the Closing
        /// handler saves the text and stores the layout again.
        /// </summary>
        private void Unpin_Click(object sender, RoutedEventArgs e)
        {
            _isClosing = true;
            _layoutTimer.Stop();
            _saveTimer.Stop();
            SaveNow();
            PinManager.SetHyperPinned(TxtPath, false);
            if (_isRemote)
                CloudSyncService.NotifyRemoteEdited(_originComputerId, _noteKey);
            else
                HyperPinService.MarkLocalPinChanged(TxtPath);
            HyperPinService.Instance?.RefreshStack();
            Close();
        }

        /// <summary>
        /// Closes but keeps the pin; the Closing handler still saves the text and layout.
        /// </summary>
        private void Minimise_Click(object sender, RoutedEventArgs e)
        {
            _isClosing = true;
            Close();
        }

        /// <summary>
        /// Stops both timers before closing, so no timer fires once the window is gone; the Closing
        /// handler still saves because _deleted stays false.
        /// </summary>
        public void CloseSilently()
        {
            _isClosing = true;
            _layoutTimer.Stop();
            _saveTimer.Stop();
            Close();
        }

        /// <summary>
        /// Closes the note when focus leaves, except while already closing, before _userInteracted
        /// is set, or within 400 ms of loading; for example, a deactivation 250 ms after the window
        /// was shown is ignored.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if (_isClosing) return;
            if (!_userInteracted) return;
            if ((DateTime.Now - _shownAt).TotalMilliseconds < 400) return;
            Close();
        }
    }

    /// <summary>An entry in the ring — either local or remote (cloud).</summary>
    public sealed class HyperPinEntry
    {
        /// <summary>
        /// The file the note window edits; for a remote entry this is the local cached path
        /// returned by CloudSyncService.EnsureCached.
        /// </summary>
        public string Path { get; init; } = "";
        public bool IsRemote { get; init; }
        public string OriginComputerId { get; init; } = "";
        public string NoteKey { get; init; } = "";
        public string ComputerName { get; init; } = "";
    }
}
