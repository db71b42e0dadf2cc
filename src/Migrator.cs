using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace basictranscription_csharp;

/// <summary>
/// One-shot self-relocation to the per-user install root.
///
/// Program Files is write-protected for normal users, so when the app runs
/// from under %ProgramFiles% it is moved to
/// {localappdata}\Programs\BasicTranscription.
/// </summary>
public static class Migrator
{
    private const string RunKey  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "BasicTranscription_CSharp";
    private const string ExeName = "basictranscription-csharp.exe";

    public static string PerUserDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "BasicTranscription");

    /// <summary>
    /// If running from under %ProgramFiles%: copy the whole app dir (including
    /// its data/ subdirectory) to %LOCALAPPDATA%\Programs\BasicTranscription,
    /// repoint the Run key at the new exe, relaunch, and return true so the
    /// caller can Shutdown(0). Idempotent — returns false when already in place
    /// or when any step fails (caller continues in the current location).
    /// </summary>
    public static bool MaybeRelocateToPerUser()
    {
        try
        {
            // Trailing separators are trimmed so the equality check against PerUserDir and the
            // prefix checks compare like with like.
            string exeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');

            // Already in the target location → nothing to do.
            string target = PerUserDir;
            if (string.Equals(exeDir, target, StringComparison.OrdinalIgnoreCase))
                return false;

            // Only relocate when we're under Program Files (the failure case).
            string pf   = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Both Program Files roots are checked because a 32-bit or 64-bit layout can place the
            // app under either one.
            string pfX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            bool inPf =
                (!string.IsNullOrEmpty(pf)    && exeDir.StartsWith(pf,    StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(pfX86) && exeDir.StartsWith(pfX86, StringComparison.OrdinalIgnoreCase));
            if (!inPf) return false;

            // Copy the whole app folder (data/ included); an incomplete copy is never launched.
            if (!CopyDirectory(exeDir, target))
                return false;

            // Verify we actually got the exe in place.
            string destExe = Path.Combine(target, ExeName);
            if (!File.Exists(destExe))
                return false;

            // Repoint Run key (best-effort), only where start-at-login already has an entry.
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                if (key?.GetValue(RunName) != null) key.SetValue(RunName, destExe);
            }
            catch { /* non-fatal */ }

            // Relaunch from new folder, then signal caller to exit.
            Process.Start(new ProcessStartInfo
            {
                FileName  = "explorer.exe",
                Arguments = $"\"{destExe}\"",
                UseShellExecute = true,
            });

            // Returning true tells the caller to exit; the old copy is left in place.
            return true;
        }
        catch
        {
            // Any failure, including in the copy itself, leaves the app running from where it
            // started.
            return false; // never crash at startup because of migration
        }
    }

    private static bool CopyDirectory(string src, string dst)
    {
        bool copiedAll = true;
        Directory.CreateDirectory(dst);

        // Recreate the directory tree.
        foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(src, dir);
            Directory.CreateDirectory(Path.Combine(dst, rel));
        }

        // A file that cannot be copied is skipped and the copy reported incomplete.
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(src, file);
            string destFile = Path.Combine(dst, rel);

            try
            {
                // The parent folder is created again here because the tree pass above does not run
                // per file.
                Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                // Overwriting lets a repeated run refresh an earlier copy instead of failing on
                // existing files.
                File.Copy(file, destFile, overwrite: true);
            }
            catch { copiedAll = false; }
        }
        return copiedAll;
    }
}
