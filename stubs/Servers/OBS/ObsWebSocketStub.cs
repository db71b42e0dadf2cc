// Stands in for OBS Studio's obs-websocket 5.x server (ws://localhost:{port}): Hello with the
// authentication challenge, Identify with the password check, and the record requests
// GetRecordStatus, StartRecord, StopRecord (plus GetVersion), keeping the recording state.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

/// <summary>A loopback obs-websocket v5 server. Password null = no authentication.</summary>
public sealed class ObsWebSocketStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _password;

    public int Port { get; }
    /// <summary>The output state StartRecord and StopRecord change.</summary>
    public bool Recording { get; set; }
    /// <summary>Request types received from identified clients, in order.</summary>
    public List<string> Requests { get; } = new();

    public ObsWebSocketStub(string? password)
    {
        _password = password;
        Port = Loopback.FreePort();
        // OBSService dials ws://localhost, so the prefix names localhost for the Host header to match.
        _listener.Prefixes.Add($"http://localhost:{Port}/");
        _listener.Start();
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            _ = Serve(ctx);
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        using var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        try
        {
            string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            string challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // The version fields are fixed here, whereas obs-websocket reports the versions of the
            // server that is actually running.
            var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
            if (_password != null)
                hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
            await Send(ws, 0, hello);

            var identify = await Receive(ws);
            if (identify?["op"]?.GetValue<int>() != 1) { await ws.CloseOutputAsync(WebSocketCloseStatus.ProtocolError, "Identify expected", default); return; }
            if (_password != null && identify["d"]?["authentication"]?.GetValue<string>() != Auth(_password, salt, challenge))
            {
                // obs-websocket closes with 4009 AuthenticationFailed; waiting for the client's side
                // of the close keeps the socket open until the client has read the frame.
                await ws.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", default);
                return;
            }
            await Send(ws, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });

            while (await Receive(ws) is { } msg)
            {
                // Only Request messages (op 6) get an answer. Reidentify and RequestBatch
                // messages, which obs-websocket handles, are dropped without a reply.
                if (msg["op"]?.GetValue<int>() != 6) continue;
                var d = msg["d"]!;
                string type = d["requestType"]?.GetValue<string>() ?? "";
                lock (Requests) Requests.Add(type);
                var (code, data) = Handle(type);
                var reply = new JsonObject
                {
                    ["requestType"] = type,
                    ["requestId"] = d["requestId"]?.GetValue<string>(),
                    ["requestStatus"] = code == 100
                        ? new JsonObject { ["result"] = true, ["code"] = 100 }
                        : new JsonObject { ["result"] = false, ["code"] = code, ["comment"] = Comment(code) },
                };
                if (data != null) reply["responseData"] = data;
                await Send(ws, 7, reply);
            }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }
        catch (WebSocketException) { /* the client went away */ }
    }

    // obs-websocket RequestStatus codes: 100 Success, 204 UnknownRequestType,
    // 500 OutputRunning, 501 OutputNotRunning.
    private (int code, JsonObject? data) Handle(string type)
    {
        switch (type)
        {
            case "GetRecordStatus":
                // Real obs-websocket also returns outputTimecode, outputDuration and outputBytes
                // here. This stub has no pause, so outputPaused is always false.
                return (100, new JsonObject { ["outputActive"] = Recording, ["outputPaused"] = false });
            case "StartRecord":
                if (Recording) return (500, null);
                // No RecordStateChanged event is sent. obs-websocket sends one to subscribed
                // clients when recording starts or stops.
                Recording = true;
                return (100, null);
            case "StopRecord":
                if (!Recording) return (501, null);
                Recording = false;
                // The returned path is a fixed name, and no file is written.
                return (100, new JsonObject { ["outputPath"] = "recording.mkv" });
            case "GetVersion":
                return (100, new JsonObject { ["obsVersion"] = "30.0.0", ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 });
            default:
                return (204, null);
        }
    }

    private static string Comment(int code) => code switch
    {
        500 => "The output is already running.",
        501 => "The output is not running.",
        _ => "Your request type is not valid.",
    };

    /// <summary>base64(sha256(base64(sha256(password + salt)) + challenge)).</summary>
    private static string Auth(string password, string salt, string challenge)
    {
        string secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    private static Task Send(WebSocket ws, int op, JsonObject d) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString()),
            WebSocketMessageType.Text, true, default);

    /// <summary>The next text message, or null once the client closes.</summary>
    private static async Task<JsonNode?> Receive(WebSocket ws)
    {
        var buf = new byte[16384];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, default);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray());
    }

    public void Dispose() => _listener.Close();
}
