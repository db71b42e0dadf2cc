/*
 * Converts a WPF FlowDocument into Markdown text by walking its blocks recursively. Paragraphs
 * become plain lines or headings chosen by font size, and lists become "- " or numbered items
 * indented two spaces per nesting level. Sections are flattened, and sub-page containers expand in
 * place under a bold title. Inline runs are escaped, hyperlinks become link syntax, and bold or
 * italic spans are wrapped in asterisks. Nothing is shared between calls; each call builds its own
 * StringBuilder.
 */
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace basictranscription_csharp
{
    /// <summary>Writes the note editor's FlowDocument out as Markdown.
    /// Headings are told apart by their font size.</summary>
    public static class MarkdownExporter
    {
        /// <summary>
        /// For an empty document the result is just "\n", since TrimEnd leaves an empty string
        /// before the newline is added.
        /// </summary>
        public static string ToMarkdown(FlowDocument doc)
        {
            var sb = new StringBuilder();
            WriteBlocks(doc.Blocks, sb, 0);
            // Blank-line-separated blocks leave a trailing break; end with a
            // single newline instead.
            return sb.ToString().TrimEnd() + "\n";
        }

        private static void WriteBlocks(BlockCollection blocks, StringBuilder sb, int listDepth)
        {
            foreach (var b in blocks)
            {
                switch (b)
                {
                    case Paragraph p:
                        WriteParagraph(p, sb, listDepth);
                        break;
                    case Section s:
                        WriteBlocks(s.Blocks, sb, listDepth);
                        break;
                    case List l:
                        WriteList(l, sb, listDepth);
                        break;
                    // A BlockUIContainer whose Tag is not a SubPage, or any other block type,
                    // matches no case and produces no output.
                    case BlockUIContainer { Tag: SubPage sub }:
                        // A sub-page is written as its bold title followed by
                        // the page's own blocks.
                        sb.Append(new string(' ', listDepth * 2)).Append("**").Append(Escape(sub.Title)).AppendLine("**");
                        sb.AppendLine();
                        WriteBlocks(sub.Doc.Blocks, sb, listDepth);
                        break;
                }
            }
        }

        private static void WriteList(List list, StringBuilder sb, int depth)
        {
            // Every other marker style, such as Disc, Circle, Square or None, is written as a "- "
            // bullet.
            bool ordered = list.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerRoman
                or TextMarkerStyle.UpperRoman or TextMarkerStyle.LowerLatin or TextMarkerStyle.UpperLatin;
            int n = 1;
            string indent = new string(' ', depth * 2);
            foreach (ListItem item in list.ListItems)
            {
                string marker = ordered ? $"{n++}. " : "- ";
                bool first = true;
                // Only paragraphs and nested lists inside an item are written; other block types
                // in an item are passed over.
                foreach (var b in item.Blocks)
                {
                    if (b is Paragraph p)
                    {
                        var t = InlinesToMarkdown(p.Inlines).Trim();
                        if (t.Length == 0) continue;          // skip empty placeholders
                        // Later paragraphs of the same item get two spaces in place of the marker,
                        // so they line up under the first line's text.
                        sb.Append(indent).Append(first ? marker : "  ").AppendLine(t);
                        first = false;
                    }
                    else if (b is List nested)
                    {
                        WriteList(nested, sb, depth + 1);
                    }
                }
            }
            // A blank line closes every list, nested ones included, so a nested list also leaves a
            // blank line inside its parent.
            sb.AppendLine();
        }

        private static void WriteParagraph(Paragraph p, StringBuilder sb, int listDepth)
        {
            string text = NoteBlocks.StripMarkers(InlinesToMarkdown(p.Inlines)).Trim();
            // An empty paragraph still emits a blank line to keep its spacing; trailing blank
            // lines are trimmed away by ToMarkdown.
            if (text.Length == 0) { sb.AppendLine(); return; }
            double size = ResolveFontSize(p);
            // Example: size 40 gives "# ", 24 gives "## ", and 18 gives no prefix.
            string prefix = size >= 36 ? "# "
                          : size >= 22 ? "## " : "";
            sb.Append(new string(' ', listDepth * 2)).Append(prefix).AppendLine(text);
            sb.AppendLine();
        }

        private static double ResolveFontSize(Paragraph p)
        {
            double s = p.FontSize;
            // When the paragraph has no usable size, the first top-level Run with a positive size
            // decides. If there is none, 18 is used, which is below both heading thresholds, so
            // the paragraph is written as body text.
            if (double.IsNaN(s) || s <= 0)
                foreach (var inline in p.Inlines)
                    if (inline is Run r && !double.IsNaN(r.FontSize) && r.FontSize > 0) return r.FontSize;
            return s > 0 ? s : 18;
        }

        private static string InlinesToMarkdown(InlineCollection inlines)
        {
            var sb = new StringBuilder();
            foreach (var i in inlines) WriteInline(i, sb);
            return sb.ToString();
        }

        private static void WriteInline(Inline inline, StringBuilder sb)
        {
            switch (inline)
            {
                case Run r:
                    sb.Append(Escape(r.Text));
                    break;
                case LineBreak:
                    // Two trailing spaces before the newline form a Markdown hard line break.
                    sb.Append("  \n");
                    break;
                case Hyperlink h:
                {
                    string label = InlinesToMarkdown(h.Inlines);
                    // A hyperlink without a URI is written as its label alone; the label is
                    // already escaped through its runs.
                    string url = h.NavigateUri?.ToString() ?? "";
                    sb.Append(url.Length > 0 ? $"[{label}]({url})" : label);
                    break;
                }
                case Span span:
                {
                    // Bold/Italic may be Span subclasses or local font
                    // properties on a Span, so both kinds are checked.
                    string label = InlinesToMarkdown(span.Inlines);
                    // An empty span writes nothing, so no bare "****" appears.
                    if (label.Length == 0) return;
                    bool bold = span is Bold || IsBold(span);
                    bool italic = span is Italic || IsItalic(span);
                    if (bold) label = "**" + label + "**";
                    // A span that is both bold and italic becomes "***text***".
                    if (italic) label = "*" + label + "*";
                    sb.Append(label);
                    break;
                }
            }
        }

        private static bool IsBold(Span span)
        {
            var v = span.ReadLocalValue(TextElement.FontWeightProperty);
            // Weight 600 is SemiBold, so SemiBold, Bold (700) and anything heavier count as bold.
            return v is FontWeight w && w.ToOpenTypeWeight() >= 600;
        }

        private static bool IsItalic(Span span)
        {
            var v = span.ReadLocalValue(TextElement.FontStyleProperty);
            // Oblique also counts as italic here.
            return v is FontStyle s && s != FontStyles.Normal;
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Only what would otherwise be read back as Markdown; escaping "."
            // or "!" would litter ordinary prose with backslashes.
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Example: "a_b" becomes "a\_b" and "# x" becomes "\# x".
                if (ch is '\\' or '*' or '_' or '`' or '[' or ']' or '#') sb.Append('\\');
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
