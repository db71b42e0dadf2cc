using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace basictranscription_csharp
{
    // Link detection for the note editor: URL-shaped text in paragraphs is wrapped in
    // Hyperlink elements with a blue, underlined look.
    public static class DocLinks
    {
        // http/https and bare www. only.
        private static readonly Regex UrlPattern = new Regex(
            @"(?<![\w@./-])(?:https?://|www\.)[^\s<>""'\u00A0“”‘’\uE000\uE001]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Freezing makes the shared brush read-only, so one instance can be used by every link and
        /// on any thread.
        /// </summary>
        private static System.Windows.Media.Brush CreateLinkBrush()
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(106, 166, 255));
            brush.Freeze();
            return brush;
        }

        public static readonly System.Windows.Media.Brush LinkBrush = CreateLinkBrush();

        /// <summary>
        /// Cheap gate so typing-time doesn't sweep every run for a word that can't
        /// possibly be part of a URL. Matches case-insensitively; over-matching only costs a
        /// sweep that finds nothing.
        /// </summary>
        public static bool MightContainUrl(string text)
            => text.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0
               || text.IndexOf("www.", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Blue + underline look for a link created by this class.</summary>
        public static void ApplyLinkLook(Hyperlink h)
        {
            h.Foreground = LinkBrush;
            h.TextDecorations = System.Windows.TextDecorations.Underline;
        }

        /// <summary>
        /// Converts URL-shaped text in the given paragraphs into links. Returns true if
        /// anything changed.
        /// </summary>
        public static bool Linkify(IEnumerable<Paragraph> paragraphs)
        {
            bool changed = false;
            // ToList snapshots the paragraphs because wrapping text in links changes the document
            // while it is enumerated.
            foreach (var para in paragraphs.ToList())
            {
                if (!MightContainUrl(NoteBlocks.TextOf(para))) continue;

                // Snapshot the URL ranges first, then wrap them from the END of the paragraph
                // backwards: wrapping splits a run into before/link/after, so earlier
                // (lower-offset) pointers stay valid while working toward the start.
                var ranges = new List<(TextPointer Start, TextPointer End, Uri Uri)>();
                // Text already inside a Hyperlink is never matched again, so running this twice
                // does not nest links.
                foreach (var run in RunsOutsideLinks(para.Inlines).ToList())
                {
                    string text = run.Text;
                    foreach (System.Text.RegularExpressions.Match m in UrlPattern.Matches(text))
                    {
                        var url = TrimUrl(m.Value);
                        if (url.Length < 8) continue;
                        if (!TryMakeUri(url, out var uri)) continue;
                        // m.Index counts characters in this Run's own text, so the offset stays
                        // inside the run.
                        var start = run.ContentStart.GetPositionAtOffset(m.Index);
                        // The end uses the trimmed length, so punctuation removed by TrimUrl stays
                        // outside the link.
                        var end = run.ContentStart.GetPositionAtOffset(m.Index + url.Length);
                        if (start == null || end == null) continue;
                        ranges.Add((start, end, uri));
                    }
                }
                // Wrapping from the last range backwards keeps the pointers saved for earlier
                // ranges valid.
                for (int i = ranges.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var (start, end, uri) = ranges[i];
                        var link = new Hyperlink(start, end) { NavigateUri = uri };
                        ApplyLinkLook(link);
                        changed = true;
                    }
                    catch { /* range invalidated by an earlier wrap; skip */ }
                }
            }
            return changed;
        }

        /// <summary>
        /// Recurses into Spans but not into Hyperlinks, including ones nested inside Spans.
        /// </summary>
        private static IEnumerable<Run> RunsOutsideLinks(InlineCollection inlines)
        {
            foreach (var inline in inlines)
            {
                if (inline is Hyperlink) continue;
                if (inline is Run r) { yield return r; continue; }
                if (inline is Span s)
                    foreach (var x in RunsOutsideLinks(s.Inlines)) yield return x;
            }
        }

        /// <summary>
        /// Strips sentence punctuation that clings to a URL ("…com/page.," → ".../page").
        /// Balanced ) and ] are kept so Wikipedia-style and markdown-style URLs survive.
        /// </summary>
        public static string TrimUrl(string url)
        {
            // Loops so stacked punctuation comes off in one call: "x.com/a)." loses "." and then
            // the unmatched ")".
            while (url.Length > 0)
            {
                char last = url[url.Length - 1];
                if (".,;:!?'\"»…".IndexOf(last) >= 0) { url = url.Substring(0, url.Length - 1); continue; }
                // A ")" is removed only while ")" outnumbers "(", so "wiki/Foo_(bar)" keeps its
                // closing paren.
                if (last == ')' && url.Count(ch => ch == '(') < url.Count(ch => ch == ')'))
                { url = url.Substring(0, url.Length - 1); continue; }
                if (last == ']' && url.Count(ch => ch == '[') < url.Count(ch => ch == ']'))
                { url = url.Substring(0, url.Length - 1); continue; }
                break;
            }
            return url;
        }

        private static bool TryMakeUri(string url, out Uri? uri)
        {
            bool ok = Uri.TryCreate(
                url.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + url : url,
                UriKind.Absolute, out uri);
            return ok && IsSafeToOpen(uri!);
        }

        // One scheme allow-list gates BOTH creating a link and opening one: http/https/mailto.
        // Everything else — file:, ms-*:, javascript: — is never hyperlinked and never launched.
        public static bool IsSafeToOpen(Uri uri)
            => uri != null && uri.IsAbsoluteUri
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);

        /// <summary>The Hyperlink enclosing a position, or null.</summary>
        public static Hyperlink? HyperlinkAt(TextPointer? tp)
        {
            // Walks up through the TextElement parents; the walk stops at the first
            // non-TextElement, such as the FlowDocument.
            DependencyObject? node = tp?.Parent;
            while (node is TextElement te)
            {
                if (te is Hyperlink hl) return hl;
                node = te.Parent;
            }
            return null;
        }

        /// <summary>
        /// Opens a link: the stored URL if there is one (it wins even if the visible text
        /// differs), otherwise the visible text. Only http/https/mailto ever launch.
        /// Returns whether a launch was started.
        /// </summary>
        public static bool Open(Hyperlink link)
        {
            Uri? target = link.NavigateUri;
            if (target == null)
            {
                if (!TryMakeUri(
                        new TextRange(link.ContentStart, link.ContentEnd).Text.Trim(),
                        out var fromText) || fromText == null)
                    return false;
                target = fromText;
            }
            // Checked again here because a NavigateUri may have been set somewhere other than
            // TryMakeUri.
            if (!IsSafeToOpen(target)) return false;
            try
            {
                // Shell execute hands the URI to the system's default handler for that scheme.
                Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }
    }
}
