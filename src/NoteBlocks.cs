using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace basictranscription_csharp;

/// <summary>
/// The note's page/pill ("block") document model. A page is a FlowDocument; a block is a
/// BlockUIContainer whose Child is a PillView and whose Tag is the SubPage it opens. On disk a
/// page is saved unfolded: each block becomes a paragraph "\uE000" + title, its page's content,
/// and a paragraph "\uE001"; FoldMarkers turns those back into pills.
/// </summary>
/// <remarks>
/// Holds no WPF-typed static fields, so the text-only members (outlines, markers, titles,
/// summaries) run without loading WPF.
/// </remarks>
public static class NoteBlocks
{
    /// <summary>Opens a block in unfolded text; the rest of its line is the block's title.</summary>
    public const char StartMarker = '\uE000';
    /// <summary>Closes the innermost open block in unfolded text.</summary>
    public const char EndMarker = '\uE001';

    private const string Untitled = "Untitled block";

    /// <summary>How a paragraph read out of RTF was marked.</summary>
    public enum ParaKind { Plain, Bullet, TableCell }

    /// <summary>One paragraph of stripped RTF: its lines (split at \line) and its kind.</summary>
    public sealed record TextPara(string[] Lines, ParaKind Kind);

    /// <summary>The blocks of a note in document order (each before its nested blocks), and the
    /// note's first non-blank line outside any block.</summary>
    public sealed record NoteOutline(string FirstLine, IReadOnlyList<OutlineBlock> Blocks)
    {
        public static NoteOutline Empty { get; } = new("", Array.Empty<OutlineBlock>());
    }

    /// <summary>One block of an outline: where it sits (sibling index per level), its title path,
    /// its non-blank lines and its direct sub-blocks.</summary>
    public sealed record OutlineBlock(int[] IndexPath, string[] TitlePath, int Lines, int Blocks);

    // ── Pages ──

    /// <summary>An empty page with the page look applied.</summary>
    public static FlowDocument CreatePageDocument()
    {
        var doc = new FlowDocument();
        ApplyPageLook(doc);
        return doc;
    }

    /// <summary>
    /// The editor's page look. Body-styled defaults (18 light grey on 30) so a bare new paragraph
    /// reads as Body; the left padding is the margin that starts line selections.
    /// </summary>
    public static void ApplyPageLook(FlowDocument doc)
    {
        var body = new SolidColorBrush(Color.FromRgb(136, 136, 136));
        body.Freeze();
        doc.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        doc.FontSize = 18;
        doc.FontWeight = FontWeights.Light;
        doc.Foreground = body;
        doc.Background = Brushes.Transparent;
        doc.LineHeight = 30;
        doc.TextAlignment = TextAlignment.Left;
        doc.PagePadding = new Thickness(48, 32, 48, 160);
    }

    /// <summary>
    /// A page never starts or ends with a block: there is always a paragraph above the first pill
    /// and after the last block, so the caret has a place on both sides. An empty page gets one
    /// paragraph. Nothing is touched when the page already holds.
    /// </summary>
    public static void EnsurePageInvariants(FlowDocument doc)
    {
        var blocks = doc.Blocks;
        if (blocks.LastBlock is not Paragraph) blocks.Add(new Paragraph());
        if (blocks.FirstBlock is BlockUIContainer first) blocks.InsertBefore(first, new Paragraph());
    }

    /// <summary>Every paragraph in document order, through sections, list items and table cells,
    /// but not into pills (a sub-page is a level of its own).</summary>
    public static IEnumerable<Paragraph> AllParagraphs(BlockCollection blocks) =>
        blocks.SelectMany(ParagraphsIn);

