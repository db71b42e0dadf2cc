/*
 * Drives OBS's local recording through its WebSocket protocol, opening a fresh connection for
 * every call. WithSessionAsync connects, runs the Hello/Identify handshake (answering a password
 * challenge when Hello carries one), then runs one caller-supplied body of requests under a shared
 * 8-second deadline and closes. Each request goes out as an op 6 message, and the next full
 * message read back is taken as its reply. Errors come back as strings rather than exceptions, and
 * a shared flag records whether this app started the recording so that StopRecordAsync only ends
 * its own recordings.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace basictranscription_csharp;

/// <summary>
/// Minimal OBS WebSocket 5.x client for starting/stopping local recording.
/// All methods return an error message instead of throwing (null on success)
/// so OBS being absent doesn't break the transcription session.
/// </summary>
public static class OBSService
{
    // true only when this app's connection actually began a recording; stop
    // refuses without it
    private static volatile bool _recordingOwnedByApp;
    /// <summary>
    /// Lets callers tell whether a later StopRecordAsync would actually send StopRecord.
    /// </summary>
    public static bool RecordingOwnedByApp => _recordingOwnedByApp;

    // protocol op codes
    private enum WsOp { Hello = 0, Identify = 1, Identified = 2, Request = 6 }

    public static async Task<string?> StartRecordAsync()
    {
        // Cleared before the enabled check as well, so a flag left over from an earlier start
        // can't let a later stop end a recording this call didn't begin.
        _recordingOwnedByApp = false; // pessimistic until Record actually begins
        if (!ConfigManager.OBSRecordEnabled) return null;
        return await WithSessionAsync(async (ws, ct) =>
        {
            // already recording → leave it alone and don't mark it ours
            bool active = false;
            var statusErr = await RequestAsync(ws, "GetRecordStatus", ct,
                data => { if (data.TryGetProperty("outputActive", out var a)) active = a.GetBoolean(); });
            if (statusErr != null) return statusErr;
            // An existing recording counts as success, but the flag stays false, so
            // StopRecordAsync will leave that recording running.
            if (active) return null;
            var startErr = await RequestAsync(ws, "StartRecord", ct);
            if (startErr == null) _recordingOwnedByApp = true;
            return startErr;
        });
    }

    public static async Task<string?> StopRecordAsync()
    {
        if (!ConfigManager.OBSRecordEnabled || !_recordingOwnedByApp) return null;
        // Cleared before the request is sent, so once a stop has been attempted, a second call
        // returns null without contacting OBS, even if the first attempt failed or timed out.
        _recordingOwnedByApp = false;
        return await WithSessionAsync((ws, ct) => RequestAsync(ws, "StopRecord", ct));
    }

    /// connects/identifies and issues GetVersion — returns null on success or an error message
    public static Task<string?> TestConnectionAsync() =>
        WithSessionAsync((ws, ct) => RequestAsync(ws, "GetVersion", ct));

    // ── core ─────────────────────────────────────────────────────────────────

    private static async Task<string?> WithSessionAsync(Func<ClientWebSocket, CancellationToken, Task<string?>> body)
    {
        try
        {
            using var ws = new ClientWebSocket();
            // hard cap so a non-responsive port can't hang the caller
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var identifyErr = await ConnectAndIdentifyAsync(ws, cts.Token);
            // Returning here or at the body-error check skips CloseAsync; the using then disposes
            // the socket without a close handshake.
            if (identifyErr != null) return identifyErr;
            var bodyErr = await body(ws, cts.Token);
            if (bodyErr != null) return bodyErr;
            // Uses CancellationToken.None instead of the session token, so a deadline that expires
            // after the body succeeded can't turn the close into a reported timeout.
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            return null;
        }
        catch (OperationCanceledException) { return "OBS WebSocket timed out."; }
        catch (Exception ex) { return $"OBS error: {ex.Message}"; }
    }

    private static async Task<string?> ConnectAndIdentifyAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var uri = new Uri($"ws://localhost:{ConfigManager.OBSWebSocketPort}");
        try { await ws.ConnectAsync(uri, ct); }
        catch { return $"Cannot connect to OBS on port {ConfigManager.OBSWebSocketPort}. Make sure OBS is open and WebSocket server is enabled (OBS → Tools → WebSocket Server Settings)."; }

        // receive Hello (op 0)
        var helloBytes = await ReceiveFullMessageAsync(ws, ct);
        // A null result means OBS sent a close frame instead of a message.
        if (helloBytes is null) return "No response from OBS WebSocket.";

        using var helloDoc = JsonDocument.Parse(new ReadOnlyMemory<byte>(helloBytes));
        var root = helloDoc.RootElement;
        if (!root.TryGetProperty("op", out var opEl) || opEl.GetInt32() != (int)WsOp.Hello)
            return "Unexpected first message from OBS (expected Hello op 0).";

        // check for authentication challenge
        JsonElement authEl = default;

        // Build Identify (op 1)
        object identifyPayload;
        // The authentication string is added to Identify only when Hello's d object contains an
        // authentication object; otherwise Identify carries just rpcVersion.
        if (root.TryGetProperty("d", out var dEl) &&
            dEl.TryGetProperty("authentication", out authEl))
        {
            var password = ConfigManager.OBSWebSocketPassword;
            if (string.IsNullOrEmpty(password))
                return "OBS requires a WebSocket password but none is set in BasicTranscription settings.";

            var challenge = authEl.GetProperty("challenge").GetString() ?? "";
            var salt = authEl.GetProperty("salt").GetString() ?? "";
            var authString = ComputeAuth(password, salt, challenge);

            identifyPayload = new { op = (int)WsOp.Identify, d = new { rpcVersion = 1, authentication = authString } };
        }
        else
        {
            identifyPayload = new { op = (int)WsOp.Identify, d = new { rpcVersion = 1 } };
        }

        await SendJsonAsync(ws, identifyPayload, ct);

        // receive Identified (op 2)
        var identifiedBytes = await ReceiveFullMessageAsync(ws, ct);
        // A close frame arriving right after Identify is reported as a password problem.
        if (identifiedBytes is null) return "OBS closed the connection after Identify — password is likely wrong.";

        using var identifiedDoc = JsonDocument.Parse(new ReadOnlyMemory<byte>(identifiedBytes));
        var identifiedRoot = identifiedDoc.RootElement;
        if (!identifiedRoot.TryGetProperty("op", out var identifiedOp) ||
            identifiedOp.GetInt32() != (int)WsOp.Identified)
            return $"OBS rejected the connection (op {identifiedOp.GetInt32()}). Check your password.";

        return null;
    }

    private static async Task<string?> RequestAsync(ClientWebSocket ws, string requestType, CancellationToken ct, Action<JsonElement>? onData = null)
    {
        // The id is the first 8 hex characters of a GUID; replies are not matched against it.
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var payload = new { op = (int)WsOp.Request, d = new { requestType, requestId } };
        await SendJsonAsync(ws, payload, ct);

        var response = await ReceiveFullMessageAsync(ws, ct);
        // A close frame, or a reply without a d object, is treated as success rather than as an
        // error.
        if (response is null) return null;

        using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(response));
        var root = doc.RootElement;
        if (!root.TryGetProperty("d", out var d)) return null;

        // Only an explicit result of false is an error. For example, code 7 with comment "x" on
        // StartRecord yields "OBS rejected 'StartRecord' (code 7): x", and an empty comment drops
        // the ": x" part.
        if (d.TryGetProperty("requestStatus", out var status) &&
            status.TryGetProperty("result", out var result) && !result.GetBoolean())
        {
            var code = status.TryGetProperty("code", out var codeEl) ? codeEl.GetInt32().ToString() : "?";
            var comment = status.TryGetProperty("comment", out var commentEl) ? commentEl.GetString() ?? "" : "";
            return $"OBS rejected '{requestType}' (code {code}){(string.IsNullOrEmpty(comment) ? "" : ": " + comment)}";
        }

        // onData runs while doc is still undisposed; a JsonElement is only valid until then, so
        // callbacks copy out plain values, as StartRecordAsync does with its bool.
        if (onData != null && d.TryGetProperty("responseData", out var data))
            onData(data);

        return null;
    }

    private static async Task<byte[]?> ReceiveFullMessageAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Messages longer than 16 KB arrive across several reads and are joined in ms until
        // EndOfMessage.
        var buf = new byte[16384];
        using var ms = new System.IO.MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
            // A close frame, even mid-message, discards any partial data and yields null.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, result.Count);
        } while (!result.EndOfMessage);
        return ms.ToArray();
    }

    private static Task SendJsonAsync(ClientWebSocket ws, object payload, CancellationToken ct)
    {
        // The anonymous objects serialize with their member names as written, e.g.
        // {"op":6,"d":{"requestType":"GetVersion","requestId":"…"}}.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var seg = new ArraySegment<byte>(bytes);
        return ws.SendAsync(seg, WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    /// OBS v5 auth: Base64(SHA256(Base64(SHA256(password + salt)) + challenge))
    private static string ComputeAuth(string password, string salt, string challenge)
    {
        // One hasher serves both rounds: first password plus salt, then the Base64 of that digest
        // plus the challenge.
        using var sha256 = SHA256.Create();

        var secret = Convert.ToBase64String(
            sha256.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));

        return Convert.ToBase64String(
            sha256.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
    }
}
