// trash for deleted notes: the note, its .wav and its sidecars are moved into
// a Trash folder under the save path instead of being deleted. moved files
// keep their names, so restoring is a drag back.
namespace basictranscription_csharp;

public static class NoteTrash
{
    /// <summary>
    /// Recomputed on each access, so a changed SavePath takes effect without a restart.
    /// </summary>
    public static string TrashDir => System.IO.Path.Combine(ConfigManager.SavePath, "Trash");

    /// per-note sidecars that move along with the note
    private static readonly string[] Sidecars =
        [".pinned", ".hyperpinned", ".heat", ".layout"];

    /// true when the note itself left the folder. throws nothing: a locked or
    /// already-gone note reports false
    public static bool TrashNote(string txtPath)
    {
        string moved;
        // A missing note is reported as false before anything is created, so no Trash folder
        // appears for a no-op.
        if (string.IsNullOrEmpty(txtPath) || !System.IO.File.Exists(txtPath)) return false;
        try
        {
            System.IO.Directory.CreateDirectory(TrashDir);
            // The note moves first; companions follow only if it succeeded, so a locked note
            // leaves its audio and sidecars in place with it.
            moved = MoveInto(txtPath);
        }
        catch
        {
            return false;
        }
        try { TryMove(System.IO.Path.ChangeExtension(txtPath, ".wav"), System.IO.Path.ChangeExtension(moved, ".wav")); } catch { } // best-effort
        // Sidecars are named by appending to the full note name, so "a.txt" pairs with
        // "a.txt.pinned", unlike the .wav, which replaces the extension. They follow the note's
        // name in Trash, "a (1).txt" included, so the pairs survive a restore.
        foreach (var ext in Sidecars) TryMove(txtPath + ext, moved + ext);
        return true;
    }

    /// swallows IO errors on purpose: a companion file left behind is a small
    /// loss next to a failed delete
    private static void TryMove(string src, string dest)
    {
        try { if (System.IO.File.Exists(src)) System.IO.File.Move(src, UniqueDest(dest)); } catch { }
    }

    /// trashes an in-memory body under a note-style name
    public static void TrashContent(string noteKey, string content, bool isRtf)
    {
        try
        {
            System.IO.Directory.CreateDirectory(TrashDir);
            // The key may contain path separators or other invalid characters, so it is sanitized
            // before becoming a file name.
            var dest = UniqueDest(System.IO.Path.Combine(TrashDir, Sanitize(noteKey) + ".txt"));
            // The body is encoded the same way the index decodes it, Latin-1 for RTF and UTF-8
            // otherwise, so the trashed file matches the stored bytes.
            var bytes = isRtf
                ? System.Text.Encoding.Latin1.GetBytes(content ?? "")
                : System.Text.Encoding.UTF8.GetBytes(content ?? "");
            System.IO.File.WriteAllBytes(dest, bytes);
        }
        catch { /* best-effort */ }
    }

    public static void Open()
    {
        try
        {
            System.IO.Directory.CreateDirectory(TrashDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = TrashDir,
                UseShellExecute = true,
            });
        }
        catch { /* best-effort */ }
    }

    /// File.Move's default errors when a same-named note is already trashed;
    /// a duplicate name must not turn a delete into a failure
    private static string MoveInto(string src)
    {
        var dest = UniqueDest(System.IO.Path.Combine(TrashDir, System.IO.Path.GetFileName(src)));
        System.IO.File.Move(src, dest);
        return dest;
    }

    /// <summary>
    /// For example, "n.txt" taken becomes "n (1).txt", then "n (2).txt". There is a race between
    /// the existence check and the move; a clash there throws, and the caller handles it.
    /// </summary>
    private static string UniqueDest(string dest)
    {
        if (!System.IO.File.Exists(dest)) return dest;
        var dir = System.IO.Path.GetDirectoryName(dest)!;
        var stem = System.IO.Path.GetFileNameWithoutExtension(dest);
        var ext = System.IO.Path.GetExtension(dest);
        for (int i = 1; ; i++)
        {
            var candidate = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!System.IO.File.Exists(candidate)) return candidate;
        }
    }

    private static string Sanitize(string name)
    {
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
