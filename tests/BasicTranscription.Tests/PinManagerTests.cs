/*
 * Checks PinManager, which keeps a note's pin state and extra data in sidecar files named after
 * the note. These are the .pinned and .hyperpinned markers, a .heat file with the last interaction
 * time in Unix milliseconds, and a .layout file. A hyper-pin also sets the ordinary pin, and
 * clearing the hyper-pin leaves that pin in place. NewNote points the save folder at a fresh
 * folder for each test, and GetHyperPinnedTxtPaths scans that folder.
 */
using System.Globalization;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class PinManagerTests
{
    /// <summary>A saved note in a new save folder.</summary>
    static string NewNote(string name = "output_1.txt")
    {
        ConfigManager.SavePath = TestHome.NewFolder("pins");
        var note = Path.Combine(ConfigManager.SavePath, name);
        File.WriteAllText(note, "text");
        return note;
    }

    [Fact]
    public void Toggle_PinsAndUnpinsThroughAMarkerFile()
    {
        var note = NewNote();
        // Toggle returns the new state, true after pinning and false after unpinning, and the
        // marker file follows it.
        Assert.True(PinManager.Toggle(note));
        Assert.True(File.Exists(note + ".pinned"));
        Assert.False(PinManager.Toggle(note));
        Assert.False(PinManager.IsPinned(note));
        Assert.False(File.Exists(note + ".pinned"));
    }

    [Fact]
    public void HyperPin_AlsoPinsAndUnHyperPinningKeepsThePin()
    {
        var note = NewNote();
        Assert.True(PinManager.ToggleHyperPin(note));
        Assert.True(PinManager.IsPinned(note));

        PinManager.SetPinned(note, false);
        // Setting hyper-pin again on a note that already has it restores the ordinary pin that
        // SetPinned removed.
        PinManager.SetHyperPinned(note, true); // already hyper-pinned: the lost pin comes back
        Assert.True(PinManager.IsPinned(note));

        Assert.False(PinManager.ToggleHyperPin(note));
        Assert.False(PinManager.IsHyperPinned(note));
        Assert.True(PinManager.IsPinned(note));
    }

    [Fact]
    public void GetHyperPinnedTxtPaths_ListsOnlyHyperPinnedNotesThatStillExist()
    {
        var note = NewNote();
        var dir = ConfigManager.SavePath;
        PinManager.SetHyperPinned(note, true);
        var plain = Path.Combine(dir, "plain.txt");
        File.WriteAllText(plain, "");
        PinManager.SetPinned(plain, true);
        // A marker whose note file is gone is skipped, and so is a note that has only a normal
        // pin.
        File.WriteAllText(Path.Combine(dir, "gone.txt.hyperpinned"), "");

        Assert.Equal([note], PinManager.GetHyperPinnedTxtPaths());
        // A save folder that does not exist gives an empty list rather than an exception.
        ConfigManager.SavePath = Path.Combine(dir, "missing");
        Assert.Empty(PinManager.GetHyperPinnedTxtPaths());
    }

    [Fact]
    public void Heat_ReadsTheLastWriteAndZeroWhenMissingOrDamaged()
    {
        var note = NewNote();
        Assert.Equal(0, PinManager.GetLastInteractionMs(note));

        var before = DateTimeOffset.Now.ToUnixTimeMilliseconds();
        PinManager.RecordInteraction(note);
        Assert.InRange(PinManager.GetLastInteractionMs(note), before, DateTimeOffset.Now.ToUnixTimeMilliseconds());
        PinManager.WriteHeat(note, 1700000000123);
        Assert.Equal(1700000000123, PinManager.GetLastInteractionMs(note));

        // The heat text is trimmed before parsing, so " 42\n" reads as 42. Text that is not a
        // number reads as 0, the same as a missing file.
        File.WriteAllText(note + ".heat", " 42\n");
        Assert.Equal(42, PinManager.GetLastInteractionMs(note));
        File.WriteAllText(note + ".heat", "soon");
        Assert.Equal(0, PinManager.GetLastInteractionMs(note));
        PinManager.ClearHeat(note);
        Assert.False(File.Exists(note + ".heat"));
    }

    [Fact]
    public void Layout_RoundTripsUnderACommaDecimalCultureAndRejectsDamagedFiles()
    {
        var note = NewNote();
        Assert.Null(PinManager.GetLayout(note));
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            PinManager.SaveLayout(note, 10.5, -20, 640, 480.25);
            // The layout is stored as four values joined by '|', with '.' decimals even under a
            // culture that uses a comma.
            Assert.Equal("10.5|-20|640|480.25", PinManager.ReadLayoutRaw(note));
            Assert.Equal((10.5, -20d, 640d, 480.25), PinManager.GetLayout(note)!.Value);
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // Fewer than four fields, or a field that is not a number, makes GetLayout return null.
        PinManager.WriteLayoutRaw(note, "1|2|3");
        Assert.Null(PinManager.GetLayout(note));
        PinManager.WriteLayoutRaw(note, "1|2|x|4");
        Assert.Null(PinManager.GetLayout(note));
        // Writing blank raw text deletes the .layout file instead of storing the text.
        PinManager.WriteLayoutRaw(note, "  ");
        Assert.False(File.Exists(note + ".layout"));
    }
}
