/*
 * Checks that ConfigManager's static settings survive a save and load through config.ini under the
 * roaming application data folder. It also checks that Save does not write over a file it has not
 * loaded. FreshStart resets the private _loaded flag by reflection and rebuilds the folder to
 * mimic a program start, so each test controls both the in-memory state and the disk. The tests
 * cover the key=value format under a culture with comma decimals, damaged lines, the first-run
 * flag, the computer id and the active API key.
 */
using System.Globalization;
using System.Reflection;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class ConfigManagerTests
{
    static readonly string Ini = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BasicTranscription", "config.ini");

    /// <summary>As at a program start: nothing loaded yet, and on disk only the given lines (no folder for none).</summary>
    static void FreshStart(params string[] lines)
    {
        // The private static flag can only be cleared through reflection, and it would otherwise
        // stay set from any earlier test that loaded.
        typeof(ConfigManager).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        var dir = Path.GetDirectoryName(Ini)!;
        if (Directory.Exists(dir)) Directory.Delete(dir, true); // Save has to make the folder too
        if (lines.Length == 0) return;
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Ini, lines);
    }

    [Fact]
    public void Save_BeforeLoad_NeverOverwritesTheUsersFile()
    {
        // The file holds only HotkeyKey=Q and nothing has been loaded, so the Z set in memory must
        // not reach the disk.
        FreshStart("HotkeyKey=Q");
        ConfigManager.HotkeyKey = "Z";
        ConfigManager.ComputerId = "";
        // EnsureComputerId still makes an id in memory, but the save is held back because the file
        // was not loaded.
        ConfigManager.EnsureComputerId();
        ConfigManager.Save();

        Assert.Equal(["HotkeyKey=Q"], File.ReadAllLines(Ini));
        Assert.NotEqual("", ConfigManager.ComputerId);

        // Nor after a Load that could not read it (held open by another program).
        using (new FileStream(Ini, FileMode.Open, FileAccess.Read, FileShare.None)) ConfigManager.Load();
        ConfigManager.Save();
        Assert.Equal(["HotkeyKey=Q"], File.ReadAllLines(Ini));
    }

    [Fact]
    public void Load_WithNoFile_KeepsFirstRunAndLetsSaveCreateTheFile()
    {
        // With no folder at all there is nothing to protect, so Save is free to create both the
        // folder and the file.
        FreshStart();
        ConfigManager.FirstRun = true;
        ConfigManager.Load();
        Assert.True(ConfigManager.FirstRun);

        ConfigManager.Save();
        Assert.Contains("FirstRun=True", File.ReadAllLines(Ini));
    }

    [Fact]
    public void SaveThenLoad_RoundTripsUnderACommaDecimalCulture()
    {
        FreshStart();
        ConfigManager.Load();
        var culture = CultureInfo.CurrentCulture;
        // This culture formats 12.5 as "12,5", so any number written or parsed with the current
        // culture would fail the check that the file holds "HyperPinStackX=12.5".
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            ConfigManager.Vocabulary = "a=b, Kubernetes";
            ConfigManager.MouseChordEnabled = true;
            ConfigManager.LiveTranscription = false;
            ConfigManager.OBSWebSocketPort = 4460;
            ConfigManager.HyperPinStackX = 12.5;
            ConfigManager.FirstRun = false;
            ConfigManager.Save();
            Assert.Contains("HyperPinStackX=12.5", File.ReadAllLines(Ini));

            // Every value is changed before Load, so the assertions below prove that Load read
            // each one back from the disk.
            ConfigManager.Vocabulary = "";
            ConfigManager.MouseChordEnabled = false;
            ConfigManager.LiveTranscription = true;
            ConfigManager.OBSWebSocketPort = 1;
            ConfigManager.HyperPinStackX = -1;
            ConfigManager.FirstRun = true;
            ConfigManager.Load();
        }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.Equal("a=b, Kubernetes", ConfigManager.Vocabulary);
        Assert.True(ConfigManager.MouseChordEnabled);
        Assert.False(ConfigManager.LiveTranscription);
        Assert.Equal(4460, ConfigManager.OBSWebSocketPort);
        Assert.Equal(12.5, ConfigManager.HyperPinStackX);
        Assert.False(ConfigManager.FirstRun);
    }

    [Fact]
    public void Load_DamagedFile_SkipsWhatItCannotRead()
    {
        ConfigManager.OBSWebSocketPort = 4455;
        ConfigManager.HyperPinStackY = 7;
        ConfigManager.AutoUpdate = true;
        ConfigManager.FirstRun = true;
        // Each line tests one rule: a line without '=', an unknown key, bool, int and double
        // values that do not parse, a duplicate key, a differently cased key and an empty line.
        // The assertions below note the outcome of each.
        FreshStart("garbage", "AutoUpdate=yes", "OBSWebSocketPort=abc", "HyperPinStackY=n/a",
            "NoSuchKey=1", "HotkeyKey=F1", "HotkeyKey=F2", "hotkeykey=X", "");
        ConfigManager.Load();

        Assert.False(ConfigManager.AutoUpdate);            // only "True" reads as true
        Assert.Equal(4455, ConfigManager.OBSWebSocketPort); // unparsable numbers keep their value
        Assert.Equal(7, ConfigManager.HyperPinStackY);
        Assert.Equal("F2", ConfigManager.HotkeyKey);        // last duplicate wins, keys are case-sensitive
        Assert.False(ConfigManager.FirstRun);               // a file without FirstRun is not a first run
    }

    [Fact]
    public void EnsureComputerId_AfterLoad_PersistsANewIdAndKeepsItAfterwards()
    {
        FreshStart();
        ConfigManager.Load();
        // A blank id counts as missing, so a new GUID is made and, because the file was loaded,
        // written to disk. The second call keeps it.
        ConfigManager.ComputerId = " ";
        ConfigManager.EnsureComputerId();
        var id = ConfigManager.ComputerId;

        Assert.True(Guid.TryParse(id, out _));
        Assert.Contains($"ComputerId={id}", File.ReadAllLines(Ini));
        ConfigManager.EnsureComputerId();
        Assert.Equal(id, ConfigManager.ComputerId);
    }

    [Fact]
    public void GetActiveApiKey_FollowsTheProvider()
    {
        ConfigManager.WhisperApiKey = "sk-w";
        ConfigManager.GeminiApiKey = "g-k";
        // The returned key follows ApiProvider, not the key that was set last.
        ConfigManager.ApiProvider = "Gemini";
        Assert.Equal("g-k", ConfigManager.GetActiveApiKey());
        ConfigManager.ApiProvider = "Whisper";
        Assert.Equal("sk-w", ConfigManager.GetActiveApiKey());
    }
}
