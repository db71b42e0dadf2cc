using System.Text;
using System.Text.RegularExpressions;

namespace basictranscription_csharp
{
    internal static class RtfHelper
    {
        // Resolve cp1252 safely - get encoding 1252 or fall back to Latin1
        private static readonly Encoding Cp1252 = ResolveCp1252();

        private static Encoding ResolveCp1252()
        {
            try
            {
                return Encoding.GetEncoding(1252);
            }
            catch
            {
                return Encoding.Latin1;
            }
        }

        public static bool LooksLikeRtf(byte[] buf, int len)
        {
            // Checks only for the "{\rtf" prefix, and len must not exceed buf.Length.
            return len >= 5 &&
                   buf[0] == (byte)'{' && buf[1] == (byte)'\\' &&
                   buf[2] == (byte)'r' && buf[3] == (byte)'t' && buf[4] == (byte)'f';
        }

        public static string StripToPlainText(string rtf)
        {
            // Convert string to Latin1 to preserve raw bytes
            var bytes = Encoding.Latin1.GetBytes(rtf);
            // Latin1 maps chars 0–255 one-to-one to bytes, so an RTF string built from raw bytes
            // round-trips unchanged. Chars above 255 are replaced.
            return StripToPlainText(bytes, bytes.Length);
        }

        public static string StripToPlainText(byte[] buf, int len)
        {
            return Strip(buf, len, null);
        }

        /// <summary>Paragraph-aware strip: returns the text split into
        /// paragraphs, each tagged as table cell, bullet or plain.</summary>
        public static List<NoteBlocks.TextPara> StripToParagraphs(byte[] buf, int len)
        {
            var paras = new List<NoteBlocks.TextPara>();
            Strip(buf, len, paras);
            return paras;
        }

