using System.Runtime.CompilerServices;

namespace basictranscription_csharp.Tests;

/// <summary>
/// Points HOME and the XDG folders at a fresh temporary folder before any static of the app is
/// touched, so no test reads or writes the real user's settings, notes or sessions.
/// </summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bt-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Root, ".cache"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Root, "Documents"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
        // GetFolderPath gives "" for a folder that does not exist, which would turn the app's
        // settings and notes paths into paths relative to the test's working folder.
        foreach (var dir in new[] { ".config", Path.Combine(".local", "share"), ".cache", "Documents", "Desktop" })
            Directory.CreateDirectory(Path.Combine(Root, dir));
    }

    /// <summary>A new empty folder under Root, its name starting with prefix.</summary>
    public static string NewFolder(string prefix) =>
        Directory.CreateDirectory(Path.Combine(Root, prefix + "-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>The app keeps its state in statics, so every test class shares this one collection.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection { }
