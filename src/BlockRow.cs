using System;

namespace basictranscription_csharp
{
    // ── Block list row ──
    public sealed class BlockRow
    {
        public required EditorItem Note { get; init; }
        public required string NoteKey { get; init; }
        public required int[] IndexPath { get; init; }
        public required string[] TitlePath { get; init; }
        public required string NoteLabel { get; init; }
        public required DateTime Modified { get; init; }
        public required int Lines { get; init; }
        public required int Blocks { get; init; }
        public required int Order { get; init; }

        /// <summary>
        /// Throws if TitlePath is empty, so every row needs at least one title; the last entry is
        /// the block's own name.
        /// </summary>
        public string Title => TitlePath[^1];
        /// <summary>
        /// Ends with a trailing separator so it can sit directly before Title, e.g. ["A","B","C"]
        /// gives "A › B › ".
        /// </summary>
        public string ParentPath => TitlePath.Length > 1
            ? string.Join(" › ", TitlePath[..^1]) + " › " : "";  // "" if top-level
        public string FullName => string.Join(" › ", TitlePath);
        public string Meta => $"{NoteLabel}   ·   {Utilities.GetTimeAgo(Modified)}   ·   {NoteBlocks.Summarize(Lines, Blocks)}";
        public string Tip => $"{FullName}\nIn: {NoteLabel}\nNote edited {Modified:f}";
        // Computed once per block (immutable title + file label) so searching
        // doesn't refold every title on every keystroke.
        private string? _folded;
        /// <summary>
        /// Joining with a newline keeps a match from spanning the end of the name and the start of
        /// the label.
        /// </summary>
        public string Folded => _folded ??= NoteSearch.Fold(FullName + "\n" + NoteLabel);
    }
}
