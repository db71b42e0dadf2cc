using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace basictranscription_csharp;

public static partial class MarkdownParser
{
    /// <summary>
    /// Markdown as editor blocks in the editor's own styles: "# " a Title, "##"… a Heading, every
    /// other non-blank line a Body paragraph; "- "/"1. " items become (nested) lists, fenced code
    /// monospaced lines. Blank lines and rules only separate.
    /// </summary>
    public static List<Block> Parse(string markdown)
    {
        var blocks = new List<Block>();
        // Open lists, outermost first, with the indent of their items.
        var lists = new List<(List List, int Indent)>();

        Paragraph Styled(IEnumerable<Inline> inlines, TextStyle style)
        {
            var p = new Paragraph();
            p.Inlines.AddRange(inlines);
            MainWindow.ApplyStyleToParagraph(p, style);
            return p;
        }

        foreach (var (code, raw) in Lines(markdown))
        {
            // Fence and code lines also close all open lists, and each code line becomes its own
            // monospaced paragraph.
            if (raw == null)
            {
                lists.Clear();
                if (code == null) continue;   // the fence line itself
                var p = Styled([new Run(code)], TextStyle.Body);
                p.FontFamily = new FontFamily("Consolas");
                blocks.Add(p);
                continue;
            }
            var line = ReadLine(raw);
            var inlines = ToInlines(ParseInline(line.Text));
            if (line.Kind is LineKind.Bullet or LineKind.Numbered)
            {
                var marker = line.Kind == LineKind.Bullet ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal;
                while (lists.Count > 0 && lists[^1].Indent > line.Indent) lists.RemoveAt(lists.Count - 1);
                // At the same indent, a change of marker ("- " after "1. ") closes that list, so
                // the item starts a sibling list.
                if (lists.Count > 0 && lists[^1].Indent == line.Indent && lists[^1].List.MarkerStyle != marker)
                    lists.RemoveAt(lists.Count - 1);
                // With no open list, or only one shallower than the item, a new list is opened.
                if (lists.Count == 0 || lists[^1].Indent < line.Indent)
                {
                    var list = new List { MarkerStyle = marker };
                    // A deeper item nests in the last item of the list above it.
                    if (lists.Count > 0 && lists[^1].List.ListItems.LastListItem is { } owner) owner.Blocks.Add(list);
                    else blocks.Add(list);
                    lists.Add((list, line.Indent));
                }
                lists[^1].List.ListItems.Add(new ListItem(Styled(inlines, TextStyle.Body)));
                continue;
            }
            // Any other line closes every open list, a blank line included, so a blank line
            // between items splits them into separate lists.
            lists.Clear();
            if (line.Kind == LineKind.Rule || line.Text.Trim().Length == 0) continue;
            // Quote lines land here as Body with their '>' marks gone. Level 1 headings are
            // Titles; levels 2 to 6 are Headings.
            blocks.Add(Styled(inlines, line.Kind != LineKind.Heading ? TextStyle.Body
                                   : line.Level == 1 ? TextStyle.Title : TextStyle.Heading));
        }
        return blocks;
    }

    private static List<Inline> ToInlines(IEnumerable<Piece> pieces)
    {
        var list = new List<Inline>();
        foreach (var piece in pieces)
        {
            switch (piece.Kind)
            {
                case Mark.Text:
                    list.Add(new Run(piece.Text));
                    break;
                case Mark.Code:
                    list.Add(new Run(piece.Text) { FontFamily = new FontFamily("Consolas") });
                    break;
                case Mark.Link:
                    var inner = ToInlines(piece.Inner);
                    // Only addresses DocLinks would open become links; others keep their label.
                    if (Uri.TryCreate(piece.Url, UriKind.Absolute, out var uri) && DocLinks.IsSafeToOpen(uri))
                    {
                        var link = new Hyperlink { NavigateUri = uri };
                        link.Inlines.AddRange(inner);
                        DocLinks.ApplyLinkLook(link);
                        list.Add(link);
                    }
                    else list.AddRange(inner);
                    break;
                default:
                    Span span = piece.Kind switch
                    {
                        Mark.Bold => new Bold(),
                        Mark.Italic => new Italic(),
                        Mark.BoldItalic => new Bold(new Italic()),
                        _ => new Span { TextDecorations = TextDecorations.Strikethrough },
                    };
                    // For BoldItalic the content goes into the inner Italic, so it is both bold
                    // and italic.
                    var holder = span is Bold { Inlines.FirstInline: Italic italic } ? italic : span;
                    holder.Inlines.AddRange(ToInlines(piece.Inner));
                    list.Add(span);
                    break;
            }
        }
        return list;
    }
}
