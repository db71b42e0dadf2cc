using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NHotkey;
using NHotkey.Wpf;
using QRCoder;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        // Overlays (index lane, search marks, format bar) are refreshed shortly after
        // the last change instead of on every keystroke.
        private void ScheduleOverlayRefresh()
        {
            // The timer is created once and reused. Restarting it on every call postpones the
            // refresh until 220 ms after the last call.
            if (_overlayTimer == null)
            {
                _overlayTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(220) };
                _overlayTimer.Tick += (_, _) => { _overlayTimer.Stop(); RefreshOverlaysNow(); };
            }
            _overlayTimer.Stop();
            _overlayTimer.Start();
        }

        private void RefreshOverlaysNow()
        {
            _overlayTimer?.Stop();
            try
            {
                // Invariants are not re-established while the code itself is editing the page, so
                // the refresh cannot modify the document in the middle of a change.
                if (!isInternalChange) NoteBlocks.EnsurePageInvariants(CurrentPage);
                RebuildIndexLane();
                if (IsSearchOpen) RunPageSearch(true, false);
                UpdateMatchTicksMargin();
                if (_formatBarWanted) PositionSelectionToolbar();
            }
            catch { }
        }
        private void OnEditorScrolled()
        {
            try
            {
                UpdateCaretIndexIndicator();

                // The search layer is moved against the scroll offset, so its marks stay over the
                // text.
                if (IsSearchOpen) SearchLayerShift.Y = -(GetEditorScrollViewer()?.VerticalOffset ?? 0);
                if (_formatBarWanted) PositionSelectionToolbar();
                if (_renamingPill != null) CommitRename(false); // the pill itself scrolled away
                HideIndexChip();
            }
            catch { }
        }
        private void EditorTextBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleOverlayRefresh();
        }
        private static Brush FrozenBrush(byte r, byte g, byte b) => Frozen(Color.FromRgb(r, g, b));

        // Every paragraph, heading, and pill, top to bottom — descending through Sections and
        // list items but never into an expanded subpage, which is a level of its own.
        private static IEnumerable<object> LaneElements(BlockCollection blocks)
        {
            foreach (var block in blocks)
            {
                if (block is Paragraph p) { yield return p; continue; }
                if (block is BlockUIContainer pill && pill.Tag is SubPage) { yield return pill; continue; }
                if (block is Section sec) { foreach (var nested in LaneElements(sec.Blocks)) yield return nested; continue; }
                if (block is List list) foreach (ListItem li in list.ListItems) foreach (var nested in LaneElements(li.Blocks)) yield return nested;
            }
        }
        private int CountHeadings(FlowDocument doc)
        {
            int n = 0;
            foreach (Paragraph p in NoteBlocks.AllParagraphs(doc.Blocks))
                if (GetParagraphStyle(p) != TextStyle.Body && NoteBlocks.TextOf(p).Trim().Length > 0) n++;
            foreach (BlockUIContainer pill in NoteBlocks.EnumeratePills(doc.Blocks))
                if (NoteBlocks.IsPill(pill, out var sub)) n += CountHeadings(sub.Doc);
            return n;
        }
        private bool HandleBlockKeys(KeyEventArgs e, bool ctrl, bool shift)
        {
            // Ctrl+G — wrap a highlighted stretch of text in a subpage
            if (ctrl && !shift && e.Key == Key.G) { MakeBlockFromSelection(); e.Handled = true; return true; }

            // A highlighted run containing blocks confirms once before Backspace/Delete
            // removes them with its text; declining keeps everything.
            if ((e.Key == Key.Back || e.Key == Key.Delete) && !ctrl && !EditorTextBox.Selection.IsEmpty)
            {
                var touching = PillsTouchingSelection().ToList();
                if (touching.Count > 0)
                {
                    // When the user confirms, the key is not handled, so the editor's own delete
                    // removes the blocks together with the text.
                    if (!ConfirmBlockDelete(touching.Select(TitleOf).ToList())) { e.Handled = true; return true; }
                    return false;
                }
            }

            // A block chosen by the editor's own hit-test, or adjacent to the caret.
            var pill = SelectedPillInPage();
            // A remembered block only counts while the caret sits right after it. Otherwise the
            // remembered block is dropped.
            if (pill != null && !CaretIsRightAfter(pill)) { SetSelectedPill(null); pill = null; }

            if (pill != null)
            {
                switch (e.Key)
                {
                    case Key.Enter when !ctrl && !shift:
                        OpenPill(pill);
                        e.Handled = true;
                        return true;
                    case Key.F2:                       // rename
                        StartRename(pill);
                        e.Handled = true;
                        return true;
                    case Key.Back:
                    case Key.Delete:
                        if (ConfirmBlockDelete(new[] { TitleOf(pill) })) DeletePill(pill);
                        e.Handled = true;
                        return true;
                    // A modifier pressed alone keeps the block selected for the chord that follows.
                    case Key.LeftShift: case Key.RightShift: case Key.LeftCtrl: case Key.RightCtrl:
                    case Key.LeftAlt: case Key.RightAlt: case Key.System:
                        // Not handled, so the key reaches the editor, and the block stays
                        // selected.
                        return false;
                    case Key.C when ctrl && !shift:
                        CopyBlocksToClipboard(new[] { pill });
                        e.Handled = true;
                        return true;
                    case Key.X when ctrl && !shift:
                        if (CopyBlocksToClipboard(new[] { pill })) DeletePill(pill);
                        e.Handled = true;
                        return true;
                    default:
                        // any other key deselects the block and goes on to the text
                        SetSelectedPill(null);
                        break;
                }
            }

            // The keys below act on a block next to a collapsed caret: Backspace at the
            // start of a paragraph after a block, or Delete at the end of one before it.
            if (!EditorTextBox.Selection.IsEmpty || ctrl) return false;
            var p = EditorTextBox.CaretPosition;
            var para = p?.Paragraph;
            // only a top-level paragraph of the page is handled here
            if (para == null || para.Parent is not FlowDocument) return false;

            // Backspace with the caret at the start, right after a block, selects that
            // block and asks to delete it; an empty paragraph there is removed first.
            if (e.Key == Key.Back && IsAtParagraphStart(p!, para))
            {
                var prev = para.PreviousBlock as BlockUIContainer;
                if (prev != null && NoteBlocks.IsPill(prev, out var sub))
                {
                    // An empty line between the block and a following block is removed first, so
                    // the caret lands directly after the block. The page's only last line is kept.
                    if (NoteBlocks.TextOf(para).Length == 0 && para.NextBlock != null)
                    {
                        EditorTextBox.BeginChange();
                        try { NoteBlocks.ParentBlocks(para)?.Remove(para); } finally { EditorTextBox.EndChange(); }
                        PlaceCaretAfter(prev);
                    }
                    SetSelectedPill(prev);
                    // A confirmed prompt deletes the block; otherwise it stays selected.
                    if (ConfirmBlockDelete(new[] { TitleOf(prev) })) DeletePill(prev);
                    e.Handled = true;
                    return true;
                }
            }
            // Delete with the caret at the end, right before a block, does the same for it.
            if (e.Key == Key.Delete && IsAtParagraphEnd(p!, para))
            {
                var next = para.NextBlock as BlockUIContainer;
                if (next != null && NoteBlocks.IsPill(next, out var sub))
                {
                    // An empty line is removed only when a block precedes it, so the paragraph at
                    // the start of the page always remains.
                    if (NoteBlocks.TextOf(para).Length == 0 && para.PreviousBlock != null)
                    {
                        EditorTextBox.BeginChange();
                        try { NoteBlocks.ParentBlocks(para)?.Remove(para); } finally { EditorTextBox.EndChange(); }
                    }
                    PlaceCaretAfter(next);
                    SetSelectedPill(next);
                    if (ConfirmBlockDelete(new[] { TitleOf(next) })) DeletePill(next);
                    e.Handled = true;
                    return true;
                }
            }
            return false;
        }
        private void EditorTextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Copy and Cut cross blocks and formatting.
            if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
            {
                bool cut = e.Command == ApplicationCommands.Cut;
                var selPill = SelectedPillInPage();
                if (selPill != null && EditorTextBox.Selection.IsEmpty)
                {
                    // a block chosen whole — window menu, or the editor's own hit-test
                    if (CopyBlocksToClipboard(new[] { selPill }) && cut) DeletePill(selPill);
                    e.Handled = true;
                }
                else if (!EditorTextBox.Selection.IsEmpty && SelectionTouchesPill())
                {
                    var r = EditorTextBox.Selection;
                    TextPointer s = r.Start, en = r.End;
                    bool copied = SetBlocksClipboard(BuildFragment(s, en));
                    if (cut && copied) RemoveFragment(s, en);
                    e.Handled = true;
                }
            }
            else if (e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo)
            {
                // Undo/redo may bring blocks back or take them away; once it has run,
                // refresh every block's view and the overlays.
                SetSelectedPill(null);
                // Background priority lets the undo finish rebuilding the document before the
                // views are refreshed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var item in NoteBlocks.EnumeratePills(CurrentPage.Blocks))
                        (item.Child as PillView)?.Refresh();
                    ScheduleOverlayRefresh();
                }), DispatcherPriority.Background);
            }
        }

        // A drag whose selection carries a block along is cancelled.
        private void OnEditorCopying(object sender, DataObjectCopyingEventArgs e)
        {
            // Only drags are cancelled. Clipboard copies that touch blocks are taken over in
            // PreviewExecuted instead.
            if (e.IsDragDrop && SelectionTouchesPill()) e.CancelCommand();
        }

        private bool SelectionTouchesPill() => PillsTouchingSelection().Any();

        private static bool IsBetween(TextElement el, TextPointer s, TextPointer e)
            => el.ElementStart.CompareTo(s) >= 0 && el.ElementEnd.CompareTo(e) <= 0;

        // One block is copied complete, as it appears: its nested page unfolded.
        // Several blocks paste as several blocks.
        private bool CopyBlocksToClipboard(IEnumerable<BlockUIContainer> pills)
        {
            var frag = NoteBlocks.CreatePageDocument();      // FlowDocument
            foreach (var pill in pills)
                foreach (var b in NoteBlocks.CloneBlock(pill, keepFolds: false, unfoldPages: true))
                    frag.Blocks.Add(b);
            return SetBlocksClipboard(frag);
        }

        // `frag` is a fresh document of already-cloned blocks; it becomes the lossless
        // payload and the single owner of all its blocks.
        private static bool SetBlocksClipboard(FlowDocument frag)
        {
            try
            {
                // Two RTF renderings are produced. The private format keeps fold markers so a
                // paste here restores them. The plain RTF flattens them for other applications.
                var payload = Encoding.Latin1.GetString(NoteBlocks.SaveRtf(NoteBlocks.BuildUnfolded(frag, keepFolds: true)));
                var fallback = Encoding.Latin1.GetString(NoteBlocks.SaveRtf(NoteBlocks.BuildUnfolded(frag, keepFolds: false)));
                var plain = NoteBlocks.ToPlainText(frag).TrimEnd();
                var d = new DataObject();
                d.SetData("BasicTranscription.Blocks", payload);
                d.SetData(DataFormats.Rtf, fallback);
                d.SetData(DataFormats.UnicodeText, plain);
                d.SetData(DataFormats.Text, plain);
                // clipboard access is volatile: retry briefly before giving up
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    // The second argument true keeps the data on the clipboard after this process
                    // exits.
                    try { Clipboard.SetDataObject(d, true); return true; }
                    catch { Thread.Sleep(10); }
                }
                return false;
            }
            catch { return false; }
        }

        // The blocks a selection covers: [block, keepStart, keepEnd] — for a whole block
        // the LIVE block and (-1,-1); for the first/last paragraphs the live paragraph
        // with the text slice to keep. Nothing returned here is placed in any document;
        // callers decide whether it becomes a clipboard fragment, is copied, or is removed.
        private List<(Block block, int keepStart, int keepEnd)> FragmentParts(TextPointer s, TextPointer e)
        {
            var parts = new List<(Block, int, int)>();
            var doc = CurrentPage;
            // Each end is resolved towards the inside of the selection, so a pointer between
            // blocks picks the block that is actually covered.
            var first = TopLevelBlock(s, doc, LogicalDirection.Forward);
            var last = TopLevelBlock(e, doc, LogicalDirection.Backward);
            // An end outside this page, for example inside an expanded subpage, yields no parts.
            // Copy and removal then do nothing.
            if (first == null || last == null) return parts;
            for (Block? b = first; b != null; b = b.NextBlock)
            {
                bool isFirst = ReferenceEquals(b, first), isLast = ReferenceEquals(b, last);
                if (b is Paragraph para && (isFirst || isLast))
                {
                    int len = NoteBlocks.TextOf(para).Length;
                    // Example: with text "hello world" and the selection starting before "world",
                    // from = 6. The end offset is clamped to at least from, so to is never less
                    // than from.
                    int from = isFirst ? Math.Clamp(NoteBlocks.TextOffsetOf(para, s), 0, len) : 0;
                    int to = isLast ? Math.Clamp(NoteBlocks.TextOffsetOf(para, e), from, len) : len;
                    parts.Add((para, from, to));
                }
                else parts.Add((b, -1, -1));
                // Iteration stops at the last block. A block that lies wholly inside the range
                // gets (-1,-1).
                if (isLast) break;
            }
            return parts;
        }

        // A detached copy of the selected parts: whole blocks cloned, the first/last
        // paragraphs trimmed to the selected slice.
        private FlowDocument BuildFragment(TextPointer s, TextPointer e)
        {
            var frag = NoteBlocks.CreatePageDocument();
            foreach (var (block, from, to) in FragmentParts(s, e))
            {
                if (from < 0) { foreach (var nb in NoteBlocks.CloneBlock(block, keepFolds: false, unfoldPages: true)) frag.Blocks.Add(nb); continue; }
                // A paragraph clones to a single block, so only the first entry is taken. It is
                // trimmed to the selected slice in the steps below.
                var clone = (Paragraph)NoteBlocks.CloneBlock(block, keepFolds: false, unfoldPages: true)[0];
                frag.Blocks.Add(clone);
                try
                {
                    var tailStart = NoteBlocks.PointerAtTextOffset(clone, to);
                    // The tail is cut before the head so that the offset of "to" still counts from
                    // the untrimmed start of the paragraph.
                    if (tailStart != null) new TextRange(tailStart, clone.ContentEnd).Text = "";
                    if (from > 0) { var headEnd = NoteBlocks.PointerAtTextOffset(clone, from); if (headEnd != null) new TextRange(clone.ContentStart, headEnd).Text = ""; }
                }
                catch { }
            }
            return frag;
        }

        // ---- Ctrl+X of (part of) a block ----------------------------------------
        // Block-only removal: collect the same clipboard parts as Copy, then mutate once.
        private void RemoveFragment(TextPointer s, TextPointer e)
        {
            var parts = FragmentParts(s, e);
            if (parts.Count == 0) return;

            Paragraph? survivor = null;
            int survivorAt = 0;
            EditorTextBox.BeginChange();
            try
            {
                foreach (var (block, from, to) in parts)
                {
                    if (from < 0)
                    {
                        NoteBlocks.ParentBlocks(block)?.Remove(block);
                        continue;
                    }
                    var para = (Paragraph)block;
                    int len = NoteBlocks.TextOf(para).Length;
                    // A paragraph that is selected whole goes away entirely when the selection
                    // spans several blocks. When the selection lies inside a single paragraph, the
                    // paragraph stays and only its text is emptied.
                    if (from == 0 && to == len && parts.Count > 1)
                    {
                        NoteBlocks.ParentBlocks(para)?.Remove(para);
                        continue;
                    }
                    if (to > from)
                    {
                        var a = NoteBlocks.PointerAtTextOffset(para, from);
                        var b = NoteBlocks.PointerAtTextOffset(para, to);
                        if (a != null && b != null) new TextRange(a, b).Text = "";
                    }
                    // The first paragraph that is kept holds the caret afterwards, at the offset
                    // where the removed text began.
                    if (survivor == null) { survivor = para; survivorAt = from; }
                }

                // restore the page's own invariants after the removal
                NoteBlocks.EnsurePageInvariants(CurrentPage);
            }
            catch
            {
            }
            finally { EditorTextBox.EndChange(); }

            try
            {
                // The survivor can itself have been removed while the page invariants were
                // restored. Its Parent is null in that case and the caret is left where it is.
                if (survivor?.Parent != null)
                {
                    var at = NoteBlocks.PointerAtTextOffset(survivor, survivorAt);
                    if (at != null) EditorTextBox.Selection.Select(at, at);
                }
            }
            catch { }
            SetSelectedPill(null);
            QueueSave();
            ScheduleOverlayRefresh();
        }


        private void OnEditorPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent("BasicTranscription.Blocks")
                && e.DataObject.GetData("BasicTranscription.Blocks") is string rtf)
            {
                // A whole copied block comes back a whole block.
                e.CancelCommand();
                // Deferred so the cancelled paste command finishes before the blocks are inserted.
                Dispatcher.BeginInvoke(new Action(() => PasteBlocks(rtf)), DispatcherPriority.Input);
            }
            else
            {
                // Remember the pasted span so only its paragraphs are synced afterwards.
                TextPointer? pastedFrom = null;
                TextPointer? pastedTo = null;
                try
                {
                    // Offset-zero copies taken with opposite gravity widen as text is inserted
                    // between them, so after the paste they bracket the inserted span.
                    pastedFrom = EditorTextBox.Selection.Start.GetPositionAtOffset(0, LogicalDirection.Backward);
                    pastedTo = EditorTextBox.Selection.End.GetPositionAtOffset(0, LogicalDirection.Forward);
                }
                catch { }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The non-short-circuit | makes every step run, even after an earlier one has
                    // reported a change. The page is then saved if any of them changed it.
                    if (SyncHighlightTextIn(pastedFrom, pastedTo) | SplitSoftLineBreaks() | FoldMarkersInCurrentPage() | LinkifyCurrentPage())
                        QueueSave();
                    ScheduleOverlayRefresh();
                }), DispatcherPriority.Input);
            }
        }

        // Pasted text may carry highlight marks without their foreground colour; bring
        // the two back in step, but only in the paragraphs between the given points.
        private bool SyncHighlightTextIn(TextPointer? from, TextPointer? to)
        {
            try
            {
                if (from == null || to == null || !from.IsInSameDocument(CurrentPage.ContentStart) || !to.IsInSameDocument(CurrentPage.ContentStart)) return false;
                if (from.CompareTo(to) > 0) { var swap = to; to = from; from = swap; }

                var paragraphs = ParagraphsIn(from, to);
                if (!paragraphs.Any(p => TextHighlight.NeedsForegroundSync(p.Inlines, false))) return false;
                EditorTextBox.BeginChange();
                try { bool changed = false; foreach (var p in paragraphs) changed |= TextHighlight.SyncForeground(p.Inlines, false); return changed; }
                finally { EditorTextBox.EndChange(); }
            }
            catch { return false; }
        }

        // Pasted blocks land at the caret: a spare empty paragraph the caret sits
        // on is consumed as the first line, and the caret position itself is
        // split with the blocks placed between the halves — never pressed up
        // against an existing block boundary.
        private void PasteBlocks(string rtf)
        {
            FlowDocument src;
            try { src = NoteBlocks.LoadRtf(Encoding.Latin1.GetBytes(rtf)); }
            catch { return; }
            RestyleAllParagraphs(src.Blocks);
            DocLinks.Linkify(NoteBlocks.AllParagraphs(src.Blocks));
            NoteBlocks.FoldMarkers(src);

            var incoming = src.Blocks.ToList();
            // Trailing empty paragraphs are dropped so that a paste does not add blank lines after
            // the blocks. If nothing is left, the paste does nothing.
            while (incoming.Count > 0 && incoming[^1] is Paragraph trailing && NoteBlocks.TextOf(trailing).Length == 0)
                incoming.RemoveAt(incoming.Count - 1);
            if (incoming.Count == 0) return;

            var doc = CurrentPage;
            Block? last = null;
            EditorTextBox.BeginChange();
            try
            {
                if (!EditorTextBox.Selection.IsEmpty) EditorTextBox.Selection.Text = "";
                var caret = EditorTextBox.CaretPosition;
                var anchor = TopLevelBlock(caret, doc);
                Block? insertBefore = null, insertAfter = null;
                bool consumedEmpty = false;
                if (anchor is Paragraph ap)
                {
                    if (NoteBlocks.TextOf(ap).Length == 0)
                    {
                        insertBefore = ap;
                        // The empty line is removed after insertion only when a block follows it,
                        // so the page is not left ending on an inserted block without a paragraph.
                        consumedEmpty = ap.NextBlock != null;
                    }
                    else if (IsAtParagraphStart(caret!, ap)) insertBefore = ap;
                    else if (IsAtParagraphEnd(caret!, ap)) insertAfter = ap;
                    else insertBefore = NoteBlocks.SafeInsertParagraphBreak(caret!)?.Paragraph ?? ap.NextBlock;
                }
                else insertAfter = anchor;

                foreach (var block in incoming)
                {
                    // A block is taken out of the loaded document before it is inserted here,
                    // because a block belongs to only one collection at a time.
                    src.Blocks.Remove(block);
                    if (insertBefore != null) doc.Blocks.InsertBefore(insertBefore, block);
                    else if (insertAfter != null) { doc.Blocks.InsertAfter(insertAfter, block); insertAfter = block; }
                    else doc.Blocks.Add(block);
                    last = block;
                }
                // Only the consumed empty line is removed, and only after every block has been
                // placed in front of it.
                if (consumedEmpty && insertBefore != null) doc.Blocks.Remove(insertBefore);  // the consumed empty line
                NoteBlocks.EnsurePageInvariants(doc);
            }
            catch { }
            finally { EditorTextBox.EndChange(); }

            if (last is BlockUIContainer lastPill) PlaceCaretAfter(lastPill);
            else if (last != null) try { EditorTextBox.CaretPosition = ((TextElement)last).ContentEnd.GetInsertionPosition(LogicalDirection.Backward); } catch { }
            EditorTextBox.Focus();
            QueueSave();
            ScheduleOverlayRefresh();
        }
        private bool FoldMarkersInCurrentPage()
        {
            var doc = CurrentPage;
            // Paragraphs are scanned first so that a paste without markers does not open an undo
            // unit.
            bool marked = NoteBlocks.AllParagraphs(doc.Blocks).Any(p => { var s = NoteBlocks.TextOf(p); return s.IndexOf(NoteBlocks.StartMarker) >= 0 || s.IndexOf(NoteBlocks.EndMarker) >= 0; });
            if (!marked) return false;
            EditorTextBox.BeginChange();
            try { return NoteBlocks.FoldMarkers(doc); }
            catch { return false; }
            finally { EditorTextBox.EndChange(); }
        }
        private static Block? TopLevelBlock(TextPointer? p, FlowDocument doc, LogicalDirection towards = LogicalDirection.Forward)
        {
            if (p == null) return null;
            // A pointer between blocks has no Paragraph, so its parent container is used instead.
            DependencyObject? node = p.Paragraph as DependencyObject ?? p.Parent; // a pointer between blocks has no Paragraph
            // A pointer sitting directly in a container resolves to the block on the requested side.
            if (node is FlowDocument or Section or ListItem) node = p.GetAdjacentElement(towards) as Block ?? node;
            Block? top = null;
            while (node != null && node is not FlowDocument)
            {
                if (node is Block b) top = b;   // ListItem is not a Block; its enclosing List is
                node = (node as FrameworkContentElement)?.Parent ?? (node as FrameworkElement)?.Parent;
            }
            // Returns null when the climb ends in another document, such as a subpage or a
            // clipboard fragment.
            return ReferenceEquals(node, doc) ? top : null;      // a foreign document's block is not this page's
        }
        private static bool IsInPage(TextElement el, FlowDocument doc)
        {
            DependencyObject? node = el;
            while (node is FrameworkContentElement fce && node is not FlowDocument) node = fce.Parent;
            return ReferenceEquals(node, doc);
        }
        private static bool IsAtParagraphStart(TextPointer p, Paragraph para)
            => p.CompareTo(para.ContentStart.GetInsertionPosition(LogicalDirection.Forward)) <= 0;
        private static bool IsAtParagraphEnd(TextPointer p, Paragraph para)
            => p.CompareTo(para.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0;
        // Puts the caret right after a block; a block that ends its page first has
        // the page's invariants ensured so there is a place to put it.
        private void PlaceCaretAfter(Block block)
        {
            try
            {
                // A block with nothing after it at the end of a page has no insertion position
                // behind it until the invariants add one.
                if (block.NextBlock == null && block.Parent is FlowDocument page) NoteBlocks.EnsurePageInvariants(page);
                var after = block.ElementEnd.GetInsertionPosition(LogicalDirection.Forward);
                EditorTextBox.Selection.Select(after, after);
            }
            catch { }
        }
    }
}
