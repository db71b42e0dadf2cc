using System.Text;
using System.Text.RegularExpressions;

namespace basictranscription_csharp;

/// <summary>
/// Reads Markdown (what a prompt's model answers with): StripMarkdown gives plain text for pasting
/// into other applications, Parse gives editor blocks. The counterpart of MarkdownExporter. This
/// part holds the line and inline reading, which needs no WPF.
/// </summary>
public static partial class MarkdownParser
{
    internal enum LineKind { Text, Heading, Bullet, Numbered, Quote, Rule }

    /// <summary>One Markdown line: its kind, heading level or list number, indent and content.</summary>
    internal sealed record MdLine(LineKind Kind, int Level, int Indent, string Text);

    internal enum Mark { Text, Code, Bold, Italic, BoldItalic, Strike, Link }

    /// <summary>A piece of inline Markdown: literal text, code, or a mark around inner pieces.</summary>
    internal sealed record Piece(Mark Kind, string Text, IReadOnlyList<Piece> Inner, string? Url = null);

    private static readonly Regex Heading = new(@"^(#{1,6})\s+(.*?)(?:\s+#+)?\s*$");
    private static readonly Regex Bullet = new(@"^[-*+]\s+(.*)$");
    private static readonly Regex Numbered = new(@"^(\d{1,9})[.)]\s+(.*)$");
    private static readonly Regex Rule = new(@"^(?:(?:-\s*){3,}|(?:\*\s*){3,}|(?:_\s*){3,})$");
    private static readonly Regex Fence = new(@"^\s*(```|~~~)");

    // Order matters: escapes and code first (their content is literal), then the longest marks.
    private static readonly Regex Inline = new(
        @"\\(?<esc>[\\`*_{}\[\]()#+\-.!>~|])" +
        @"|`(?<code>[^`]+)`" +
        @"|\*\*\*(?<bi>[^\s*](?:.*?[^\s\\])?)\*\*\*" +
        @"|\*\*(?<b>[^\s*](?:.*?[^\s\\])?)\*\*" +
        @"|(?<!\w)__(?<b2>[^\s_](?:.*?[^\s\\])?)__(?!\w)" +
        @"|~~(?<s>.+?)~~" +
        @"|\[(?<lt>[^\]]+)\]\((?<lu>[^)\s]+)\)" +
        @"|\*(?<i>[^\s*](?:.*?[^\s\\])?)\*" +
        @"|(?<!\w)_(?<i2>[^\s_](?:.*?[^\s\\])?)_(?!\w)");

    /// <summary>
    /// Plain text of Markdown: heading hashes, emphasis, code marks, quote marks, rules and
    /// escapes go; a link keeps its label and address ("label (url)"); list items keep "- " or
    /// their number; fenced code keeps its lines as they are. Runs of blank lines shrink to one.
    /// </summary>
    public static string StripMarkdown(string markdown)
    {
        var lines = new List<string>();
        foreach (var (code, raw) in Lines(markdown))
        {
            if (code != null) { lines.Add(code); continue; }
            if (raw == null) continue;   // a fence line
            var line = ReadLine(raw);
            string text = Flatten(ParseInline(line.Text));
            string indent = new(' ', line.Indent);
            lines.Add(line.Kind switch
            {
                LineKind.Bullet => indent + "- " + text,
                LineKind.Numbered => indent + line.Level + ". " + text,
                LineKind.Rule => "",
                _ => text,
            });
        }
        var joined = string.Join("\n", lines);
        return Regex.Replace(joined, @"\n[ \t]*(?:\n[ \t]*)+\n", "\n\n").Trim();
    }

    /// <summary>
    /// The lines of the text: (code line, null) inside a fence, (null, null) for a fence line
    /// itself, (null, line) for everything else.
    /// </summary>
    internal static IEnumerable<(string? Code, string? Line)> Lines(string markdown)
    {
        bool inFence = false;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n', '\r'))
        {
            if (Fence.IsMatch(raw)) { inFence = !inFence; yield return (null, null); continue; }
            yield return inFence ? (raw, null) : (null, raw);
        }
    }

    /// <summary>What one (non-code) line is. Blank lines come back as empty Text.</summary>
    internal static MdLine ReadLine(string raw)
    {
        var trimmed = raw.TrimEnd();
        int indent = trimmed.Length - trimmed.TrimStart().Length;
        var s = trimmed.TrimStart();
        Match m;
        if (Rule.IsMatch(s)) return new MdLine(LineKind.Rule, 0, 0, "");
        if ((m = Heading.Match(s)).Success) return new MdLine(LineKind.Heading, m.Groups[1].Length, 0, m.Groups[2].Value);
        if ((m = Bullet.Match(s)).Success) return new MdLine(LineKind.Bullet, 0, indent, m.Groups[1].Value);
        if ((m = Numbered.Match(s)).Success)
            return new MdLine(LineKind.Numbered, int.Parse(m.Groups[1].Value), indent, m.Groups[2].Value);
        if (s.StartsWith('>')) return new MdLine(LineKind.Quote, 0, 0, s.TrimStart('>', ' '));
        return new MdLine(LineKind.Text, 0, 0, s);
    }

    /// <summary>Inline Markdown as pieces; marks nest (a link label or bold text is read again).</summary>
    internal static List<Piece> ParseInline(string text)
    {
        var pieces = new List<Piece>();
        var plain = new StringBuilder();
        void Flush()
        {
            if (plain.Length > 0) pieces.Add(new Piece(Mark.Text, plain.ToString(), []));
            plain.Clear();
        }
        int at = 0;
        foreach (Match m in Inline.Matches(text))
        {
            plain.Append(text, at, m.Index - at);
            at = m.Index + m.Length;
            if (m.Groups["esc"].Success) { plain.Append(m.Groups["esc"].Value); continue; }
            Flush();
            if (m.Groups["code"].Success) pieces.Add(new Piece(Mark.Code, m.Groups["code"].Value, []));
            else if (m.Groups["lt"].Success)
                pieces.Add(new Piece(Mark.Link, "", ParseInline(m.Groups["lt"].Value), m.Groups["lu"].Value));
            else
            {
                var (kind, inner) =
                    m.Groups["bi"].Success ? (Mark.BoldItalic, m.Groups["bi"].Value)
                    : m.Groups["b"].Success ? (Mark.Bold, m.Groups["b"].Value)
                    : m.Groups["b2"].Success ? (Mark.Bold, m.Groups["b2"].Value)
                    : m.Groups["s"].Success ? (Mark.Strike, m.Groups["s"].Value)
                    : m.Groups["i"].Success ? (Mark.Italic, m.Groups["i"].Value)
                    : (Mark.Italic, m.Groups["i2"].Value);
                pieces.Add(new Piece(kind, "", ParseInline(inner)));
            }
        }
        plain.Append(text, at, text.Length - at);
        Flush();
        return pieces;
    }

    /// <summary>The text of the pieces; a link whose label is not its address adds " (url)".</summary>
    internal static string Flatten(IEnumerable<Piece> pieces)
    {
        var sb = new StringBuilder();
        foreach (var p in pieces)
        {
            if (p.Kind is Mark.Text or Mark.Code) { sb.Append(p.Text); continue; }
            var inner = Flatten(p.Inner);
            sb.Append(inner);
            if (p.Kind == Mark.Link && p.Url != null && p.Url != inner) sb.Append(" (").Append(p.Url).Append(')');
        }
        return sb.ToString();
    }
}
