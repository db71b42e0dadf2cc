namespace basictranscription_csharp.Tests;

[Collection("App")]
public class VersionTests
{
    // Without version.txt beside the exe, Utilities says "1.0.0" and UpdateService "0.0.0", so
    // every update check finds a newer build.
    [Fact]
    public void VersionTxt_ShipsBesideTheAssembly_AndParses()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "version.txt");
        Assert.True(File.Exists(file));
        Assert.Equal(File.ReadAllText(file).Trim(), Utilities.ReadAppVersion());
        Assert.True(Version.TryParse(Utilities.ReadAppVersion(), out _));
    }
}
