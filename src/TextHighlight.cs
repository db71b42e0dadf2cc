/*
 * Sets, clears and detects a fixed orange background highlight on inlines of flow-document
 * paragraphs, and gives highlighted runs white text. Apply clips the selection to each paragraph,
 * pushes span-level highlight down onto leaf inlines, and then sets or clears the background. It
 * then calls SyncForeground so that exactly the highlighted runs carry the white foreground.
 * NeedsForegroundSync applies the same rules without changing anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;

namespace basictranscription_csharp;

public static class TextHighlight
{
    /// <summary>
    /// A frozen brush is read-only and can be shared by many elements.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    public static readonly Color HighlightColor = Color.FromRgb(194, 65, 12);
    public static readonly SolidColorBrush Brush = Frozen(HighlightColor);

    public static readonly Color TextColor = Colors.White;
    public static readonly SolidColorBrush TextBrush = Frozen(TextColor);

    /// <summary>
    /// Matches by color, so any brush of this color counts, not just the Brush instance.
    /// </summary>
    public static bool IsHighlight(object? value) =>
        value is SolidColorBrush b && b.Color == HighlightColor;

    private static bool IsOurText(object? value) =>
        value is SolidColorBrush b && b.Color == TextColor;

    public static bool IsHighlighted(TextElement el)
    {
        // Climbs through enclosing inlines, so a run inside a highlighted span counts; the walk
        // stops at the first non-Inline parent, such as the Paragraph. Only local values are read.
        System.Windows.DependencyObject? cur = el;
        while (cur is Inline i)
        {
            if (IsHighlight(i.ReadLocalValue(TextElement.BackgroundProperty))) return true;
            cur = i.Parent;
        }
        return false;
    }

    public static bool IsRangeHighlighted(
        IEnumerable<Paragraph> paragraphs, TextPointer s, TextPointer e)
    {
        var any = false;
        foreach (var para in paragraphs)
            foreach (var run in NoteBlocks.RunsOf(para.Inlines))
            {
                if (run.Text.Length == 0) continue;
                // Runs that merely touch the range at an edge are skipped.
                if (run.ContentEnd.CompareTo(s) <= 0 || run.ContentStart.CompareTo(e) >= 0) continue;
                if (!IsHighlighted(run)) return false;
                any = true;
            }
        // False when no non-empty run overlaps, so an empty range never reads as highlighted.
        return any;
    }

    public static bool Apply(
        System.Collections.Generic.IReadOnlyList<Paragraph> paragraphs,
        TextPointer s, TextPointer e, bool on)
    {
        var ranges = new System.Collections.Generic.List<TextRange>();
        foreach (var para in paragraphs)
        {
            // Clips the selection to this paragraph; a paragraph lying wholly outside ends with rs
            // at or after re and is dropped.
            var rs = para.ContentStart.CompareTo(s) > 0 ? para.ContentStart : s;
            var re = para.ContentEnd.CompareTo(e) < 0 ? para.ContentEnd : e;
            if (rs.CompareTo(re) < 0) ranges.Add(new TextRange(rs, re));
        }
        // With nothing to change, nothing is touched and false is returned.
        if (ranges.Count == 0) return false;

        // Moving span highlights onto leaf inlines first lets the background be set or cleared for
        // just the part of a span inside the range.
        foreach (var para in paragraphs) PushDown(para.Inlines, false);
        foreach (var r in ranges) r.ApplyPropertyValue(TextElement.BackgroundProperty, on ? Brush : null);
        foreach (var para in paragraphs) SyncForeground(para.Inlines, false);
        return true;
    }

    /// <summary>
    /// Clears highlight from spans and gives each Run or InlineUIContainer beneath them the brush
    /// unless it already has it; other inline types under a highlighted span get none.
    /// </summary>
    public static void PushDown(InlineCollection inlines, bool inherited)
    {
        foreach (var child in inlines.ToList())
        {
            var own = IsHighlight(child.ReadLocalValue(TextElement.BackgroundProperty));
            if (child is Span sp)
            {
                if (own) sp.ClearValue(TextElement.BackgroundProperty);
                PushDown(sp.Inlines, inherited || own);
            }
            else if (inherited && !own && (child is Run || child is InlineUIContainer))
                child.Background = Brush;
        }
    }

    public static bool NeedsForegroundSync(InlineCollection inlines, bool inherited)
    {
        foreach (var child in inlines)
        {
            var on = inherited || IsHighlight(child.ReadLocalValue(TextElement.BackgroundProperty));
            if (child is Run run)
            {
                // Out of sync when a highlighted run lacks white text or an unhighlighted run has
                // it.
                if (on != IsOurText(run.ReadLocalValue(TextElement.ForegroundProperty))) return true;
            }
            else if (child is Span sp)
            {
                // Only runs should carry the white foreground, so a non-hyperlink span holding it
                // needs syncing.
                if (sp is not Hyperlink && IsOurText(sp.ReadLocalValue(TextElement.ForegroundProperty)))
                    return true;
                if (NeedsForegroundSync(sp.Inlines, on)) return true;
            }
        }
        return false;
    }

    public static bool SyncForeground(InlineCollection inlines, bool inherited)
    {
        var changed = false;
        foreach (var child in inlines)
        {
            var on = inherited || IsHighlight(child.ReadLocalValue(TextElement.BackgroundProperty));
            if (child is Run run)
            {
                var our = IsOurText(run.ReadLocalValue(TextElement.ForegroundProperty));
                if (on && !our)
                {
                    run.Foreground = TextBrush;
                    changed = true;
                }
                else if (!on && our)
                {
                    run.ClearValue(TextElement.ForegroundProperty);
                    changed = true;
                }
            }
            else if (child is Span sp)
            {
                if (sp is not Hyperlink && IsOurText(sp.ReadLocalValue(TextElement.ForegroundProperty)))
                {
                    sp.ClearValue(TextElement.ForegroundProperty);
                    changed = true;
                }
                // Compound assignment keeps the recursion running even after an earlier change.
                changed |= SyncForeground(sp.Inlines, on);
            }
        }
        return changed;
    }
}
