// Stands in for the update sites (UpdateService.SiteBases): serves build-info.json and
// BasicTranscription-Update.zip, or any other file, from a folder the test fills.
using System.Net;

namespace Stubs;

/// <summary>A loopback static file site. GET /{name}?… answers with {Folder}/{name}, or 404.</summary>
public sealed class UpdateSiteStub : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }
    public string Folder { get; }
    /// <summary>Every request's path and query, in order.</summary>
    public List<string> Requests { get; } = new();

    public UpdateSiteStub(string folder)
    {
        Folder = folder;
        BaseUrl = $"http://127.0.0.1:{Loopback.FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Loop();
    }

    private async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var res = ctx.Response;
            lock (Requests) Requests.Add(ctx.Request.Url!.PathAndQuery);
            string name = Path.GetFileName(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath));
            string file = Path.Combine(Folder, name);
            try
            {
                if (ctx.Request.HttpMethod != "GET" || name.Length == 0 || !File.Exists(file)) res.StatusCode = 404;
                else
                {
                    byte[] body = await File.ReadAllBytesAsync(file);
                    res.ContentType = name.EndsWith(".json") ? "application/json" : "application/octet-stream";
                    res.ContentLength64 = body.Length;
                    await res.OutputStream.WriteAsync(body);
                }
            }
            catch { res.StatusCode = 500; }
            res.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
