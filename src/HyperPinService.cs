/*
 * A singleton that coordinates the pinned note windows and the dock stack window. GetAllEntries
 * merges locally pinned paths with pinned notes from other computers, and its count decides
 * whether the stack is shown or hidden. RegisterOpenNote tracks open note windows by path; its
 * Closed hook removes a window and records when it closed, for WasRecentlyClosed. The stack is
 * shown only through EnsureStack, which does nothing while the feature is disabled and builds a
 * new window after the old one was closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace basictranscription_csharp
{
    /// <summary>
    /// Orchestrates the HyperPin feature. Singleton.
    /// Manages opening/closing pinned notes and the dock stack.
    /// </summary>
    public class HyperPinService
    {
        /// <summary>
        /// Null until EnsureCreated is first called, which is why callers elsewhere reach it with
        /// ?. .
        /// </summary>
        public static HyperPinService Instance { get; private set; }

        /// <summary>
        /// Keyed by the note's file path, so at most one tracked window exists per path.
        /// </summary>
        private readonly Dictionary<string, HyperPinNote> _openNotes = new();
        /// <summary>
        /// Holds the last close time per path; each close overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentlyClosed = new();
        private HyperPinStack _stack;

        private HyperPinService()
        {
            // The handler posts its work to the application dispatcher because it touches WPF
            // windows; with no current application it does nothing.
            CloudSyncService.RemoteNotesChanged += OnRemoteNotesChanged;
        }

        private void OnRemoteNotesChanged()
        {
            var disp = Application.Current?.Dispatcher;
            if (disp == null) return;
            disp.BeginInvoke(new Action(() =>
            {
                if (!ConfigManager.HyperPinEnabled) return;
                if (GetAllEntries().Count == 0) { _stack?.Hide(); return; }
                EnsureStack();
            }));
        }

        /// <summary>
        /// Local pins come first, then pinned remote notes that are not deleted and were not made
        /// on this computer. Any exception in the remote part is swallowed, so the local entries
        /// are still returned.
        /// </summary>
        public static List<HyperPinEntry> GetAllEntries()
        {
            var list = new List<HyperPinEntry>();
            foreach (var p in PinManager.GetHyperPinnedTxtPaths())
                list.Add(new HyperPinEntry { Path = p });

            try
            {
                string myComputerId = ConfigManager.ComputerId;
                foreach (var r in CloudSyncService.GetRemoteNotes())
                {
                    if (!r.HyperPinned) continue;
                    if (r.DeletedAt.HasValue) continue;
                    if (r.ComputerId == myComputerId) continue;
                    string cached = CloudSyncService.EnsureCached(r.ComputerId, r.NoteKey);
                    list.Add(new HyperPinEntry
                    {
                        Path = cached,
                        IsRemote = true,
                        OriginComputerId = r.ComputerId,
                        NoteKey = r.NoteKey,
                        ComputerName = r.ComputerName ?? ""
                    });
                }
            }
            catch { }
            return list;
        }

        public bool WasRecentlyClosed(string txtPath)
        {
            // A note closed 200 ms ago gives true; a note closed 300 ms or more ago, or never
            // closed, gives false.
            if (_recentlyClosed.TryGetValue(txtPath, out var closedAt))
                return (DateTime.Now - closedAt).TotalMilliseconds < 300;
            return false;
        }

        public HyperPinNote FindOpenNote(string txtPath)
            => _openNotes.TryGetValue(txtPath, out var n) ? n : null;

        public void RegisterOpenNote(HyperPinNote note)
        {
            // Registering the same path again replaces the tracked window; the dock icon for that
            // path is refreshed on open and on close.
            _openNotes[note.TxtPath] = note;
            _stack?.RefreshIcon(note.TxtPath);
            note.Closed += (_, __) =>
            {
                _openNotes.Remove(note.TxtPath);
                _recentlyClosed[note.TxtPath] = DateTime.Now;
                _stack?.RefreshIcon(note.TxtPath);
            };
        }

        public void CloseAllOpenNotes()
        {
            // The values are copied first because each CloseSilently raises Closed, whose handler
            // removes the note from _openNotes; enumerating a dictionary while it changes throws.
            var copy = new List<HyperPinNote>(_openNotes.Values);
            foreach (var n in copy)
            {
                // A window that throws while closing does not stop the remaining ones from
                // closing.
                try { n.CloseSilently(); } catch { }
            }
            _openNotes.Clear();
        }

        /// <summary>
        /// Returns the singleton instance, creating it on first call.
        /// </summary>
        public static HyperPinService EnsureCreated()
        {
            if (Instance == null)
                Instance = new HyperPinService();
            return Instance;
        }

        /// <summary>
        /// Restores the stack if any pins exist.
        /// </summary>
        public void StartIfNeeded()
        {
            if (!ConfigManager.HyperPinEnabled) return;
            if (GetAllEntries().Count == 0) return;
            EnsureStack();
        }

        public bool IsEnabled => ConfigManager.HyperPinEnabled;

        public void SetEnabled(bool enabled)
        {
            ConfigManager.HyperPinEnabled = enabled;
            ConfigManager.Save();
            if (!enabled)
            {
                CloseAllOpenNotes();
                // The stack is closed and the reference dropped, so the next EnsureStack builds a
                // new one.
                if (_stack != null)
                {
                    _stack.Hide();
                    _stack.Close();
                    _stack = null;
                }
            }
            else
            {
                StartIfNeeded();
            }
        }

        private void EnsureStack()
        {
            if (!ConfigManager.HyperPinEnabled) return;
            if (_stack == null)
            {
                _stack = new HyperPinStack();
                // A closed WPF window cannot be shown again, so the reference is cleared here and
                // the next call builds a new stack.
                _stack.Closed += (_, __) => _stack = null;
            }
            if (!_stack.IsVisible)
                _stack.Show();
            _stack.Refresh();
        }

        /// <summary>
        /// Stamps any local change (pin/unpin etc) so the file becomes newest
        /// in the ring regardless of its recording filename order.
        /// </summary>
        public static void MarkLocalPinChanged(string txtPath)
        {
            // Failure to bump the write time is ignored, and the sync service is notified either
            // way.
            try
            {
                if (File.Exists(txtPath))
                    File.SetLastWriteTimeUtc(txtPath, DateTime.UtcNow);
            }
            catch { }
            CloudSyncService.NotifyLocalChanged();
        }

        public void CreateNewHyperPinNote()
        {
            // Close existing notes before creating a new one
            CloseAllOpenNotes();

            try
            {
                string dir = ConfigManager.SavePath;
                Directory.CreateDirectory(dir);
                string fileName = $"Recording-{DateTimeOffset.Now.ToUnixTimeMilliseconds()}.txt";
                string txt = Path.Combine(dir, fileName);

                // Create the blank file
                File.WriteAllText(txt, "");

                // Mark as hyper-pinned
                PinManager.SetHyperPinned(txt, true);
                MarkLocalPinChanged(txt);

                // Show/refresh the stack
                EnsureStack();

                // Open the note window
                var note = new HyperPinNote(txt);
                note.WindowStartupLocation = WindowStartupLocation.Manual;

                // A stored layout wins. Otherwise the note opens 330 px left of the stack at the
                // stack's top, clamped at 0; for example, a stack at Left 200 puts the note at
                // Left 0.
                var saved = PinManager.GetLayout(txt);
                if (saved.HasValue)
                {
                    note.Left = saved.Value.X;
                    note.Top = saved.Value.Y;
                    note.Width = saved.Value.W;
                    note.Height = saved.Value.H;
                }
                else if (_stack != null)
                {
                    note.Left = Math.Max(0, _stack.Left - 330);
                    note.Top = Math.Max(0, _stack.Top);
                }

                // Register so it is tracked as already open
                RegisterOpenNote(note);
                note.Show();
                note.Activate();
            }
            catch (Exception ex)
            {
                // Any failure while creating the file or the window is shown as a warning instead
                // of being thrown to the caller.
                MessageBox.Show("HyperPin error: " + ex.Message,
                               "HyperPin", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public void HyperPinExisting(string txtPath)
        {
            PinManager.SetHyperPinned(txtPath, true);
            MarkLocalPinChanged(txtPath);
            EnsureStack();
        }

        public void RefreshStack()
        {
            // The stack is refreshed only while visible, and it is hidden once no entries remain,
            // for example after the last pin is removed.
            if (_stack != null && _stack.IsVisible)
                _stack.Refresh();
            if (GetAllEntries().Count == 0 && _stack != null)
                _stack.Hide();
        }

        /// <summary>
        /// Called by HyperPinNote when the user edits a pinned note.
        /// Refreshes the dock's heat colours.
        /// </summary>
        public void NotifyInteraction(string txtPath)
        {
            // The heat colours are recomputed only while the stack exists and is visible.
            if (_stack != null && _stack.IsVisible)
                _stack.RefreshHeatColors();
        }
    }
}