        private static string Strip(byte[] buf, int len, List<NoteBlocks.TextPara>? paras)
        {
            // Anything shorter than "{\rtf" yields "" in plain mode and an empty list in paragraph
            // mode.
            if (len < 5) return "";

            bool paragraphMode = paras != null;
            string s = Cp1252.GetString(buf, 0, len);

            var sb = new StringBuilder(len);
            int depth = 0;
            // -1 means not skipping. Otherwise it holds the depth of the group being skipped, and
            // skipping ends at that group's closing brace.
            int skipUntilDepth = -1;
            int i = 0;
            int uSkip = 1; // ANSI bytes to drop after a \u escape (per \uc)

            // Paragraph capture (structural mode only): the paragraph kind
            // comes from table marks (\intbl, \itap, \cell, \row) and bullet
            // groups. Kinds: table cell / bullet / plain.
            bool inTable = false, bullet = false;
            // Local function that closes the current paragraph. It is called only when paragraphMode is
            // true, so paras is never null here.
            void EndParagraph(bool cell)
            {
                // A \cell end or an active table mark wins over a bullet mark.
                var kind = cell || inTable ? NoteBlocks.ParaKind.TableCell
                    : bullet ? NoteBlocks.ParaKind.Bullet : NoteBlocks.ParaKind.Plain;
                // Lines split on '\n', which only \line inserts in this mode.
                paras!.Add(new NoteBlocks.TextPara(sb.ToString().Split('\n'), kind));
                sb.Clear();
                bullet = false;
            }
            // Group scopes restore inTable at group end.
            var tableScopes = new Stack<bool>();

            while (i < s.Length)
            {
                char ch = s[i];

                if (ch == '{')
                {
                    depth++;
                    // Push on every '{' so each '}' pops the matching scope, including inside
                    // skipped groups.
                    if (paragraphMode) tableScopes.Push(inTable);
                    // The check needs s[i + 2] to exist, so a "{\" at the very end is not treated
                    // as a destination.
                    if (skipUntilDepth < 0 && i + 2 < s.Length && s[i + 1] == '\\')
                    {
                        int j = i + 2;
                        if (s[j] == '*') {
                            // ignorable destination {\*\dest ...} found → skip
                            skipUntilDepth = depth;
                        } else {
                            while (j < s.Length && char.IsLetter(s[j])) j++;
                            string kw = s.Substring(i + 2, j - (i + 2));
                            // fonttbl / colortbl / info / stylesheet / pict / object blobs carry no text.
                            if (kw == "fonttbl" || kw == "colortbl" ||
                                kw == "stylesheet" || kw == "info" ||
                                kw == "pict" || kw == "object")
                            {
                                skipUntilDepth = depth;
                            }
                            else if (paragraphMode && (kw == "pntext" || kw == "listtext"))
                            {
                                // List numbering/bullet text: drop it and mark
                                // the paragraph as a bullet.
                                skipUntilDepth = depth;
                                bullet = true;
                            }
                        }
                    }
                    i++;
                }
                else if (ch == '}')
                {
                    // Compare before decrementing: the brace that closes the skipped group is at
                    // the same depth as its opening brace.
                    if (depth == skipUntilDepth) skipUntilDepth = -1;
                    depth--;
                    if (paragraphMode)
                        if (tableScopes.Count > 0) inTable = tableScopes.Pop();
                    i++;
                }
                else if (skipUntilDepth >= 0 && depth >= skipUntilDepth)
                {
                    // A backslash takes the next character with it, so an escaped brace is text.
                    i += ch == '\\' ? 2 : 1;
                }
                else if (ch == '\\')
                {
                    i++;
                    if (i >= s.Length) break;
                    char next = s[i];

                    if (next == '\'')
                    {
                        // CP1252 escape \'xx — decode as single CP1252 byte
                        if (i + 2 < s.Length &&
                            Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                        {
                            int val = (Uri.FromHex(s[i + 1]) << 4) | Uri.FromHex(s[i + 2]);
                            // Decoded values below 0x20 are control bytes and are dropped, but the
                            // escape is still consumed.
                            if (val >= 0x20)
                            {
                                byte[] oneByte = { (byte)val };
                                sb.Append(Cp1252.GetString(oneByte));
                            }
                            i += 3;
                        }
                        else
                        {
                            // A malformed \' skips only the quote, and the following chars are
                            // read as text.
                            i++;
                        }
                    }
                    else if (next == '\\' || next == '{' || next == '}')
                    {
                        sb.Append(next);
                        i++;
                    }
                    else if (next == '\r' || next == '\n')
                    {
                        // escaped line break - ignored
                        i++;
                    }
                    else if (next == '~')
                    {
                        // non-breaking space
                        sb.Append('\u00A0');
                        i++;
                    }
                    else
                    {
                        // Control word: letters + optional signed integer param + optional space
                        int wordStart = i;
                        while (i < s.Length && char.IsLetter(s[i])) i++;
                        string kw = s.Substring(wordStart, i - wordStart);
                        int? param = null;
                        if (i < s.Length && (s[i] == '-' || char.IsDigit(s[i])))
                        {
                            bool neg = s[i] == '-';
                            if (neg) i++;
                            int digitsStart = i;
                            while (i < s.Length && char.IsDigit(s[i])) i++;
                            if (int.TryParse(s.AsSpan(digitsStart, i - digitsStart), out int n))
                                param = neg ? -n : n;
                        }
                        // the delimiter space is part of the control word - don't emit it
                        if (i < s.Length && s[i] == ' ') i++;

                        // In plain mode, paragraph, line and tab breaks become spaces, which the
                        // final whitespace collapse merges.
                        if (kw == "par")
                        {
                            if (paragraphMode) EndParagraph(false);
                            else sb.Append(' ');
                        }
                        else if (kw == "line") sb.Append(paragraphMode ? '\n' : ' ');
                        else if (kw == "tab") sb.Append(paragraphMode ? '\t' : ' ');
                        else if (paragraphMode && kw == "cell") EndParagraph(true);
                        else if (paragraphMode && kw == "row")
                        {
                            // ends the last cell if it still holds text
                            if (sb.Length > 0) EndParagraph(true);
                        }
                        else if (paragraphMode && kw == "intbl") inTable = true;
                        else if (paragraphMode && kw == "pard") inTable = false;
                        // \itapN: table nesting depth; N > 0 means inside a table
                        else if (paragraphMode && kw == "itap") inTable = param > 0;
                        else if (kw == "uc" && param.HasValue) uSkip = Math.Max(0, param.Value);
                        else if (kw == "u" && param.HasValue)
                        {
                            // \uN = UTF-16 code unit (signed): emoji → surrogate pair (\u-10179\u-8632)
                            var code = (char)(param.Value < 0 ? param.Value + 65536 : param.Value);
                            // private-use icon glyphs U+E000/U+E001 become a space in plain-text mode
                            bool icon = code == '\uE000' || code == '\uE001';
                            sb.Append(icon && !paragraphMode ? ' ' : code);
                            // the \uc ANSI fallback is in the stream right after
                            // the escape - don't let it through as literal
                            // garbage. Stop at a delimiter so a real
                            // '}'/'{'/'\' is not eaten.
                            for (int k = 0; k < uSkip && i < s.Length; k++)
                            {
                                if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '\'')
                                {
                                    // a \'XX fallback counts as one ANSI char
                                    i = Math.Min(s.Length, i + 4); // \ ' X X
                                    continue;
                                }
                                if (s[i] is '\\' or '{' or '}') break;
                                i++;
                            }
                        }
                        // other control words dropped silently
                    }
                }
                else
                {
                    // Raw CR/LF in RTF source are formatting only; real breaks come from \par and
                    // \line.
                    if (ch != '\r' && ch != '\n') sb.Append(ch);
                    i++;
                }
            }

            if (paragraphMode)
            {
                if (sb.Length > 0) EndParagraph(false);
                // In paragraph mode the result is the list, and the returned string is unused.
                return "";
            }
            // Collapse whitespace, trim.
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }
    }
}
