using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace basictranscription_csharp;

internal static class Utilities
{
    /// <summary>
    /// Runs of two or more dots are removed too, so "Hello... world" becomes "Hello world".
    /// </summary>
    private static readonly Regex SilencePlaceholderPattern = new(
        @"\[BLANK_AUDIO\]|\[SILENCE\]|\(silence\)|\(Music\)|\(Applause\)|\.{2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Whisper writes [BLANK_AUDIO] / [SILENCE] / (silence) / ... for empty
    /// audio. Strips them and returns what's left (empty when none of it was real
    /// speech).</summary>
    public static string StripSilencePlaceholders(string transcript)
        => SilencePlaceholderPattern.Replace(transcript, "").Trim();

    /// <summary>The spoken languages to transcribe as: the fixed pinned language,
    /// or (in auto mode) the spoken-languages list.</summary>
    public static string[] ExpectedLanguages()
    {
        string pinned = ConfigManager.Language;
        // An empty setting is treated the same as "auto".
        if (!string.IsNullOrEmpty(pinned) && pinned != "auto")
            return [pinned];

        return ParseLanguageCodes(ConfigManager.AutoLanguages);
    }

    /// <summary>Display name for a language code ("en" → "English"); the uppercased
    /// code for one .NET doesn't recognize.</summary>
    public static string LanguageName(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            // An unknown code such as "xx" is returned as "XX".
            return code.ToUpperInvariant();
        }
    }

    /// <summary>Parses "en, es, de" into distinct lowercase language codes,
    /// dropping anything that isn't a 2–3 letter code.</summary>
    public static string[] ParseLanguageCodes(string text)
    {
        // For example, "en, ES;de fr1" gives en, es, de: "fr1" is dropped, and duplicates keep
        // their first position. Null or empty text gives an empty array.
        return Regex.Split(text ?? "", @"[\s,;]+")
            .Select(c => c.Trim().ToLowerInvariant())
            .Where(c => Regex.IsMatch(c, "^[a-z]{2,3}$"))
            .Distinct()
            .ToArray();
    }

    public static string GetTimeAgo(DateTime localDateTime)
    {
        TimeSpan diff = DateTime.Now - localDateTime;
        // A time in the future gives a negative difference and shows "Just now".
        if (diff.TotalSeconds < 60) return "Just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
        // From seven days on, the month and day are shown without the year, in the current
        // culture.
        return localDateTime.ToString("MMM d");
    }

    public static string FormatDurationShort(double seconds)
    {
        // Zero or negative gives an empty string; 59.9 gives "59s" and 125.7 gives "2m 5s".
        if (seconds <= 0) return "";
        if (seconds < 60) return $"{(int)seconds}s";
        return $"{(int)(seconds / 60)}m {(int)(seconds % 60)}s";
    }

    public static string FormatFileSize(long bytes)
    {
        // Sizes under 1 MB stay in KB: 500 bytes shows "0.5 KB" and 1,572,864 shows "1.5 MB".
        return bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / 1048576.0:F1} MB";
    }

    /// <summary>A list row's preview of a note file, from its plain text as search indexes it.</summary>
    public static string FilePreview(FileInfo file, int previewChars)
        => PreviewOf(NoteTextIndex.GetLocal(file.FullName)?.Plain ?? "", previewChars);

    public static int FileWords(FileInfo file) => WordsIn(NoteTextIndex.GetLocal(file.FullName)?.Plain ?? "");

    /// <summary>A list row's preview: the first previewChars characters, with "..." when the text
    /// is longer (the same cut a save applies to its row).</summary>
    public static string PreviewOf(string plain, int previewChars)
        => plain.Length > previewChars ? plain.Substring(0, previewChars) + "..." : plain;

    public static int WordsIn(string plain)
        => plain.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Reads a file even while another process has it open for writing (e.g. a recorder
    /// flushing a large video). Opens with FileShare.ReadWrite|Delete instead of the
    /// default exclusive-read share which throws IOException on locked files.
    /// Retries up to 5 times with growing back-off for transient locks.
    /// </summary>
    public static byte[] ReadAllBytesShared(string path)
    {
        const int MaxRetries = 5;
        // The loop ends only by returning or by the sixth failure (attempt 5), which fails the
        // filter and propagates. The waits are 40, 80, 120, 160 and 200 ms, 600 ms in all.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var fs = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                return ms.ToArray();
            }
            catch (IOException) when (attempt < MaxRetries) { Thread.Sleep(40 * (attempt + 1)); }
            catch (UnauthorizedAccessException) when (attempt < MaxRetries) { Thread.Sleep(40 * (attempt + 1)); }
        }
    }

    /// <summary>
    /// Writes bytes to a file even while another process holds an incompatible handle.
    /// Uses FileShare.ReadWrite so other processes can read concurrently.
    /// Retries up to 5 times.
    /// </summary>
    public static void WriteAllBytesShared(string path, byte[] bytes)
    {
        const int MaxRetries = 5;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // FileMode.Create truncates an existing file, so a retry rewrites it from the
                // start.
                using var fs = new FileStream(
                    path,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                fs.Write(bytes, 0, bytes.Length);
                return;
            }
            catch (IOException) when (attempt < MaxRetries) { Thread.Sleep(40 * (attempt + 1)); }
            catch (UnauthorizedAccessException) when (attempt < MaxRetries) { Thread.Sleep(40 * (attempt + 1)); }
        }
    }

    /// <summary>
    /// Replaces <paramref name="path"/> with the already-written
    /// <paramref name="tmpPath"/>, preserving the destination's creation date.
    ///
    /// NTFS stamps a new file's creation time with write time, so a plain
    /// File.Move makes a long-saved note look freshly created.
    ///
    /// A new file has no creation date to preserve, so it is renamed normally.
    /// </summary>
    public static void MoveOverPreservingCreationTime(string tmpPath, string path)
    {
        DateTime? preservedCreationUtc = null;
        try
        {
            if (File.Exists(path))
                preservedCreationUtc = File.GetCreationTimeUtc(path);
        }
        catch
        {
            // No recorded creation date — leave the new file's time alone.
        }

        // The creation time is read before the move because the overwrite replaces the old file.
        File.Move(tmpPath, path, overwrite: true);

        if (preservedCreationUtc.HasValue)
        {
            try { File.SetCreationTimeUtc(path, preservedCreationUtc.Value); }
            catch
            {
                // Best-effort: some filesystems don't keep independent timestamps.
            }
        }
    }

    /// <summary>Reads the app version from version.txt next to the executable, falling back to a
    /// default.</summary>
    public static string ReadAppVersion()
    {
        try
        {
            string versionFile = Path.Combine(AppContext.BaseDirectory, "version.txt");
            if (File.Exists(versionFile))
                return File.ReadAllText(versionFile).Trim();
        }
        catch { }
        // Used when version.txt is missing or unreadable.
        return "1.0.0";
    }
}
