/*
 * Unit tests of Utilities' static helpers. They cover stripping silence placeholders, the
 * expected-language list built from ConfigManager, short time, duration and size texts, reading
 * and writing a file that another handle holds open, and replacing a file by moving a temporary
 * one over it.
 */
using System.Globalization;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class UtilitiesTests
{
    [Fact]
    public void StripSilencePlaceholders_LeavesOnlyRealSpeech()
    {
        Assert.Equal("", Utilities.StripSilencePlaceholders(" [BLANK_AUDIO] (music) ... "));
        // Removing "[Silence]" leaves both spaces that surrounded it, and the trailing ".." is
        // dropped.
        Assert.Equal("Hello  world", Utilities.StripSilencePlaceholders("Hello [Silence] world.."));
    }

    [Fact]
    public void ExpectedLanguages_IsThePinnedLanguageOrTheCleanedAutoList()
    {
        ConfigManager.AutoLanguages = "EN, es;de  english x en";
        ConfigManager.Language = "auto";
        // The list comes out in lower case and is split on commas, semicolons and spaces.
        // "english" and "x" are dropped, and the repeated "en" appears only once.
        Assert.Equal(["en", "es", "de"], Utilities.ExpectedLanguages());
        ConfigManager.Language = "fr";
        Assert.Equal(["fr"], Utilities.ExpectedLanguages());
    }

    [Fact]
    public void ShortFormats_PickTheirUnitByRange()
    {
        var culture = CultureInfo.CurrentCulture;
        // The invariant culture fixes month names and the decimal point. The finally block
        // restores the culture for later tests.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var now = DateTime.Now;
            Assert.Equal("Just now", Utilities.GetTimeAgo(now.AddSeconds(-30)));
            Assert.Equal("5m ago", Utilities.GetTimeAgo(now.AddMinutes(-5.5)));
            Assert.Equal("3h ago", Utilities.GetTimeAgo(now.AddHours(-3.2)));
            Assert.Equal("6d ago", Utilities.GetTimeAgo(now.AddDays(-6.5)));
            // 30 days is past the day range, so a month-and-day date is shown.
            Assert.Equal(now.AddDays(-30).ToString("MMM d"), Utilities.GetTimeAgo(now.AddDays(-30)));

            Assert.Equal("", Utilities.FormatDurationShort(0));
            // The fraction is dropped: 59.9 gives 59s, and 125 seconds gives 2m 5s.
            Assert.Equal("59s", Utilities.FormatDurationShort(59.9));
            Assert.Equal("2m 5s", Utilities.FormatDurationShort(125));

            // 1536 / 1024 = 1.5, and 3 × 1048576 / 1048576 = 3.0, each shown with one decimal.
            Assert.Equal("1.5 KB", Utilities.FormatFileSize(1536));
            Assert.Equal("3.0 MB", Utilities.FormatFileSize(3 * 1048576));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void SharedReadAndWrite_WorkWhileAnotherHandleHoldsTheFile()
    {
        var path = Path.Combine(TestHome.Root, "shared-" + Guid.NewGuid().ToString("N") + ".mp4");
        // The share flags on this stream let the helpers open the same file while the stream is
        // still open.
        using (var recorder = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
        {
            recorder.Write([1, 2, 3]);
            recorder.Flush();
            Assert.Equal([1, 2, 3], Utilities.ReadAllBytesShared(path));
            Utilities.WriteAllBytesShared(path, [9]);
        }
        // Writing one byte over three leaves a file one byte long.
        Assert.Equal([9], File.ReadAllBytes(path));
    }

    [Fact]
    public void MoveOverPreservingCreationTime_ReplacesOrCreatesTheNote()
    {
        var dir = TestHome.NewFolder("move");
        string note = Path.Combine(dir, "n.txt"), fresh = Path.Combine(dir, "new.txt"), tmp = Path.Combine(dir, "n.tmp");
        File.WriteAllText(note, "old");
        File.WriteAllText(tmp, "new");
        // The first move replaces an existing note and the second creates a new one; tmp is gone
        // after each move.
        Utilities.MoveOverPreservingCreationTime(tmp, note);
        File.WriteAllText(tmp, "first");
        Utilities.MoveOverPreservingCreationTime(tmp, fresh);

        Assert.Equal("new", File.ReadAllText(note));
        Assert.Equal("first", File.ReadAllText(fresh));
        Assert.False(File.Exists(tmp));
    }
}
