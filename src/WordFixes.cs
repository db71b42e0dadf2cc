using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace basictranscription_csharp
{
    /// <summary>
    /// The user's words, learned from the fixes made on transcript cards. They are kept in
    /// ConfigManager.Vocabulary (comma-separated), so they sync with the account settings and
    /// every engine sends them to the speech model as a hint. A hint only helps the model hear
    /// a word; nothing is ever replaced in the text.
    /// </summary>
    public static class WordFixes
    {
        private static readonly Regex WordPattern = new(@"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*", RegexOptions.Compiled);

        /// <summary>Raised after the words changed and were saved.</summary>
        public static event Action? Changed;

        private static List<string> Words() =>
            ConfigManager.Vocabulary.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        private static void Store(List<string> words)
        {
            ConfigManager.Vocabulary = string.Join(", ", words);
            ConfigManager.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// The words as a prompt of at most maxChars, newest first (they were fixed last, so they
        /// matter most); null when there are none.
        /// </summary>
        public static string? Hint(int maxChars)
        {
            var hint = "";
            foreach (var word in Enumerable.Reverse(Words()))
            {
                var next = hint.Length == 0 ? word : hint + ", " + word;
                if (next.Length > maxChars) break;
                hint = next;
            }
            return hint.Length == 0 ? null : hint;
        }

        /// <summary>The word the caret is in or touches, or null between words.</summary>
        public static (int Start, int Length)? WordAt(string text, int caretIndex)
        {
            foreach (Match m in WordPattern.Matches(text))
                if (caretIndex >= m.Index && caretIndex <= m.Index + m.Length)
                    return (m.Index, m.Length);
            return null;
        }

        /// <summary>
        /// Learns the words of the corrected text that the original did not have (case counts, so
        /// a fixed capital is learned too). Returns the words newly added.
        /// </summary>
        public static List<string> Learn(string original, string corrected)
        {
            var had = new HashSet<string>(WordPattern.Matches(original).Select(m => m.Value), StringComparer.Ordinal);
            var words = Words();
            var added = new List<string>();
            foreach (Match m in WordPattern.Matches(corrected))
            {
                if (had.Contains(m.Value) || words.Contains(m.Value)) continue;
                // A respelled word replaces the old spelling of the same word.
                words.RemoveAll(w => string.Equals(w, m.Value, StringComparison.OrdinalIgnoreCase));
                words.Add(m.Value);
                added.Add(m.Value);
            }
            if (added.Count > 0) Store(words);
            return added;
        }

        public static void Remove(string word)
        {
            var words = Words();
            if (words.RemoveAll(w => string.Equals(w, word, StringComparison.Ordinal)) > 0) Store(words);
        }
    }
}
