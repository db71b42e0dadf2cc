/*
 * Keeps a panel that lists the folded blocks (pills) of every note, plus a short-lived notice
 * chip, and swaps which page the editor shows. Opening the panel clears its rows and starts
 * LoadBlockRowsAsync. That method reads the other notes' block outlines on a worker thread, adds
 * the open note's blocks from its live document, and hands the rows to ApplyBlocksView to filter
 * and sort. _blocksGen is shared by loading and closing, so a load that finishes after the panel
 * closed or reopened is dropped. Choosing a row selects its note and walks OpenBlockPath down
 * through the pills. ShowPage installs a page and then restores the caret, scroll and search on
 * later dispatcher passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Speech.Synthesis;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NHotkey;
using NHotkey.Wpf;
using QRCoder;
using Whisper.net;
using Whisper.net.Ggml;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so the chosen sort stays the same each time the panel opens again; false sorts
        /// by block name, true by modified date.
        /// </summary>
        static bool _blocksSortByDate = false;
        /// <summary>
        /// Generation counter: each load takes a new value and each close bumps it, so a worker
        /// still running with an older value knows its result is stale.
        /// </summary>
        long _blocksGen = 0;
        /// <summary>
        /// True from opening the panel until a load finishes; while set, ApplyBlocksView shows
        /// "Reading notes…" in place of counts or empty-state text.
        /// </summary>
        bool _blocksLoading = false;

        /// <summary>
        /// Created on the first ShowNotice and reused after that.
        /// </summary>
        DispatcherTimer _noticeTimer;

        // --- Selected pill (ground shadow under the clicked block) --------------
        BlockUIContainer _selectedPill;
        /// <summary>
        /// ShowPage clears this because a pill from the previous page can no longer be under the
        /// pointer.
        /// </summary>
        BlockUIContainer _hotPill;                 // pill under the pointer

        // --- Pill rename (double-click the collapsed title, like a note title) ---
        BlockUIContainer _renamingPill;            // null = not renaming
        DispatcherTimer _renameDelay;
        bool _updatingCrumbTitle;                  // a pill rename writes the title row too — that isn't a note rename

        // --- Delete confirmation --------------------------------------
        // The X click only ARMS deletion: a second click deletes. Opening the blocks panel or
        // switching pages disarms first.
        bool _deleteArmed;
        DispatcherTimer _confirmTimer;
        DispatcherTimer _overlayTimer;             // debounces overlay refreshes (index lane, search marks, format bar) during typing & scroll

        // --- Floating selection toolbar ---
        DispatcherTimer _selectionToolbarTimer;

        // --- Index chip (heading level in a rail beside the open block) ---
        IndexEntry _caretIndexEntry;             // the block the caret is inside; null when none
        IndexEntry _hoverIndexEntry;
        Rectangle _caretTick;
        const double IndexChipHalfHeight = 14;
        bool _formatBarWanted;

        Point _mouseDownPoint;
        Hyperlink _mouseDownLink;

        // Search results are only materialised up to this cap.
        const int MaxPageMatches = 1500;
        int _matchesInBlocks;            // how many search matches on the page lie inside pills

        // --- Search ----------------------------------------------------
        DispatcherTimer _searchDebounce;
        HashSet<string>? _listMatchKeys;   // ItemKeys of the notes that match the list search; null = no filter
        long _listSearchGen = 0;

        /// <summary>
        /// LiveBlockRows treats an enabled saveTimer, isSaving or saveQueued as unsaved edits and
        /// dates the open note's rows with the current time instead of the file's write time.
        /// </summary>
        DispatcherTimer saveTimer;
        EditorItem currentItem;
        /// <summary>
        /// ShowPage sets this during a document swap and resets it only at Render priority, after
        /// the synchronous assignment has finished.
        /// </summary>
        bool isInternalChange = false;
        bool isSaving = false;
        bool saveQueued = false;
        readonly DispatcherTimer _saveDimTimer;     // dims the "Saved" hint 2 s after a save

        // --- Drag to select text ---
        private bool _selectingFromPadding = false;
        private bool _isDraggingToSelect = false;
        private TextPointer _selectionAnchor;
        private DispatcherTimer _autoScrollTimer;
        private ScrollViewer _editorScrollViewer;

        // --- Style toggle tracking (to detect "did user just toggle this?") ---
        private Paragraph _lastStyleParagraph = null;

        // --- Internal note drag-to-reorder state ---
        const string NoteDragFormat = "BasicTranscription.Note";
        Point _dragStart;
        EditorItem _dragCandidate;
        InsertionAdorner _insertionAdorner;
        UIElement _insertionTarget;
        bool _pulseOnNextSelect;   // a newly created note lands with a ripple when it is selected

        // A cloud list refresh that arrives while the window is hidden, a save is pending or running,
        // or an explicit select is in progress is deferred; this flag replays it once that clears.
        bool _cloudRefreshPending;

        // --- Fast note switching ---------------------------------------------------------
        // First click shows the note instantly (command intent) — cached rendering first, background
        // (re)read only if the file actually changed. Arrow keys commit on key-UP, so holding an arrow
        // skims the list and only the resting note loads. Rapid switches are last-one-wins via a
        // generation counter. Search keeps using the strict SelectionChanged path: no command intent,
        // a scoreless preview pointing at the wrong place would be a lie.
        bool _explicitSelectInProgress;
        long _selectGen;

        // --- Sidebar toggle ---

        const double SidebarWidth = 320;

        bool _locationReady;            // saved location restored — required before writing one back
        string _rootDocOwner;

        bool IsBlocksPanelOpen => BlocksPanel.Visibility == Visibility.Visible;

        bool IsSearchOpen => SearchBar.Visibility == Visibility.Visible;

        /// <summary>
        /// The blocks panel is the only thing here that counts as covering the page.
        /// </summary>
        bool PageIsCovered => IsBlocksPanelOpen;

        // --- Blocks panel ---------------------------------------------------------

        private void BlocksOpen_Click(object sender, RoutedEventArgs e)
        {
            ToggleBlocksPanel();
        }

        private void BlocksClose_Click(object sender, RoutedEventArgs e)
        {
            CloseBlocksPanel(true);
        }

        private void BlocksSortName_Click(object sender, RoutedEventArgs e)
        {
            // Only the view is rebuilt from the rows already loaded; no notes are read again.
            _blocksSortByDate = false;
            ApplyBlocksView();
        }

        private void BlocksSortDate_Click(object sender, RoutedEventArgs e)
        {
            _blocksSortByDate = true;
            ApplyBlocksView();
        }

        private void BlocksBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseBlocksPanel(true);
            // Marked handled so the backdrop click is not routed any further once the panel is
            // closed.
            e.Handled = true;
        }

        private void ToggleBlocksPanel()
        {
            if (IsBlocksPanelOpen)
            {
                CloseBlocksPanel(true);
                return;
            }
            OpenBlocksPanel();
        }

        /// <summary>
        /// The rename commit, delete disarm and overlay hiding run first, so nothing tied to the
        /// page stays live under the panel.
        /// </summary>
        private void OpenBlocksPanel()
        {
            CommitRename(false);
            CancelDeleteConfirm();
            HideSelectionToolbar();
            HideIndexChip();

            BlocksBackdrop.Visibility = Visibility.Visible;
            BlocksPanel.Visibility = Visibility.Visible;
            BlocksFilterBox.Text = "";
            _blockRows = new List<BlockRow>();
            // Rows are emptied and flagged as loading, so the first ApplyBlocksView shows "Reading
            // notes…" at once; the load itself runs without being awaited.
            _blocksLoading = true;
            ApplyBlocksView();
            _ = LoadBlockRowsAsync();

            // Deferred to Input priority so the panel is visible and laid out before smooth
            // scrolling attaches and focus moves; it checks again in case the panel was closed in
            // between.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsBlocksPanelOpen) return;
                SmoothScroll.AttachToInner(BlocksList, 1.0);
                Keyboard.Focus(BlocksFilterBox);
            }), DispatcherPriority.Input);
        }

        private void CloseBlocksPanel(bool focusEditor = true)
        {
            if (!IsBlocksPanelOpen) return;

            // Bumping the generation makes a running LoadBlockRowsAsync abandon its work at its
            // next check.
            _blocksGen++;
            _blocksLoading = false;
            BlocksPanel.Visibility = Visibility.Collapsed;
            BlocksBackdrop.Visibility = Visibility.Collapsed;
            BlocksList.ItemsSource = null;
            _blockRows = new List<BlockRow>();

            if (focusEditor) EditorTextBox.Focus();
        }

        /// <summary>
        /// Captures the generation and the open note on the UI thread. The open note is left out of
        /// the index read, and its rows come from the live document instead.
        /// </summary>
        private async Task LoadBlockRowsAsync()
        {
            long gen = ++_blocksGen;
            EditorItem open = currentItem;

            List<BlockRow> live = open != null ? LiveBlockRows(open) : new List<BlockRow>();
            string openKey = open != null ? ItemKey(open) : null;

            // Each note's fields are copied into tuples so the worker thread reads only this
            // snapshot and not the items list.
            var notes = items
                .Where(i => ItemKey(i) != openKey)
                .Select(i => (Item: i, Key: ItemKey(i), Path: i.TranscriptPath, IsRemote: i.IsRemote,
                              ComputerId: i.OriginComputerId, NoteKey: i.NoteKey, Created: i.CreatedAt))
                .ToList();

            // Remote notes are dated by UpdatedAt, or by CreatedAt when that is missing, and keyed
            // case-insensitively; the cloud list is read only when at least one remote note is
            // present.
            var remoteEdited = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            if (notes.Any(n => n.IsRemote))
            {
                foreach (NoteRow remote in CloudSyncService.GetRemoteNotes())
                {
                    DateTimeOffset? when = remote.UpdatedAt ?? remote.CreatedAt;
                    if (when.HasValue)
                        remoteEdited[NoteOrder.Key(remote.ComputerId, remote.NoteKey)] = when.Value.LocalDateTime;
                }
            }

            List<BlockRow> rows;
            try
            {
                // Runs on the thread pool and checks the generation before each note; returning
                // null means a newer load or a close has taken over.
                rows = await Task.Run(() =>
                {
                    var found = new List<BlockRow>();
                    foreach (var n in notes)
                    {
                        if (gen != Volatile.Read(ref _blocksGen)) return null;

                        NoteTextIndex.Entry entry = n.IsRemote
                            ? NoteTextIndex.GetRemote(n.ComputerId, n.NoteKey)
                            : NoteTextIndex.GetLocal(n.Path);
                        // A note with no index entry or no blocks adds no rows.
                        if (entry == null || entry.Outline.Blocks.Count == 0) continue;

                        DateTime modified = n.Created;
                        if (n.IsRemote)
                        {
                            if (remoteEdited.TryGetValue(n.Key, out DateTime edited)) modified = edited;
                        }
                        else
                        {
                            // If the file can't be read (gone or locked), the note keeps its
                            // creation time as its date (a missing file reads as 1601, not an error).
                            try { if (File.Exists(n.Path)) modified = File.GetLastWriteTime(n.Path); } catch { }
                        }

                        // Order counts each block's position within its note's outline and is the
                        // last tie-break in both sort orders.
                        string label = NoteLabel(entry.Outline.FirstLine);
                        int order = 0;
                        foreach (NoteBlocks.OutlineBlock block in entry.Outline.Blocks)
                        {
                            found.Add(new BlockRow
                            {
                                Note = n.Item,
                                NoteKey = n.Key,
                                IndexPath = block.IndexPath,
                                TitlePath = block.TitlePath,
                                NoteLabel = label,
                                Modified = modified,
                                Lines = block.Lines,
                                Blocks = block.Blocks,
                                Order = order++
                            });
                        }
                    }
                    return found;
                });
            }
            catch
            {
                rows = new List<BlockRow>();
            }

            // The result is dropped if it was abandoned, if a newer load has started or the panel
            // closed since, or if the panel is no longer open.
            if (rows == null || gen != _blocksGen || !IsBlocksPanelOpen) return;

            // The live rows of the open note are added last; the sort in ApplyBlocksView decides
            // where they appear.
            rows.AddRange(live);
            _blockRows = rows;
            _blocksLoading = false;
            ApplyBlocksView();
        }

        /// <summary>
        /// Empty or whitespace-only text becomes "Untitled note". Text up to 60 characters is kept.
        /// For a 70-character line, the first 57 characters are trimmed at the end and an ellipsis
        /// is added.
        /// </summary>
        private static string NoteLabel(string firstLine)
        {
            string text = firstLine.Trim();
            if (text.Length == 0) return "Untitled note";
            if (text.Length > 60) return text.Substring(0, 57).TrimEnd() + "…";
            return text;
        }

        /// <summary>
        /// Builds rows for the open note from _rootDoc rather than the file, so unsaved edits show
        /// up. The label comes from the first paragraph with non-blank text. On any exception it
        /// returns whatever rows were collected before the failure.
        /// </summary>
        private List<BlockRow> LiveBlockRows(EditorItem note)
        {
            var rows = new List<BlockRow>();
            try
            {
                DateTime modified = DateTime.Now;
                // The file time is used only when no save is pending or running; otherwise the
                // note counts as edited now.
                if (!(saveTimer.IsEnabled || isSaving || saveQueued) && File.Exists(note.TranscriptPath))
                    modified = File.GetLastWriteTime(note.TranscriptPath);

                string firstLine = "";
                foreach (Paragraph p in NoteBlocks.AllParagraphs(_rootDoc.Blocks))
                {
                    string text = NoteBlocks.TextOf(p).Trim();
                    if (text.Length > 0)
                    {
                        firstLine = text;
                        break;
                    }
                }

                string label = NoteLabel(firstLine);
                string key = ItemKey(note);
                int order = 0;
                // The walk starts at the root page with empty index and title paths, which
                // CollectLiveRows extends as it goes down through nested pills.
                CollectLiveRows(_rootDoc, Array.Empty<int>(), Array.Empty<string>(), note, key, label, modified, rows, ref order);
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Date sort puts the newest first, then groups by note key and keeps each note's blocks in
        /// outline order. Name sort orders by FullName ignoring case, with newer rows first among
        /// equal names. The filter is an ordinal substring match of the folded query against each
        /// row's Folded text.
        /// </summary>
        private void ApplyBlocksView()
        {
            BlocksSortNameBtn.Background = _blocksSortByDate ? Brushes.Transparent : ScopeOnBg;
            BlocksSortNameBtn.Foreground = _blocksSortByDate ? ScopeOffFg : ScopeOnFg;
            BlocksSortDateBtn.Background = _blocksSortByDate ? ScopeOnBg : Brushes.Transparent;
            BlocksSortDateBtn.Foreground = _blocksSortByDate ? ScopeOnFg : ScopeOffFg;

            string query = NoteSearch.Fold(BlocksFilterBox.Text.Trim());
            IEnumerable<BlockRow> view = _blockRows;
            if (query.Length > 0)
                view = view.Where(r => r.Folded.Contains(query, StringComparison.Ordinal));

            view = _blocksSortByDate
                ? view.OrderByDescending(r => r.Modified)
                      .ThenBy(r => r.NoteKey, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(r => r.Order)
                : view.OrderBy(r => r.FullName, StringComparer.CurrentCultureIgnoreCase)
                      .ThenByDescending(r => r.Modified)
                      .ThenBy(r => r.Order);

            List<BlockRow> shown = view.ToList();
            BlocksList.ItemsSource = shown;
            // The first row is selected so that Enter in the filter box opens it right away.
            if (shown.Count > 0)
            {
                BlocksList.SelectedIndex = 0;
                BlocksList.ScrollIntoView(shown[0]);
            }

            // Counts use every loaded row, not just the shown ones. For example, 5 rows from 2
            // notes with 3 matching the filter read "5 blocks in 2 notes  ·  3 shown".
            int noteCount = _blockRows.Select(r => r.NoteKey).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            BlocksCount.Text = _blocksLoading
                ? "Reading notes…"
                : (_blockRows.Count == 1 ? "1 block" : $"{_blockRows.Count} blocks")
                  + (noteCount > 1 ? $" in {noteCount} notes" : "")
                  + (query.Length > 0 ? $"  ·  {shown.Count} shown" : "");

            // Checks the untrimmed text, so typing only spaces still hides the hint.
            BlocksFilterHint.Visibility = BlocksFilterBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            BlocksEmpty.Text = _blocksLoading
                ? "Reading notes…"
                : _blockRows.Count == 0
                    ? "No blocks yet. Select some lines and press Ctrl+G to fold them into one."
                    : "No block matches.";
            BlocksEmpty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BlocksFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsBlocksPanelOpen) ApplyBlocksView();
        }

        /// <summary>
        /// Moves the list selection while focus stays in the filter box; page keys step 8 rows, and
        /// every move is clamped to the list. With nothing selected (index -1), Up goes to 0
        /// through Max(0, -2), and Down also lands on 0. On an empty list the keys are not handled
        /// and reach the text box.
        /// </summary>
        private void BlocksFilterBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int count = BlocksList.Items.Count;
            switch (e.Key)
            {
                case Key.Enter:
                    if (BlocksList.SelectedItem is BlockRow row) OpenBlockRow(row);
                    e.Handled = true;
                    break;
                case Key.PageUp:
                    if (count <= 0) break;
                    MoveBlocksSelection(Math.Max(0, BlocksList.SelectedIndex - 8));
                    e.Handled = true;
                    break;
                case Key.Up:
                    if (count <= 0) break;
                    MoveBlocksSelection(Math.Max(0, BlocksList.SelectedIndex - 1));
                    e.Handled = true;
                    break;
                case Key.PageDown:
                    if (count <= 0) break;
                    MoveBlocksSelection(Math.Min(count - 1, BlocksList.SelectedIndex + 8));
                    e.Handled = true;
                    break;
                case Key.Down:
                    if (count <= 0) break;
                    MoveBlocksSelection(Math.Min(count - 1, BlocksList.SelectedIndex + 1));
                    e.Handled = true;
                    break;
            }
        }

        private void MoveBlocksSelection(int index)
        {
            BlocksList.SelectedIndex = index;
            if (BlocksList.SelectedItem != null)
                BlocksList.ScrollIntoView(BlocksList.SelectedItem);
        }

        private void BlocksList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && BlocksList.SelectedItem is BlockRow row)
            {
                OpenBlockRow(row);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The open is deferred to Input priority so the mouse-up finishes before the panel closes,
        /// and it checks again that the panel is still open.
        /// </summary>
        private void BlocksList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item != null && item.DataContext is BlockRow row)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsBlocksPanelOpen) OpenBlockRow(row);
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Closes the panel without focusing the editor, because focus is set at the end. An
        /// exception while opening is swallowed, and the editor is focused either way.
        /// </summary>
        private void OpenBlockRow(BlockRow row)
        {
            CloseBlocksPanel(false);
            try
            {
                bool sameNote = currentItem != null
                    && string.Equals(ItemKey(currentItem), row.NoteKey, StringComparison.OrdinalIgnoreCase);
                if (!sameNote)
                {
                    EditorItem note = items.FirstOrDefault(i =>
                        string.Equals(ItemKey(i), row.NoteKey, StringComparison.OrdinalIgnoreCase));
                    if (note == null)
                    {
                        ShowNotice("That note is no longer in the list.");
                        return;
                    }
                    SelectItem(note, false);
                    // If the switch did not leave this note open, it stops without a notice.
                    if (currentItem == null || currentItem != note) return;
                }
                else if (InSubPage)
                {
                    // Block paths start at the root page, so when the note is already open in a
                    // sub-page the whole page stack is popped first.
                    NavigateUp(_pageStack.Count);
                }

                if (!OpenBlockPath(row.IndexPath, row.TitlePath))
                    ShowNotice("The block “" + Shorten(row.Title, 48) + "” is not in this note any more.");
            }
            catch { }
            EditorTextBox.Focus();
        }

        /// <summary>
        /// Walks one level for each path entry, bounded by the shorter of the two arrays. At each
        /// level it takes the pill at the stored index if its title still matches, and otherwise
        /// the first pill on that page with the same title, so a block that moved still resolves.
        /// Empty paths return true without opening anything.
        /// </summary>
        private bool OpenBlockPath(int[] index, string[] titles)
        {
            FlowDocument page = _rootDoc;
            for (int depth = 0; depth < index.Length && depth < titles.Length; depth++)
            {
                // After each OpenPill the editor must be showing the expected page; if not, the
                // walk fails.
                if (CurrentPage != page) return false;

                List<BlockUIContainer> pills = NoteBlocks.EnumeratePills(page.Blocks).ToList();
                int at = index[depth];
                string want = titles[depth];

                BlockUIContainer pill = at < pills.Count && SameTitle(TitleOf(pills[at]), want) ? pills[at] : null;
                if (pill == null)
                    pill = pills.FirstOrDefault(p => SameTitle(TitleOf(p), want));

                if (pill == null || !NoteBlocks.IsPill(pill, out SubPage sub)) return false;

                // NaN is stored as the parent scroll, so stepping back up reveals the pill instead
                // of restoring an offset.
                OpenPill(pill, double.NaN);
                page = sub.Doc;
            }
            return true;
        }

        private static bool SameTitle(string a, string b)
        {
            // Titles match after whitespace is normalised, so "Plan  A " equals "Plan A".
            return string.Equals(NormalizeTitle(a), NormalizeTitle(b), StringComparison.Ordinal);
        }

        private static string NormalizeTitle(string s)
        {
            // Null is treated as empty; every run of whitespace becomes a single space before
            // trimming.
            return Regex.Replace(s ?? "", @"\s+", " ").Trim();
        }

        // --- Notice chip ---------------------------------------------------------

        private void ShowNotice(string text)
        {
            NoticeChipText.Text = text;
            NoticeChip.Visibility = Visibility.Visible;
            if (_noticeTimer == null)
            {
                _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _noticeTimer.Tick += (_, _) => HideNotice();
            }
            _noticeTimer.Stop();
            _noticeTimer.Start();
        }

        private void HideNotice()
        {
            _noticeTimer?.Stop();
            if (NoticeChip.Visibility != Visibility.Collapsed)
                NoticeChip.Visibility = Visibility.Collapsed;
        }

        // --- Pages ---------------------------------------------------------

        FlowDocument CurrentPage => EditorTextBox.Document;

        bool InSubPage => _pageStack.Count > 0;

        /// <summary>
        /// Clears the rename, delete arm, pill selection and overlays that belong to the outgoing
        /// page. The match lists are also emptied because they point into the old document. The
        /// page look and invariants are applied before the document is assigned.
        /// </summary>
        private void ShowPage(FlowDocument doc, double scrollTo = 0, BlockUIContainer caretAfter = null, NoteLocations.Location restore = null)
        {
            CommitRename(false);
            CancelDeleteConfirm();
            SetSelectedPill(null);
            _hotPill = null;
            HideSelectionToolbar();
            HideIndexChip();

            NoteBlocks.ApplyPageLook(doc);
            NoteBlocks.EnsurePageInvariants(doc);

            _matches.Clear();
            _matchDocRects.Clear();
            _currentMatch = -1;
            SearchLayer.Children.Clear();
            MatchTicks.Children.Clear();

            isInternalChange = true;
            try
            {
                EditorTextBox.Document = doc;
                NoteBlocks.ApplyPageLook(doc);
                _lastStyleParagraph = null;
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action(() => { isInternalChange = false; }), DispatcherPriority.Render);
            }

            UpdateCrumbBar();

            // Caret and scroll work waits for Loaded priority so the new page has layout; it is
            // skipped if another page was shown in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (EditorTextBox.Document != doc) return;

                TextPointer reveal = null;
                // Returning to a pill works only if that pill is still in this page; the caret is
                // then placed after it and the pill is selected.
                bool backToPill = caretAfter != null && IsInPage(caretAfter, doc);
                try
                {
                    if (backToPill)
                    {
                        PlaceCaretAfter(caretAfter);
                        SetSelectedPill(caretAfter);
                    }
                    else
                    {
                        TextPointer restored = restore != null ? NoteLocations.PointerFor(doc, restore.Para, restore.Offset) : null;
                        if (restored != null)
                        {
                            EditorTextBox.CaretPosition = restored;
                            // A negative saved scroll means "reveal the caret" rather than a
                            // stored offset.
                            if (restore.Scroll < 0) reveal = restored;
                        }
                        else
                        {
                            EditorTextBox.CaretPosition = doc.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                        }
                    }
                }
                catch { }

                // NaN is not >= 0, so a NaN scrollTo becomes 0 unless returning to a pill or
                // revealing a caret. For example, when stepping back to a pill the NaN target
                // stays, no offset is applied, and SettleScroll receives the pill.
                double target = restore != null && !backToPill ? restore.Scroll : scrollTo;
                if (!(target >= 0) && !backToPill && reveal == null) target = 0;
                if (target >= 0) GetEditorScrollViewer()?.ScrollToVerticalOffset(target);

                RefreshOverlaysNow();

                bool landedOnMatch = false;
                try
                {
                    // An open search is run again on the new page and picks a match unless
                    // returning to a pill; landing on a match skips SettleScroll, so the scroll
                    // chosen by the search is kept.
                    if (IsSearchOpen)
                    {
                        RunPageSearch(false, !backToPill);
                        landedOnMatch = !backToPill && _currentMatch >= 0;
                    }
                }
                catch { }

                // Set only after the caret has been restored, so nothing can write back a location
                // for this page before then.
                _locationReady = true;
                if (landedOnMatch) return;

                if (backToPill || reveal != null || target >= 0)
                {
                    // A second pass at Background priority lets SettleScroll adjust the scroll
                    // once the page has finished settling.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SettleScroll(doc, target, backToPill ? caretAfter : null, reveal);
                    }), DispatcherPriority.Background);
                }
            }), DispatcherPriority.Loaded);
        }

    }
}