    private static IEnumerable<Paragraph> ParagraphsIn(Block block) => block switch
    {
        Paragraph p => [p],
        Section s => AllParagraphs(s.Blocks),
        List l => l.ListItems.SelectMany(li => AllParagraphs(li.Blocks)),
        Table t => t.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells)
                              .SelectMany(c => AllParagraphs(c.Blocks)),
        _ => [],
    };

    // ── Pills ──

    /// <summary>Every pill (a container showing a PillView) in document order, through sections
    /// and list items.</summary>
    public static IEnumerable<BlockUIContainer> EnumeratePills(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            if (block is BlockUIContainer { Child: PillView } pill) yield return pill;
            else if (block is Section s)
                foreach (var p in EnumeratePills(s.Blocks)) yield return p;
            else if (block is List l)
                foreach (ListItem li in l.ListItems)
                    foreach (var p in EnumeratePills(li.Blocks)) yield return p;
        }
    }

    /// <summary>True when the block is a pill carrying its sub-page.</summary>
    public static bool IsPill(Block? block, [NotNullWhen(true)] out SubPage? page)
    {
        page = (block as BlockUIContainer)?.Tag as SubPage;
        return page != null;
    }

    public static bool HasPills(FlowDocument doc) => EnumeratePills(doc.Blocks).Any();

    /// <summary>A new pill for a sub-page; PillView reads the page back from the Tag.</summary>
    public static BlockUIContainer CreatePill(SubPage page) =>
        new(new PillView()) { Tag = page, Margin = new Thickness(0, 6, 0, 6) };

    /// <summary>The collection holding the block (page, section, list item or cell).</summary>
    public static BlockCollection? ParentBlocks(Block block) => block.SiblingBlocks;

    // ── Text and offsets ──

    /// <summary>
    /// The paragraph's text: runs in order, a LineBreak as '\n', embedded UI as nothing. The
    /// offsets of TextOffsetOf and PointerAtTextOffset count in this text.
    /// </summary>
    public static string TextOf(Paragraph p)
    {
        var sb = new StringBuilder();
        foreach (var atom in Atoms(p.Inlines))
        {
            if (atom is Run r) sb.Append(r.Text);
            else sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>How many characters of TextOf(p) lie before the position.</summary>
    public static int TextOffsetOf(Paragraph p, TextPointer at)
    {
        int count = 0;
        foreach (var atom in Atoms(p.Inlines))
        {
            if (atom is Run r)
            {
                if (at.CompareTo(r.ContentStart) <= 0) return count;
                if (at.CompareTo(r.ContentEnd) <= 0) return count + r.ContentStart.GetOffsetToPosition(at);
                count += r.Text.Length;
            }
            else
            {
                if (at.CompareTo(atom.ElementStart) <= 0) return count;
                count++;
            }
        }
        return count;
    }

    /// <summary>The position that many characters into TextOf(p), or null past its end.</summary>
    public static TextPointer? PointerAtTextOffset(Paragraph p, int offset)
    {
        if (offset < 0) return null;
        int left = offset;
        foreach (var atom in Atoms(p.Inlines))
        {
            if (atom is Run r)
            {
                if (left <= r.Text.Length) return r.ContentStart.GetPositionAtOffset(left);
                left -= r.Text.Length;
            }
            else
            {
                if (left == 0) return atom.ElementStart;
                left--;
            }
        }
        return left == 0 ? p.ContentEnd : null;
    }

    /// <summary>Runs and line breaks in document order, through spans and links.</summary>
    private static IEnumerable<Inline> Atoms(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run or LineBreak) yield return inline;
            else if (inline is Span s)
                foreach (var x in Atoms(s.Inlines)) yield return x;
        }
    }

    /// <summary>Every Run, through spans and links.</summary>
    public static IEnumerable<Run> RunsOf(InlineCollection inlines) => Atoms(inlines).OfType<Run>();

    /// <summary>
    /// Splits the paragraph at the position and returns the start of the new second paragraph,
    /// or null when it cannot. A link cannot be split by a paragraph break, so inside one the
    /// break goes before it (caret at its start) or after it.
    /// </summary>
    public static TextPointer? SafeInsertParagraphBreak(TextPointer at)
    {
        try
        {
            for (var link = DocLinks.HyperlinkAt(at); link != null; link = DocLinks.HyperlinkAt(at))
                at = at.CompareTo(link.ContentStart) <= 0 ? link.ElementStart : link.ElementEnd;
            return at.InsertParagraphBreak();
        }
        catch { return null; }
    }

    // ── Cloning ──

    /// <summary>
    /// A detached copy of the block. A pill stays a pill; with unfoldPages its page is copied too
    /// (so the copy shares no page with the source), else the copy opens the same page. Without
    /// keepFolds, stray fold markers are left out of the copied text so they cannot fold later.
    /// </summary>
    public static List<Block> CloneBlock(Block block, bool keepFolds, bool unfoldPages)
    {
        if (IsPill(block, out var page))
            return [CreatePill(unfoldPages ? page.DeepClone() : page)];
        if (block is Section s && EnumeratePills(s.Blocks).Any())
        {
            // XAML cannot carry a pill, so a section holding pills is rebuilt block by block.
            var shell = new Section();
            foreach (var b in CloneBlocks(s.Blocks, keepFolds, unfoldPages)) shell.Blocks.Add(b);
            return [shell];
        }
        var copy = (Block)XamlReader.Parse(XamlWriter.Save(block));
        if (!keepFolds)
            foreach (var run in ParagraphsIn(copy).SelectMany(p => RunsOf(p.Inlines)).ToList())
                if (run.Text.IndexOf(StartMarker) >= 0 || run.Text.IndexOf(EndMarker) >= 0)
                    run.Text = StripMarkers(run.Text);
        return [copy];
    }

    public static List<Block> CloneBlocks(IEnumerable<Block> blocks, bool keepFolds, bool unfoldPages)
    {
        var list = new List<Block>();
        foreach (var b in blocks.ToList()) list.AddRange(CloneBlock(b, keepFolds, unfoldPages));
        return list;
    }

    /// <summary>An empty span of the same kind (Bold, Italic, Hyperlink…) with the same local
    /// formatting, to hold part of the original's inlines.</summary>
    public static Span CloneSpanShell(Span s)
    {
        var shell = (Span)Activator.CreateInstance(s.GetType())!;
        var values = s.GetLocalValueEnumerator();
        while (values.MoveNext())
            if (!values.Current.Property.ReadOnly)
                shell.SetValue(values.Current.Property, values.Current.Value);
        return shell;
    }

    // ── Unfolded documents, RTF and plain text ──

    /// <summary>
    /// A detached copy of the page with every pill (at any depth) replaced by its page's content.
    /// With keepFolds the content is framed by fold markers ("\uE000" + title … "\uE001") so
    /// FoldMarkers restores the pills; without, the title is a bold line and the blocks plain
    /// content, for other applications.
    /// </summary>
    public static FlowDocument BuildUnfolded(FlowDocument doc, bool keepFolds)
    {
        var flat = CreatePageDocument();
        foreach (var b in Unfold(doc.Blocks, keepFolds)) flat.Blocks.Add(b);
        return flat;
    }

    private static List<Block> Unfold(BlockCollection blocks, bool keepFolds)
    {
        var list = new List<Block>();
        foreach (var block in blocks.ToList())
        {
            if (IsPill(block, out var sub))
            {
                list.Add(keepFolds ? new Paragraph(new Run(StartMarker + sub.Title))
                                   : new Paragraph(new Bold(new Run(sub.Title))));
                list.AddRange(Unfold(sub.Doc.Blocks, keepFolds));
                if (keepFolds) list.Add(new Paragraph(new Run(EndMarker.ToString())));
            }
            else if (block is Section s && EnumeratePills(s.Blocks).Any())
            {
                var shell = new Section();
                foreach (var b in Unfold(s.Blocks, keepFolds)) shell.Blocks.Add(b);
                list.Add(shell);
            }
            else list.AddRange(CloneBlock(block, keepFolds, false));
        }
        return list;
    }

    public static byte[] SaveRtf(FlowDocument doc)
    {
        using var ms = new MemoryStream();
        new TextRange(doc.ContentStart, doc.ContentEnd).Save(ms, DataFormats.Rtf);
        return ms.ToArray();
    }

    /// <summary>A page read from RTF; fold markers stay text until FoldMarkers.</summary>
    public static FlowDocument LoadRtf(byte[] rtf)
    {
        var doc = CreatePageDocument();
        using var ms = new MemoryStream(rtf);
        new TextRange(doc.ContentStart, doc.ContentEnd).Load(ms, DataFormats.Rtf);
        return doc;
    }

    /// <summary>The page's text, one line per paragraph; a pill gives its title line and then its
    /// page's text.</summary>
    public static string ToPlainText(FlowDocument doc)
    {
        var sb = new StringBuilder();
        AppendPlain(doc.Blocks, sb);
        return sb.ToString();
    }

    /// <summary>The text of the sub-page's content (its title is not part of it).</summary>
    public static string ToPlainText(SubPage page) => ToPlainText(page.Doc);

    private static void AppendPlain(BlockCollection blocks, StringBuilder sb)
    {
        foreach (var block in blocks)
        {
            if (IsPill(block, out var sub))
            {
                sb.AppendLine(sub.Title);
                AppendPlain(sub.Doc.Blocks, sb);
            }
            else if (block is Section s) AppendPlain(s.Blocks, sb);
            else if (block is List l)
                foreach (ListItem li in l.ListItems) AppendPlain(li.Blocks, sb);
            else if (block is Table t)
                foreach (var group in t.RowGroups)
                    foreach (var row in group.Rows)
                        foreach (var cell in row.Cells) AppendPlain(cell.Blocks, sb);
            else if (block is Paragraph p) sb.AppendLine(TextOf(p));
        }
    }

    // ── Fold markers ──

    /// <summary>
    /// Turns marker-framed runs of blocks back into pills: a paragraph starting with "\uE000"
    /// opens a block titled by the rest of its text, the matching paragraph starting with
    /// "\uE001" closes it (text after that marker stays as a paragraph after the pill). Markers
    /// count only in paragraphs of the page or its sections (never in lists or tables). A block
    /// left open runs to the end; a stray close marker is dropped. True if anything changed.
    /// </summary>
    public static bool FoldMarkers(FlowDocument doc) => FoldIn(doc.Blocks);

    private static bool FoldIn(BlockCollection blocks)
    {
        bool changed = false;
        foreach (var s in blocks.OfType<Section>().ToList()) changed |= FoldIn(s.Blocks);

        // Open starts: the start paragraph and the blocks gathered for it so far.
        var open = new List<(Paragraph Start, List<Block> Content)>();
        foreach (var block in blocks.ToList())
        {
            string lead = block is Paragraph para ? TextOf(para).TrimStart() : "";
            if (lead.Length > 0 && lead[0] == StartMarker)
            {
                open.Add(((Paragraph)block, new List<Block>()));
                changed = true;
                continue;
            }
            if (lead.Length > 0 && lead[0] == EndMarker)
            {
                changed = true;
                var end = (Paragraph)block;
                RemoveLeadingMarker(end);
                if (open.Count > 0)
                {
                    var pill = Fold(blocks, open[^1]);
                    open.RemoveAt(open.Count - 1);
                    if (open.Count > 0) { blocks.Remove(pill); open[^1].Content.Add(pill); }
                }
                // The close marker's own paragraph goes unless it held more text.
                if (TextOf(end).Trim().Length == 0) blocks.Remove(end);
                else if (open.Count > 0) { blocks.Remove(end); open[^1].Content.Add(end); }
                continue;
            }
            if (open.Count > 0) { blocks.Remove(block); open[^1].Content.Add(block); }
        }
        // Unclosed blocks run to the end, innermost first.
        for (int i = open.Count - 1; i >= 0; i--)
        {
            var pill = Fold(blocks, open[i]);
            if (i > 0) { blocks.Remove(pill); open[i - 1].Content.Add(pill); }
        }
        return changed;
    }

    /// <summary>Replaces the start paragraph with a pill whose page holds the gathered blocks.</summary>
    private static BlockUIContainer Fold(BlockCollection blocks, (Paragraph Start, List<Block> Content) frame)
    {
        var title = StripMarkers(TextOf(frame.Start)).Trim();
        var sub = new SubPage(title, CreatePageDocument());
        foreach (var b in frame.Content) sub.Doc.Blocks.Add(b);
        EnsurePageInvariants(sub.Doc);
        var pill = CreatePill(sub);
        blocks.InsertBefore(frame.Start, pill);
        blocks.Remove(frame.Start);
        return pill;
    }

    private static void RemoveLeadingMarker(Paragraph p)
    {
        foreach (var run in RunsOf(p.Inlines))
        {
            int at = run.Text.IndexOf(EndMarker);
            if (at >= 0) { run.Text = run.Text.Remove(at, 1); return; }
        }
    }

    /// <summary>The text without fold markers.</summary>
    public static string StripMarkers(string text)
    {
        if (text.IndexOf(StartMarker) < 0 && text.IndexOf(EndMarker) < 0) return text;
        return text.Replace(StartMarker.ToString(), "").Replace(EndMarker.ToString(), "");
    }

    // ── Titles and summaries ──

    /// <summary>
    /// A block title from selected text: its first line holding a letter or digit, with leading
    /// bullets dropped, whitespace collapsed and capped at 60 characters; "Untitled block" when
    /// no line is nameable.
    /// </summary>
    public static string MakeTitle(string text)
    {
        foreach (var raw in StripMarkers(text).Split('\n', '\r'))
        {
            if (!raw.Any(char.IsLetterOrDigit)) continue;
            var line = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .TrimStart('•', '·', '-', '–', '—', '*', '>', '#', ' ');
            return line.Length > 60 ? line[..57].TrimEnd() + "…" : line;
        }
        return Untitled;
    }

    /// <summary>A block's size in words, e.g. "3 lines, 2 blocks", "1 line", "Empty".</summary>
    public static string Summarize(int lines, int blocks)
    {
        var parts = new List<string>();
        if (lines > 0) parts.Add(lines == 1 ? "1 line" : $"{lines} lines");
        if (blocks > 0) parts.Add(blocks == 1 ? "1 block" : $"{blocks} blocks");
        return parts.Count == 0 ? "Empty" : string.Join(", ", parts);
    }

    /// <summary>The summary of a sub-page: its non-blank paragraphs and its direct blocks.</summary>
    public static string Summarize(SubPage page) =>
        Summarize(AllParagraphs(page.Doc.Blocks).Count(p => TextOf(p).Trim().Length > 0),
                  EnumeratePills(page.Doc.Blocks).Count());

    // ── Outlines (for NoteTextIndex) ──

    /// <summary>The outline of a note stripped from RTF; markers count in plain paragraphs only,
    /// as FoldMarkers never folds inside a list or table.</summary>
    public static NoteOutline ParseOutline(List<TextPara> paragraphs) =>
        ParseOutline(paragraphs.SelectMany(p => p.Lines.Select(l => (l, p.Kind == ParaKind.Plain))));

    /// <summary>The outline of a plain-text note, one paragraph per line.</summary>
    public static NoteOutline ParseOutline(string plainText) =>
        ParseOutline(plainText.Replace("\r\n", "\n").Split('\n', '\r').Select(l => (l, true)));

    private sealed class Level(int[] index, string[] titles, int slot)
    {
        public readonly int[] Index = index;
        public readonly string[] Titles = titles;
        public readonly int Slot = slot;
        public int Lines, Children;
    }

    /// <summary>
    /// Reads the blocks the same way FoldMarkers and the live rows see them: a block counts its
    /// non-blank lines and direct sub-blocks, a blank title reads "Untitled block", a block left
    /// open runs to the end and a stray close marker is dropped.
    /// </summary>
    private static NoteOutline ParseOutline(IEnumerable<(string Text, bool Marks)> lines)
    {
        var blocks = new List<OutlineBlock?>();
        var stack = new List<Level> { new([], [], -1) };
        string first = "";

        void Close()
        {
            var level = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            blocks[level.Slot] = new OutlineBlock(level.Index, level.Titles, level.Lines, level.Children);
        }

        foreach (var (raw, marks) in lines)
        {
            var lead = raw.TrimStart();
            if (marks && lead.Length > 0 && lead[0] == StartMarker)
            {
                var parent = stack[^1];
                var title = StripMarkers(lead).Trim();
                if (title.Length == 0) title = Untitled;
                blocks.Add(null);
                stack.Add(new Level([.. parent.Index, parent.Children++], [.. parent.Titles, title], blocks.Count - 1));
                continue;
            }
            if (marks && lead.Length > 0 && lead[0] == EndMarker && stack.Count > 1) Close();

            var text = StripMarkers(lead).Trim();
            if (text.Length == 0) continue;
            stack[^1].Lines++;
            if (stack.Count == 1 && first.Length == 0) first = text;
        }
        while (stack.Count > 1) Close();
        return new NoteOutline(first, blocks.Select(b => b!).ToList());
    }
}
