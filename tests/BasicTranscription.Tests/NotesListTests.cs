/*
 * Checks how the notes list is assembled. LocalNotes.Scan lists the note files of a folder newest
 * first and skips the Trash subfolder, NoteOrder.Apply sorts the rows, and Utilities builds each
 * row's preview text and word count. Note makes a note file with a chosen write time, and Item
 * makes a list row that points at it, so ordering can be tested by file time. It also checks which
 * paths count as copies rather than this computer's own notes.
 */
using System.Text;

namespace basictranscription_csharp.Tests;

/// <summary>The notes list as the editor loads it: the local scan, the row previews and the order.</summary>
[Collection("App")]
public class NotesListTests
{
    static string Note(string dir, string stem, string text, DateTime written)
    {
        var path = Path.Combine(dir, stem + ".txt");
        File.WriteAllText(path, text);
        // Setting the write time fixes the order that newest-first sorting must produce.
        File.SetLastWriteTime(path, written);
        return path;
    }

    static EditorItem Item(string path, string key, bool pinned = false, DateTime created = default) => new()
    {
        TranscriptPath = path, OriginComputerId = "pc", NoteKey = key, IsPinned = pinned, CreatedAt = created,
    };

    [Fact]
    public void Apply_PutsRankedFirstThenPinnedThenNewest()
    {
        var dir = TestHome.NewFolder("notes");
        var now = DateTime.Now;
        var old = Item(Note(dir, "old", "a", now.AddDays(-3)), "old");
        var recent = Item(Note(dir, "recent", "b", now.AddDays(-1)), "recent");
        var pinned = Item(Note(dir, "pinned", "c", now.AddDays(-5)), "pinned", pinned: true);
        var second = Item(Note(dir, "second", "d", now), "second");
        var first = Item(Note(dir, "first", "e", now.AddDays(-9)), "first");
        // A cloud note not cached here has no file: its CreatedAt places it.
        var remote = Item(Path.Combine(dir, "not-cached.txt"), "remote", created: now.AddDays(-2));
        // Ranks are looked up by NoteOrder.Key, and the upper-case "PC"/"SECOND" still matches the
        // lower-case row because the table ignores case.
        var ranks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            [NoteOrder.Key("PC", "SECOND")] = 1, [NoteOrder.Key("pc", "first")] = 0,
        };

        var order = NoteOrder.Apply([old, recent, pinned, second, first, remote], ranks).ToList();

        // Ranked rows come first by rank, with first at 0 and second at 1. Next comes the pinned
        // note. The rest follow newest first: recent at minus 1 day, remote at minus 2 by its
        // CreatedAt, and old at minus 3.
        Assert.Equal([first, second, pinned, recent, remote, old], order);
    }

    [Fact]
    public void Scan_ListsTheFolderNotesNewestFirst()
    {
        var dir = TestHome.NewFolder("notes");
        var now = DateTime.Now;
        Note(dir, "a", "x", now.AddHours(-2));
        Note(dir, "b", "x", now);
        File.WriteAllText(Path.Combine(dir, "b.txt.pinned"), "");
        Directory.CreateDirectory(Path.Combine(dir, "Trash"));
        // The note inside Trash has the newest time and is still not listed, and b.txt.pinned is
        // not taken for a note either.
        Note(Path.Combine(dir, "Trash"), "gone", "x", now);

        var names = LocalNotes.Scan(dir).Select(n => LocalNotes.DisplayName(n.Path)).ToList();

        Assert.Equal(["b", "a"], names);
        // For a local note file, Origin returns the given computer id and the file stem as the
        // note key.
        Assert.Equal(("pc", "b"), MonkPaths.Origin(Path.Combine(dir, "b.txt"), "pc"));
        // A save folder that is the Trash or the cloud cache holds copies, not this computer's notes.
        Assert.False(HierarchyService.IsInCopyFolder(Path.Combine(dir, "b.txt")));
        Assert.True(HierarchyService.IsInCopyFolder(Path.Combine(NoteTrash.TrashDir, "gone.txt")));
        Assert.True(HierarchyService.IsInCopyFolder(CloudSyncService.CachePathFor("pc-2", "n")));
    }

    [Fact]
    public void FilePreview_ShowsTheNoteTextCutAtPreviewChars_AndCountsItsWords()
    {
        var dir = TestHome.NewFolder("notes");
        var rtf = Path.Combine(dir, "styled.txt");
        File.WriteAllBytes(rtf, Encoding.Latin1.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Segoe UI;}}\pard Shopping\par\pard Milk and bread\par}"));
        var longNote = new FileInfo(Note(dir, "long", string.Join(" ", Enumerable.Repeat("word", 100)), DateTime.Now));

        // An RTF note previews as its paragraphs joined by spaces, and its four words are counted
        // from that text, not from the RTF codes.
        Assert.Equal("Shopping Milk and bread", Utilities.FilePreview(new FileInfo(rtf), ConfigManager.PreviewChars));
        Assert.Equal(4, Utilities.FileWords(new FileInfo(rtf)));
        var preview = Utilities.FilePreview(longNote, ConfigManager.PreviewChars);
        // A cut preview is PreviewChars characters plus "...", hence the +3. The 100-word note is
        // long enough to be cut.
        Assert.Equal(ConfigManager.PreviewChars + 3, preview.Length);
        Assert.EndsWith("...", preview);
        Assert.Equal(100, Utilities.FileWords(longNote));
    }
}
