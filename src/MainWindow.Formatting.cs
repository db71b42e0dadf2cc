/*
 * Implements the main window's note-editor formatting and saving helpers: paragraph styles (Title,
 * Heading, Body), inline toggles, highlight, clear-formatting, plain paste, Markdown copy, file
 * hashing and temp-file writes, and the offline status pill. A paragraph's style is not stored
 * anywhere; ApplyStyleToParagraph sets font sizes 56, 34 and 18, and GetParagraphStyle reads a
 * style back from size thresholds 36 and 22. Most editing commands wrap their changes in
 * BeginChange/EndChange, restore the user's selection, and finish with QueueSave, which restarts
 * saveTimer so rapid edits lead to one later save. Style and clear-formatting edits set
 * isInternalChange first and reset it at Background dispatcher priority, queuing the save at the
 * same moment.
 */
using System.Windows.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio.Wave;
using NHotkey;
using NHotkey.Wpf;
using System.Threading.Channels;
using System.Windows.Interop;
using Draw = System.Drawing;
using WinForms = System.Windows.Forms;


namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Items are matched by the (OriginComputerId, NoteKey) pair rather than by reference, so
        /// flags survive a rebuilt list. Every item's flag is rewritten, which clears any item
        /// missing from the set.
        /// </summary>
        void RebindOpenNote(HashSet<(string computerId, string noteKey)> selectedIds)
        {
            foreach (var item in items)
                item.IsSelected = selectedIds.Contains((item.OriginComputerId, item.NoteKey));

            // The open note is re-pointed to the equal-keyed instance now in items and forced
            // selected even if selectedIds lacks it; when no match exists currentItem is left as
            // it was.
            var open = currentItem;
            if (open == null) return;
            var match = items.FirstOrDefault(i =>
                i.OriginComputerId == open.OriginComputerId && i.NoteKey == open.NoteKey);
            if (match == null) return;
            currentItem = match;
            match.IsSelected = true;
        }

        /// <summary>
        /// Returns the SHA-256 hex of the file, or "" for a null/empty path, a missing file or any
        /// read error, so callers cannot tell those cases apart.
        /// </summary>
        static string TryFileHash(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                return HashBytes(File.ReadAllBytes(path));
            }
            catch { return ""; }
        }

        /// <summary>
        /// SHA-256 gives 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
        /// characters.
        /// </summary>
        static string HashBytes(byte[] bytes)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

        /// <summary>
        /// Writes the bytes to "&lt;path&gt;.savetmp" and only then moves that file over the
        /// target, so the target is replaced only once the full content has been written.
        /// </summary>
        static async Task AtomicWriteAllBytesAsync(string path, byte[] bytes)
        {
            var tmp = path + ".savetmp";
            try
            {
                await File.WriteAllBytesAsync(tmp, bytes);
                Utilities.MoveOverPreservingCreationTime(tmp, path);
            }
            catch
            {
                // Cleanup errors are swallowed so the rethrow below reports the original write or
                // move failure.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Synchronous counterpart of AtomicWriteAllBytesAsync with the same temp name and cleanup
        /// rules.
        /// </summary>
        static void AtomicWriteAllBytes(string path, byte[] bytes)
        {
            var tmp = path + ".savetmp";
            try
            {
                File.WriteAllBytes(tmp, bytes);
                Utilities.MoveOverPreservingCreationTime(tmp, path);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        void OnFallbackStateChanged()
        {
            // BeginInvoke queues the refresh on the window's dispatcher, so the pill's controls
            // are touched on the UI thread and the caller does not wait.
            Dispatcher.BeginInvoke(new Action(SyncLocalFallbackPill));
        }

        void SyncLocalFallbackPill()
        {
            // A cloud notice takes precedence over the local fallback state. Example: no notice,
            // fallback active, no Reason gives label "Offline", title "Transcribing offline" and
            // reason "Cloud transcription failed. Click to open Settings."
            var cloud = CloudNotice.Current();
            bool show = cloud != null || TranscriptionFallbackState.IsLocalFallbackActive;
            LocalFallbackPill.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;
            // With a notice present, the label text is chosen from CloudStatus.Problem, not from
            // the notice itself.
            LocalFallbackLabel.Text = cloud != null
                ? (CloudStatus.Problem == CloudProblem.NoCredits ? "No credits: offline" : "Key problem: offline")
                : "Offline";
            LocalFallbackTitle.Text = cloud?.Title ?? "Transcribing offline";
            LocalFallbackReason.Text = (cloud?.Detail
                ?? TranscriptionFallbackState.Reason
                ?? "Cloud transcription failed.") + " Click to open Settings.";
        }

        void LocalFallbackPill_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow().Show();
        }

        void EditorTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling moves the caret on screen, so its indicator is repositioned; extent or
            // viewport changes (content or window size) call for an overlay refresh instead.
            if (e.VerticalChange != 0 || e.HorizontalChange != 0)
            {
                UpdateCaretPosition();
                OnEditorScrolled();
            }
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                ScheduleOverlayRefresh();
        }

        string GetPlainText() => NoteBlocks.ToPlainText(_rootDoc).Trim();

        /// <summary>
        /// Documents containing pills are first expanded with BuildUnfolded so the saved RTF holds
        /// the unfolded content; otherwise _rootDoc is saved as is.
        /// </summary>
        byte[] GetRtfBytes()
            => NoteBlocks.SaveRtf(NoteBlocks.HasPills(_rootDoc) ? NoteBlocks.BuildUnfolded(_rootDoc, true) : _rootDoc);

        /// <summary>
        /// Does nothing while no note is open. Stop then Start restarts the timer, so each call
        /// pushes the save back; the status text changes immediately.
        /// </summary>
        void QueueSave()
        {
            if (currentItem == null) return;
            SaveStatusText.Text = "Saving...";
            SaveStatusText.Foreground = _savingBrush;
            saveTimer.Stop();
            saveTimer.Start();
        }

        /// <summary>
        /// Keeps the paragraph's current indent as the left margin. The font sizes here must stay
        /// on the correct sides of GetParagraphStyle's 36 and 22 thresholds or styles will be
        /// misread.
        /// </summary>
        public static void ApplyStyleToParagraph(Paragraph para, TextStyle style)
        {
            double ind = EditorIndent.IndentOf(para);
            switch (style)
            {
                case TextStyle.Title:
                    para.FontSize = 56;
                    para.FontWeight = FontWeights.Medium;
                    para.Foreground = Brushes.White;
                    para.Margin = new Thickness(ind, 0, 0, 20);
                    para.LineHeight = 60;
                    break;
                case TextStyle.Heading:
                    para.FontSize = 34;
                    para.FontWeight = FontWeights.Medium;
                    para.Foreground = Brushes.White;
                    para.Margin = new Thickness(ind, 24, 0, 8);
                    para.LineHeight = 40;
                    break;
                default:
                    para.FontSize = 18;
                    para.FontWeight = FontWeights.Light;
                    para.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    para.Margin = new Thickness(ind, 0, 0, 6);
                    para.LineHeight = 30;
                    break;
            }
            // Run-level sizes would override the paragraph size, so the same size is pushed down
            // to every run.
            double size = style == TextStyle.Title ? 56 : style == TextStyle.Heading ? 34 : 18;
            ClearInlineForegroundAndSetSize(para.Inlines, size);
        }

        /// <summary>
        /// Recurses through inlines: runs get the size, highlighted runs get
        /// TextHighlight.TextBrush, others lose their local foreground and inherit the paragraph's.
        /// A highlighted Span or Hyperlink passes hi down so nested runs keep highlight text
        /// colour; inline kinds other than Run, Hyperlink and Span are left untouched.
        /// </summary>
        static void ClearInlineForegroundAndSetSize(InlineCollection inlines, double fontSize,
                                                    bool highlighted = false)
        {
            foreach (var inline in inlines)
            {
                bool hi = highlighted
                          || TextHighlight.IsHighlight(((DependencyObject)inline)
                                .ReadLocalValue(TextElement.BackgroundProperty));
                if (inline is Run run)
                {
                    run.FontSize = fontSize;
                    if (hi) run.Foreground = TextHighlight.TextBrush;
                    else run.ClearValue(TextElement.ForegroundProperty);
                }
                else if (inline is Hyperlink link)
                {
                    DocLinks.ApplyLinkLook(link);
                    ClearInlineForegroundAndSetSize(link.Inlines, fontSize, hi);
                }
                else if (inline is Span span)
                {
                    span.ClearValue(TextElement.ForegroundProperty);
                    ClearInlineForegroundAndSetSize(span.Inlines, fontSize, hi);
                }
            }
        }

        /// <summary>
        /// Yields paragraphs depth-first in document order, descending into Sections and list items
        /// (nested lists by recursion); other block kinds are skipped. The iterator is lazy, so
        /// callers that also edit the document copy it with ToList.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Paragraph> EnumerateParagraphs(BlockCollection blocks)
        {
            foreach (Block block in blocks)
            {
                if (block is Paragraph p)
                {
                    yield return p;
                    continue;
                }
                if (block is Section section)
                {
                    foreach (Paragraph pp in EnumerateParagraphs(section.Blocks))
                        yield return pp;
                    continue;
                }
                if (block is List list)
                {
                    foreach (ListItem item in list.ListItems)
                        foreach (Paragraph pp in EnumerateParagraphs(item.Blocks))
                            yield return pp;
                }
            }
        }

        /// <summary>
        /// Takes the paragraph size, else the first Run with a positive size, else the editor's
        /// size. Example: 34 is &gt;= 22 gives Heading; 20 gives Body; 40 gives Title.
        /// </summary>
        TextStyle GetParagraphStyle(Paragraph? para)
        {
            if (para == null) return TextStyle.Body;
            double size = para.FontSize;
            if (double.IsNaN(size) || size <= 0)
            {
                foreach (var inline in para.Inlines)
                {
                    if (inline is Run run && !double.IsNaN(run.FontSize) && run.FontSize > 0)
                    {
                        size = run.FontSize;
                        break;
                    }
                }
            }
            if (double.IsNaN(size) || size <= 0) size = EditorTextBox.FontSize;
            if (size >= 36) return TextStyle.Title;
            if (size >= 22) return TextStyle.Heading;
            return TextStyle.Body;
        }

        void UpdateStyleButtons()
        {
            var para = EditorTextBox.CaretPosition?.Paragraph;
            // Skips work while the caret stays in the same paragraph; callers set
            // _lastStyleParagraph to null to force a refresh.
            if (ReferenceEquals(para, _lastStyleParagraph)) return;
            _lastStyleParagraph = para;
            var style = GetParagraphStyle(para);
            StyleTitleBtn.Foreground = style == TextStyle.Title ? _styleActiveBrush : _styleInactiveBrush;
            StyleHeadingBtn.Foreground = style == TextStyle.Heading ? _styleActiveBrush : _styleInactiveBrush;
            StyleBodyBtn.Foreground = style == TextStyle.Body ? _styleActiveBrush : _styleInactiveBrush;
        }

        void ApplyStyleToSelection(TextStyle style)
        {
            if (PageIsCovered) return;

            var sel = EditorTextBox.Selection;
            bool hadSelection = !sel.IsEmpty;
            // Endpoints are kept as TextPointers so the selection or caret can be put back after
            // the paragraphs are restyled.
            TextPointer? keepStart = hadSelection ? sel.Start : null;
            TextPointer? keepEnd = hadSelection ? sel.End : null;
            TextPointer? keepCaret = hadSelection ? null : EditorTextBox.CaretPosition;

            List<Paragraph> target = new();
            if (hadSelection)
            {
                // The scoped range excludes a paragraph the selection only touches at its very
                // start or end.
                var (sStart, sEnd) = ParagraphScopedSelection();
                // Overlap test: a paragraph counts when its content ends after sStart and starts
                // before sEnd.
                foreach (var p in EnumerateParagraphs(EditorTextBox.Document.Blocks).ToList())
                    if (p.ContentEnd.CompareTo(sStart) > 0 && p.ContentStart.CompareTo(sEnd) < 0)
                        target.Add(p);
                // If no paragraph overlapped, the paragraph holding the selection start is styled
                // instead.
                if (target.Count == 0 && sel.Start.Paragraph != null)
                    target.Add(sel.Start.Paragraph);
            }
            else if (keepCaret?.Paragraph != null)
            {
                target.Add(keepCaret.Paragraph);
            }
            if (target.Count == 0) return;

            isInternalChange = true;
            try
            {
                // BeginChange/EndChange group all paragraph updates into one change block, so they
                // undo as one step.
                EditorTextBox.BeginChange();
                try
                {
                    foreach (var p in target)
                        ApplyStyleToParagraph(p, style);
                }
                finally
                {
                    EditorTextBox.EndChange();
                }

                // Restoring can throw if the saved pointers are no longer usable; that failure is
                // ignored and the styling is kept.
                try
                {
                    if (keepStart != null && keepEnd != null)
                        EditorTextBox.Selection.Select(keepStart, keepEnd);
                    else if (keepCaret != null)
                        EditorTextBox.CaretPosition = keepCaret;
                }
                catch { }
            }
            finally
            {
                // The flag is cleared at Background priority, after queued higher-priority
                // dispatcher work has run, and the save is queued at the same time.
                Dispatcher.BeginInvoke(new Action(() => { isInternalChange = false; QueueSave(); }),
                                       System.Windows.Threading.DispatcherPriority.Background);
            }

            EditorTextBox.Focus();
            // Clearing the cached paragraph forces UpdateStyleButtons to recompute even though the
            // caret has not moved.
            _lastStyleParagraph = null;
            UpdateStyleButtons();
        }

        (TextPointer start, TextPointer end) ParagraphScopedSelection()
        {
            // Trims the selection to paragraph scope: an end at or before its paragraph's first
            // insertion position steps back one position, and a start at or after its paragraph's
            // last insertion position steps forward. A step is taken only if it does not cross the
            // other endpoint. An empty selection is returned unchanged, and on error whatever has
            // been adjusted so far is returned.
            var sel = EditorTextBox.Selection;
            TextPointer s = sel.Start;
            TextPointer e = sel.End;
            if (sel.IsEmpty) return (s, e);
            try
            {
                var endPara = e.Paragraph;
                if (endPara != null
                    && e.CompareTo(endPara.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) <= 0)
                {
                    var prev = e.GetNextInsertionPosition(LogicalDirection.Backward);
                    if (prev != null && prev.CompareTo(s) >= 0) e = prev;
                }
                var startPara = s.Paragraph;
                if (startPara != null
                    && s.CompareTo(startPara.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0)
                {
                    var next = s.GetNextInsertionPosition(LogicalDirection.Forward);
                    if (next != null && next.CompareTo(e) <= 0) s = next;
                }
            }
            catch { }
            return (s, e);
        }

        /// <summary>
        /// Each toolbar button routes through RunEditingCommand, which adds the covered-page guard,
        /// save and button refresh.
        /// </summary>
        void Bold_Click(object sender, RoutedEventArgs e) => RunEditingCommand(EditingCommands.ToggleBold);

        void Italic_Click(object sender, RoutedEventArgs e) => RunEditingCommand(EditingCommands.ToggleItalic);

        void Underline_Click(object sender, RoutedEventArgs e) => RunEditingCommand(EditingCommands.ToggleUnderline);

        void Indent_Click(object sender, RoutedEventArgs e) => RunEditingCommand(EditingCommands.IncreaseIndentation);

        void Outdent_Click(object sender, RoutedEventArgs e) => RunEditingCommand(EditingCommands.DecreaseIndentation);

        void Highlight_Click(object sender, RoutedEventArgs e) => ToggleHighlight();

        /// <summary>
        /// Relies on document order: the loop stops at the first paragraph starting at or after e.
        /// It scans CurrentPage.Blocks and falls back to the start paragraph when nothing overlaps.
        /// </summary>
        List<Paragraph> ParagraphsIn(TextPointer s, TextPointer e)
        {
            var list = new List<Paragraph>();
            foreach (var p in EnumerateParagraphs(CurrentPage.Blocks))
            {
                if (p.ContentStart.CompareTo(e) >= 0) break;
                if (p.ContentEnd.CompareTo(s) > 0) list.Add(p);
            }
            if (list.Count == 0 && s.Paragraph is Paragraph sp) list.Add(sp);
            return list;
        }

        /// <summary>
        /// False for an empty selection or any error, so menu ticks never throw.
        /// </summary>
        bool IsSelectionHighlighted()
        {
            try
            {
                if (EditorTextBox.Selection.IsEmpty) return false;
                var (s, e) = ParagraphScopedSelection();
                return TextHighlight.IsRangeHighlighted(ParagraphsIn(s, e), s, e);
            }
            catch { return false; }
        }

        /// <summary>
        /// Toggles: removes the highlight when the whole scoped range is highlighted and adds it
        /// otherwise. The user's raw selection, not the trimmed range, is restored afterwards.
        /// </summary>
        void ToggleHighlight()
        {
            if (PageIsCovered) return;
            var sel = EditorTextBox.Selection;
            if (sel.IsEmpty) return;
            var savedStart = sel.Start;
            var savedEnd = sel.End;
            var (start, end) = ParagraphScopedSelection();
            bool wasChanged = false;
            EditorTextBox.BeginChange();
            try
            {
                var paras = ParagraphsIn(start, end);
                if (paras.Count > 0)
                {
                    bool on = !TextHighlight.IsRangeHighlighted(paras, start, end);
                    wasChanged = TextHighlight.Apply(paras, start, end, on);
                }
            }
            catch { }
            finally
            {
                EditorTextBox.EndChange();
            }

            try { EditorTextBox.Selection.Select(savedStart, savedEnd); } catch { }
            EditorTextBox.Focus();
            // Save and toolbar refresh run only when TextHighlight.Apply reported a change.
            if (!wasChanged) return;
            QueueSave();
            UpdateFloatingToolbarState();
        }


        void IndentLines(bool outdent)
        {
            if (PageIsCovered) return;
            bool changed = false;
            // EditorIndent.Apply returns whether anything changed; an exception is treated as no
            // change.
            try { changed = EditorIndent.Apply(EditorTextBox, outdent); }
            catch (Exception) { }
            if (!changed) return;
            QueueSave();
            UpdateInlineStyleButtons();
            UpdateCaretPosition();
        }

        /// <summary>
        /// CanExecute is checked so a command unavailable at the caret is skipped; QueueSave still
        /// runs either way.
        /// </summary>
        void RunEditingCommand(System.Windows.Input.RoutedUICommand cmd)
        {
            if (PageIsCovered) return;
            EditorTextBox.Focus();
            try
            {
                if (cmd.CanExecute(null, EditorTextBox))
                    cmd.Execute(null, EditorTextBox);
            }
            catch { }
            QueueSave();
            UpdateInlineStyleButtons();
        }

        /// <summary>
        /// Clears inline formatting but keeps each paragraph's style and indent.
        /// </summary>
        void ClearFormatting_Click(object sender, RoutedEventArgs e)
        {
            if (PageIsCovered) return;
            var sel = EditorTextBox.Selection;
            if (sel.IsEmpty) return;

            var savedStart = sel.Start;
            var savedEnd = sel.End;

            var (start, end) = ParagraphScopedSelection();

            // Each affected paragraph's style and indent are recorded before the clear, because
            // ClearAllProperties also wipes paragraph size and margin.
            var affected = new List<(Paragraph para, TextStyle style)>();
            foreach (var p in EnumerateParagraphs(EditorTextBox.Document.Blocks).ToList())
            {
                // Paragraphs ending at or before start are skipped; the loop stops at the first
                // one starting at or after end, which relies on document order.
                if (p.ContentEnd.CompareTo(start) <= 0) continue;
                if (p.ContentStart.CompareTo(end) >= 0) break;
                affected.Add((p, GetParagraphStyle(p)));
            }

            isInternalChange = true;
            EditorTextBox.BeginChange();
            try
            {
                foreach (var (para, _) in affected)
                    TextHighlight.PushDown(para.Inlines, false);
                var indents = affected.Select(t => EditorIndent.IndentOf(t.para)).ToList();
                new TextRange(start, end).ClearAllProperties();
                for (int k = 0; k < affected.Count; k++)
                {
                    var (para, style) = affected[k];
                    // The indent is put back first because ApplyStyleToParagraph reads the margin
                    // through IndentOf to set the left edge.
                    if (indents[k] > 0) para.Margin = new Thickness(indents[k], 0, 0, 0);
                    ApplyStyleToParagraph(para, style);
                }
            }
            catch { }
            finally
            {
                EditorTextBox.EndChange();
                try { EditorTextBox.Selection.Select(savedStart, savedEnd); } catch { }
                Dispatcher.BeginInvoke(new Action(() => { isInternalChange = false; QueueSave(); }),
                                       System.Windows.Threading.DispatcherPriority.Background);
            }

            EditorTextBox.Focus();
            UpdateInlineStyleButtons();
        }

        void PastePlain_Click(object sender, RoutedEventArgs e)
        {
            if (PageIsCovered) return;
            string? text;
            // A clipboard read that throws aborts the paste; an empty or non-text clipboard does
            // nothing.
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch { return; }
            if (string.IsNullOrEmpty(text)) return;
            EditorTextBox.Focus();
            EditorTextBox.BeginChange();
            try
            {
                // Setting Selection.Text inserts the text without formatting and replaces any
                // selection; the caret moves to its end.
                EditorTextBox.Selection.Text = text;
                EditorTextBox.CaretPosition = EditorTextBox.Selection.End;
            }
            catch { }
            finally
            {
                EditorTextBox.EndChange();
            }
            // Runs after EndChange so line-break splitting and linkifying see the pasted text.
            SplitSoftLineBreaks();
            LinkifyCurrentPage();
            QueueSave();
        }

        void CopyAsMarkdown_Click(object sender, RoutedEventArgs e)
        {
            // Converts the whole editor document, not only the selection.
            TrySetClipboardText(MarkdownExporter.ToMarkdown(EditorTextBox.Document));
        }

        private static void TrySetClipboardText(string text)
        {
            // Retries up to five times with a 10 ms pause (at most about 50 ms on the UI thread);
            // if every attempt fails the copy is silently dropped.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try { Clipboard.SetDataObject(text, true); return; }
                catch { System.Threading.Thread.Sleep(10); }
            }
        }

        /// <summary>
        /// The whole body is caught because exceptions from an async void handler would otherwise
        /// reach the dispatcher; they are shown in a message box instead.
        /// </summary>
        private async void Feedback_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FrameworkElement? anchor = null;
                // When invoked from a context menu, the anchor is the element the menu was opened
                // on; otherwise it stays null.
                if (sender is MenuItem mi && mi.Parent is ContextMenu cm)
                    anchor = cm.PlacementTarget as FrameworkElement;

                // The mouse position is converted from window coordinates to screen coordinates
                // for placement.
                var clickScreen = PointToScreen(Mouse.GetPosition(this));

                await FenvoNor.HmFeedback.OpenAsync(this, anchor, clickScreen, null, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Feedback");
            }
        }

        void EditorContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Ticks are recomputed each time the menu opens, so they reflect the current
            // selection.
            MenuBold.Header = Ticked("Bold", IsInlineActive(TextElement.FontWeightProperty, FontWeights.Bold));
            MenuItalic.Header = Ticked("Italic", IsInlineActive(TextElement.FontStyleProperty, FontStyles.Italic));
            MenuUnderline.Header = Ticked("Underline", IsUnderlineActive());
            MenuHighlight.Header = Ticked("Highlight", IsSelectionHighlighted());
            MenuHighlight.IsEnabled = !EditorTextBox.Selection.IsEmpty;

            var style = GetParagraphStyle(EditorTextBox.CaretPosition?.Paragraph);
            MenuTitle.Header = Ticked("Title", style == TextStyle.Title);
            MenuHeading.Header = Ticked("Heading", style == TextStyle.Heading);
            MenuBody.Header = Ticked("Body", style == TextStyle.Body);

            // Make-block is enabled for any selection, or for a caret paragraph that contains
            // non-whitespace text.
            MenuMakeBlock.IsEnabled = !EditorTextBox.Selection.IsEmpty
                                      || EditorTextBox.CaretPosition?.Paragraph is { } p
                                         && NoteBlocks.TextOf(p).Trim().Length > 0;
        }

        /// <summary>
        /// Unticked labels are padded with spaces so they roughly line up with ticked ones.
        /// </summary>
        static string Ticked(string label, bool on) => on ? "✓  " + label : "     " + label;

        bool IsInlineActive(DependencyProperty prop, object activeValue)
        {
            try
            {
                var v = EditorTextBox.Selection.GetPropertyValue(prop);
                // TextRange.GetPropertyValue returns UnsetValue for a mixed selection, which
                // counts as inactive here.
                return v != DependencyProperty.UnsetValue && v != null && v.Equals(activeValue);
            }
            catch { return false; }
        }

        bool IsUnderlineActive()
        {
            try
            {
                // Any decoration in the collection counts as underline, so other decoration kinds
                // also light the button.
                if (EditorTextBox.Selection.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection c)
                    return c.Count > 0;
            }
            catch { }
            return false;
        }

        void UpdateInlineStyleButtons()
        {
            // Each button is lit when the whole selection has the property, using the same checks
            // as the context menu.
            BoldBtn.Foreground = IsInlineActive(TextElement.FontWeightProperty, FontWeights.Bold) ? _styleActiveBrush : _styleInactiveBrush;
            ItalicBtn.Foreground = IsInlineActive(TextElement.FontStyleProperty, FontStyles.Italic) ? _styleActiveBrush : _styleInactiveBrush;
            UnderlineBtn.Foreground = IsUnderlineActive() ? _styleActiveBrush : _styleInactiveBrush;
        }

        /// <summary>
        /// Each style button applies its style to the selected paragraphs, or to the caret's
        /// paragraph when nothing is selected.
        /// </summary>
        void StyleTitle_Click(object sender, RoutedEventArgs e) => ApplyStyleToSelection(TextStyle.Title);

        void StyleHeading_Click(object sender, RoutedEventArgs e) => ApplyStyleToSelection(TextStyle.Heading);

        void StyleBody_Click(object sender, RoutedEventArgs e) => ApplyStyleToSelection(TextStyle.Body);
    }
}
