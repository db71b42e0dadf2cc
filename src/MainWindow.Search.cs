/*
 * Keeps the sidebar note list in step with sync and sign-in events, and runs find in the open page
 * and, optionally, across all notes. Refreshes are put off through _cloudRefreshPending while the
 * window is hidden, a save is queued or running, or a selection is in progress; they run later
 * when the window shows again or is rescheduled. Typing in SearchBox restarts a 140 ms debounce,
 * then RunSearchNow folds the query once into _searchFolded and runs the page search and the list
 * search. The page search stores pointer pairs in _matches, measures them into content-space
 * rectangles in _matchDocRects, and RenderSearchLayer draws them only while both lists have the
 * same length. The list search copies the rows on the UI thread, scans a text index on a worker,
 * and applies hits only if _listSearchGen has not moved on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NHotkey;
using NHotkey.Wpf;
using System.IO.Compression;
using Forms = System.Windows.Forms;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        private List<BlockRow> _blockRows = new List<BlockRow>();
        private System.Windows.Documents.FlowDocument _rootDoc = NoteBlocks.CreatePageDocument();
        private readonly List<PageFrame> _pageStack = new List<PageFrame>();
        private readonly List<IndexEntry> _indexEntries = new List<IndexEntry>();

        // Editor search state
        private string _searchQuery = "";
        /// <summary>
        /// The query after NoteSearch.Fold; paragraph and index text is folded the same way before
        /// matching, so both sides share one normalization. Empty or whitespace-only means no
        /// active search.
        /// </summary>
        private string _searchFolded = "";
        /// <summary>
        /// Page matches in document order, capped at MaxPageMatches; each index lines up with the
        /// same index in _matchDocRects and in the tick strip.
        /// </summary>
        private readonly List<(TextPointer Start, TextPointer End)> _matches = new List<(TextPointer Start, TextPointer End)>();
        /// <summary>
        /// Index into _matches of the highlighted match, or -1 when there is none; every page
        /// search pass and ClearPageSearch reset it.
        /// </summary>
        private int _currentMatch = -1;

        /// <summary>
        /// The list filter works on this collection's default view, so filtered-out notes stay in
        /// it and clearing the filter brings them back.
        /// </summary>
        private ObservableCollection<EditorItem> items = new ObservableCollection<EditorItem>();
        private readonly Queue<(EditorItem item, string targetPath, byte[] rtf, string plain)> _pendingWrites = new Queue<(EditorItem item, string targetPath, byte[] rtf, string plain)>();
        /// <summary>
        /// Compared with TryFileHash of the open note's transcript after a list refresh; a
        /// different value makes the editor reload that note.
        /// </summary>
        private string _openNoteContentHash = "";

        public MainWindow()
        {
            InitializeComponent();
            // While this timer is enabled, a save counts as pending, and refresh handlers defer
            // instead of reloading.
            saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            saveTimer.Tick += SaveTimer_Tick;
            _saveDimTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _saveDimTimer.Tick += (s, args) =>
            {
                // Dims the status only if it still reads "Saved", so a newer status set within the
                // 2 seconds keeps its colour.
                if (SaveStatusText.Text == "Saved") SaveStatusText.Foreground = _savedDimBrush;
                _saveDimTimer.Stop();
            };
            Loaded += MainWindow_Loaded;
            // SourceInitialized is the first point where the native window handle exists, so the
            // transition call is hooked here.
            SourceInitialized += (s, args) => Win32.DisableTransitions(new WindowInteropHelper(this).Handle);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetSidebarCollapsed(ConfigManager.IsLeftTabMinimized);
            SmoothScroll.AttachToInner(FilesList, 1);
            SmoothScroll.AttachToInner(EditorTextBox, 1);
            EditorHotkeyHint.Text = ConfigManager.EditorHotkeyModifiers + "+" + ConfigManager.EditorHotkeyKey + " to minimize";
            // AddHandler catches the ScrollChanged events that bubble up from the editor's inner
            // ScrollViewer.
            EditorTextBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(EditorTextBox_ScrollChanged));
            SyncLocalFallbackPill();
            // These are static events; the handlers are removed on Closed so the event sources no
            // longer hold a reference to this window.
            TranscriptionFallbackState.StateChanged += OnFallbackStateChanged;
            CloudNotice.Changed += OnFallbackStateChanged;
            Closed += (s, args) =>
            {
                TranscriptionFallbackState.StateChanged -= OnFallbackStateChanged;
                CloudNotice.Changed -= OnFallbackStateChanged;
            };
            DataObject.AddPastingHandler(EditorTextBox, OnEditorPasting);
            DataObject.AddCopyingHandler(EditorTextBox, OnEditorCopying);
            CommandManager.AddPreviewExecutedHandler(EditorTextBox, EditorTextBox_PreviewExecuted);
            UpdateSearchScopeButton();
            CloudSyncService.RemoteNotesChanged += OnCloudNotesChanged;
            CloudSyncService.LocalNotesChanged += OnCloudNotesChanged;
            MonkAuth.AuthStateChanged += OnAuthStateChanged;
            Closed += (s, args) =>
            {
                CloudSyncService.RemoteNotesChanged -= OnCloudNotesChanged;
                CloudSyncService.LocalNotesChanged -= OnCloudNotesChanged;
                MonkAuth.AuthStateChanged -= OnAuthStateChanged;
            };
            // On show, tells the sync service which note is open and runs any refresh that was put
            // off; on hide, clears that and saves the location.
            IsVisibleChanged += (s, args) =>
            {
                if (IsVisible)
                {
                    if (currentItem != null)
                        CloudSyncService.CurrentOpenNote = (currentItem.OriginComputerId, currentItem.NoteKey);
                    if (_cloudRefreshPending) OnCloudNotesChanged();
                }
                else
                {
                    CloudSyncService.CurrentOpenNote = null;
                    SaveLocationNow();
                }
            };
            Closed += (s, args) =>
            {
                // Exceptions are swallowed because the window is already closing and has no place
                // left to report them.
                try { SaveLocationNow(); } catch { }
            };
        }

        // Refresh the list only while the window is shown and no save is pending; otherwise defer.
        private void OnCloudNotesChanged()
        {
            // Posting to the dispatcher lets the checks below read window and timer state on the
            // UI thread, whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferral keeps the list from reloading under a queued or running save; the flag
                // makes the refresh run later.
                if (!IsVisible || saveTimer.IsEnabled || isSaving)
                {
                    _cloudRefreshPending = true;
                    return;
                }
                _cloudRefreshPending = false;
                _ = RefreshListPreserveEditorAsync();
            }));
        }

        /// <summary>
        /// Unlike OnCloudNotesChanged, the computer filter UI is updated at once even when the
        /// refresh itself is put off.
        /// </summary>
        private void OnAuthStateChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateComputerFilterUi();
                if (IsVisible && !saveTimer.IsEnabled && !isSaving)
                {
                    _ = RefreshListPreserveEditorAsync();
                    return;
                }
                _cloudRefreshPending = true;
            }));
        }

        // Reload the notes list while keeping the open note and the multi-selection.
        private async Task RefreshListPreserveEditorAsync()
        {
            // A selection already in progress wins; mark the refresh pending so it runs
            // afterwards.
            if (_explicitSelectInProgress)
            {
                _cloudRefreshPending = true;
                return;
            }
            // _selectGen changes when a selection is made; comparing it after the await shows
            // whether the user picked a note during the load.
            long gen = _selectGen;
            var openBefore = currentItem;
            // Copies the rows before the load so their selection flags can still be read
            // afterwards.
            var rowsBefore = items.ToList();
            string openId = currentItem?.OriginComputerId;
            string openKey = currentItem?.NoteKey;
            await LoadRecordingsAsync();
            // Keyed by computer id and note key, so selection carries over to the reloaded rows
            // even when they are new objects.
            var selectedBefore = new HashSet<(string, string)>(
                rowsBefore.Where(i => i.IsSelected).Select(i => (i.OriginComputerId, i.NoteKey)));
            // Checked again because a selection may have started while the load was awaited.
            if (_explicitSelectInProgress)
            {
                _cloudRefreshPending = true;
                return;
            }
            // Another selection happened during the load: rebind and retry later.
            if (_selectGen != gen || currentItem != openBefore)
            {
                // Background priority lets the new selection's work finish before the refresh is
                // retried.
                RebindOpenNote(selectedBefore);
                _cloudRefreshPending = true;
                Dispatcher.BeginInvoke(new Action(OnCloudNotesChanged), DispatcherPriority.Background);
                return;
            }
            var reopened = openId != null
                ? items.FirstOrDefault(i => i.OriginComputerId == openId && i.NoteKey == openKey)
                : null;
            // Restores the multi-selection onto the new rows by key; rows that were not selected
            // before end up unselected.
            foreach (var it in items)
                it.IsSelected = selectedBefore.Contains((it.OriginComputerId, it.NoteKey));
            if (reopened == null)
            {
                var first = items.FirstOrDefault();
                if (first != null)
                {
                    // If SelectItem left the fallback row part of a multi-selection it was never
                    // in, it is dropped from it but stays open: with C and D selected and the open
                    // note gone, first row X opens while only C and D stay marked.
                    bool wasSelected = selectedBefore.Contains((first.OriginComputerId, first.NoteKey));
                    SelectItem(first, true);
                    if (!wasSelected && items.Count(i => i.IsSelected) > 1)
                        first.IsSelected = false;
                }
                else
                {
                    // Empty list: nothing can be open, so the editor, sync state and status are
                    // cleared.
                    currentItem = null;
                    CloudSyncService.CurrentOpenNote = null;
                    ShowEmptyDocument(null);
                    SaveStatusText.Text = "";
                }
                return;
            }
            // Points the editor state at the reloaded row object for the same note.
            currentItem = reopened;
            reopened.IsSelected = true;
            // Reloads only when the file's content differs from what the editor loaded, and never
            // while a save is queued or running.
            if (TryFileHash(reopened.TranscriptPath) != _openNoteContentHash && !saveTimer.IsEnabled && !isSaving)
                SelectItem(reopened, true);
        }

        // ---- Page search: finds within the displayed note page's text ----

        private void OpenSearch()
        {
            // Ends a rename, the selection toolbar and the blocks panel first, so focus can move
            // to the search box.
            CommitRename(false);
            HideSelectionToolbar();
            CloseBlocksPanel(false);
            // Captured before the bar is made visible, so a reopen can tell it was already open.
            bool wasOpen = IsSearchOpen;
            SearchBar.Visibility = Visibility.Visible;
            SearchOpenBtn.Visibility = Visibility.Collapsed;
            EditorHotkeyHint.Visibility = Visibility.Collapsed;
            var sel = EditorTextBox.Selection;
            // Seeds the query from the selection only if the trimmed text is 1 to 80 characters on
            // a single line; a multi-line selection keeps the previous query.
            if (!sel.IsEmpty)
            {
                var t = sel.Text.Trim();
                int tlen = t.Length;
                if (tlen > 0 && tlen <= 80 && t.IndexOf('\n') < 0) SearchBox.Text = t;
            }
            SearchBox.Focus();
            SearchBox.SelectAll();
            // Searches right away only on a fresh open that has text; when the bar was already
            // open this just refocuses.
            if (!wasOpen && SearchBox.Text.Length > 0) RunSearchNow();
        }

        private void CloseSearch()
        {
            // Stopping the debounce keeps a pending tick from searching again after the bar is
            // closed.
            _searchDebounce?.Stop();
            SearchBar.Visibility = Visibility.Collapsed;
            SearchOpenBtn.Visibility = Visibility.Visible;
            EditorHotkeyHint.Visibility = Visibility.Visible;
            // The query is cleared before the clear calls, so UpdateSearchCount and RunListSearch
            // see no active search.
            _searchQuery = _searchFolded = "";
            ClearPageSearch();
            ClearListFilter();
            EditorTextBox.Focus();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set while the bar is closed does not start a search.
            if (!IsSearchOpen) return;
            // The timer is created once; each keystroke stops and restarts it, so the search runs
            // only after input pauses for 140 ms.
            if (_searchDebounce == null)
            {
                _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
                _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RunSearchNow(); };
            }
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter applies a pending debounced query first; once results are current it
                // steps, and Shift+Enter steps backward.
                if (_searchDebounce?.IsEnabled == true) { _searchDebounce.Stop(); RunSearchNow(); } // apply now
                else StepMatch((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down) { StepMatch(1); e.Handled = true; }
            else if (e.Key == Key.Up) { StepMatch(-1); e.Handled = true; }
        }

        private void SearchScope_Click(object sender, RoutedEventArgs e)
        {
            // Toggles whether the sidebar is narrowed to matching notes; RunListSearch then scans
            // or clears to suit the new setting.
            _filterListOnSearch = !_filterListOnSearch;
            UpdateSearchScopeButton();
            RunListSearch();
            SearchBox.Focus();
        }

        private void UpdateSearchScopeButton()
        {
            SearchScopeBtn.Background = _filterListOnSearch ? ScopeOnBg : Brushes.Transparent;
            SearchScopeBtn.Foreground = _filterListOnSearch ? ScopeOnFg : ScopeOffFg;
        }

        private void RunSearchNow()
        {
            _searchQuery = SearchBox.Text;
            _searchFolded = NoteSearch.Fold(_searchQuery);
            // keepIndex false picks the match nearest the caret, and jump true moves the caret
            // there.
            RunPageSearch(keepIndex: false, jump: true);
            RunListSearch();
        }

        // Search the currently displayed page. Walks paragraphs directly and only resolves
        // positions in a paragraph once its plain text contains a hit. Pills count via their
        // full transcript text.
        private void RunPageSearch(bool keepIndex, bool jump)
        {
            // Keep the current match when asked and it still exists.
            var keep = keepIndex && _currentMatch >= 0 && _currentMatch < _matches.Count
                ? _matches[_currentMatch].Start : null;
            // A kept pointer from another document, such as a page that has since been replaced,
            // is dropped, because comparing pointers across documents throws.
            if (keep != null && !keep.IsInSameDocument(CurrentPage.ContentStart)) keep = null;
            _matches.Clear();
            _currentMatch = -1;
            _matchesInBlocks = 0;
            // No query: pill badges go to zero and the overlay is redrawn empty, since
            // _matchDocRects no longer has the same length as the cleared _matches.
            if (_searchFolded.Trim().Length == 0)
            {
                foreach (var c in NoteBlocks.EnumeratePills(CurrentPage.Blocks))
                    (c.Child as PillView)?.SetSearchHits(0);
                RenderSearchLayer(); UpdateSearchCount(); return;
            }
            // Offsets found in the folded paragraph text are turned into pointers directly, and
            // each match ends query-length characters after its start.
            int queryLen = _searchFolded.Length;
            foreach (var para in EnumerateParagraphs(CurrentPage.Blocks))
            {
                string plain = NoteBlocks.TextOf(para);      // skip paragraphs shorter than the query
                // A paragraph shorter than the query cannot hold a hit, so it is skipped without
                // folding.
                if (plain.Length < queryLen) continue;
                // The limit is the remaining budget, so the total never passes MaxPageMatches:
                // with 3 slots left, at most 3 more offsets come back.
                foreach (int off in NoteSearch.FindAll(NoteSearch.Fold(plain), _searchFolded, MaxPageMatches - _matches.Count))
                {
                    var s = NoteBlocks.PointerAtTextOffset(para, off);
                    var e = NoteBlocks.PointerAtTextOffset(para, off + queryLen);
                    // An offset that cannot be resolved to a pointer is dropped rather than stored
                    // half-formed.
                    if (s != null && e != null) _matches.Add((s, e));
                }
                if (_matches.Count >= MaxPageMatches) break;
            }
            // Pill hits are counted from each pill's full transcript; they feed _matchesInBlocks
            // and the pill badge but never _matches, so stepping does not visit them.
            foreach (var c in NoteBlocks.EnumeratePills(CurrentPage.Blocks))
            {
                int n = NoteBlocks.IsPill(c, out var sub)
                    ? NoteSearch.Count(NoteSearch.Fold(NoteBlocks.ToPlainText(sub)), _searchFolded)
                    : 0;
                _matchesInBlocks += n;
                (c.Child as PillView)?.SetSearchHits(n);
            }
            // Measured once the match list is final, so rect indices line up with match indices.
            ComputeMatchRects();
            if (_matches.Count > 0)
            {
                if (keep != null)
                {
                    // Example: the kept match started at 50 and after an edit the matches end at
                    // 30, 58 and 90; index 1 is picked. If none ends after it, the last match is
                    // used.
                    _currentMatch = _matches.FindIndex(m => m.End.CompareTo(keep) > 0);  // keep target survives edits
                    if (_currentMatch < 0) _currentMatch = _matches.Count - 1;
                }
                else
                {
                    var caret = EditorTextBox.Selection.Start;
                    // With nothing kept, the first match at or after the caret is chosen, wrapping
                    // to the first match when the caret is past them all.
                    _currentMatch = _matches.FindIndex(m => m.Start.CompareTo(caret) >= 0);
                    if (_currentMatch < 0) _currentMatch = 0;
                }
            }
            // Jumping also redraws, through SelectMatch; otherwise only the overlay is redrawn.
            if (jump && _currentMatch >= 0) SelectMatch(_currentMatch);
            else RenderSearchLayer();
            UpdateSearchCount();
        }

        private void StepMatch(int direction)
        {
            if (!IsSearchOpen) return;
            if (_matches.Count == 0)
            {
                // With no page hits but hits inside pills, stepping reveals the first such pill
                // instead.
                if (_matchesInBlocks > 0) FlashBlocksWithHits();   // nothing here, but blocks hold it
                return;
            }
            // Adding Count keeps the modulo non-negative when stepping back: from index 0 of 5, (0
            // - 1 + 5) % 5 = 4.
            int next = _currentMatch < 0
                ? 0
                : ((_currentMatch + direction + _matches.Count) % _matches.Count);
            SelectMatch(next);
            UpdateSearchCount();
        }

        private void SelectMatch(int index)
        {
            if (index < 0 || index >= _matches.Count) return;
            _currentMatch = index;
            var target = _matches[index].Start;
            // A stale pointer can throw when set as the caret; the error is swallowed and the
            // highlight is still redrawn.
            try
            {
                EditorTextBox.CaretPosition = target;
                RevealPointer(target);
            }
            catch { }
            RenderSearchLayer();
        }

        private void RevealPointer(System.Windows.Documents.TextPointer p)
        {
            var sv = GetEditorScrollViewer();
            if (sv == null) return;
            var rect = p.GetCharacterRect(LogicalDirection.Forward);
            if (rect.IsEmpty) return;
            double viewport = sv.ViewportHeight;
            // Scrolls only when the target is within 40 px of either edge, then puts it a third of
            // the way down: viewport 600, Top 580, offset 1000 gives 1000 + 580 - 200 = 1380.
            if (rect.Top < 40 || rect.Bottom > viewport - 40)
                sv.ScrollToVerticalOffset(Math.Max(0, sv.VerticalOffset + rect.Top - viewport / 3));
        }

        // No text match this page, but blocks on this page do contain the text — reveal the first such block
        private void FlashBlocksWithHits()
        {
            // Stops at the first pill whose transcript holds the query; it is scrolled into view,
            // the caret is placed after it, and it becomes the selected pill.
            foreach (var c in NoteBlocks.EnumeratePills(CurrentPage.Blocks))
            {
                if (!NoteBlocks.IsPill(c, out var sub)) continue;
                if (NoteSearch.Count(NoteSearch.Fold(NoteBlocks.ToPlainText(sub)), _searchFolded) == 0) continue;
                try { RevealPointer(c.ElementStart.GetInsertionPosition(LogicalDirection.Forward)); } catch { }
                PlaceCaretAfter(c);
                SetSelectedPill(c);
                break;
            }
        }

        // ---- Highlight overlay ----

        // Rects only (positions in the document's content space); the Canvas maps them to view
        // coordinates in RenderSearchLayer via SearchLayerShift, so scrolling never recomputes.
        private readonly List<List<Rect>> _matchDocRects = new List<List<Rect>>();

        /// <summary>
        /// Also resets pill badges and empties both canvases, so no highlight or tick stays behind.
        /// </summary>
        private void ClearPageSearch()
        {
            _matches.Clear();
            _matchDocRects.Clear();
            _currentMatch = -1;
            _matchesInBlocks = 0;
            foreach (var c in NoteBlocks.EnumeratePills(CurrentPage.Blocks)) (c.Child as PillView)?.SetSearchHits(0);
            SearchLayer.Children.Clear();
            MatchTicks.Children.Clear();
            SearchCount.Text = "";
        }

        private void UpdateSearchCount()
        {
            if (_searchFolded.Trim().Length == 0) { SearchCount.Text = ""; return; }
            var parts = new List<string>();
            // A trailing "+" marks that the scan stopped at MaxPageMatches. Parts are joined, for
            // example "2 of 7  ·  3 in blocks  ·  4 notes".
            if (_matches.Count > 0)       parts.Add($"{_currentMatch + 1} of {_matches.Count}{(_matches.Count >= MaxPageMatches ? "+" : "")}");
            else if (_matchesInBlocks == 0) parts.Add("No results");
            if (_matchesInBlocks > 0)     parts.Add($"{_matchesInBlocks} in blocks");
            // (""/0 notes) only after a filter pass — otherwise the computing state is blank
            if (_listMatchKeys != null) parts.Add(_listMatchKeys.Count == 1 ? "1 note" : $"{_listMatchKeys.Count} notes");
            SearchCount.Text = string.Join("  ·  ", parts);
        }

        // Per-match highlight rects — pure TextPointer measurement, independent of scroll.
        // One line-spanning rect per match instead of one rect per character.
        private void ComputeMatchRects()
        {
            _matchDocRects.Clear();
            // Character rects are relative to the visible area; adding the scroll offset stores
            // them in content space. A match at 100 with offset 500 is stored at 600 and drawn at
            // 50 once scrolled to 550.
            double offset = GetEditorScrollViewer()?.VerticalOffset ?? 0;   // viewport → content space
            foreach (var m in _matches)
            {
                var list = new List<Rect>();
                try
                {
                    var a = m.Start.GetCharacterRect(LogicalDirection.Forward);
                    var b = m.End.GetCharacterRect(LogicalDirection.Backward);
                    // Start and end tops within 1 px mean one line, so a single rect from the
                    // start's left to the end's left, at least 2 px wide, covers it.
                    if (!a.IsEmpty && !b.IsEmpty && Math.Abs(a.Top - b.Top) < 1)
                        list.Add(new Rect(a.Left, a.Top + offset, Math.Max(2, b.Left - a.Left),
                            Math.Max(a.Height, b.Height)));
                    else
                    {
                        // wrapped / multi-line match (rare): one rect per visual line
                        Rect run = Rect.Empty;
                        // Each insertion position gives a rect from its left edge to the next
                        // position's left; rects on the same line are merged with Union, and a
                        // change of top starts a new rect.
                        for (var p = m.Start; p != null && p.CompareTo(m.End) < 0;
                             p = p.GetNextInsertionPosition(LogicalDirection.Forward))
                        {
                            var r = p.GetCharacterRect(LogicalDirection.Forward);
                            var q = p.GetNextInsertionPosition(LogicalDirection.Forward);
                            // No next position means the document ended inside the match.
                            if (q == null) break;
                            var r2 = q.GetCharacterRect(LogicalDirection.Backward);
                            // Positions that cannot be measured are skipped rather than ending the
                            // walk.
                            if (r.IsEmpty || r2.IsEmpty) continue;
                            var rr = new Rect(r.Left, r.Top + offset, Math.Max(1, r2.Left - r.Left), r.Height);
                            if (!run.IsEmpty && Math.Abs(run.Top - rr.Top) < 1) run.Union(rr);
                            else { if (!run.IsEmpty) list.Add(run); run = rr; }
                        }
                        if (!run.IsEmpty) list.Add(run);
                    }
                }
                catch { }
                // An entry is added even when measuring failed, so _matchDocRects stays
                // index-aligned with _matches.
                _matchDocRects.Add(list);
            }
        }

        // Redraw highlights for the current viewport (Canvas overlay, screen coords)
        private void RenderSearchLayer()
        {
            SearchLayer.Children.Clear();
            MatchTicks.Children.Clear();
            var sv = GetEditorScrollViewer();
            // Shifting the canvas by the negative scroll offset maps stored content-space rects
            // onto the view, so scrolling only has to redraw.
            SearchLayerShift.Y = -(sv?.VerticalOffset ?? 0);
            // A length mismatch means the rects are stale, so no highlights are drawn.
            if (_matchDocRects.Count != _matches.Count) return;
            for (int i = 0; i < _matchDocRects.Count; i++)
            {
                bool cur = i == _currentMatch;
                foreach (var r in _matchDocRects[i])
                {
                    // Each highlight is padded by 1 px on both sides: width plus 2, left minus 1.
                    var rect = new Rectangle
                    {
                        Width = r.Width + 2, Height = r.Height,
                        RadiusX = 3, RadiusY = 3,
                        Fill = cur ? CurrentMatchBrush : MatchBrush
                    };
                    Canvas.SetLeft(rect, r.Left - 1);
                    Canvas.SetTop(rect, r.Top);
                    SearchLayer.Children.Add(rect);
                }
            }

            // Scrollbar-minimap ticks, positioned from the scroll extent
            if (sv == null || MatchTicks.ActualHeight <= 0) return;
            // Using at least the viewport height keeps ticks inside the strip when the content is
            // shorter than the view. Extent 4000, strip 400, match at 1000 gives y = 100.
            double total = Math.Max(sv.ExtentHeight, sv.ViewportHeight);
            double h = MatchTicks.ActualHeight;
            double lastTop = double.NegativeInfinity;
            for (int i = 0; i < _matchDocRects.Count; i++)
            {
                if (_matchDocRects[i].Count == 0) continue;
                double y = _matchDocRects[i][0].Top / total * h;
                // Ticks within 2 px of the last one drawn are skipped, but the current match's
                // tick is always drawn.
                if (y - lastTop < 2 && i != _currentMatch) continue;   // thin overlapping ticks
                lastTop = y;
                var tick = new Rectangle { Width = i == _currentMatch ? 6 : 4, Height = 2,
                    Fill = i == _currentMatch ? CurrentMatchBrush : TickBrush };
                Canvas.SetLeft(tick, i == _currentMatch ? 0 : 1);
                // Clamped so the 2 px tick stays inside the strip at both ends.
                Canvas.SetTop(tick, Math.Clamp(y, 0, h - 2));
                MatchTicks.Children.Add(tick);
            }
        }

        // Ticks strip must end where the vertical scroll bar begins
        private void UpdateMatchTicksMargin()
        {
            var sv = GetEditorScrollViewer();
            if (sv == null) return;
            // The gap between control width and viewport width is taken as the scrollbar: 800 -
            // 783 = 17 gives a right margin of 21.
            double sbWidth = Math.Max(0, EditorTextBox.ActualWidth - sv.ViewportWidth);
            MatchTicks.Margin = new Thickness(0, 0, sbWidth + 4, 0);
        }

        // ---- Whole-list search: filter the sidebar to notes whose transcript matches ----

        private static string ItemKey(EditorItem i) => NoteOrder.Key(i.OriginComputerId, i.NoteKey);

        private void RunListSearch()
        {
            // Each call takes a new generation; a later call or ClearListFilter makes this scan's
            // results stale.
            long gen = ++_listSearchGen;
            if (!IsSearchOpen || !_filterListOnSearch || _searchFolded.Trim().Length == 0)
            {
                ClearListFilter();
                UpdateSearchCount();
                return;
            }
            // Copied to a local so the worker keeps this query even if the field changes.
            var query = _searchFolded;
            // Snapshot on the UI thread, then scan off it.
            var snapshot = items.Select(i => (key: ItemKey(i), path: i.TranscriptPath, remote: i.IsRemote,
                owner: i.OriginComputerId, noteKey: i.NoteKey)).ToList();
            Task.Run(() =>
            {
                // Ignore-case keys match the comparer used for _listMatchKeys.
                var hits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var x in snapshot)
                {
                    // Volatile.Read sees generation bumps made on the UI thread; a superseded scan
                    // returns null and nothing is applied.
                    if (gen != Volatile.Read(ref _listSearchGen)) return null;   // superseded
                    // Remote notes are read from the index by owner and note key; local notes by
                    // transcript path.
                    var entry = x.remote ? NoteTextIndex.GetRemote(x.owner, x.noteKey)
                                         : NoteTextIndex.GetLocal(x.path);
                    if (entry == null) continue;
                    int idx = entry.Folded.IndexOf(query, StringComparison.Ordinal);
                    // The snippet is cut around the first hit in the unfolded text.
                    if (idx >= 0) hits[x.key] = NoteSearch.Snippet(entry.Plain, idx, query.Length);
                }
                return hits;
            }).ContinueWith(t =>
            {
                // IsFaulted is checked first because reading Result on a faulted task throws.
                if (t.IsFaulted || t.Result == null) return;   // canceled gen / read failure
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked again on the UI thread, since a newer search or a close can happen
                    // between the scan ending and this running.
                    if (gen != _listSearchGen || !IsSearchOpen) return;   // stale
                    ApplyListFilter(t.Result);
                }));
            }, TaskScheduler.Default);
        }

        private void ApplyListFilter(Dictionary<string, string> hits)
        {
            _listMatchKeys = new HashSet<string>(hits.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var it in items)
            {
                it.SearchSnippet = hits.TryGetValue(ItemKey(it), out var s) ? s : "";
                // Filtered-out notes that are selected get deselected (the open
                // note stays — hiding it is just the filter, and Clear restores it)
                if (it.IsSelected && !_listMatchKeys.Contains(ItemKey(it)) && it != currentItem)
                    it.IsSelected = false;
            }
            // Filtering the default view hides rows without taking them out of items.
            var view = CollectionViewSource.GetDefaultView(items);
            view.Filter = o => o is EditorItem it && _listMatchKeys != null && _listMatchKeys.Contains(ItemKey(it));
            view.Refresh();
            EmptyStateText.Text = "No notes contain this";
            // Shows the empty state with its search wording only when no note matched.
            EmptyState.Visibility = _listMatchKeys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSearchCount();
        }

        private void ClearListFilter()
        {
            _listSearchGen++;               // invalidate any in-flight scan
            // The generation is bumped even when no filter is applied, so an in-flight scan is
            // still dropped.
            if (_listMatchKeys == null) return;
            _listMatchKeys = null;
            foreach (var it in items) it.SearchSnippet = "";
            var view = CollectionViewSource.GetDefaultView(items);
            view.Filter = null;
            view.Refresh();
            EmptyStateText.Text = "No recordings yet";
            EmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Brings the open note back into view, since the filter may have hidden it.
            if (currentItem != null) RevealItem(currentItem, false);
        }
        /// <summary>
        /// A frozen brush cannot be changed and can be shared across threads, and WPF does not
        /// track it for changes.
        /// </summary>
        private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    }
}
