/*
 * Checks NoteTrash, which moves deleted notes into NoteTrash.TrashDir instead of removing them.
 * TrashNote carries along the note's audio file of the same stem and its .pinned and .heat
 * sidecars, and it numbers a name that is already taken. TrashContent writes a note body that is
 * given only as text.
 */
using System.Text;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class NoteTrashTests
{
    /// <summary>Points the save folder at a new empty folder and returns it.</summary>
    static string NewSaveFolder()
    {
        ConfigManager.SavePath = TestHome.NewFolder("save");
        return ConfigManager.SavePath;
    }

    static IEnumerable<string?> Names(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).Order();

    [Fact]
    public void TrashNote_MovesTheNoteWithItsAudioAndSidecars()
    {
        var dir = NewSaveFolder();
        var note = Path.Combine(dir, "n.txt");
        // other.txt shares no stem with n.txt, so it stays, and only n's own files move.
        foreach (var f in new[] { note, Path.Combine(dir, "n.wav"), note + ".pinned", note + ".heat", Path.Combine(dir, "other.txt") })
            File.WriteAllText(f, "x");

        Assert.True(NoteTrash.TrashNote(note));
        Assert.Equal(["other.txt"], Names(dir));
        Assert.Equal(["n.txt", "n.txt.heat", "n.txt.pinned", "n.wav"], Names(NoteTrash.TrashDir));
    }

    [Fact]
    public void TrashNote_NumbersASecondNoteOfTheSameNameAndReportsAMissingOne()
    {
        var note = Path.Combine(NewSaveFolder(), "n.txt");
        // A missing note returns false and leaves no trash folder behind, so the folder is only
        // made when something is moved.
        Assert.False(NoteTrash.TrashNote(note));
        Assert.False(Directory.Exists(NoteTrash.TrashDir));

        File.WriteAllText(note, "first");
        Assert.True(NoteTrash.TrashNote(note));
        File.WriteAllText(note, "second");
        Assert.True(NoteTrash.TrashNote(note));
        Assert.Equal("first", File.ReadAllText(Path.Combine(NoteTrash.TrashDir, "n.txt")));
        // The second note gets " (1)" before its extension, so the first one is not overwritten.
        Assert.Equal("second", File.ReadAllText(Path.Combine(NoteTrash.TrashDir, "n (1).txt")));
    }

    [Fact]
    public void TrashContent_WritesUnderASafeNameInTheBodysEncoding()
    {
        NewSaveFolder();
        // The slash in the name would otherwise form a path, so it becomes an underscore, while
        // the accented letter is kept.
        NoteTrash.TrashContent("pc/é note", "café", isRtf: false);
        NoteTrash.TrashContent("pc/é note", "{\\rtf1 caf\u00e9}", isRtf: true);

        // Plain text is stored as UTF-8 bytes and RTF as Latin-1 bytes. The second call with the
        // same name is numbered the same way as in TrashNote.
        Assert.Equal(Encoding.UTF8.GetBytes("café"), File.ReadAllBytes(Path.Combine(NoteTrash.TrashDir, "pc_é note.txt")));
        Assert.Equal(Encoding.Latin1.GetBytes("{\\rtf1 caf\u00e9}"),
            File.ReadAllBytes(Path.Combine(NoteTrash.TrashDir, "pc_é note (1).txt")));
    }
}
