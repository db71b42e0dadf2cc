using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs;

namespace basictranscription_csharp.Tests;

/// <summary>Starts the backend stand-in, points the app at it, and signs out around each test.</summary>
public abstract class BackendTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server with fresh
    /// users, tokens and port.
    /// </summary>
    protected readonly SupabaseServer Server = new();

    /// <summary>
    /// MonkAuth is static, so a session left over from elsewhere is cleared before the app is
    /// pointed at this server.
    /// </summary>
    protected BackendTest()
    {
        MonkAuth.SignOut();
        SupabaseRest.Url = Server.Url;
    }

    public virtual void Dispose()
    {
        MonkAuth.SignOut();
        Server.Dispose();
    }

    /// <summary>
    /// Reads MonkAuth's private static SessionPath field by reflection, so tests can read and write
    /// the file the app keeps its session in.
    /// </summary>
    protected static string SessionPath
        => (string)typeof(MonkAuth).GetField("SessionPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    protected async Task<string> SignInAsync()
    {
        var uid = Server.AddUser("user@example.com", "secret");
        Assert.Null(await MonkAuth.SignInAsync("user@example.com", "secret"));
        return uid;
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart (about five seconds), then asserts once more so that a
    /// timeout fails the test.
    /// </summary>
    protected static async Task WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}

[Collection("App")]
public class AuthTests : BackendTest
{
    [Fact]
    public async Task SignIn_HoldsTheSession_OrSaysWhyNot()
    {
        var uid = await SignInAsync();
        Assert.True(MonkAuth.IsSignedIn);
        Assert.Equal(uid, MonkAuth.UserId);
        Assert.Equal(uid, JsonNode.Parse(File.ReadAllText(SessionPath))!["user_id"]!.GetValue<string>());
        // The token it holds is the one the tables accept.
        Assert.NotNull(await SupabaseRest.SelectAsync<NoteRow>("basictranscription_notes", "select=*"));
        MonkAuth.SignOut();

        Assert.Equal("Invalid login credentials", await MonkAuth.SignInAsync("user@example.com", "wrong"));
        Assert.False(MonkAuth.IsSignedIn);

        Server.AddUser("new@example.com", "pw", confirmed: false);
        Assert.StartsWith("Confirm your email first", await MonkAuth.SignInAsync("new@example.com", "pw"));
        Assert.Equal(new[] { "new@example.com" }, Server.Resent);
        Assert.False(MonkAuth.IsSignedIn);
    }

    [Fact]
    public async Task RestoredSession_IsRefreshedBeforeItExpires()
    {
        var uid = Server.AddUser("user@example.com", "secret");
        var (access, refresh) = Server.IssueSession(uid);
        // The saved session says it expires 60 seconds from now, though the server's token lives
        // for ExpiresIn (3600 s). The test expects the client to refresh that early anyway.
        WriteSession(uid, access, refresh, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
        MonkAuth.Restore();
        Assert.True(MonkAuth.IsSignedIn);

        var token = await MonkAuth.GetValidAccessTokenAsync();
        Assert.NotEqual(access, token);
        // The rotated refresh token is what the file holds now.
        var saved = JsonNode.Parse(File.ReadAllText(SessionPath))!;
        Assert.NotEqual(refresh, saved["refresh_token"]!.GetValue<string>());
        Assert.Equal(token, saved["access_token"]!.GetValue<string>());
        Assert.NotNull(await SupabaseRest.SelectAsync<NoteRow>("basictranscription_notes", "select=*"));
    }

    [Fact]
    public async Task DeadRefreshToken_ForcesSignOut_ButNetworkTroubleKeepsTheSession()
    {
        var uid = Server.AddUser("user@example.com", "secret");
        // An expires_at of 0 marks the token as long expired, so the next token request must
        // refresh, and rt-unknown was never issued by the server.
        WriteSession(uid, "at-old", "rt-unknown", 0);
        MonkAuth.Restore();
        var forced = 0;
        Action onForced = () => forced++;
        MonkAuth.ForcedSignOut += onForced;
        try
        {
            // A free port has no listener, so the refresh fails on connection instead of being
            // refused by the server, and that must not count as a dead session.
            SupabaseRest.Url = $"http://127.0.0.1:{Loopback.FreePort()}";   // nobody listening
            await MonkAuth.GetValidAccessTokenAsync();
            Assert.True(MonkAuth.IsSignedIn);
            Assert.Equal(0, forced);

            SupabaseRest.Url = Server.Url;
            // Now the server answers refresh_token_not_found, which the client must treat as a
            // dead session: it returns null, raises ForcedSignOut once and deletes the session
            // file.
            Assert.Null(await MonkAuth.GetValidAccessTokenAsync());
            Assert.Equal(1, forced);
            Assert.False(MonkAuth.IsSignedIn);
            Assert.False(File.Exists(SessionPath));
        }
        finally { MonkAuth.ForcedSignOut -= onForced; }
    }

    [Fact]
    public async Task AccountSettings_PushesNewerLocal_TakesNewerStored()
    {
        var uid = await SignInAsync();
        var path = $"calvitor-drive/users/{uid}/basictranscription/settings.json";
        ConfigManager.WhisperApiKey = "sk-local";
        ConfigManager.Vocabulary = "Zanzibar";
        ConfigManager.Language = "auto";
        ConfigManager.AutoLanguages = "en,de";
        // This timestamp is older than the one put on the server below, and the newer of the two
        // decides which way each sync goes.
        ConfigManager.SettingsUpdatedAt = "2025-01-01T00:00:00.0000000Z";
        try
        {
            // No stored copy yet: the local settings go up.
            await AccountSettings.SyncAsync();
            Assert.Equal("pushed", AccountSettings.LastResult);
            var stored = JsonSerializer.Deserialize<AccountSettings.Stored>(Server.GetObject(path)!)!;
            Assert.Equal(("sk-local", "Zanzibar", "en,de", "2025-01-01T00:00:00.0000000Z"),
                (stored.OpenAIKey, stored.Vocabulary, stored.AutoLanguages, stored.UpdatedAt));

            // A newer copy from another computer comes down; its empty key does not blank ours.
            Server.PutObject(path, JsonSerializer.Serialize(new AccountSettings.Stored
            {
                Vocabulary = "Kilimanjaro", AutoLanguages = "fr", UpdatedAt = "2025-02-01T00:00:00.0000000Z",
            }));
            await AccountSettings.SyncAsync();
            Assert.Equal("took", AccountSettings.LastResult);
            Assert.Equal(("sk-local", "Kilimanjaro", "fr"),
                (ConfigManager.WhisperApiKey, ConfigManager.Vocabulary, ConfigManager.AutoLanguages));

            await AccountSettings.SyncAsync();
            Assert.Equal("same", AccountSettings.LastResult);
        }
        finally
        {
            // Clears the static settings so that later tests in the collection don't see these
            // values.
            ConfigManager.WhisperApiKey = ConfigManager.Vocabulary = ConfigManager.AutoLanguages = ConfigManager.SettingsUpdatedAt = "";
        }
    }

    static void WriteSession(string uid, string access, string refresh, long expiresAt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(new
        {
            access_token = access, refresh_token = refresh, user_id = uid, email = "user@example.com", expires_at = expiresAt,
        }));
    }
}
