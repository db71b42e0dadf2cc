using System.IO;

namespace basictranscription_csharp;

/// <summary>The folders beside the notes that hold copies of notes rather than notes.</summary>
public static class HierarchyService
{
    /// <summary>
    /// True when the file lies in the Trash or in the cloud cache of other computers' notes, so a
    /// save folder pointed at one of them does not list the copies as this computer's notes.
    /// </summary>
    public static bool IsInCopyFolder(string path)
    {
        string dir = Path.GetFullPath(Path.GetDirectoryName(path) ?? "");
        string cache = Path.GetFullPath(Path.Combine(ConfigManager.LocalDataDir, "cloud-cache"));
        return string.Equals(dir, Path.GetFullPath(NoteTrash.TrashDir), StringComparison.OrdinalIgnoreCase)
            || dir.StartsWith(cache, StringComparison.OrdinalIgnoreCase);
    }
}
