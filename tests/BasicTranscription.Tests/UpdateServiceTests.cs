/*
 * Runs UpdateService.CheckAndUpdateAsync against two site bases. The first is a loopback port with
 * no listener; the second is a local stub that serves a folder holding build-info.json and an
 * update zip. The test then checks the requests the stub received and the zip copied into the temp
 * folder.
 */
using System.IO.Compression;
using Stubs;

namespace basictranscription_csharp.Tests;

[Collection("App")]
public class UpdateServiceTests
{
    [Fact]
    public async Task ANewerBuildIsFoundOnTheNextSiteAndDownloaded()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestHome.Root, "site")).FullName;
        File.WriteAllText(Path.Combine(folder, "build-info.json"), "{\"version\":\"9.8.7\"}");
        using (var zip = ZipFile.Open(Path.Combine(folder, "BasicTranscription-Update.zip"), ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("version.txt").Open()))
            w.Write("9.8.7");
        using var site = new UpdateSiteStub(folder);
        // The first site is down; the service goes on to the next one.
        UpdateService.SiteBases = [$"http://127.0.0.1:{Loopback.FreePort()}", site.BaseUrl];

        await UpdateService.CheckAndUpdateAsync();

        // Exactly two requests reach the stub: the version info, then the zip with the found
        // version in its query.
        Assert.Equal(2, site.Requests.Count);
        Assert.StartsWith("/build-info.json?t=", site.Requests[0]);
        Assert.StartsWith("/BasicTranscription-Update.zip?v=9.8.7&t=", site.Requests[1]);
        // Downloads stay in the temp folder, so the finally block deletes every match.
        var downloaded = Directory.GetFiles(Path.GetTempPath(), "BasicTranscription-Update-9.8.7-*.zip");
        try
        {
            var got = Assert.Single(downloaded);
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "BasicTranscription-Update.zip")), File.ReadAllBytes(got));
        }
        finally { foreach (var f in downloaded) File.Delete(f); }
    }
}
