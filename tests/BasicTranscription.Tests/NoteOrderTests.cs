/*
 * Checks that NoteOrder's manual ranks, which are kept per computer id and note key in
 * note-order.json, survive a simulated restart. Restart clears the private loaded flag and the
 * rank table by reflection, so the next call has to read the file again. That proves each change
 * was written to disk.
 */
using System.Reflection;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class NoteOrderTests
{
    static readonly string OrderFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BasicTranscription", "note-order.json");

    /// <summary>As after a program restart: the ranks are read from the file again.</summary>
    static void Restart()
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        typeof(NoteOrder).GetField("_loaded", Static)!.SetValue(null, false);
        // The table put back is case-insensitive, so lookups such as "PC1"/"B" match "pc1"/"b" as
        // the tests expect.
        typeof(NoteOrder).GetField("_ranks", Static)!.SetValue(null, new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase));
    }

    [Fact]
    public void SetSequence_ReplacesTheOrderAndSurvivesARestartIgnoringCase()
    {
        NoteOrder.SetSequence([("pc1", "a"), ("pc1", "b")]);
        // The second SetSequence replaces the first instead of merging with it. The ranks become
        // 0, 1 and 2 in list order, and pc1/a, which is missing from the new list, ends up with no
        // rank.
        NoteOrder.SetSequence([("PC1", "B"), ("pc2", "a"), ("pc1", "c")]);
        Restart();

        Assert.True(NoteOrder.HasManualOrder);
        Assert.Equal(0, NoteOrder.GetRank("pc1", "b"));
        Assert.Equal(1, NoteOrder.GetRank("pc2", "a"));
        Assert.Equal(2, NoteOrder.GetRank("pc1", "c"));
        Assert.Null(NoteOrder.GetRank("pc1", "a")); // left out of the new sequence: unranked
    }

    [Fact]
    public void ForgetAndReset_AreWrittenToTheFile()
    {
        NoteOrder.SetSequence([("pc", "a"), ("pc", "b")]);
        NoteOrder.Forget("PC", "A");
        Restart();
        Assert.Equal(["pc|b"], NoteOrder.Snapshot().Keys);

        NoteOrder.Reset();
        Restart();
        Assert.False(NoteOrder.HasManualOrder);
    }

    [Fact]
    public void AnUnreadableFile_MeansNoCustomOrder()
    {
        NoteOrder.SetSequence([("pc", "a")]);
        // A file that is not valid JSON reads as no manual order at all, not as an error.
        File.WriteAllText(OrderFile, "{not json");
        Restart();

        Assert.False(NoteOrder.HasManualOrder);
        Assert.Null(NoteOrder.GetRank("pc", "a"));
    }
}
