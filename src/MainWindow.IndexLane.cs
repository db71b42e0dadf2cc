using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Shapes;
using NHotkey;
using NHotkey.Wpf;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        // Sidebar note index for the Document tab: one entry per pill and per
        // note title, ordered by where it sits in the document. The small dots
        // along the strip mark where every entry lives.
        private sealed class IndexEntry
        {
            /// <summary>
            /// Null for pill entries; Pill is the one set instead, as IsTitle tells apart.
            /// </summary>
            public Paragraph? Para;           // title entries
            public BlockUIContainer? Pill;    // pill entries
            public required string Text;
            public required bool IsTitle;
            public required double DocY;      // document vertical position
            public required Ellipse Dot;      // its mark on the sidebar strip
            /// <summary>
            /// Set apart from DocY so dots can be placed on the strip independently of document
            /// position.
            /// </summary>
            public double LaneY;              // dot position on the strip
        }

        // The lane maps the whole page onto the editor's height, like the match ticks do, so a
        // dot's LaneY is DocY scaled by lane height / extent.
        private void RebuildIndexLane()
        {
            IndexLane.Children.Clear();
            _indexEntries.Clear();
            _caretIndexEntry = null;
            _hoverIndexEntry = null;
            _caretTick = null;
            IndexChip.Visibility = Visibility.Collapsed;
            var sv = GetEditorScrollViewer();
            double h = IndexLane.ActualHeight;
            // A lane shorter than a dot has no room to place one (and Clamp would throw).
            if (sv == null || h < 6) return;
            double total = Math.Max(sv.ExtentHeight, sv.ViewportHeight);
            foreach (var element in LaneElements(CurrentPage.Blocks))
            {
                var para = element as Paragraph;
                var pill = element as BlockUIContainer;
                string text;
                if (para != null)
                {
                    // Only titles and headings get a dot; body text is what they index.
                    text = NoteBlocks.TextOf(para).Trim();
                    if (GetParagraphStyle(para) == TextStyle.Body || text.Length == 0) continue;
                }
                else text = TitleOf(pill!);
                Rect rect;
                try
                {
                    rect = (para != null ? para.ContentStart : pill!.ElementStart).GetCharacterRect(LogicalDirection.Forward);
                }
                catch { continue; }
                if (rect.IsEmpty) continue;
                double docY = rect.Top + sv.VerticalOffset;   // viewport → content space
                var entry = new IndexEntry
                {
                    Para = para, Pill = pill, Text = text, IsTitle = para != null, DocY = docY,
                    Dot = new Ellipse { Width = 6, Height = 6 },
                    LaneY = Math.Clamp(docY / total * h, 0, h - 6),
                };
                entry.Dot.Fill = DotBrushOf(entry);
                Canvas.SetLeft(entry.Dot, 4);
                Canvas.SetTop(entry.Dot, entry.LaneY);
                IndexLane.Children.Add(entry.Dot);
                _indexEntries.Add(entry);
            }
            _caretTick = new Rectangle { Width = 10, Height = 2, Fill = DotActiveBrush };
            Canvas.SetLeft(_caretTick, 2);
            IndexLane.Children.Add(_caretTick);
            UpdateCaretIndexIndicator();
        }

        private Brush DotBrushOf(IndexEntry entry) =>
            !entry.IsTitle ? DotBlockBrush
            : GetParagraphStyle(entry.Para) == TextStyle.Title ? DotTitleBrush : DotHeadingBrush;

        // The tick marks the caret on the lane; the entry it reads under (the last one starting at
        // or above it) lights up.
        private void UpdateCaretIndexIndicator()
        {
            if (_caretTick == null) return;
            var sv = GetEditorScrollViewer();
            double h = IndexLane.ActualHeight;
            if (sv == null || h < 2) return;
            Rect rect;
            try { rect = EditorTextBox.CaretPosition.GetCharacterRect(LogicalDirection.Forward); }
            catch { return; }
            if (rect.IsEmpty) return;
            double caretY = rect.Top + sv.VerticalOffset;
            Canvas.SetTop(_caretTick, Math.Clamp(caretY / Math.Max(sv.ExtentHeight, sv.ViewportHeight) * h, 0, h - 2));
            var current = _indexEntries.LastOrDefault(x => x.DocY <= caretY + 1);
            if (ReferenceEquals(current, _caretIndexEntry)) return;
            if (_caretIndexEntry != null && !ReferenceEquals(_caretIndexEntry, _hoverIndexEntry))
                _caretIndexEntry.Dot.Fill = DotBrushOf(_caretIndexEntry);
            _caretIndexEntry = current;
            if (current != null && !ReferenceEquals(current, _hoverIndexEntry)) current.Dot.Fill = DotActiveBrush;
        }

        private void HideIndexChip()
        {
            if (_hoverIndexEntry != null)
                _hoverIndexEntry.Dot.Fill = ReferenceEquals(_hoverIndexEntry, _caretIndexEntry)
                    ? DotActiveBrush : DotBrushOf(_hoverIndexEntry);
            _hoverIndexEntry = null;
            IndexChip.Visibility = Visibility.Collapsed;
        }

        // Pointer over a pill lights it; over the lane, the nearest dot within the chip's half
        // height names its entry in the chip beside the lane.
        private void UpdateEditorHover(Point pointInEditor)
        {
            SetHotPill(PillAt(pointInEditor));
            IndexEntry? near = null;
            if (pointInEditor.X <= IndexLane.ActualWidth)
            {
                double y = EditorTextBox.TranslatePoint(pointInEditor, IndexLane).Y;
                near = _indexEntries
                    .Where(x => Math.Abs(x.LaneY + 3 - y) <= IndexChipHalfHeight)
                    .OrderBy(x => Math.Abs(x.LaneY + 3 - y))
                    .FirstOrDefault();
            }
            if (near == null) { HideIndexChip(); return; }
            if (ReferenceEquals(near, _hoverIndexEntry)) return;
            HideIndexChip();
            _hoverIndexEntry = near;
            near.Dot.Fill = DotHoverBrush;
            IndexChipText.Text = Shorten(near.Text, 48);
            IndexChip.Margin = new Thickness(IndexLane.ActualWidth + 4, Math.Max(0, near.LaneY + 3 - IndexChipHalfHeight), 0, 0);
            IndexChip.Visibility = Visibility.Visible;
        }
    }
}
