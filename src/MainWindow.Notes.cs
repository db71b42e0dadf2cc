using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        #region Document Loading

        /// <summary>
        /// Walks into sections, list items and table cells so nested paragraphs are restyled too.
        /// Block types not matched below are left as they are.
        /// </summary>
        private void RestyleAllParagraphs(BlockCollection blocks)
        {
            foreach (Block block in blocks)
            {
                switch (block)
                {
                    case Paragraph paragraph:
                        ApplyStyleToParagraph(paragraph, GetParagraphStyle(paragraph));
                        break;
                    case Section section:
                        RestyleAllParagraphs(section.Blocks);
                        break;
                    case System.Windows.Documents.List list:
                        foreach (ListItem listItem in list.ListItems)
                            RestyleAllParagraphs(listItem.Blocks);
                        break;
                    case Table table:
                        foreach (TableRowGroup group in table.RowGroups)
                            foreach (TableRow row in group.Rows)
                                foreach (TableCell cell in row.Cells)
                                    RestyleAllParagraphs(cell.Blocks);
                        break;
                }
            }
        }

        private void LoadIntoEditor(string pathToRead, NoteLocations.Location? restore = null)
        {
            // A missing note file gives null bytes, and BuildNoteDocument then returns just the
            // bare styled page.
            byte[]? bytes = File.Exists(pathToRead) ? Utilities.ReadAllBytesShared(pathToRead) : null;
            FlowDocument doc;
            try
            {
                // The first attempt adds links and fold markers. If anything throws, the note is
                // rebuilt from the same bytes without that step, so it still opens.
                doc = BuildNoteDocument(bytes, true);
            }
            catch
            {
                // Fall back to the plain document when enriching it fails.
                doc = BuildNoteDocument(bytes, false);
            }
            // The page stack belongs to the previous root document. It is cleared so no subpage of
            // another note stays reachable.
            _rootDoc = doc;
            _pageStack.Clear();
            ShowPage(doc, 0, null, restore);
        }

        /// <summary>
        /// enrich only controls linkifying and folding. Page look and page invariants are applied
        /// either way, including when bytes is null.
        /// </summary>
        private FlowDocument BuildNoteDocument(byte[]? bytes, bool enrich)
        {
            FlowDocument doc = NoteBlocks.CreatePageDocument();
            if (bytes != null)
            {
                if (RtfHelper.LooksLikeRtf(bytes, bytes.Length))
                {
                    using (var stream = new MemoryStream(bytes))
                    {
                        new TextRange(doc.ContentStart, doc.ContentEnd).Load(stream, DataFormats.Rtf);
                    }
                    // Soft line breaks are split into paragraphs before restyling, so every
                    // resulting paragraph gets its own style.
                    SplitSoftLineBreaks(doc);
                    RestyleAllParagraphs(doc.Blocks);
                }
                else
                {
                    // CRLF is normalised first so no stray '\r' ends up in a run. Empty bytes give
                    // one empty paragraph, and a trailing newline gives a final empty paragraph.
                    foreach (string line in Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Split('\n'))
                    {
                        var paragraph = new Paragraph(new Run(line));
                        ApplyStyleToParagraph(paragraph, TextStyle.Body);
                        doc.Blocks.Add(paragraph);
                    }
                }
                if (enrich)
                {
                    DocLinks.Linkify(NoteBlocks.AllParagraphs(doc.Blocks));
                    NoteBlocks.FoldMarkers(doc);
                }
            }
            NoteBlocks.ApplyPageLook(doc);
            NoteBlocks.EnsurePageInvariants(doc);
            return doc;
        }

        private void ShowEmptyDocument(string? text = null)
        {
            FlowDocument doc = NoteBlocks.CreatePageDocument();
            var paragraph = text == null ? new Paragraph() : new Paragraph(new Run(text));
            ApplyStyleToParagraph(paragraph, TextStyle.Body);
            doc.Blocks.Add(paragraph);
            _rootDoc = doc;
            // The empty page is owned by no note.
            _rootDocOwner = null;
            _pageStack.Clear();
            ShowPage(doc, 0, null, null);
        }

        #endregion

        #region Initialization & Loading

        /// <summary>
        /// async void: callers cannot await this or catch its exceptions, which go to the
        /// dispatcher. Use RefreshAndSelectLatestAsync when ordering matters.
        /// </summary>
        public async void RefreshAndSelectLatest(string? optionalPathToSelect = null)
            => await RefreshAndSelectLatestAsync(optionalPathToSelect);

        /// <summary>Awaitable form of RefreshAndSelectLatest.</summary>
        public async Task RefreshAndSelectLatestAsync(string? optionalPathToSelect = null)
        {
            // Hold cloud-driven list rebuilds off until the reload below has
            // settled. Without this, a rebuild that lands mid-reload would
            // select first and then this method's own lookup would override it,
            // dragging the open note back to the top.
            _explicitSelectInProgress = true;
            // The generation counter is bumped here as well as in SelectItem, so a position
            // restore queued for an earlier selection is dropped even when this reload ends up
            // reselecting the same note. unchecked lets it wrap instead of throwing if the project
            // builds in checked mode.
            unchecked { _selectGen++; }
            try
            {
            // Cleared before the reload so the finally block only sees rebuild requests that
            // arrived while this reload was running. The reload itself already covers any request
            // made before it.
            _cloudRefreshPending = false;
            await LoadRecordingsAsync();

            EditorItem? target =
                optionalPathToSelect != null
                    ? items.FirstOrDefault(i => i.TranscriptPath == optionalPathToSelect)
                    : null;
            if (optionalPathToSelect == null)
            {
                // Relaunch-to-resume: prefer the last note that was open, when it
                // is actually on hand.
                if (NoteLocations.LastOpened is { } last)
                    target = items.FirstOrDefault(i => string.Equals(ItemKey(i), last,
                        StringComparison.OrdinalIgnoreCase));
            }
            if (target == null)
                target = items.FirstOrDefault();

            if (target != null)
            {
                SelectItem(target);
            }
            else
            {
                // The final item was trashed (or a refresh left the list empty).
                // Drop back to the empty document.
                currentItem = null;
                CloudSyncService.CurrentOpenNote = null;
                ShowEmptyDocument();
                SaveStatusText.Text = "";
            }
            }
            finally
            {
                _explicitSelectInProgress = false;
                // A cloud rebuild that was held off during the reload runs now, at Background
                // priority, after the selection above has settled.
                if (_cloudRefreshPending)
                    Dispatcher.BeginInvoke(
                        new Action(OnCloudNotesChanged), DispatcherPriority.Background);
            }
        }

        private async Task LoadRecordingsAsync()
        {
            bool signedIn = MonkAuth.IsSignedIn && ConfigManager.MonkSyncEnabled;
            bool includeRemote = signedIn && ConfigManager.ShowAllComputers;
            string thisComputerId = ConfigManager.ComputerId;
            string thisComputerName = Environment.MachineName;
            // The manual order is captured on the UI thread before the background scan starts, so
            // the whole scan uses one consistent order.
            var manualOrder = NoteOrder.Snapshot();

            // Scan the folder (and, with all computers shown, the remote notes) off the UI thread.
            var loaded = await Task.Run(() =>
            {
                var result = new List<EditorItem>();
                string folder = ConfigManager.SavePath;

                if (Directory.Exists(folder))
                {
                    // Own notes, from the save folder. The hyper-pin markers are read once for the
                    // whole scan: each read lists the folder.
                    var hyperPinnedNotes = PinManager.HyperPinnedNotes;
                    foreach (var (path, _) in LocalNotes.Scan(folder))
                    {
                        // Copy folders are skipped, so they never show up as notes.
                        if (HierarchyService.IsInCopyFolder(path)) continue;
                        var fileInfo = new FileInfo(path);
                        // A file can disappear between the scan and this check. It is skipped
                        // rather than listed with no data.
                        if (!fileInfo.Exists) continue;
                        var (_, key) = MonkPaths.Origin(path, thisComputerId);
                        // A hyper-pinned note always counts as pinned, whatever its sidebar pin
                        // says.
                        bool hyperPinned = hyperPinnedNotes.Contains(key);
                        result.Add(new EditorItem
                        {
                            Icon = "📝",
                            DisplayName = LocalNotes.DisplayName(path),
                            TranscriptPath = path,
                            Date = fileInfo.LastWriteTime.ToString("MM/dd HH:mm"),
                            TranscriptPreview = Utilities.FilePreview(fileInfo, ConfigManager.PreviewChars),
                            Characters = fileInfo.Length,
                            Words = Utilities.FileWords(fileInfo),
                            IsRemote = false,
                            OriginComputer = thisComputerName,
                            OriginComputerId = thisComputerId,
                            NoteKey = key,
                            IsPinned = hyperPinned || PinManager.IsNoteSidebarPinned(path),
                            IsHyperPinned = hyperPinned,
                        });
                    }
                }

                if (includeRemote)
                    result.AddRange(CloudSyncService.BuildRemoteItems(thisComputerId));

                // Manual order first (Moved ones, in their chosen sequence),
                // then the order-less by the listing order above: pins first,
                // then recency.
                return NoteOrder.Apply(result, manualOrder);
            });

            // The list is only changed back on the UI thread, after the await, because it is bound
            // to FilesList.
            items.Clear();
            foreach (var item in loaded) items.Add(item);

            FilesList.ItemsSource = items;
            EmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateComputerFilterUi();

            // An open search is run again so its filter covers the freshly loaded items.
            if (IsSearchOpen) RunListSearch();
        }

        /// <summary>
        /// Shows the This/All toggle only while cloud sync is on, and keeps its
        /// two states in step with the setting.
        /// </summary>
        private void UpdateComputerFilterUi()
        {
            bool signedIn = MonkAuth.IsSignedIn && ConfigManager.MonkSyncEnabled;
            ComputerFilterPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            FilterAllBtn.Foreground = ConfigManager.ShowAllComputers ? _styleActiveBrush : _styleInactiveBrush;
            FilterThisBtn.Foreground = ConfigManager.ShowAllComputers ? _styleInactiveBrush : _styleActiveBrush;
        }

        private void FilterAll_Click(object sender, RoutedEventArgs e) => SetComputerFilter(true);
        private void FilterThis_Click(object sender, RoutedEventArgs e) => SetComputerFilter(false);

        private void SetComputerFilter(bool showAll)
        {
            // Choosing the filter that is already active does nothing, which avoids a config save
            // and a full reload.
            if (ConfigManager.ShowAllComputers == showAll) return;
            ConfigManager.ShowAllComputers = showAll;
            ConfigManager.Save();
            RefreshAndSelectLatest(currentItem?.TranscriptPath);
        }

        private void EditorItemHyperPin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EditorItem item)
            {
                e.Handled = true;
                return;
            }

            bool willPin = !item.IsHyperPinned;
            if (item.IsRemote)
            {
                // The remote note is cached locally before its pin is recorded. Unpinning leaves
                // IsPinned unchanged.
                CloudSyncService.EnsureCached(item.OriginComputerId, item.NoteKey);
                PinManager.SetHyperPinned(item.TranscriptPath, willPin);
                item.IsHyperPinned = willPin;
                if (willPin) item.IsPinned = true;
            }
            else
            {
                if (willPin)
                    HyperPinService.EnsureCreated().HyperPinExisting(item.TranscriptPath);
                else
                {
                    PinManager.SetHyperPinned(item.TranscriptPath, false);
                    HyperPinService.MarkLocalPinChanged(item.TranscriptPath);
                    HyperPinService.Instance?.RefreshStack();
                }
                item.IsHyperPinned = willPin;
            }

            NotifyCloudSync(item);
            e.Handled = true;
        }

        /// <summary>Ship a change: a local change for own notes, a remote edit
        /// for someone else's note.</summary>
        private static void NotifyCloudSync(EditorItem item)
        {
            if (item.IsRemote)
                CloudSyncService.NotifyRemoteEdited(item.OriginComputerId, item.NoteKey);
            else
                CloudSyncService.NotifyLocalChanged();
        }

        /// <summary>Coarse "how long ago" for the list — the shared Utilities
        /// implementation, kept under the old name for the parts that still call it.</summary>
        private static string GetTimeAgo(DateTime dt) => Utilities.GetTimeAgo(dt);

        private void FileItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EditorItem item) return;
            CloseBlocksPanel();
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // A drag can only start on a plain left click, and never while a search filter is
            // active.
            if (e.ChangedButton == MouseButton.Left && !ctrl && !shift && _listMatchKeys == null)
            {
                _dragCandidate = item;
                // Position is recorded relative to the list viewport itself, not
                // the window.
                _dragStart = e.GetPosition(FilesList);
            }

            if (shift && currentItem != null && currentItem != item)
            {
                // The range is taken in the list's displayed order. If either end is not in that
                // order, the selection stays as it is.
                var orderedItems = FilesList.Items.OfType<EditorItem>().ToList();
                int index1 = orderedItems.IndexOf(currentItem);
                int index2 = orderedItems.IndexOf(item);
                if (index1 >= 0 && index2 >= 0)
                {
                    int start = Math.Min(index1, index2);
                    int end = Math.Max(index1, index2);
                    // The range is inclusive: indices 2 and 5 highlight 4 items.
                    var selectedToHighlight = new HashSet<EditorItem>(orderedItems.Skip(start).Take(end - start + 1));
                    foreach (var i in items) i.IsSelected = selectedToHighlight.Contains(i);
                }
            }
            else if (ctrl)
            {
                item.IsSelected = !item.IsSelected;
                // Ctrl-clicking an item off only deselects it. The open note does not change.
                if (item.IsSelected) SelectItem(item, keepOthers: true);
            }
            else
            {
                SelectItem(item);
            }
        }

        private List<EditorItem> GetSelectedItems()
        {
            var selected = new List<EditorItem>();
            foreach (var item in FilesList.Items.OfType<EditorItem>())
            {
                if (item.IsSelected) selected.Add(item);
            }
            return selected;
        }

        private void CreateNew_Click(object sender, RoutedEventArgs e)
        {
            string folder = ConfigManager.SavePath;
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string path = Path.Combine(folder, $"Recording-{DateTimeOffset.Now.ToUnixTimeMilliseconds()}.txt");
            File.WriteAllText(path, "");
            CloudSyncService.NotifyLocalChanged();

            _pulseOnNextSelect = true;
            RefreshAndSelectLatest(path);
        }

        private void EditorItemDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not EditorItem clickedItem)
            {
                e.Handled = true;
                return;
            }

            var selectedItems = GetSelectedItems();
            // Deleting several items needs more than one selected item, and the clicked item must
            // be one of them. Otherwise only the clicked item is deleted.
            bool deletingMultiple = selectedItems.Count > 1 && selectedItems.Contains(clickedItem);

            // Deleting takes two clicks. The first click arms the confirmation, and the second
            // click within 3 seconds deletes.
            if (!clickedItem.IsConfirmingDelete)
            {
                clickedItem.IsConfirmingDelete = true;

                if (deletingMultiple)
                {
                    foreach (var selected in selectedItems) selected.IsConfirmingDelete = true;
                }

                // Each arming click starts its own timer. Any one of them that fires clears the
                // confirmation on every item.
                var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                resetTimer.Tick += (_, _) =>
                {
                    foreach (var i in items) i.IsConfirmingDelete = false;
                    resetTimer.Stop();
                };
                resetTimer.Start();
                return;
            }
            else
            {
                var targetsToDelete = deletingMultiple ? selectedItems : new List<EditorItem> { clickedItem };
                foreach (var target in targetsToDelete) target.IsConfirmingDelete = false;

                // Kill the debounce BEFORE unlocking the file.
                if (currentItem != null && targetsToDelete.Contains(currentItem))
                {
                    // The pending autosave is stopped before the note is trashed, so it cannot
                    // fire against the trashed path.
                    saveTimer.Stop();
                    currentItem = null;
                    CloudSyncService.CurrentOpenNote = null;
                }

                try
                {
                    foreach (var target in targetsToDelete)
                    {
                        // Stale autosaves must not write straight back into the
                        // note we just trashed.
                        _deletedNotePaths.Add(target.TranscriptPath);

                        // For remote notes the content is trashed first, then the note is deleted
                        // through the sync service.
                        if (target.IsRemote)
                        {
                            // Keep the dead note's content in the trash before
                            // it is deleted remotely.
                            if (CloudSyncService.TryGetRemoteContent(target.OriginComputerId, target.NoteKey, out var delContent, out var delEnc))
                                NoteTrash.TrashContent(target.NoteKey, delContent, delEnc);

                            // Someone else's note: delete it through the sync service.
                            CloudSyncService.DeleteRemoteNote(target.OriginComputerId, target.NoteKey);
                            NoteLocations.Forget(ItemKey(target));
                        }
                        else if (NoteTrash.TrashNote(target.TranscriptPath))
                        {
                            // Our own note, moved to the trash. Tell the sync
                            // service, and drop its remembered location.
                            CloudSyncService.NotifyOwnDeleted(target.NoteKey);
                            NoteLocations.Forget(ItemKey(target));
                        }
                        else
                        {
                            // The file may still be there underneath (a failed
                            // move also lands here).
                            _deletedNotePaths.Remove(target.TranscriptPath);
                        }
                    }
                    CloudSyncService.NotifyLocalChanged();
                    NoteLocations.Flush();

                    // If the open note was deleted, currentItem is already null here. nextPath is
                    // then null, and the refresh falls back to the last opened note or the first
                    // one.
                    string? nextPath = targetsToDelete.Contains(currentItem) ? null : currentItem?.TranscriptPath;
                    RefreshAndSelectLatest(nextPath);
                }
                catch
                {
                    // Ignore delete errors
                }
            }
            e.Handled = true;
        }

        private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
        {
            // The sidebar collapses when it is visible and expands when it is not.
            bool collapsed = LeftSidebar.Visibility == Visibility.Visible;
            SetSidebarCollapsed(collapsed);
            ConfigManager.IsLeftTabMinimized = collapsed;
            ConfigManager.Save();
        }

        private void SetSidebarCollapsed(bool collapsed)
        {
            LeftSidebar.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            // A collapsed sidebar takes no width at all.
            LeftSidebarColumn.Width = new GridLength(collapsed ? 0 : SidebarWidth);
            // When collapsed, the toolbar spans the full editor column from
            // x=0 and would overlap the expand (») button. Keep it a little
            // clear of it then; restore the tight gap when the sidebar is back.
            EditorToolbar.Margin = new Thickness(collapsed ? 52 : 14, 0, 0, 0);
            SidebarToggleGlyph.Text = collapsed ? "»" : "☰";
            SidebarToggleBtn.ToolTip = collapsed ? "Show the list" : "Hide the list";
        }

        #endregion

        #region Core Logic & Selection

        private void SelectItem(EditorItem item, bool keepOthers = false)
        {
            // Drop out of rename before leaving — otherwise the TextBox sitting on
            // this row follows whatever is rendered here next, and shows the old
            // name in it.
            CommitRename(cancel: false);
            // Any armed delete confirmation and the current caret position are settled before the
            // note changes.
            CancelDeleteConfirm();
            RememberLocation();
            // The position restore is tied to one selection; a switch away and
            // back must not replay the old note's position.
            unchecked { _selectGen++; }
            // Save the previous note before switching.
            if (currentItem != null && (saveTimer.IsEnabled || saveQueued))
            {
                saveTimer.Stop();
                saveQueued = false;
                EditorItem? previousItem = null;
                byte[]? rtfData = null;
                try
                {
                    previousItem = ResolveSaveTarget(currentItem, "switching notes");

                    // The bytes are captured now, while the editor still holds the previous note.
                    rtfData = GetRtfBytes();
                    if (previousItem != null)
                    {
                        if (isSaving)
                        {
                            // A save is still running: putting this one's bytes
                            // to disk underneath it races, so queue them.
                            _pendingWrites.Enqueue((previousItem, previousItem.TranscriptPath, rtfData, GetPlainText()));
                        }
                        else if (previousItem.IsRemote)
                        {
                            // Someone else's note: write it back directly.
                            AtomicWriteAllBytes(previousItem.TranscriptPath, rtfData);
                            // Remote notes are written straight to their file, with no cache step.
                            CloudSyncService.NotifyRemoteEdited(previousItem.OriginComputerId, previousItem.NoteKey);
                        }
                        else
                        {
                            // Our own note: write it to cache, and flush it to
                            // the live file in the background.
                            Directory.CreateDirectory(CacheDir);
                            string cachePath = Path.Combine(CacheDir, System.IO.Path.GetFileName(previousItem.TranscriptPath));
                            // The cache copy is named by file name only and is what SelectItem
                            // reads back, as long as it is newer than the note file.
                            File.WriteAllBytes(cachePath, rtfData);
                            BackgroundFlushAsync(cachePath, previousItem.TranscriptPath);
                            CloudSyncService.NotifyLocalChanged();
                        }
                    }
                }
                catch
                {
                    // A write that failed is queued for the save timer, which retries it, falls
                    // back to the cache and shows any error, so the edits are not lost.
                    if (previousItem != null && rtfData != null)
                    {
                        _pendingWrites.Enqueue((previousItem, previousItem.TranscriptPath, rtfData, GetPlainText()));
                        saveTimer.Start();
                    }
                }
            }

            // Ctrl-select keeps the other selected items. A plain select clears them.
            if (!keepOthers)
            {
                foreach (var i in items)
                    if (i.IsSelected && i != item) i.IsSelected = false;
            }

            currentItem = item;
            currentItem.IsSelected = true;
            _lastStyleParagraph = null;

            if (item.IsRemote)
                CloudSyncService.EnsureCached(item.OriginComputerId, item.NoteKey);

            // Tell the sync service which note is open, while we still know
            // which item we're opening.
            CloudSyncService.CurrentOpenNote = (item.OriginComputerId, item.NoteKey);

            // Loading the document raises TextChanged, and this flag stops that from queueing a
            // save. It is cleared at Render priority, after those events have run.
            isInternalChange = true;
            try
            {
                _locationReady = false;
                _rootDocOwner = null;
                // Read the cache copy only while it is newer than the note file
                // itself.
                string cachePath = Path.Combine(CacheDir, Path.GetFileName(item.TranscriptPath));
                // The cache copy is used when it is newer than the note file, or when the note
                // file is missing.
                bool cacheIsCurrent = File.Exists(cachePath) &&
                    (!File.Exists(item.TranscriptPath) ||
                     File.GetLastWriteTime(cachePath) > File.GetLastWriteTime(item.TranscriptPath));
                string pathToRead = cacheIsCurrent ? cachePath : item.TranscriptPath;
                LoadIntoEditor(pathToRead, restore: NoteLocations.Get(ItemKey(item)));
                _rootDocOwner = ItemKey(item);
                NoteLocations.MarkOpened(ItemKey(item));
                NoteLocations.Flush();

                // The copy a write is checked against: the note as it was read.
                _openNoteContentHash = TryFileHash(item.TranscriptPath);

                // A newer cache copy is pushed to the note file in the background.
                if (cacheIsCurrent)
                    BackgroundFlushAsync(cachePath, item.TranscriptPath);

                SaveStatusText.Text = "Saved";
                SaveStatusText.Foreground = _savedDimBrush;
            }
            catch
            {
                // A note that cannot be read is not left selected, so nothing can be saved into
                // it.
                currentItem = null;
                CloudSyncService.CurrentOpenNote = null;
                ShowEmptyDocument("Error reading file.");
            }
            finally
            {
                Dispatcher.BeginInvoke(() => isInternalChange = false, DispatcherPriority.Render);
            }

            // The pulse flag is read once and cleared, so only the selection right after CreateNew
            // animates.
            bool animateNow = _pulseOnNextSelect;
            _pulseOnNextSelect = false;
            RevealItem(item, animateNow);

            // A list rebuild deferred while this note was mid-edit (OnCloudNotesChanged)
            // can apply now. A select still being negotiated for the previous note
            // must wait instead, or its own follow-up lookup would override this
            // one (the flag is still set at this point in RefreshAndSelectLatestAsync).
            if (_cloudRefreshPending && !_explicitSelectInProgress && !saveTimer.IsEnabled && !isSaving)
                Dispatcher.BeginInvoke(new Action(OnCloudNotesChanged), DispatcherPriority.Background);
        }

        #endregion

        #region Editing & UI Events

        private void EditorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The overlay refreshes even during internal changes. Only the save is skipped for
            // them.
            ScheduleOverlayRefresh();

            if (isInternalChange) return;

            QueueSave();
        }

        #endregion

        #region Saving & Text Extraction

        private async void SaveTimer_Tick(object? sender, EventArgs e)
        {
            // The timer is a one-shot debounce. It is stopped so it cannot tick again while this
            // save awaits.
            saveTimer.Stop();
            if (currentItem == null) return;

            // If save is in progress, mark that we need to save again, and exit
            if (isSaving)
            {
                saveQueued = true;
                return;
            }

            // This handler is async void and can run again at each await. isSaving makes a second
            // run only set saveQueued.
            isSaving = true;

            // Queued writes are older than anything in the editor, so they go
            // first; keep going while any are still waiting or another save was
            // requested meanwhile.
            do
            {
                string targetPath;
                byte[] dataToSave;
                EditorItem savingItem;
                string plainText;
                // A continue here jumps to the while condition, so the loop moves on to the next
                // queued write or ends.
                if (_pendingWrites.Count > 0)
                {
                    var pending = _pendingWrites.Dequeue();
                    savingItem = pending.item;
                    targetPath = pending.targetPath;
                    dataToSave = pending.rtf;
                    plainText = pending.plain;
                    // A queued write for a note trashed in the meantime would
                    // keep that file alive with content nobody can reach any more.
                    if (_deletedNotePaths.Contains(targetPath))
                        continue;
                }
                else
                {
                    // saveQueued is cleared before the editor is read. An edit made during the
                    // write sets it again, which forces another pass.
                    saveQueued = false;
                    if (currentItem == null) break;

                    // The editor holds the page on screen. If it is not this note's
                    // pages, writing it would overwrite the note with an unrelated
                    // document.
                    var resolved = ResolveSaveTarget(currentItem, "saving");
                    if (resolved == null)
                    {
                        // Never report "Saved" when we refused to touch the disk.
                        SaveStatusText.Text = "Not saved: the page on screen is not the selected note";
                        SaveStatusText.Foreground = _errorBrush;
                        break;
                    }
                    savingItem = resolved;
                    targetPath = savingItem.TranscriptPath;
                    // Deleted between this timer tick and now: writing here would
                    // resurrect the note.
                    if (_deletedNotePaths.Contains(targetPath))
                        break;

                    dataToSave = GetRtfBytes();
                    plainText = GetPlainText();
                }

                bool success = false;
                string errorMessage = "";

                await Task.Run(async () =>
                {
                    // Checked again here: the note can be trashed between the
                    // test above and this closure actually running.
                    if (_deletedNotePaths.Contains(targetPath)) { success = true; return; }

                    // Clear the system read-only lock.
                    try
                    {
                        var info = new FileInfo(targetPath);
                        if (info.Exists && info.IsReadOnly)
                            info.IsReadOnly = false;
                    }
                    catch { }

                    // Up to 5 attempts, each bounded to 5 s, with 200 ms between them, so about
                    // 25.8 s in the worst case before the cache fallback.
                    for (int attempt = 0; attempt < 5; attempt++)
                    {
                        // Re-check inside the closure: the note can be trashed
                        // while a write is mid-retry.
                        if (_deletedNotePaths.Contains(targetPath)) { success = true; break; }
                        try
                        {
                            var write = AtomicWriteAllBytesAsync(targetPath, dataToSave);
                            // A write that times out is not cancelled. It may still finish after a
                            // later attempt has started.
                            if (await Task.WhenAny(write, Task.Delay(5000)) != write)
                                throw new TimeoutException("Write timed out");
                            await write;
                            success = true;
                            // Own notes: drop the now-stale cache copy.
                            if (!savingItem.IsRemote)
                            {
                                try { File.Delete(Path.Combine(CacheDir, Path.GetFileName(targetPath))); } catch { }
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            errorMessage = ex.Message;
                            if (attempt < 4) await Task.Delay(200);
                        }
                    }

                    if (!success)
                    {
                        // Write to cache and retry once the file lock releases.
                        try
                        {
                            Directory.CreateDirectory(CacheDir);
                            string cachePath = Path.Combine(CacheDir, Path.GetFileName(targetPath));
                            await File.WriteAllBytesAsync(cachePath, dataToSave);
                            // The cache write counts as success, so the status shows "Saved" while
                            // the background flush retries onto the note file.
                            success = true;
                            BackgroundFlushAsync(cachePath, targetPath);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = ex.Message;
                        }
                    }
                });

                if (success)
                {
                    SaveStatusText.Text = "Saved";
                    SaveStatusText.Foreground = _savedBrush;

                    _saveDimTimer.Stop();
                    _saveDimTimer.Start();

                    // The preview keeps the first 200 characters and adds "..." when the text is
                    // longer. A 250-character note shows 200 characters followed by "...".
                    savingItem.TranscriptPreview = plainText.Length > ConfigManager.PreviewChars ? plainText.Substring(0, ConfigManager.PreviewChars) + "..." : plainText;

                    // The hash is updated only if this note is still the open one. Queued writes
                    // for other notes leave it alone.
                    if (currentItem?.TranscriptPath == targetPath)
                        _openNoteContentHash = HashBytes(dataToSave);

                    NotifyCloudSync(savingItem);
                }
                else if (!success)
                {
                    SaveStatusText.Text = "Error: " + errorMessage;
                    SaveStatusText.Foreground = _errorBrush;
                }
            }
            while (saveQueued || _pendingWrites.Count > 0);

            isSaving = false;

            // A list rebuild deferred until this save completed applies now.
            if (_cloudRefreshPending && !saveTimer.IsEnabled)
                Dispatcher.BeginInvoke(new Action(OnCloudNotesChanged), DispatcherPriority.Background);
        }

        // Retries writing a cached copy onto the note file until the write lands.
        private static async Task BackgroundFlushAsync(string cachePath, string targetPath)
        {
            // Bounded at ~2 minutes: a cache file that never flushes must not
            // keep retrying for the life of the process.
            for (int attempt = 0; attempt < 600; attempt++)
            {
                await Task.Delay(200);
                // A missing cache file means it was already flushed or removed, so there is
                // nothing left to do.
                if (!File.Exists(cachePath)) return;
                if (_deletedNotePaths.Contains(targetPath))
                {
                    try { File.Delete(cachePath); } catch { }
                    return;
                }
                try
                {
                    var info = new FileInfo(targetPath);
                    if (info.Exists && info.IsReadOnly)
                        info.IsReadOnly = false;
                }
                catch { }
                try
                {
                    byte[] data = await File.ReadAllBytesAsync(cachePath);
                    await AtomicWriteAllBytesAsync(targetPath, data);
                    // The cache copy is removed only after the atomic write has landed. If
                    // anything fails, the copy stays for the next attempt.
                    File.Delete(cachePath);
                }
                catch { continue; }
                break;
            }
        }

        #endregion

        #region Editor Caret (Custom Overlay)

        private void EditorTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateCaretPosition();
            UpdateStyleButtons();
            UpdateInlineStyleButtons();
            OnEditorSelectionChanged();
        }

        private void EditorTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            CustomCaret.Visibility = Visibility.Visible;
            UpdateCaretPosition();
        }

        private void EditorTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            CustomCaret.Visibility = Visibility.Collapsed;
        }

        private void UpdateCaretPosition()
        {
            if (!EditorTextBox.IsFocused) return;
            try
            {
                Rect caretRect = EditorTextBox.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
                if (!caretRect.IsEmpty)
                {
                    // The caret counts as in view while any part of it overlaps the editor's
                    // height.
                    bool isInView = caretRect.Bottom >= 0 && caretRect.Top <= EditorTextBox.ActualHeight;
                    if (isInView)
                    {
                        CustomCaret.Visibility = Visibility.Visible;
                        CustomCaret.Margin = new Thickness(caretRect.Left, caretRect.Top, 0, 0);
                        // The caret is drawn at least 22 units tall, even next to small text.
                        CustomCaret.Height = Math.Max(caretRect.Height, 22);
                        CustomCaret.Opacity = 1;
                    }
                    else
                    {
                        CustomCaret.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch { /* Ignore if layout is calculating */ }
        }

        private void OnEditorSelectionChanged()
        {
            UpdateCaretIndexIndicator();
            if (!_formatBarWanted) return;
            // A collapsed selection has nothing left to format.
            if (EditorTextBox.Selection.IsEmpty) HideSelectionToolbar();
            else PositionSelectionToolbar();
        }

        #endregion

        #region Floating Selection Toolbar

        // Shown after a mouse selection, just above it (below when there is no room); it follows
        // the selection on scroll and layout refreshes until hidden.
        private void ShowSelectionToolbar()
        {
            if (PageIsCovered || _renamingPill != null || EditorTextBox.Selection.IsEmpty) return;
            _formatBarWanted = true;
            PositionSelectionToolbar();
        }

        private void HideSelectionToolbar()
        {
            _formatBarWanted = false;
            SelectionToolbar.Visibility = Visibility.Collapsed;
        }

        private void PositionSelectionToolbar()
        {
            if (!_formatBarWanted) return;
            Rect rect;
            try { rect = EditorTextBox.Selection.Start.GetCharacterRect(LogicalDirection.Forward); }
            catch { return; }
            // A selection scrolled out of view hides the bar until it comes back.
            if (rect.IsEmpty || rect.Bottom < 0 || rect.Top > EditorTextBox.ActualHeight)
            {
                SelectionToolbar.Visibility = Visibility.Collapsed;
                return;
            }
            UpdateFloatingToolbarState();
            SelectionToolbar.Visibility = Visibility.Visible;
            SelectionToolbar.UpdateLayout();
            double top = rect.Top - SelectionToolbar.ActualHeight - 8;
            if (top < 0) top = rect.Bottom + 8;
            double left = Math.Clamp(rect.Left, 0, Math.Max(0, EditorTextBox.ActualWidth - SelectionToolbar.ActualWidth));
            SelectionToolbar.Margin = new Thickness(left, top, 0, 0);
        }

        private void UpdateFloatingToolbarState()
        {
            FloatBoldBtn.Foreground = IsInlineActive(TextElement.FontWeightProperty, FontWeights.Bold) ? _styleActiveBrush : FloatIdleBrush;
            FloatItalicBtn.Foreground = IsInlineActive(TextElement.FontStyleProperty, FontStyles.Italic) ? _styleActiveBrush : FloatIdleBrush;
            FloatUnderlineBtn.Foreground = IsUnderlineActive() ? _styleActiveBrush : FloatIdleBrush;
            FloatHighlightBtn.Foreground = IsSelectionHighlighted() ? _styleActiveBrush : FloatIdleBrush;
        }

        #endregion
    }
}
