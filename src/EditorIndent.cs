using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace basictranscription_csharp
{
    // Indent / outdent for the note editor:
    //   * Plain paragraphs move by a fixed 32 dip step per press, applied to EVERY paragraph
    //     the selection touches, so repeated presses keep climbing. Hard cap 256 dip.
    //   * A hanging indent (text-indent != 0) is dropped and the margin moves in the same step.
    //   * Paragraphs inside a WPF List / ListItem are delegated to
    //     EditingCommands.Increase/DecreaseIndentation so list levels change instead.
    public static class EditorIndent
    {
        /// <summary>
        /// Both values are device-independent pixels; indent moves in steps of 32 up to 8 steps
        /// (256).
        /// </summary>
        public const double StepDip = 32.0;
        public const double MaxDip = 256.0;

        /// <param name="outdent">true = outdent (moves left), false = indent (moves right).</param>
        public static bool Apply(RichTextBox rtb, bool outdent)
        {
            // Selects every paragraph the selection overlaps, moves plain ones directly, and hands
            // list paragraphs to the WPF list commands. Returns whether anything changed.
            var doc = rtb.Document;
            var sel = rtb.Selection;
            var selStart = sel.Start;
            var selEnd = sel.End;

            var targets = new List<Paragraph>();
            foreach (var p in Paragraphs(doc.Blocks))
            {
                // Compared at insertion positions so a selection edge at a paragraph's boundary
                // compares equal to it.
                var cs = p.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                var ce = p.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
                if (ce.CompareTo(selStart) < 0) continue;     // wholly before selection
                // The paragraphs come in document order, so the first one past the selection ends
                // the scan.
                if (cs.CompareTo(selEnd) > 0) break;         // wholly after selection
                // A non-empty selection that only touches a paragraph's boundary doesn't take
                // that paragraph: one ending exactly at its start, or starting exactly at its end.
                if (!sel.IsEmpty && cs.CompareTo(selEnd) == 0 && cs.CompareTo(selStart) != 0)
                    continue;
                // The cs != ce test keeps an empty paragraph selected when the selection starts at
                // it.
                if (!sel.IsEmpty && ce.CompareTo(selStart) == 0 && cs.CompareTo(ce) != 0)
                    continue;
                targets.Add(p);
            }
            if (targets.Count == 0) return false;

            // True only if at least one paragraph actually moves.
            bool changed = false;

            // Groups every margin change and the list command into a single undo step.
            rtb.BeginChange();
            try
            {
                bool listTouched = false;
                foreach (var p in targets)
                {
                    // List paragraphs are handled by EditingCommands below.
                    if (p.Parent is ListItem) { listTouched = true; continue; }
                    changed |= MoveParagraph(p, outdent);
                }

                if (listTouched)
                {
                    try
                    {
                        var cmd = outdent ? EditingCommands.DecreaseIndentation : EditingCommands.IncreaseIndentation;
                        if (cmd.CanExecute(null, rtb))
                        {
                            // The offset count between document start and end serves as a cheap
                            // before/after test for a structural change.
                            int before = doc.ContentStart.GetOffsetToPosition(doc.ContentEnd);
                            cmd.Execute(null, rtb);
                            // A document-length change is the witness that the list structure
                            // actually changed, so count that as a change.
                            changed |= (before != doc.ContentStart.GetOffsetToPosition(doc.ContentEnd));
                        }
                    }
                    catch { /* WPF refused; changed stays as already computed */ }
                }

            }
            finally
            {
                rtb.EndChange();
            }

            return changed;
        }

        /// Left margin of a block, treating NaN (unset) as 0.
        public static double IndentOf(Paragraph p)
            => double.IsNaN(p.Margin.Left) ? 0 : p.Margin.Left;

        private static bool MoveParagraph(Paragraph p, bool outdent)
        {
            double cur = IndentOf(p);
            // Example: at 240 an indent reaches 256 instead of 272, and at 16 an outdent reaches
            // 0. A margin already past the cap is left where it is by an indent.
            double target = outdent ? System.Math.Max(0, cur - StepDip) : System.Math.Max(cur, System.Math.Min(MaxDip, cur + StepDip));

            // Hanging paragraph (non-zero text-indent): the hang is dropped and the margin
            // moves in the same press.
            bool hadHang = p.TextIndent != 0;
            if (hadHang)
                p.TextIndent = 0; // remove the hang so the new indent lands where the caret sits
            // A change under 0.01 counts as none, to absorb floating-point noise.
            if (System.Math.Abs(target - cur) < 0.01)
                return hadHang; // at 0 / at the cap: the hang drop above is then the edit

            var m = p.Margin;
            p.Margin = new Thickness(target, m.Top, m.Right, m.Bottom);
            return true;
        }

        /// <summary>
        /// Walks into Sections and List items in document order, so Apply can stop at the first
        /// paragraph after the selection.
        /// </summary>
        private static IEnumerable<Paragraph> Paragraphs(BlockCollection blocks)
        {
            foreach (var b in blocks)
            {
                if (b is Paragraph p) yield return p;
                else if (b is Section s)
                {
                    foreach (var sp in Paragraphs(s.Blocks)) yield return sp;
                }
                else if (b is List l)
                {
                    foreach (var li in l.ListItems)
                        foreach (var lp in Paragraphs(li.Blocks)) yield return lp;
                }
            }
        }
    }
}
