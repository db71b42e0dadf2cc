/*
 * Handles keyboard and mouse input for the note editor and the notebook list. This covers editor
 * and window shortcuts, the Escape ladder, drag-to-select with edge autoscroll (including drags
 * that start in the left page padding), link clicks, linkifying typed URLs, text and Markdown
 * inserted from outside, list drag-reorder, and the row context menu. A selection drag is shared
 * state: mouse-down sets _selectionAnchor, _isDraggingToSelect and _selectingFromPadding,
 * mouse-move and the autoscroll tick read them, and mouse-up or StopAutoScroll clears them. A link
 * click works the same way, with _mouseDownLink set on the press and consumed on the release,
 * while the list's drag reads _dragCandidate and _dragStart and clears _dragCandidate once a drag
 * starts.
 */
using NHotkey;
using NHotkey.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Text.Json;
using System.Windows.Media.Effects;


namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs before the RichTextBox's own key handling, and the order of the checks matters.
        /// Block keys go first, and each shortcut that acts sets Handled and returns, so the
        /// RichTextBox never also applies the key.
        /// </summary>
        private void EditorTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            HideNotice();
            // Any real key other than Backspace or Delete disarms a pending delete confirmation.
            // Modifier keys are excluded, so pressing Shift or Ctrl alone leaves it armed.
            if (_deleteArmed && e.Key != Key.Back && e.Key != Key.Delete && !IsModifierKey(e.Key))
                CancelDeleteConfirm();

            // When HandleBlockKeys reports it consumed the key, none of the shortcuts below run.
            if (HandleBlockKeys(e, ctrl, shift)) return;

            if (e.Key == Key.Enter || e.Key == Key.Delete || e.Key == Key.Back)
                HideSelectionToolbar();

            // Queued at Input priority so it runs after the RichTextBox has inserted the space or
            // the paragraph break. This also fires for Ctrl+Space and Shift+Enter, which are
            // handled further down.
            if (e.Key == Key.Return || e.Key == Key.Space)
                Dispatcher.BeginInvoke(new Action(LinkifyCaretParagraph), DispatcherPriority.Input);

            // Tab indents and Shift+Tab outdents. Marking it handled keeps the RichTextBox from
            // applying its own Tab behaviour.
            if (e.Key == Key.Tab && !ctrl)
            {
                IndentLines(shift);
                e.Handled = true;
                return;
            }

            // Ctrl+Enter is left alone here and only reaches the heading check at the end.
            if (e.Key == Key.Return && !ctrl)
            {
                // Shift+Enter, or Enter with either end of the selection inside a hyperlink,
                // inserts a paragraph break through NoteBlocks instead of the editor's default
                // handling.
                if (shift || DocLinks.HyperlinkAt(EditorTextBox.Selection.Start) != null || DocLinks.HyperlinkAt(EditorTextBox.Selection.End) != null)
                {
                    // Deleting the selection and inserting the break form one undo unit. The
                    // finally block closes that unit even when the insert throws, and the
                    // exception itself is swallowed.
                    EditorTextBox.BeginChange();
                    try
                    {
                        if (!EditorTextBox.Selection.IsEmpty)
                            EditorTextBox.Selection.Text = "";
                        var fresh = NoteBlocks.SafeInsertParagraphBreak(EditorTextBox.CaretPosition);
                        // The caret moves only when the helper returned a position; otherwise it
                        // stays where it was.
                        if (fresh != null) EditorTextBox.CaretPosition = fresh;
                    }
                    catch { }
                    finally { EditorTextBox.EndChange(); }
                    e.Handled = true;
                    QueueSave();
                    return;
                }
            }
            
            if (ctrl && shift && e.Key == Key.V)
            {
                PastePlain_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (ctrl && shift && e.Key == Key.H)
            {
                ToggleHighlight();
                e.Handled = true;
                return;
            }

            // Ctrl+Space clears formatting; the linkify pass queued above still runs afterwards.
            if (ctrl && e.Key == Key.Space)
            {
                ClearFormatting_Click(sender, e);
                e.Handled = true;
                return;
            }

            // A plain Enter falls through to the RichTextBox, which can carry a Title or Heading
            // style into the new paragraph. The queued check resets that paragraph to Body only
            // when it is a different, blank paragraph, so splitting a heading in the middle keeps
            // the text after the split as a heading.
            if (e.Key == Key.Return)
            {
                var currentPara = EditorTextBox.CaretPosition?.Paragraph;
                if (currentPara != null)
                {
                    var style = GetParagraphStyle(currentPara);
                    if (style == TextStyle.Title || style == TextStyle.Heading)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var newPara = EditorTextBox.CaretPosition?.Paragraph;
                            bool newEmpty = newPara != null && string.IsNullOrWhiteSpace(
                                new TextRange(newPara.ContentStart, newPara.ContentEnd).Text);
                            if (newPara != null && newPara != currentPara && newEmpty)
                            {
                                // The flag is not cleared straight after the restyle but in a
                                // later Render-priority callback. That keeps it true while work
                                // queued at higher priority runs, and the same callback then
                                // queues the save.
                                isInternalChange = true;
                                ApplyStyleToParagraph(newPara, TextStyle.Body);
                                Dispatcher.BeginInvoke(new Action(() => { isInternalChange = false; QueueSave(); }), DispatcherPriority.Render);
                            }
                        }), DispatcherPriority.Input
                    );
                    }
                }
            }
        }

        /// <summary>Losing focus to another window hides the notebook instantly, with no animation.</summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Committing rather than cancelling keeps a rename's typed text when the window loses
            // focus.
            CommitRename(cancel: false);
            HideSelectionToolbar();
            HideIndexChip();
            HideNotice();
            CloseBlocksPanel();
            Hide();
        }

        /// <summary>
        /// Window-wide shortcuts. As a tunnelling Preview event this reaches the window before the
        /// editor's own handler.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var mods = Keyboard.Modifiers;
            bool ctrl = mods.HasFlag(ModifierKeys.Control);
            bool shift = mods.HasFlag(ModifierKeys.Shift);
            bool alt = mods.HasFlag(ModifierKeys.Alt);

            // While Alt is held WPF reports Key.System and puts the real key in SystemKey. Reading
            // it is what lets Alt+Left be recognised.
            var key = (e.Key == Key.System) ? e.SystemKey : e.Key;

            if (ctrl && shift && !alt && key == Key.B)
            {
                ToggleBlocksPanel();
                e.Handled = true;
                return;
            }

            if (ctrl && !alt && key == Key.F)
            {
                OpenSearch();
                e.Handled = true;
                return;
            }

            if (key == Key.F3)
            {
                // F3 opens search when it is closed, otherwise it steps to the next match;
                // Shift+F3 steps back.
                if (!IsSearchOpen) OpenSearch(); else StepMatch(shift ? -1 : 1);
                e.Handled = true;
                return;
            }

            if (alt && key == Key.Left && InSubPage && !IsBlocksPanelOpen)
            {
                NavigateUp(); e.Handled = true; return;
            }

            // Each Escape press undoes only the topmost layer, in this order: blocks panel,
            // rename, delete confirm, crumb title, search, toolbar, pill selection, sub-page. Only
            // when none of these is open does it hide the window, and the key is always marked
            // handled.
            if (key == Key.Escape)
            {
                e.Handled = true;
                if (IsBlocksPanelOpen) { CloseBlocksPanel(focusEditor: true); return; }
                if (_renamingPill != null) { CommitRename(cancel: true); EditorTextBox.Focus(); return; }
                if (_deleteArmed) { CancelDeleteConfirm(); return; }
                if (CrumbTitleBox.IsKeyboardFocused) { EditorTextBox.Focus(); return; }
                if (IsSearchOpen) { CloseSearch(); return; }
                if (SelectionToolbar.Visibility == Visibility.Visible) { HideSelectionToolbar(); return; }
                if (SelectedPillInPage() != null) { SetSelectedPill(null); return; }
                if (InSubPage) { NavigateUp(); return; }
                Hide();
                return;
            }

            // Up and Down move through the note list only when focus is outside the editor, the
            // blocks panel and any text box. Inside those the arrows keep their usual text
            // meaning.
            bool typingZone = EditorTextBox.IsKeyboardFocusWithin
                || IsBlocksPanelOpen
                || Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase;
            if (!typingZone && currentItem != null && (key == Key.Up || key == Key.Down))
            {
                var items = FilesList.Items;
                int idx = items.IndexOf(currentItem);
                // A current item that is no longer in the list leaves the key unhandled.
                if (idx < 0) return;

                int target = (key == Key.Up ? idx - 1 : idx + 1);
                // Up on the first note gives target -1 and Down on the last gives Count. Either
                // way nothing happens and the key stays unhandled.
                if (target >= 0 && target < items.Count && items[target] is EditorItem next)
                {
                    SelectItem(next);
                    e.Handled = true;
                }
            }
        }

        private ScrollViewer? GetEditorScrollViewer()
        {
            // The ScrollViewer is looked up once and cached. A null result is not cached, so a
            // later call searches again.
            return _editorScrollViewer ??= FindVisualChild<ScrollViewer>(EditorTextBox);
        }

        private void StartAutoScroll()
        {
            // The timer and its Tick handler are created once, so repeated Start calls never stack
            // handlers.
            if (_autoScrollTimer == null)
            {
                _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
                _autoScrollTimer.Tick += AutoScroll_Tick;
            }
            _autoScrollTimer.Start();
        }

        private void StopAutoScroll()
        {
            _autoScrollTimer?.Stop();
            // Stopping also ends the drag, which makes the next tick or move see no selection in
            // progress.
            _isDraggingToSelect = false;
        }

        private void AutoScroll_Tick(object? sender, EventArgs e)
        {
            // The tick stops itself if the button was released without a mouse-up reaching the
            // editor.
            if (Mouse.LeftButton != MouseButtonState.Pressed || !_isDraggingToSelect) { StopAutoScroll(); return; }
            var sv = GetEditorScrollViewer();
            if (sv == null) return;

            Point pos = Mouse.GetPosition(sv);
            double viewH = sv.ViewportHeight;
            double scrollAmt = 0;

            // Within 60 px of either edge the view scrolls up to 15 px per 20 ms tick, scaled by
            // how deep the pointer is. For example, Y=30 gives -15×0.5 = -7.5, and Y=-20 gives a
            // factor of 1.33, clamped to 1, so -15. With viewH=500 and Y=480 the factor is
            // 1-20/60, so +10.
            if (pos.Y < 60) scrollAmt = -15 * Math.Max(0, Math.Min(1, 1 - pos.Y / 60));
            else if (pos.Y > viewH - 60) scrollAmt = 15 * Math.Max(0, Math.Min(1, 1 - (viewH - pos.Y) / 60));

            // In the middle band nothing scrolls and the selection is left to the normal mouse
            // handling.
            if (scrollAmt == 0) return;
            sv.ScrollToVerticalOffset(sv.VerticalOffset + scrollAmt);
            
            // The content moved under a still pointer, so the selection has to be extended to
            // whatever text is now beneath it.
            if (_selectionAnchor == null) return;

            Point mp = Mouse.GetPosition(EditorTextBox);
            // A drag that began in the padding pins X to the padding edge, so hit-testing lands on
            // text rather than returning null.
            Point p = (_selectingFromPadding && mp.X < EditorTextBox.Document.PagePadding.Left)
                ? new Point(EditorTextBox.Document.PagePadding.Left, mp.Y)
                : mp;

            // Clamping into the editor's bounds makes a pointer above or below the box resolve,
            // with snapToText, to the nearest text at that edge.
            p = new Point(
                Math.Max(0, Math.Min(EditorTextBox.ActualWidth, p.X)),
                Math.Max(0, Math.Min(EditorTextBox.ActualHeight, p.Y))
            );

            var ptr = EditorTextBox.GetPositionFromPoint(p, true);
            if (ptr != null) EditorTextBox.Selection.Select(_selectionAnchor, ptr);
        }

        private void EditorTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on the scrollbar return before anything else, so dragging it never commits a
            // rename or starts a selection.
            if (FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(e.OriginalSource as DependencyObject) != null) return;

            CommitRename(cancel: false);
            CancelDeleteConfirm();
            
            HideIndexChip();
            HideNotice();

            // The block buttons live in the reading column — a click on one is a button click, full stop.
            if (HandlePillMouseDown(e))
                return;

            // Any press that reaches here is not on a pill, so the pill selection is cleared.
            SetSelectedPill(null);

            HideSelectionToolbar();
            TrackLinkMouseDown(e);

            // A triple click selects the whole paragraph and is marked handled, which replaces the
            // editor's own triple-click selection.
            if (e.ClickCount == 3)
            {
                StopAutoScroll();
                var para = EditorTextBox.GetPositionFromPoint(e.GetPosition(EditorTextBox), true)?.Paragraph;
                if (para != null)
                {
                    // Capture the scroll position before we touch the selection.
                    var scv    = GetEditorScrollViewer();
                    // The offset is captured before selecting because selecting can bring the
                    // selection into view.
                    double offset = scv?.VerticalOffset ?? 0;

                    EditorTextBox.Selection.Select(para.ContentStart, para.ContentEnd);

                    // Restore the offset so selecting the paragraph does not move the page.
                    if (scv != null)
                        Dispatcher.BeginInvoke(new Action(() => scv.ScrollToVerticalOffset(offset)),
                                               DispatcherPriority.Render);
                }
                e.Handled = true;
                return;
            }

            // Only a single left press records an anchor for autoscroll to extend from.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
            {
                Point pos = e.GetPosition(EditorTextBox);

                // The padding isn't text — hit-testing there returns null and the original press went
                // nowhere. A drag from that band is a selection the user is watching, so it belongs
                // to the page exactly like a drag from a glyph does.
                if (pos.X < EditorTextBox.Document.PagePadding.Left)
                {
                    // The press is moved to the padding edge on the same row. Because the event is
                    // handled, the editor never sees it, so this code focuses the editor, places
                    // the caret, and captures the mouse so moves and the release outside the text
                    // still arrive.
                    Point inset = new Point(EditorTextBox.Document.PagePadding.Left, pos.Y);
                    var insetPtr = EditorTextBox.GetPositionFromPoint(inset, true);
                    if (insetPtr != null)
                    {
                        EditorTextBox.Focus();
                        _selectionAnchor = insetPtr;
                        EditorTextBox.Selection.Select(insetPtr, insetPtr);

                        _selectingFromPadding = true;
                        _isDraggingToSelect = true;
                        EditorTextBox.CaptureMouse();
                        StartAutoScroll();

                        e.Handled = true;
                        return;
                    }
                }
                else
                {
                    // Inside the text the press is not handled, so the RichTextBox selects as
                    // usual. The anchor is kept only so the autoscroll tick can extend from it.
                    var p = EditorTextBox.GetPositionFromPoint(pos, true);
                    if (p != null)
                    {
                        _selectionAnchor = p;
                        _isDraggingToSelect = true;
                        StartAutoScroll();
                    }
                }
            }
        }

        private void EditorTextBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Hover feedback is updated only while no button is held.
            if (e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed)
                UpdateEditorHover(e.GetPosition(EditorTextBox));

            // Drags begun in the padding bypassed the editor's own selection tracking, so each
            // move extends the selection here and is marked handled.
            if (_selectingFromPadding && e.LeftButton == MouseButtonState.Pressed)
            {
                Point pos = e.GetPosition(EditorTextBox);
                Point p = (pos.X < EditorTextBox.Document.PagePadding.Left)
                    ? new Point(EditorTextBox.Document.PagePadding.Left, pos.Y)
                    : pos;

                var ptr = EditorTextBox.GetPositionFromPoint(p, true);
                if (ptr != null && _selectionAnchor != null)
                    EditorTextBox.Selection.Select(_selectionAnchor, ptr);
                
                e.Handled = true;
            }
        }

        private void EditorTextBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Autoscroll stops on any button's release, and the capture taken for a padding drag
            // is released.
            StopAutoScroll();
            if (_selectingFromPadding)
            {
                _selectingFromPadding = false;
                EditorTextBox.ReleaseMouseCapture();
            }
            if (e.ChangedButton != MouseButton.Left) return;
            if (FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(e.OriginalSource as DependencyObject) != null) return;
            // A link click consumes the release. Otherwise the toolbar is shown once the final
            // selection has settled.
            if (TryOpenClickedLink(e)) return;

            Dispatcher.BeginInvoke(new Action(ShowSelectionToolbar),
                                   DispatcherPriority.Input);
        }

        // ── Links ────────────────────────────────────────────────────────────

        // A plain left click on a link opens it; the press is remembered so a drag that starts
        // on a link stays a selection.
        private void TrackLinkMouseDown(MouseButtonEventArgs e)
        {
            // Cleared on every press so a link from an earlier press can never open on a later
            // release.
            _mouseDownLink = null;
            if (e.ChangedButton != MouseButton.Left || e.ClickCount != 1) return;
            _mouseDownPoint = e.GetPosition(EditorTextBox);
            // With snapToText false the hit test returns null off text, so a press in blank space
            // is never matched to a nearby link.
            _mouseDownLink = DocLinks.HyperlinkAt(EditorTextBox.GetPositionFromPoint(_mouseDownPoint, false));
        }

        private bool TryOpenClickedLink(MouseButtonEventArgs e)
        {
            var link = _mouseDownLink;
            _mouseDownLink = null;
            // A non-empty selection means the gesture became a drag, so the link is not opened.
            if (link == null || !EditorTextBox.Selection.IsEmpty) return false;
            Point up = e.GetPosition(EditorTextBox);
            // Movement beyond the system drag distance on either axis also counts as a drag rather
            // than a click.
            if (Math.Abs(up.X - _mouseDownPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(up.Y - _mouseDownPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                return false;
            // Released over the same link it was pressed on.
            if (!ReferenceEquals(DocLinks.HyperlinkAt(EditorTextBox.GetPositionFromPoint(up, false)), link)) return false;
            // When opening fails this returns false, and mouse-up goes on to show the toolbar.
            return DocLinks.Open(link);
        }

        private bool LinkifyCurrentPage()
        {
            EditorTextBox.BeginChange();
            // Every paragraph on the page is linkified as one undo unit. A failure reads as false,
            // as though nothing was linkified.
            try { return DocLinks.Linkify(NoteBlocks.AllParagraphs(CurrentPage.Blocks)); }
            catch { return false; }
            finally { EditorTextBox.EndChange(); }
        }

        // After Space the URL just typed is in the caret's paragraph; after Enter it is in the one
        // before.
        private void LinkifyCaretParagraph()
        {
            var para = EditorTextBox.CaretPosition?.Paragraph;
            if (para == null) return;
            var paras = new List<Paragraph> { para };
            // The previous block is added only when it is a Paragraph, so a URL ending just before
            // a list or table is not checked.
            if (para.PreviousBlock is Paragraph before) paras.Add(before);
            EditorTextBox.BeginChange();
            try { DocLinks.Linkify(paras); }
            catch { }
            finally { EditorTextBox.EndChange(); }
        }

        // ── Target-app interop ───────────────────────────────────────────────

        public void EnableInactiveSelectionHighlight()
        {
            // Invoke marshals the call onto the UI thread and waits until it has run, so it can be
            // called from any thread.
            Dispatcher.Invoke(() => EditorTextBox.IsInactiveSelectionHighlightEnabled = true);
        }

        public void InsertTextAtCursor(string text)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                EditorTextBox.BeginChange();
                // The selection is replaced with the text plus a trailing space, which separates
                // it from whatever is typed next.
                EditorTextBox.Selection.Text = text + " ";
                EditorTextBox.EndChange();

                SplitSoftLineBreaks();

                EditorTextBox.Focus();
            }));
        }

        public void InsertMarkdownAtCursor(string markdown)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // This turns off the inactive-selection highlight that
                // EnableInactiveSelectionHighlight turns on.
                EditorTextBox.IsInactiveSelectionHighlightEnabled = false;

                var doc = EditorTextBox.Document;
                var curPara = EditorTextBox.CaretPosition?.Paragraph;
                var blocks = MarkdownParser.Parse(markdown);
                // Returning before BeginChange means an empty parse never leaves an unclosed
                // change block.
                if (blocks.Count == 0) return;

                // Insert where the cursor is, grouped by BeginChange/EndChange into one undo step.
                EditorTextBox.BeginChange();
                if (!EditorTextBox.Selection.IsEmpty)
                    EditorTextBox.Selection.Text = "";

                // Drop the caret's own paragraph afterwards when it was empty.
                bool replaceCurrentEmpty = curPara != null
                    && string.IsNullOrWhiteSpace(
                        new TextRange(curPara.ContentStart, curPara.ContentEnd).Text);

                // Blocks go after the document-level block holding the caret's paragraph (the
                // paragraph itself, or the list or table it sits in). When no paragraph holds the
                // caret, they go after the last block, and if the document has no blocks they are
                // added to it.
                Block? anchor = null;
                // The loop keeps the outermost block whose parent is the document. For a paragraph
                // inside a list item, the Paragraph and ListItem are passed over and the List
                // becomes the anchor.
                for (var el = curPara as FrameworkContentElement; el != null; el = el.Parent as FrameworkContentElement)
                    if (el is Block top && top.Parent == doc) anchor = top;
                anchor ??= doc.Blocks.LastBlock;
                foreach (var b in blocks)
                {
                    if (anchor != null) doc.Blocks.InsertAfter(anchor, b);
                    else doc.Blocks.Add(b);
                    // Each block is inserted after the one before it, which keeps the parsed
                    // order.
                    anchor = b;
                }

                // The empty paragraph is removed only when the document still has another block,
                // so the document never ends up with no blocks.
                if (replaceCurrentEmpty && curPara != null && doc.Blocks.Count > 1)
                    doc.Blocks.Remove(curPara);

                // The caret moves to the end of the inserted content only when the last block is a
                // paragraph; after a list or table it stays where it was.
                if (blocks[blocks.Count - 1] is Paragraph last)
                    EditorTextBox.CaretPosition = last.ContentEnd;
                EditorTextBox.EndChange();

                EditorTextBox.Focus();
            }));
        }

        // ── Notebook navigation ──────────────────────────────────────────────

        private void RevealItem(EditorItem item, bool pulse)
        {
            if (item == null) return;
            // Loaded priority lets the list finish layout so the row's container exists. A
            // virtualized row with no container just scrolls, without a pulse.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    FilesList.ScrollIntoView(item);
                    if (!pulse) return;
                    if (FilesList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement fe)
                        PulseContainer(fe);
                }
                catch { }
            }), DispatcherPriority.Loaded);
        }

        private static void PulseContainer(FrameworkElement container)
        {
            // The row's RenderTransform is replaced with a fresh scale centred on the row.
            var scale = new ScaleTransform(1d, 1d);
            container.RenderTransformOrigin = new Point(0.5, 0.5);
            container.RenderTransform = scale;

            // Over 430 ms the scale rises to 1.04 at 35% (about 150 ms) and settles back to 1. The
            // same timeline drives both axes so the row grows evenly.
            var grow = new DoubleAnimationUsingKeyFrames { Duration = new Duration(TimeSpan.FromMilliseconds(430)) };
            grow.KeyFrames.Add(new EasingDoubleKeyFrame(1d, KeyTime.FromPercent(0d)));
            grow.KeyFrames.Add(new EasingDoubleKeyFrame(1.04, KeyTime.FromPercent(0.35),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            grow.KeyFrames.Add(new EasingDoubleKeyFrame(1d, KeyTime.FromPercent(1d),
                new CubicEase { EasingMode = EasingMode.EaseInOut }));

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }

        private void FilesList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Releasing the button drops the candidate, so a later move cannot start a stale drag.
            if (e.LeftButton != MouseButtonState.Pressed) { _dragCandidate = null; return; }
            if (_dragCandidate == null) return;

            var p = e.GetPosition(FilesList);
            var dx = Math.Abs(p.X - _dragStart.X);
            var dy = Math.Abs(p.Y - _dragStart.Y);
            // The drag starts once movement on either axis reaches the system drag distance.
            if (dx < SystemParameters.MinimumHorizontalDragDistance &&
                dy < SystemParameters.MinimumVerticalDragDistance)
                return;

            var item = _dragCandidate;
            // The candidate is cleared before DoDragDrop, which runs until the drop ends, so one
            // gesture starts at most one drag.
            _dragCandidate = null;

            try
            {
                var data = new DataObject(NoteDragFormat, item);
                DragDrop.DoDragDrop(FilesList, data, DragDropEffects.Move);
            }
            catch { }
            finally
            {
                RemoveInsertionAdorner();
            }
        }

        private void FilesList_DragOver(object sender, DragEventArgs e)
        {
            // Only this app's note format is accepted, and any other data shows the no-drop
            // cursor.
            if (!e.Data.GetDataPresent(NoteDragFormat))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            var target = ResolveDropTarget(e.GetPosition(FilesList));
            // The marker shows above or below the hovered row, depending on which half of that row
            // the pointer is in.
            ShowInsertionAdorner(target.container, target.above);
        }

        private void FilesList_DragLeave(object sender, DragEventArgs e)
        {
            // DragLeave also fires when the pointer moves between child elements, so the marker is
            // removed only once the pointer is truly outside the list.
            var p = e.GetPosition(FilesList);
            if (p.X >= 0 && p.Y >= 0 &&
                p.X < FilesList.ActualWidth && p.Y < FilesList.ActualHeight)
                return;

            RemoveInsertionAdorner();
        }

        private void FilesList_Drop(object sender, DragEventArgs e)
        {
            RemoveInsertionAdorner();

            if (!e.Data.GetDataPresent(NoteDragFormat)) return;
            if (!(e.Data.GetData(NoteDragFormat) is EditorItem dragged)) return;

            var target = ResolveDropTarget(e.GetPosition(FilesList));
            if (!(target.container is ListBoxItem lbi)) return;
            if (!(lbi.DataContext is EditorItem targetItem) || targetItem == dragged) return;

            // The dragged note is removed first and the target index is read afterwards. For
            // example, with [A,B,C,D], dropping A on C's lower half gives dest 1+1=2 and
            // [B,C,A,D]. Dropping D on B's upper half gives dest 1 and [A,D,B,C].
            int from = items.IndexOf(dragged);
            if (from < 0) return;

            items.RemoveAt(from);
            int dest = items.IndexOf(targetItem);
            // If the target vanished, the dragged note goes back to its original index.
            if (dest < 0) { items.Insert(Math.Min(from, items.Count), dragged); return; }
            if (!target.above) dest += 1;

            items.Insert(Math.Min(dest, items.Count), dragged);

            // Persist the new order; the list already shows it.
            NoteOrder.SetSequence(items.Select(i => (i.OriginComputerId, i.NoteKey)));
            e.Handled = true;
            RevealItem(dragged, pulse: true);
        }

        private (UIElement? container, bool above) ResolveDropTarget(Point pointInList)
        {
            DependencyObject? hit = FilesList.InputHitTest(pointInList) as DependencyObject;
            // Over the gaps between rows the hit test finds no ListBoxItem, so the nearest visible
            // row is used instead.
            var lbi = (hit != null ? FindAncestor<ListBoxItem>(hit) : null) ?? NearestRealizedItem(pointInList.Y);
            if (lbi == null) return (null, false);

            var inItem = FilesList.TranslatePoint(pointInList, lbi);
            // The upper half of the row means insert above, and the lower half means insert below.
            bool above = inItem.Y < lbi.ActualHeight / 2d;
            return (lbi, above);
        }

        private ListBoxItem? NearestRealizedItem(double y)
        {
            ListBoxItem? best = null;
            double bestDist = double.MaxValue;

            for (int i = 0; i < FilesList.Items.Count; i++)
            {
                // Only realized, visible containers that lie at least partly inside the list's
                // height are considered.
                if (!(FilesList.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem lbi)) continue;
                if (!lbi.IsVisible) continue;

                double top;
                try { top = lbi.TranslatePoint(new Point(0, 0), FilesList).Y; }
                catch { continue; }

                double bottom = top + lbi.ActualHeight;
                if (bottom < 0 || top > FilesList.ActualHeight) continue;

                // The distance is 0 when y falls within the row. Because the comparison is strict,
                // the first row at an equal distance wins.
                double dist = y < top ? top - y : (y > bottom ? y - bottom : 0d);
                if (dist < bestDist) { bestDist = dist; best = lbi; }
            }
            return best;
        }

        private void ShowInsertionAdorner(UIElement? container, bool isAbove)
        {
            if (container == null) { RemoveInsertionAdorner(); return; }
            // Hovering the same row only flips the marker's side instead of rebuilding the
            // adorner.
            if (container == _insertionTarget && _insertionAdorner != null) { _insertionAdorner.SetIsAbove(isAbove); return; }

            RemoveInsertionAdorner();

            var layer = AdornerLayer.GetAdornerLayer(container);
            // Without an adorner layer no marker is shown and no fields are set.
            if (layer == null) return;

            _insertionAdorner = new InsertionAdorner(container, isAbove);
            _insertionTarget = container;
            layer.Add(_insertionAdorner);
        }

        private void RemoveInsertionAdorner()
        {
            if (_insertionAdorner == null) return;
            try
            {
                _insertionAdorner.Detach();
                if (_insertionTarget != null)
                    AdornerLayer.GetAdornerLayer(_insertionTarget)?.Remove(_insertionAdorner);
            }
            catch { }
            // The fields are cleared even when detaching or removing the adorner throws, so the
            // next drag starts fresh.
            _insertionAdorner = null;
            _insertionTarget  = null;
        }
        
        // NOTE ROW CONTEXT MENU
        // Every handler resolves its note from the data context of the control that raised it.

        private static EditorItem? MenuItemNote(object sender) =>
            ((sender as System.Windows.FrameworkElement)?.DataContext as EditorItem);

        private void NoteMenuOpen_Click(object sender, RoutedEventArgs e)
        {
            var note = MenuItemNote(sender);
            // The note is selected with the second argument false, unlike the list's own selection
            // calls.
            if (note != null) SelectItem(note, false);
        }

        private void NoteMenuHyperPin_Click(object sender, RoutedEventArgs e)
            => EditorItemHyperPin_Click(sender, e);

        private void NoteMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var note = MenuItemNote(sender);
            if (note == null) return;

            // The flag is set before handing over to the row's delete handler, so the menu path
            // reaches that handler with the note already confirming.
            note.IsConfirmingDelete = true;
            EditorItemDelete_Click(sender, e);
        }

        private void NoteMenuCopyText_Click(object sender, RoutedEventArgs e)
        {
            var note = MenuItemNote(sender);
            if (note == null) return;
            // A note whose document fails to load leaves the clipboard untouched.
            var doc = TryLoadDocument(note);
            if (doc == null) return;

            TrySetClipboardText(NoteBlocks.ToPlainText(doc).Trim());
        }

        private void NoteMenuCopyMarkdown_Click(object sender, RoutedEventArgs e)
        {
            var note = MenuItemNote(sender);
            if (note == null) return;
            var doc = TryLoadDocument(note);
            if (doc == null) return;

            // The whole document is converted with MarkdownExporter and, unlike plain text, is not
            // trimmed.
            TrySetClipboardText(MarkdownExporter.ToMarkdown(doc));
        }
    }
}
