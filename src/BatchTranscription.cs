using System.Text;

namespace basictranscription_csharp;

/// <summary>
/// The decisions behind sending several files at once: which paths make
/// sense to transcribe and how their texts are laid out. The network work
/// lives in the services; this is the part that can be checked without
/// any of it, so the part that has to be exact.
/// </summary>
public static class BatchTranscription
{
    /// <summary>
    /// The extensions worth sending. Text, images and anything else is
    /// dropped rather than failed, because a folder dragged in is full
    /// of them.
    /// </summary>
    public static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".m4a", ".mp4", ".ogg", ".webm", ".flac", ".wma", ".aac"
    };

    /// <summary>
    /// The files that are actually transcribable, in the order they were
    /// given. Duplicates are dropped, so dragging the same file in twice
    /// does not bill twice.
    /// </summary>
    public static List<string> Supported(IEnumerable<string?>? paths)
    {
        var kept = new List<string>();
        if (paths == null) return kept;

        // Duplicates are compared ignoring case, so the same file given twice with different
        // casing is only sent once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // Blank and null entries are skipped rather than failing the batch.
            if (string.IsNullOrWhiteSpace(path)) continue;
            // A path with no extension gives an empty one, which is not in the set, so it is
            // dropped.
            if (!AudioExtensions.Contains(Path.GetExtension(path))) continue;
            if (!seen.Add(path)) continue;
            kept.Add(path);
        }
        return kept;
    }

    /// <summary>
    /// One block per file, headed by its name, blocks separated by a
    /// blank line.
    /// </summary>
    public static string Join(IReadOnlyList<(string File, string Text)> parts)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            // Blocks are split by one blank line; with no parts the result is an empty string.
            if (i > 0) sb.Append("\n\n");
            sb.Append(Path.GetFileName(parts[i].File));
            sb.Append('\n');
            var text = (parts[i].Text ?? "").Trim();
            // Text that is empty or only spaces after trimming gets a placeholder, so every file
            // still has a visible block.
            sb.Append(text.Length > 0 ? text : "(no speech found)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// What happened to one file. Text is null when transcription failed,
    /// Error is set when it did.
    /// </summary>
    public sealed record FileResult(string File, string? Text, string? Error);

    /// <summary>
    /// Transcribes the files one after another and keeps going when one
    /// fails, because the other files still have to come out.
    /// </summary>
    public static async Task<List<FileResult>> RunAsync(
        IReadOnlyList<string> files,
        Func<string, int, int, Task<string>> transcribeOne)
    {
        var results = new List<FileResult>();
        for (int i = 0; i < files.Count; i++)
        {
            try
            {
                // The index goes out 1-based with the total, e.g. 2 of 5, for progress display.
                var text = await transcribeOne(files[i], i + 1, files.Count);
                results.Add(new FileResult(files[i], text, null));
            }
            catch (Exception ex)
            {
                // Only the message is kept; the loop goes on to the next file.
                results.Add(new FileResult(files[i], null, ex.Message));
            }
        }
        return results;
    }

    /// <summary>
    /// The clipboard text for a finished batch, failures included inline
    /// so a half-done batch is obvious rather than silently short.
    /// </summary>
    public static string JoinResults(IReadOnlyList<FileResult> results)
        => Join(results.Select(r => (r.File, r.Error == null ? r.Text ?? "" : $"(failed: {r.Error})")).ToList());
}
