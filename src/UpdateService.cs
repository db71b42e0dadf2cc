/*
 * Checks for a newer build and installs it. The installed version comes from version.txt, or
 * "0.0.0" when that file is absent. A local source folder is checked first, and the mirror sites
 * are asked for build-info.json at most once per 30 minutes. When a newer version turns up, its
 * zip is copied or downloaded to the temp folder and a detached PowerShell script is written. The
 * app then shuts down, and the script waits for it to exit, extracts the zip over the install
 * folder and relaunches the app. Errors go to a size-capped log, and each remote check's outcome
 * is recorded in last-update-check.json.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace basictranscription_csharp;

public static class UpdateService
{
    /// <summary>
    /// One client is shared by every request.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();

    internal static string[] SiteBases { get; set; } =
    [
        "https://site-a.example",
        "https://site-b.example",
        "https://site-c.example",
    ];

    private const string DevSiteDir = @"D:\CustomApps\basictranscription\site\public";

    private static readonly TimeSpan RemoteInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// MinValue lets the first remote check through the throttle at once.
    /// </summary>
    private static DateTime _lastRemoteCheckUtc = DateTime.MinValue;

    public static async Task CheckAndUpdateAsync()
    {
        try
        {
            string localVersion = "0.0.0";
            string localVersionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
            if (File.Exists(localVersionFile))
            {
                localVersion = File.ReadAllText(localVersionFile).Trim();
            }

            // Local source folder first; the remote sites are only checked when it has nothing newer.
            if (await TryDevSourceUpdateAsync(localVersion)) return;

            var now = DateTime.UtcNow;
            // The time is stored before the request, so a failed check also waits out the
            // interval. For example, a failure at 10:00 makes a call at 10:10 return at once. The
            // local folder is checked on every call regardless.
            if (now - _lastRemoteCheckUtc < RemoteInterval) return;
            _lastRemoteCheckUtc = now;

            await TryRemoteUpdateAsync(localVersion);
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Returns true only once an update has been started, and false lets the caller go on to the
    /// remote check. Its own errors are logged and return false for the same reason.
    /// </summary>
    private static async Task<bool> TryDevSourceUpdateAsync(string localVersion)
    {
        try
        {
            if (!Directory.Exists(DevSiteDir)) return false;
            string info = Path.Combine(DevSiteDir, "build-info.json");
            string zipSrc = Path.Combine(DevSiteDir, "BasicTranscription-Update.zip");
            if (!File.Exists(info) || !File.Exists(zipSrc)) return false;

            string remoteVersion;
            using (var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(info)))
                remoteVersion = json.RootElement.GetProperty("version").GetString() ?? "0.0.0";

            // IsNewerVersion is false when either string fails to parse, so a malformed version
            // never triggers an install.
            if (!IsNewerVersion(localVersion, remoteVersion)) return false;
            // Ignore a leftover zip from an older source version: only apply when the zip is
            // at least as fresh as the info file it accompanies.
            if (File.GetLastWriteTimeUtc(zipSrc) < File.GetLastWriteTimeUtc(info).AddSeconds(-60)) return false;

            // The millisecond timestamp keeps the temp zip and script names distinct between runs.
            // Because the script deletes the temp copy afterwards, the source zip is left in
            // place.
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            string zipPath = Path.Combine(Path.GetTempPath(),
                $"BasicTranscription-Update-{remoteVersion}-{timestamp}.zip");
            File.Copy(zipSrc, zipPath, overwrite: true);

            await ApplyUpdateAsync(zipPath, remoteVersion, timestamp);
            return true;
        }
        catch (Exception ex)
        {
            LogError(ex);
            return false;
        }
    }

    private static async Task TryRemoteUpdateAsync(string localVersion)
    {
        string timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string? json = null;
        string? siteBase = null;
        Exception? lastError = null;
        // Mirrors are tried in array order and the first one that answers is used. The zip is then
        // fetched from that same site.
        foreach (var candidate in SiteBases)
        {
            try
            {
                json = await httpClient.GetStringAsync($"{candidate}/build-info.json?t={timestamp}");
                siteBase = candidate;
                break;
            }
            catch (Exception ex)
            {
                lastError = ex; // site down or unreachable — try the next mirror
            }
        }
        // The failure is recorded before throwing, so CheckAndUpdateAsync logs the last mirror's
        // error.
        if (json == null || siteBase == null)
        {
            NoteCheck(false, null, localVersion, null);
            throw lastError ?? new Exception("no update site answered");
        }

        string remoteVersion;
        using (var doc = System.Text.Json.JsonDocument.Parse(json))
            remoteVersion = doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";

        // A successful check is recorded even when the remote version is not newer.
        NoteCheck(true, siteBase, localVersion, remoteVersion);
        if (!IsNewerVersion(localVersion, remoteVersion)) return;

        string zipPath = Path.Combine(Path.GetTempPath(),
            $"BasicTranscription-Update-{remoteVersion}-{timestamp}.zip");
        using (var response = await httpClient.GetAsync($"{siteBase}/BasicTranscription-Update.zip?v={remoteVersion}&t={timestamp}"))
        {
            // A non-success status throws before the zip file is created, and the exception
            // reaches the outer catch.
            response.EnsureSuccessStatusCode();
            using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                await response.Content.CopyToAsync(fs);
        }

        await ApplyUpdateAsync(zipPath, remoteVersion, timestamp);
    }

    /// <summary>
    /// Creates the folder on each call, so the note and log writers don't fail when it doesn't
    /// exist yet.
    /// </summary>
    private static string NotesDir()
    {
        string dir = ConfigManager.LocalDataDir;
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Records the outcome of the last remote check. Best-effort.
    private static void NoteCheck(bool ok, string? site, string local, string? remote)
    {
        try
        {
            // Overwritten on each check, so only the latest outcome is kept.
            File.WriteAllText(Path.Combine(NotesDir(), "last-update-check.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    checkedAt = DateTime.UtcNow.ToString("o"),
                    ok,
                    site,
                    localVersion = local,
                    remoteVersion = remote,
                }));
        }
        catch { }
    }

    /// <summary>
    /// Detached updater: a script waits for this process to exit, then Expand-Archive's
    /// straight over the install folder (raised via "runas" if it isn't writable) and
    /// relaunches.
    /// </summary>
    private static async Task ApplyUpdateAsync(string zipPath, string newVersion, string timestamp)
    {
        string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        string installedExe = Path.Combine(installDir, "basictranscription-csharp.exe");
        string scriptPath = Path.Combine(Path.GetTempPath(), "bt-update-" + timestamp + ".ps1");

        // A quote inside a PowerShell single-quoted string is written as two, so "it's" becomes
        // "it''s".
        static string Sq(string value) => value.Replace("'", "''");
        // The script polls every 300 ms, for up to 30 seconds, until no process with the app's
        // name remains. It relaunches only when the extracted version.txt matches the new version,
        // and it removes the zip and itself either way.
        string script = $@"
$deadline = [DateTime]::UtcNow.AddSeconds(30)
while ((Get-Process -Name 'basictranscription-csharp' -ErrorAction SilentlyContinue) -and [DateTime]::UtcNow -lt $deadline) {{
    Start-Sleep -Milliseconds 300
}}
Start-Sleep -Seconds 1
try {{
    Expand-Archive -LiteralPath '{Sq(zipPath)}' -DestinationPath '{Sq(installDir)}' -Force
    $verFile = Join-Path '{Sq(installDir)}' 'version.txt'
    if ((Test-Path $verFile) -and ((Get-Content $verFile -Raw).Trim() -eq '{Sq(newVersion)}')) {{
        Start-Process -FilePath '{Sq(installedExe)}' -ErrorAction SilentlyContinue
    }}
}} catch {{ }}
Remove-Item -LiteralPath '{Sq(zipPath)}' -Force -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue
".Trim();
        await File.WriteAllTextAsync(scriptPath, script);

        bool needsElevation = !IsWritable(installDir);
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-WindowStyle Hidden -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // The "runas" verb asks for elevation, and it only takes effect because UseShellExecute is
        // true.
        if (needsElevation) psi.Verb = "runas";
        Process.Start(psi);

        // After the awaits this may be running off the UI thread, so Shutdown is marshalled to the
        // dispatcher. The exit is what ends the script's wait loop.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            System.Windows.Application.Current.Shutdown();
        });
    }

    private static bool IsNewerVersion(string local, string remote)
    {
        // Version needs two to four numeric parts, so "1" fails to parse. Parts compare
        // numerically, so 1.10.0 is newer than 1.9.0.
        return Version.TryParse(local, out var lv) && Version.TryParse(remote, out var rv) && rv > lv;
    }

    private static bool IsWritable(string dir)
    {
        try
        {
            // The GUID name keeps the probe from clashing with an existing file.
            string probe = Path.Combine(dir, ".w-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void LogError(Exception ex)
    {
        try
        {
            string path = Path.Combine(NotesDir(), "update-errors.log");
            // Past 256 KiB, only the second half of the text is kept before appending. For
            // example, a 300,000-character log keeps its last 150,000 characters.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
            {
                string existing = File.ReadAllText(path);
                File.WriteAllText(path, existing[(existing.Length / 2)..]);
            }
            File.AppendAllText(path, $"{DateTime.UtcNow:o} Update error: {ex.GetType().Name}: {ex.Message}\n");
        }
        catch { }
    }
}
