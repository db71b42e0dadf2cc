/*
 * Drives the cloud sync service against the test server from BackendTest and checks the round trip
 * of notes between this computer and another. A local note file is pushed as a row under this
 * computer's id, and another computer's row is pulled into a local cache file. Edits and deletes
 * of that cached copy go back under the other computer's id. The constructor points the save
 * folder at a fresh folder, and Dispose stops sync and restores the old path, so each test starts
 * without the notes of the others. Sync runs in the background, so the assertions poll with
 * WaitFor until the server shows the expected rows.
 */
using System.Text.Json.Nodes;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class CloudSyncTests : BackendTest
{
    const string Notes = "basictranscription_notes";
    /// <summary>
    /// This field is captured before the constructor body swaps in a test folder, so Dispose can
    /// put the earlier save path back.
    /// </summary>
    readonly string _savePath = ConfigManager.SavePath;

    public CloudSyncTests()
    {
        ConfigManager.SavePath = TestHome.NewFolder("notes");
    }

    public override void Dispose()
    {
        CloudSyncService.Stop(true);
        ConfigManager.SavePath = _savePath;
        base.Dispose();
    }

    [Fact]
    public async Task Sync_PushesOwnNote_PullsOthers_AndSendsEditAndDeleteOfTheirs()
    {
        var uid = await SignInAsync();
        File.WriteAllText(Path.Combine(ConfigManager.SavePath, "Recording-1700000000000.txt"), "my own words");
        const string theirs = "Recording-1700000001000";
        Server.AddRow(uid, Notes, new JsonObject
        {
            ["user_id"] = uid, ["computer_id"] = "pc-2", ["computer_name"] = "Laptop", ["note_key"] = theirs,
            ["kind"] = "recording", ["content"] = "from the laptop", ["is_rtf"] = false,
            ["created_at"] = "2025-01-01T10:00:00+00:00", ["updated_at"] = "2025-01-01T10:00:00+00:00",
            ["deleted_at"] = null, ["duration_seconds"] = 3.0,
        });
        // Finds the row of one computer in the notes table, or returns null until that computer's
        // note has reached the server.
        JsonObject? Row(string cid) => Server.Rows(uid, Notes).FirstOrDefault(r => (string?)r["computer_id"] == cid);

        CloudSyncService.Start();
        // The first pass runs in the background after Start, so the test waits until this
        // computer's row appears.
        await WaitFor(() => Row(ConfigManager.ComputerId) != null);
        var own = Row(ConfigManager.ComputerId)!;
        Assert.Equal(("Recording-1700000000000", "my own words", uid),
            ((string?)own["note_key"], (string?)own["content"], (string?)own["user_id"]));

        var remote = Assert.Single(CloudSyncService.GetRemoteNotes());
        Assert.Equal(("pc-2", theirs, "Laptop"), (remote.ComputerId, remote.NoteKey, remote.ComputerName));
        // EnsureCached writes the pulled content to a local file and returns its path, which the
        // edit below reuses.
        var cache = CloudSyncService.EnsureCached("pc-2", theirs);
        Assert.Equal("from the laptop", File.ReadAllText(cache));

        // An edit of the laptop's note made here goes back under the laptop's id.
        File.WriteAllText(cache, "edited here");
        // NotifyRemoteEdited flags the cached note as changed, and RequestSync(0) asks for a pass.
        // The upload updates the pc-2 row, and the row count of 2 below shows that no extra row
        // was made under this computer's id.
        CloudSyncService.NotifyRemoteEdited("pc-2", theirs);
        CloudSyncService.RequestSync(0);
        await WaitFor(() => (string?)Row("pc-2")?["content"] == "edited here");
        Assert.Equal(2, Server.Rows(uid, Notes).Count);

        // Deleting a remote note removes its server row and the local cache file. This computer's
        // own row stays.
        CloudSyncService.DeleteRemoteNote("pc-2", theirs);
        await WaitFor(() => Row("pc-2") == null);
        Assert.False(File.Exists(cache));
        Assert.NotNull(Row(ConfigManager.ComputerId));
    }

    [Fact]
    public async Task FirstSync_WritesTheDeviceHeartbeat()
    {
        var uid = await SignInAsync();
        CloudSyncService.Start();
        // The first sync writes one device row holding the machine name, a platform string and a
        // last_seen time, which the test checks is within the last minute.
        await WaitFor(() => Server.Rows(uid, "basictranscription_devices").Count == 1);
        var dev = Server.Rows(uid, "basictranscription_devices")[0];
        Assert.Equal((uid, ConfigManager.ComputerId, Environment.MachineName, "windows"),
            ((string?)dev["user_id"], (string?)dev["computer_id"], (string?)dev["name"], (string?)dev["platform"]));
        Assert.True(DateTimeOffset.UtcNow - DateTimeOffset.Parse((string)dev["last_seen"]!) < TimeSpan.FromMinutes(1));
    }

    // With all computers shown, the other computers' notes join the list as rows of their own.
    [Fact]
    public async Task BuildRemoteItems_GivesEachCloudNoteARowThatOpensFromItsCache()
    {
        var uid = await SignInAsync();
        const string key = "Recording-1700000001000";
        Server.AddRow(uid, "basictranscription_notes", new JsonObject
        {
            ["user_id"] = uid, ["computer_id"] = "pc-2", ["computer_name"] = "Laptop", ["note_key"] = key,
            ["kind"] = "recording", ["content"] = "from the laptop", ["is_rtf"] = false, ["pinned"] = true,
            ["created_at"] = "2025-01-01T10:00:00+00:00", ["updated_at"] = "2025-01-02T10:00:00+00:00",
            ["deleted_at"] = null,
        });
        CloudSyncService.Start();
        await WaitFor(() => CloudSyncService.GetRemoteNotes().Count == 1);

        // BuildRemoteItems turns pulled notes into list rows for the given computer id. Asking as
        // pc-2 returns nothing, because that note is not remote to pc-2.
        var row = Assert.Single(CloudSyncService.BuildRemoteItems(ConfigManager.ComputerId));

        Assert.Equal((true, "pc-2", key, "Laptop"), (row.IsRemote, row.OriginComputerId, row.NoteKey, row.ComputerBadge));
        Assert.Equal(CloudSyncService.CachePathFor("pc-2", key), row.TranscriptPath);
        // The preview is the row's content, and Words counts its three words. The pinned flag
        // comes from the row's pinned column, while hyper-pin stays off.
        Assert.Equal(("from the laptop", 3), (row.TranscriptPreview, row.Words));
        Assert.True(row.IsPinned);
        Assert.False(row.IsHyperPinned);
        Assert.Empty(CloudSyncService.BuildRemoteItems("pc-2"));
    }
}
