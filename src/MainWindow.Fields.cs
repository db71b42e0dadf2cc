using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Path = System.IO.Path;
using WpfClipboard = System.Windows.Clipboard;

namespace basictranscription_csharp;

public partial class MainWindow : Window
{
    // ── Style dots: one cue per paragraph ──
    private static readonly System.Windows.Media.Brush DotTitleBrush = FrozenBrush(0x70, 0x70, 0x70);
    private static readonly System.Windows.Media.Brush DotHeadingBrush = FrozenBrush(0x4A, 0x4A, 0x4A);
    private static readonly System.Windows.Media.Brush DotBlockBrush = FrozenBrush(0x5A, 0x5A, 0x5A);
    private static readonly System.Windows.Media.Brush DotActiveBrush = FrozenBrush(0xD8, 0xD8, 0xD8);
    /// <summary>
    /// Brushes.White is already frozen, so it needs no FrozenBrush wrapper.
    /// </summary>
    private static readonly System.Windows.Media.Brush DotHoverBrush = System.Windows.Media.Brushes.White;
    // One idle brush for every floating toolbar control.
    private static readonly System.Windows.Media.Brush FloatIdleBrush = FrozenBrush(0x8A, 0x8A, 0x8A);

    /// <summary>
    /// Static, so the setting is shared by every window in the process.
    /// </summary>
    private static bool _filterListOnSearch = true;

    // ── Search highlight overlay ──
    private static readonly System.Windows.Media.Brush MatchBrush = Frozen(System.Windows.Media.Color.FromArgb(0x48, 0xFF, 0xCC, 0x33));
    /// <summary>
    /// Stronger alpha than MatchBrush, so the current match stands out over the other matches.
    /// </summary>
    private static readonly System.Windows.Media.Brush CurrentMatchBrush = Frozen(System.Windows.Media.Color.FromArgb(0x90, 0xFF, 0x9A, 0x1C));
    // Vertical-scrollbar ticks, one at each match's scroll position.
    private static readonly System.Windows.Media.Brush TickBrush = Frozen(System.Windows.Media.Color.FromArgb(0xB0, 0xE0, 0xB0, 0x40));

    // Search scope chip colours.
    private static readonly System.Windows.Media.Brush ScopeOnBg = Frozen(System.Windows.Media.Color.FromRgb(0x1B, 0x26, 0x3A));
    private static readonly System.Windows.Media.Brush ScopeOnFg = Frozen(System.Windows.Media.Color.FromRgb(0x9C, 0xC2, 0xFF));
    private static readonly System.Windows.Media.Brush ScopeOffFg = Frozen(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));

    // Disk cache lives in %LOCALAPPDATA%.
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BasicTranscription", "cache");

    // Style button foregrounds.
    private static readonly System.Windows.Media.SolidColorBrush _styleActiveBrush = Frozen(System.Windows.Media.Colors.White);
    private static readonly System.Windows.Media.SolidColorBrush _styleInactiveBrush = Frozen(System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44));

    // ── Save status ──
    private static readonly System.Windows.Media.SolidColorBrush _savingBrush = Frozen(System.Windows.Media.Color.FromRgb(0xCC, 0xAA, 0x00));
    private static readonly System.Windows.Media.SolidColorBrush _savedBrush = Frozen(System.Windows.Media.Color.FromRgb(0x44, 0xCC, 0x44));
    private static readonly System.Windows.Media.SolidColorBrush _savedDimBrush = Frozen(System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44));
    private static readonly System.Windows.Media.SolidColorBrush _errorBrush = Frozen(System.Windows.Media.Color.FromRgb(0xCC, 0x44, 0x44));

    // ── Deleted notes ──
    // Keyed case-insensitively on the path.
    private static readonly HashSet<string> _deletedNotePaths = new(StringComparer.OrdinalIgnoreCase);

    // ── Preview cache ──
    // Keyed case-insensitively on the path.
    private static readonly ConcurrentDictionary<string, (long Length, string Preview)> _previewCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string _saveGuardLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        "basictranscription_crash.log");

    /// <summary>
    /// Walks the page depth-first: each block is listed before its nested blocks, and order
    /// keeps rising across every level, giving one running order for the whole note.
    /// </summary>
    private static void CollectLiveRows(FlowDocument page, int[] index, string[] titles, EditorItem note, string key,
        string label, DateTime modified, List<BlockRow> rows, ref int order)
    {
        // One row per block pill anywhere in the page, numbered in order.
        int ord = 0;
        // EnumeratePills can yield items that IsPill then rejects; a rejected item takes no ord
        // number.
        foreach (var blk in NoteBlocks.EnumeratePills(page.Blocks))
        {
            if (!NoteBlocks.IsPill(blk, out var sp)) continue;
            // A blank or whitespace-only title falls back to "Untitled block" so the title path
            // never holds an empty segment.
            string title = string.IsNullOrWhiteSpace(sp.Title) ? "Untitled block" : sp.Title;
            // The index path grows by one entry per nesting level, and ord counts only pills
            // accepted at this level, so siblings get 0, 1, 2 in page order.
            int[] childIndex = [.. index, ord++];
            string[] childTitles = [.. titles, title];
            rows.Add(new BlockRow
            {
                Note = note,
                NoteKey = key,
                IndexPath = childIndex,
                TitlePath = childTitles,
                NoteLabel = label,
                Modified = modified,
                Lines = NoteBlocks.AllParagraphs(sp.Doc.Blocks).Count(p => NoteBlocks.TextOf(p).Trim().Length > 0),
                Blocks = NoteBlocks.EnumeratePills(sp.Doc.Blocks).Count(),
                Order = order++
            });
            // Nested blocks must be listed too.
            CollectLiveRows(sp.Doc, childIndex, childTitles, note, key, label, modified, rows, ref order);
        }
    }

    /// <summary>One open block level in the stack: the pill that spawned it, its
    /// content, and where the view sat one level up when they opened it.</summary>
    private sealed record PageFrame(BlockUIContainer Pill, SubPage Page, double ParentScroll);
}
