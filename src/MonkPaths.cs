using System.IO;

namespace basictranscription_csharp;

/// <summary>Where a note file stands in the synced identity (computer id, note key).</summary>
public static class MonkPaths
{
    /// <summary>
    /// A note in the save folder was written by this computer, and its key is its file stem, as
    /// the cloud rows, <see cref="EditorItem.NoteKey"/> and the order file have it.
    /// </summary>
    public static (string ComputerId, string NoteKey) Origin(string path, string thisComputerId)
        => (thisComputerId, Path.GetFileNameWithoutExtension(path));
}
