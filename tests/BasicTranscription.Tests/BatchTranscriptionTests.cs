/*
 * Checks the batch helper's three stages. Supported filters a picked file list down to audio
 * files, RunAsync feeds each kept file in turn to a transcribe delegate the caller supplies, and
 * JoinResults formats the resulting FileResult records into one text. The tests fix the filtering
 * order and the 1-based progress numbering, and they show that a file that throws becomes an error
 * entry instead of stopping the run.
 */
namespace basictranscription_csharp.Tests;

[Collection("App")]
public class BatchTranscriptionTests
{
    [Fact]
    public void Supported_KeepsAudioFilesInOrderOnceEach()
    {
        // Null, blank, non-audio and extension-less entries drop out. "B.mp3" is dropped as a
        // repeat of "b.MP3", so names compare ignoring case and the first spelling seen is the one
        // kept.
        var kept = BatchTranscription.Supported(
            ["b.MP3", null, " ", "notes.txt", "noext", "a.wav", "B.mp3", "c.webm"]);

        Assert.Equal(["b.MP3", "a.wav", "c.webm"], kept);
        Assert.Empty(BatchTranscription.Supported(null));
    }

    [Fact]
    public async Task RunAsync_GoesInOrderWithProgressAndKeepsGoingPastAFailure()
    {
        var calls = new List<string>();
        var results = await BatchTranscription.RunAsync(["a.mp3", "b.mp3", "c.mp3"], async (file, i, n) =>
        {
            calls.Add($"{file} {i}/{n}");
            await Task.Yield();
            // The thrown message "quota" becomes the error of the second result, and c.mp3 is
            // still transcribed after it.
            if (file == "b.mp3") throw new InvalidOperationException("quota");
            return "text " + file;
        });

        Assert.Equal(["a.mp3 1/3", "b.mp3 2/3", "c.mp3 3/3"], calls);
        Assert.Equal(new BatchTranscription.FileResult("a.mp3", "text a.mp3", null), results[0]);
        Assert.Equal(new BatchTranscription.FileResult("b.mp3", null, "quota"), results[1]);
        Assert.Equal(new BatchTranscription.FileResult("c.mp3", "text c.mp3", null), results[2]);
    }

    [Fact]
    public void JoinResults_HeadsBlocksWithFileNamesAndShowsFailuresInline()
    {
        var dir = Path.Combine("rec", "day");
        var text = BatchTranscription.JoinResults([
            new(Path.Combine(dir, "a.mp3"), "  hello \n", null),
            new(Path.Combine(dir, "b.mp3"), null, "quota"),
            new(Path.Combine(dir, "c.mp3"), "   ", null)]);

        // Each block is headed by the bare file name and its text is trimmed. A failure shows as
        // "(failed: message)" and whitespace-only text as "(no speech found)", with one blank line
        // between blocks.
        Assert.Equal("a.mp3\nhello\n\nb.mp3\n(failed: quota)\n\nc.mp3\n(no speech found)", text);
        Assert.Equal("", BatchTranscription.JoinResults([]));
    }
}
