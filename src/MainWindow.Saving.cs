using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Markup;
using NHotkey;
using NHotkey.Wpf;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        // The note's document read from its file, or null when the file is
        // missing or cannot be read.
        static FlowDocument? TryLoadDocument(EditorItem item)
        {
            try
            {
                if (!File.Exists(item.TranscriptPath)) return null;
                var bytes = Utilities.ReadAllBytesShared(item.TranscriptPath);
                var document = new FlowDocument();
                // The content is sniffed rather than judged by extension. Anything that is not RTF
                // is read as UTF-8 text.
                if (RtfHelper.LooksLikeRtf(bytes, bytes.Length))
                {
                    using var stream = new MemoryStream(bytes);
                    new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
                }
                else
                {
                    // Each line becomes its own paragraph. A trailing newline therefore gives a
                    // final empty paragraph.
                    foreach (var line in Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Split('\n'))
                        document.Blocks.Add(new Paragraph(new Run(line)));
                }
                // Markers are folded on both paths, so plain and RTF notes come out with the same
                // structure.
                NoteBlocks.FoldMarkers(document);
                return document;
            }
            catch { return null; }
        }

        private void NoteMenuReveal_Click(object sender, RoutedEventArgs e)
        {
            var item = MenuItemNote(sender);
            if (item == null) return;
            try
            {
                // The path is quoted so that folders containing spaces still select the right
                // file.
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + item.TranscriptPath + "\"", UseShellExecute = true });
            }
            catch { }
        }

        private void NoteMenuResetOrder_Click(object sender, RoutedEventArgs e)
        {
            NoteOrder.Reset();
            // Re-applying the chosen sort puts everything back in the default order.
            RefreshAndSelectLatest(currentItem?.TranscriptPath);
        }
        // Record where the reader is — which note, how far down it, and which
        // pill their cursor is inside — so opening it again lands back here.
        void RememberLocation()
        {
            var item = currentItem;
            // Nothing is recorded until _locationReady is set, so a half-restored view cannot
            // overwrite the saved location.
            if (item == null || !_locationReady) return;
            try
            {
                double scroll;
                TextPointer cursor;
                if (_pageStack.Count > 0)
                {
                    // On a sub-page, remember the root note's scroll and the
                    // pill the sub-page was opened from.
                    var frame = _pageStack[0];
                    // A NaN parent scroll is stored as -1, meaning no known offset.
                    scroll = double.IsNaN(frame.ParentScroll) ? -1 : frame.ParentScroll;
                    // The end of the pill the sub-page came from stands in for the cursor, so
                    // reopening lands on that pill.
                    cursor = frame.Pill.ElementEnd;
                }
                else
                {
                    // Only while the root note itself is showing.
                    if (!ReferenceEquals(EditorTextBox.Document, _rootDoc)) return;
                    scroll = GetEditorScrollViewer()?.VerticalOffset ?? 0;
                    cursor = EditorTextBox.Selection.Start;
                }
                // The caret's place is described relative to the root document, even when the
                // cursor came from a sub-page frame.
                var place = NoteLocations.Describe(_rootDoc, cursor);
                NoteLocations.Remember(ItemKey(item), scroll, place.Para, place.Offset);
            }
            catch { }
        }

        // Same as above but writes the file now rather than leaving it to the
        // batch — for the moments where the reader is about to leave:
        // switching away, going into a sub-page, backgrounding it.
        void SaveLocationNow()
        {
            RememberLocation();
            NoteLocations.Flush();
        }

        // The note a save writes into: always the note whose page is rendered.
        // A target that is not that note is logged; the save then goes into
        // the rendered page's own note, or nowhere when there is none.
        EditorItem? ResolveSaveTarget(EditorItem? target, string doing)
        {
            // Keys are compared case-insensitively, so paths that differ only in letter case count
            // as the same note.
            if (target != null && _rootDocOwner != null &&
                string.Equals(ItemKey(target), _rootDocOwner, StringComparison.OrdinalIgnoreCase))
                return target;

            var owner = _rootDocOwner == null ? null
                : items.FirstOrDefault(i => string.Equals(ItemKey(i), _rootDocOwner, StringComparison.OrdinalIgnoreCase));

            try
            {
                File.AppendAllText(_saveGuardLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Save guard ({doing}): refused to write the page of " +
                    $"'{_rootDocOwner ?? "no note"}' into '{(target == null ? "no note" : ItemKey(target))}'" +
                    (owner != null ? "; saved into its own note instead" : "; not saved") + Environment.NewLine);
            }
            catch { }

            if (owner == null) return null;
            // The owner also becomes the current and selected note and the open note for sync, so
            // later saves and the location record follow the page that is really on screen.
            currentItem = owner;
            owner.IsSelected = true;
            CloudSyncService.CurrentOpenNote = (owner.OriginComputerId, owner.NoteKey);
            return owner;
        }

        public void FlushPendingSaveNow()
        {
            try
            {
                FlushNoteWritesNow();
            }
            finally
            {
                // Even when there was nothing to write, and must not stop it:
                // the location should be recorded — and the batched file
                // flushed — before the app goes away.
                try { SaveLocationNow(); } catch { }
            }
        }

        // Writes every queued note write and the current note's unsaved edit
        // now, so nothing of the reader's is lost when the app ends.
        void FlushNoteWritesNow()
        {
            while (_pendingWrites.Count > 0)
            {
                var (item, path, bytes, plain) = _pendingWrites.Dequeue();
                // A note deleted after its write was queued must not be recreated by that write.
                if (_deletedNotePaths.Contains(path)) continue;
                try
                {
                    AtomicWriteAllBytes(path, bytes);
                    NotifyCloudSync(item);
                }
                catch
                {
                    // The file is locked or gone and there is nowhere to wait:
                    // keep a copy in the local cache and let the next launch
                    // finish the job.
                    try
                    {
                        Directory.CreateDirectory(CacheDir);
                        // The cached copy is named by file name alone. Startup recovery puts it
                        // back under ConfigManager.SavePath with that same name.
                        File.WriteAllBytes(Path.Combine(CacheDir, Path.GetFileName(path)), bytes);
                    }
                    catch { }
                }
            }
            if (currentItem == null) return;
            // There is nothing unsaved unless the save timer is pending or a save is in progress.
            if (!saveTimer.IsEnabled && !isSaving) return;

            // Stop the timer so it cannot fire a second, later write of the same edit.
            saveTimer.Stop();
            var target = ResolveSaveTarget(currentItem, "flushing on exit");
            if (target == null) return;

            var savePath = target.TranscriptPath;
            if (_deletedNotePaths.Contains(savePath)) return;
            byte[] rtf;
            // If the document cannot be turned into RTF, there are no bytes to save, so nothing is
            // written or cached.
            try { rtf = GetRtfBytes(); }
            catch { return; }

            try
            {
                AtomicWriteAllBytes(savePath, rtf);
                if (target.IsRemote)
                    CloudSyncService.NotifyRemoteEdited(target.OriginComputerId, target.NoteKey);
                else
                    CloudSyncService.NotifyLocalChanged();
            }
            catch
            {
                // See above: never leave a last edit holding nothing.
                try
                {
                    Directory.CreateDirectory(CacheDir);
                    File.WriteAllBytes(Path.Combine(CacheDir, Path.GetFileName(savePath)), rtf);
                }
                catch { }
            }
        }

        // Anything a previous session saved while the share was away is put
        // back into the share now it is visible.
        public static void RecoverCachedSavesOnStartup()
        {
            try
            {
                if (!Directory.Exists(CacheDir)) return;
                var storage = ConfigManager.SavePath;
                if (!Directory.Exists(storage)) return;

                bool recovered = false;
                // Only .txt files in the cache are considered for recovery.
                foreach (var cached in Directory.GetFiles(CacheDir, "*.txt"))
                {
                    try
                    {
                        var home = Path.Combine(storage, Path.GetFileName(cached));
                        // A copy of something that was already recovered gets
                        // thrown away rather than pushed over it.
                        if (File.Exists(home) && File.GetLastWriteTimeUtc(home) >= File.GetLastWriteTimeUtc(cached))
                        {
                            File.Delete(cached);
                            continue;
                        }
                        // Write before delete, so the cached copy survives a failed write and is
                        // tried again at the next start.
                        AtomicWriteAllBytes(home, File.ReadAllBytes(cached));
                        File.Delete(cached);
                        recovered = true;
                    }
                    catch { }
                }

                // Sync is told once, and only if at least one file actually came back.
                if (recovered) CloudSyncService.NotifyLocalChanged();
            }
            catch { }
        }

        bool SplitSoftLineBreaks() { return SplitSoftLineBreaks(EditorTextBox.Document); }

        // Breaks the document's soft line breaks into real paragraphs — for
        // when a paste brought several lines in as one paragraph joined by
        // LineBreaks. Runs keep their own size and weight, so a heading's
        // size survives the break.
        // Operates on whatever document is given, and puts the caret back in
        // the same place when that document is showing.
        bool SplitSoftLineBreaks(FlowDocument doc)
        {
            bool split = false;
            // The caret is only tracked when this document is the one on screen; otherwise there
            // is nothing to restore.
            TextPointer? caret = ReferenceEquals(doc, EditorTextBox.Document) ? EditorTextBox.CaretPosition : null;
            // A snapshot is taken because paragraphs are swapped out of the tree while the loop
            // runs.
            foreach (var para in EnumerateParagraphs(doc.Blocks).ToList())
            {
                if (!ContainsLineBreak(para.Inlines)) continue;
                split = true;

                // Whether the caret is inside this paragraph.
                bool caretInside = false;
                // Comparing pointers can throw, for instance when they belong to different
                // documents. In that case the caret is treated as being outside this paragraph.
                try { caretInside = caret != null && para.ContentStart.CompareTo(caret) <= 0 && para.ContentEnd.CompareTo(caret) >= 0; }
                catch { }

                // Group the paragraph's inlines into runs of text, one per LineBreak.
                var segments = new List<List<Inline>> { new List<Inline>() };
                CollectSegments(para.Inlines, segments);

                var created = new List<Paragraph>();
                foreach (var seg in segments)
                {
                    var np = new Paragraph();
                    CopyParagraphFormat(para, np);
                    foreach (var il in seg) np.Inlines.Add(il);
                    created.Add(np);
                }

                // Swap the paragraph out for its replacements, keeping its place.
                var siblings = para.SiblingBlocks;
                // Each new paragraph is inserted before the old one in turn, which keeps their
                // order. The old one is removed only afterwards, so its place is still there to
                // insert against.
                foreach (var np in created) siblings.InsertBefore(para, np);
                siblings.Remove(para);

                // The old caret pointer sits in a paragraph that is now detached, so it moves to
                // the end of the last replacement paragraph, which is the text the caret was at or
                // before.
                if (caretInside) caret = created[created.Count - 1].ContentEnd;
            }
            if (split && caret != null)
            {
                try { EditorTextBox.CaretPosition = caret; }
                catch { }
            }
            return split;
        }

        static bool ContainsLineBreak(InlineCollection inlines)
        {
            foreach (var il in inlines)
            {
                if (il is LineBreak) return true;
                if (il is Span s && ContainsLineBreak(s.Inlines)) return true;
            }
            return false;
        }

        // Walks inlines, splitting at each LineBreak. Each span is copied as a
        // shell so it keeps its size/weight; empty pieces get no shell.
        static void CollectSegments(InlineCollection inlines, List<List<Inline>> segs)
        {
            foreach (var il in inlines.ToList())
            {
                switch (il)
                {
                    case LineBreak:
                        segs.Add(new List<Inline>());
                        break;
                    // A span holding a break is cut into one clone of its shell per piece, so each
                    // new paragraph keeps the span's size and weight. Piece 0 joins the segment
                    // already open here, and each later piece starts a new segment, just as a
                    // LineBreak at this level would.
                    case Span s when ContainsLineBreak(s.Inlines):
                        // Recurse within the span; the new shells rejoin our segments.
                        var inner = new List<List<Inline>> { new List<Inline>() };
                        CollectSegments(s.Inlines, inner);
                        for (int i = 0; i < inner.Count; i++)
                        {
                            if (i > 0) segs.Add(new List<Inline>());
                            // An empty piece, such as one right after a trailing break, gets no
                            // shell, though its segment still exists and becomes an empty
                            // paragraph.
                            if (inner[i].Count == 0) continue;
                            var shell = NoteBlocks.CloneSpanShell(s);
                            foreach (var x in inner[i]) shell.Inlines.Add(x);
                            segs[segs.Count - 1].Add(shell);
                        }
                        break;
                    default:
                        // An Inline can have only one parent, so it is taken out of the old
                        // paragraph before joining a segment. The loop walks a ToList copy so
                        // these removals do not disturb it.
                        inlines.Remove(il);
                        segs[segs.Count - 1].Add(il);
                        break;
                }
            }
        }

        // Carries the paragraph-level look over to a new paragraph.
        static void CopyParagraphFormat(Paragraph from, Paragraph to)
        {
            // Only these paragraph properties carry over; any others take their defaults in the
            // new paragraph.
            to.FontSize = from.FontSize;
            to.FontWeight = from.FontWeight;
            to.Foreground = from.Foreground;
            to.Margin = from.Margin;
            to.LineHeight = from.LineHeight;
            to.TextIndent = from.TextIndent;
        }
    }
}
