/*
 * Checks OBSService against a local websocket stub. The stub's port and the password under test go
 * into ConfigManager, and the stub records each request it receives. A recording is started only
 * when none is running. RecordingOwnedByApp tracks whether this app started it, so a stop ends
 * only the app's own recording.
 */
using Stubs;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class OBSServiceTests
{
    private static ObsWebSocketStub Obs(string? serverPassword, string clientPassword)
    {
        var obs = new ObsWebSocketStub(serverPassword);
        ConfigManager.OBSRecordEnabled = true;
        ConfigManager.OBSWebSocketPort = obs.Port;
        ConfigManager.OBSWebSocketPassword = clientPassword;
        return obs;
    }

    [Fact]
    public async Task RecordingStartsAndStopsAroundADictation()
    {
        using var obs = Obs("secret", "secret");

        // Null means success. Errors come back as text, as the password test shows.
        Assert.Null(await OBSService.StartRecordAsync());
        Assert.True(obs.Recording);
        Assert.True(OBSService.RecordingOwnedByApp);

        Assert.Null(await OBSService.StopRecordAsync());
        Assert.False(obs.Recording);
        Assert.False(OBSService.RecordingOwnedByApp);
        // A status check comes before StartRecord, and that check is how a recording that is
        // already running is detected.
        Assert.Equal(new[] { "GetRecordStatus", "StartRecord", "StopRecord" }, obs.Requests);
    }

    [Fact]
    public async Task ARecordingTheUserStartedIsLeftAlone()
    {
        using var obs = Obs(null, "");
        // Because the stub is already recording, StartRecordAsync leaves it alone, and the stop
        // that follows sends nothing.
        obs.Recording = true;

        Assert.Null(await OBSService.StartRecordAsync());
        Assert.False(OBSService.RecordingOwnedByApp);
        Assert.Null(await OBSService.StopRecordAsync());

        Assert.True(obs.Recording);
        Assert.Equal(new[] { "GetRecordStatus" }, obs.Requests);
    }

    [Fact]
    public async Task AWrongOrMissingPasswordIsReported()
    {
        using (var obs = Obs("secret", "wrong"))
        {
            var err = await OBSService.StartRecordAsync();
            Assert.Contains("password is likely wrong", err);
            Assert.False(obs.Recording);
            Assert.False(OBSService.RecordingOwnedByApp);
        }
        using (var obs = Obs("secret", ""))
        {
            // When the server asks for a password and none is configured, the error comes back
            // before any request is sent.
            Assert.Contains("none is set", await OBSService.StartRecordAsync());
            Assert.Empty(obs.Requests);
        }
    }
}
