using System.IO;

namespace basictranscription_csharp;

/// <summary>
/// This computer's notes: the .txt files at the top of the save folder, the same set cloud sync
/// uploads and the pin markers sit beside.
/// </summary>
public static class LocalNotes
{
    /// <summary>Every note in the folder with its last-write time, newest first.</summary>
    public static IEnumerable<(string Path, DateTime Modified)> Scan(string folder)
    {
        List<(string Path, DateTime Modified)> notes = [];
        try
        {
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.txt"))
                notes.Add((file.FullName, file.LastWriteTime));
        }
        catch
        {
            // An unreadable folder lists what was found before the error.
        }
        return notes.OrderByDescending(n => n.Modified);
    }

    /// <summary>A note's name is its file stem, which is also its key.</summary>
    public static string DisplayName(string path) => Path.GetFileNameWithoutExtension(path);
}
