// Stands in for OpenAI's API (audio transcriptions, the realtime transcription websocket, chat
// completions) and Gemini's generateContent, on loopback. Transcripts are read from the audio
// with SpeechCode; chat answers are worked out from the text and instruction sent.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs;

public sealed class OpenAIServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    /// <summary>http://127.0.0.1:port, with no trailing slash.</summary>
    public string BaseUrl { get; }
    public string RealtimeUrl => BaseUrl.Replace("http://", "ws://") + "/v1/realtime?intent=transcription";
    public string TranscriptionsUrl => BaseUrl + "/v1/audio/transcriptions";
    public string ChatUrl => BaseUrl + "/v1/chat/completions";
    public string GeminiUrl => BaseUrl + "/v1beta/models/gemini-2.0-flash:generateContent";

    /// <summary>Keys answered as invalid (OpenAI 401 invalid_api_key, Gemini 400 API_KEY_INVALID).</summary>
    public HashSet<string> RefusedKeys { get; } = new();
    /// <summary>Keys answered as out of quota (OpenAI 429 insufficient_quota, Gemini 429 RESOURCE_EXHAUSTED).</summary>
    public HashSet<string> NoCreditKeys { get; } = new();
    /// <summary>Requests received, websocket sessions included.</summary>
    public int Requests => _requests;

    public OpenAIServer()
    {
        BaseUrl = $"http://127.0.0.1:{Loopback.FreePort()}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public void Dispose() { try { _listener.Close(); } catch { } }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        Interlocked.Increment(ref _requests);
        var path = ctx.Request.Url!.AbsolutePath;
        try
        {
            if (path == "/v1/realtime" && ctx.Request.IsWebSocketRequest) { await RealtimeAsync(ctx); return; }
            if (path == "/v1/audio/transcriptions") await TranscriptionAsync(ctx);
            else if (path == "/v1/chat/completions") await ChatAsync(ctx);
            else if (path.EndsWith(":generateContent")) await GeminiAsync(ctx);
            else await ReplyAsync(ctx, 404, "{\"error\":{\"message\":\"not found\"}}");
        }
        catch (Exception ex)
        {
            try { await ReplyAsync(ctx, 500, JsonSerializer.Serialize(new { error = new { message = ex.Message } })); } catch { }
        }
    }

    // ------------------------------------------------------------ OpenAI

    /// <summary>The OpenAI error for a refused key, or null when the key may be used.</summary>
    private (int Status, string Body)? OpenAIRefusal(HttpListenerRequest req)
    {
        var auth = req.Headers["Authorization"] ?? "";
        var key = auth.StartsWith("Bearer ") ? auth[7..] : "";
        if (key.Length == 0 || RefusedKeys.Contains(key))
            return (401, OpenAIError($"Incorrect API key provided: {key}.", "invalid_request_error", "invalid_api_key"));
        if (NoCreditKeys.Contains(key))
            return (429, OpenAIError("You exceeded your current quota, please check your plan and billing details.", "insufficient_quota", "insufficient_quota"));
        return null;
    }

    private static string OpenAIError(string message, string type, string code)
        => JsonSerializer.Serialize(new { error = new { message, type, param = (string?)null, code } });

    private async Task TranscriptionAsync(HttpListenerContext ctx)
    {
        if (OpenAIRefusal(ctx.Request) is { } refused) { await ReplyAsync(ctx, refused.Status, refused.Body); return; }
        var form = ReadMultipart(ctx.Request);
        if (!form.TryGetValue("file", out var wav) || !form.TryGetValue("model", out var model) || model.Length == 0)
        {
            await ReplyAsync(ctx, 400, OpenAIError("file and model are required", "invalid_request_error", "missing_field"));
            return;
        }
        var pcm = SpeechCode.WavData(wav);
        // The limit counts PCM bytes as 16-bit mono at 16 kHz, whatever the WAV header declares,
        // whereas the real API measures the audio's duration.
        if (pcm.Length < 3200)   // 0.1 s at 16 kHz, 16-bit
        {
            await ReplyAsync(ctx, 400, OpenAIError("Audio file is too short. Minimum audio length is 0.1 seconds.", "invalid_request_error", "audio_too_short"));
            return;
        }
        form.TryGetValue("prompt", out var prompt);
        // Form fields other than file, model and prompt, such as response_format or language, are
        // ignored, so the reply is always the JSON object with text.
        var text = Respell(SpeechCode.Decode(pcm), prompt == null ? null : Encoding.UTF8.GetString(prompt));
        await ReplyAsync(ctx, 200, JsonSerializer.Serialize(new { text }));
    }

    private async Task ChatAsync(HttpListenerContext ctx)
    {
        if (OpenAIRefusal(ctx.Request) is { } refused) { await ReplyAsync(ctx, refused.Status, refused.Body); return; }
        var body = JsonNode.Parse(ReadBody(ctx.Request))!;
        // The model name is never checked against real models, and only the last user message is
        // read; system messages and earlier turns are ignored.
        var user = body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!;
        var answer = Answer((string)user["content"]!);
        // The reply leaves out the id, created and usage fields that OpenAI's chat completions
        // include.
        await ReplyAsync(ctx, 200, JsonSerializer.Serialize(new
        {
            @object = "chat.completion",
            model = (string?)body["model"],
            choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } }
        }));
    }

    /// <summary>
    /// One realtime transcription session: audio is gathered from each append, and each commit
    /// is answered with committed, a delta per word and completed, read from the audio since the
    /// previous commit and spelled the way the session's prompt spells its words.
    /// </summary>
    private async Task RealtimeAsync(HttpListenerContext ctx)
    {
        var refused = OpenAIRefusal(ctx.Request);
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        async Task Send(object o) => await ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o)), WebSocketMessageType.Text, true, CancellationToken.None);

        if (refused is { } r)
        {
            // The realtime API reports a refused key as an error event, then closes.
            await Send(new { type = "error", error = JsonNode.Parse(r.Body)!["error"] });
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", CancellationToken.None);
            return;
        }

        string? prompt = null;
        var audio = new MemoryStream();
        int items = 0;
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        // No session created event is sent on connect, and session.update gets no session.updated
        // reply, unlike the realtime API.
        while (ws.State == WebSocketState.Open)
        {
            var res = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (res.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                return;
            }
            msg.Write(buf, 0, res.Count);
            if (!res.EndOfMessage) continue;
            var ev = JsonNode.Parse(Encoding.UTF8.GetString(msg.ToArray()))!;
            msg.SetLength(0);
            switch ((string?)ev["type"])
            {
                case "session.update":
                    prompt = (string?)ev["session"]?["audio"]?["input"]?["transcription"]?["prompt"];
                    break;
                // Audio is transcribed only on an explicit commit. There is no server voice
                // detection that commits turns by itself, which the realtime API uses by default.
                case "input_audio_buffer.append":
                    var bytes = Convert.FromBase64String((string)ev["audio"]!);
                    audio.Write(bytes);
                    break;
                // An empty buffer is still committed and decoded here, whereas the realtime API
                // answers with an error.
                case "input_audio_buffer.commit":
                    var id = $"i{++items}";
                    var text = Respell(SpeechCode.Decode(audio.ToArray()), prompt);
                    audio.SetLength(0);
                    await Send(new { type = "input_audio_buffer.committed", item_id = id });
                    foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        await Send(new { type = "conversation.item.input_audio_transcription.delta", item_id = id, delta = word + " " });
                    await Send(new { type = "conversation.item.input_audio_transcription.completed", item_id = id, transcript = text });
                    break;
            }
        }
    }

    // ------------------------------------------------------------ Gemini

    private async Task GeminiAsync(HttpListenerContext ctx)
    {
        // The key is read only from the query string, while Gemini also accepts it in the
        // x-goog-api-key header.
        var key = ctx.Request.QueryString["key"] ?? "";
        if (key.Length == 0 || RefusedKeys.Contains(key))
        {
            await ReplyAsync(ctx, 400, "{\"error\":{\"code\":400,\"message\":\"API key not valid. Please pass a valid API key.\",\"status\":\"INVALID_ARGUMENT\",\"details\":[{\"reason\":\"API_KEY_INVALID\"}]}}");
            return;
        }
        if (NoCreditKeys.Contains(key))
        {
            await ReplyAsync(ctx, 429, "{\"error\":{\"code\":429,\"message\":\"You exceeded your current quota.\",\"status\":\"RESOURCE_EXHAUSTED\"}}");
            return;
        }
        // Only the first content entry is read, and the model named in the path is not checked.
        var parts = JsonNode.Parse(ReadBody(ctx.Request))!["contents"]![0]!["parts"]!.AsArray();
        // Audio sent inline is transcribed; otherwise the last text part is a prompt to answer.
        var audio = parts.Select(p => p!["inline_data"]).FirstOrDefault(d => d != null);
        var answer = audio != null
            ? SpeechCode.Decode(SpeechCode.WavData(Convert.FromBase64String((string)audio["data"]!)))
            : Answer((string)parts.Last()!["text"]!);
        var candidates = answer.Length == 0
            ? Array.Empty<object>()
            : new object[] { new { content = new { role = "model", parts = new[] { new { text = answer } } }, finishReason = "STOP" } };
        await ReplyAsync(ctx, 200, JsonSerializer.Serialize(new { candidates }));
    }

    // ------------------------------------------------------------ shared

    /// <summary>
    /// The stand-in's "model" for prompt mode: reads the app's `Text: "…"\nInstruction: …` message;
    /// a summary is the first sentence, "uppercase" upper-cases, anything else is answered as
    /// the instruction applied to the text.
    /// </summary>
    private static string Answer(string content)
    {
        var m = Regex.Match(content, "^Text: \"(.*)\"\nInstruction: (.*)$", RegexOptions.Singleline);
        if (!m.Success) return "I need a text and an instruction.";
        string text = m.Groups[1].Value, instruction = m.Groups[2].Value;
        if (instruction.Contains("summar", StringComparison.OrdinalIgnoreCase))
            return Regex.Match(text, @"^.*?[.!?](?=\s|$)", RegexOptions.Singleline) is { Success: true } s ? s.Value : text;
        if (instruction.Contains("uppercase", StringComparison.OrdinalIgnoreCase))
            return text.ToUpperInvariant();
        return $"{instruction.Trim()}: {text}";
    }

    /// <summary>Spells each heard word the way the prompt spells it, as a model told those words would.</summary>
    private static string Respell(string text, string? prompt)
    {
        if (string.IsNullOrEmpty(prompt)) return text;
        var known = Regex.Matches(prompt, @"[\p{L}\p{N}'\-]+").Select(x => x.Value).ToList();
        return Regex.Replace(text, @"[\p{L}\p{N}'\-]+",
            w => known.FirstOrDefault(k => string.Equals(k, w.Value, StringComparison.OrdinalIgnoreCase)) ?? w.Value);
    }

    private static string ReadBody(HttpListenerRequest req)
    {
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>The fields of a multipart/form-data body, by name.</summary>
    private static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest req)
    {
        var boundary = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;
        var body = new MemoryStream();
        req.InputStream.CopyTo(body);
        var data = body.ToArray();
        var mark = Encoding.ASCII.GetBytes("--" + boundary);
        var fields = new Dictionary<string, byte[]>();
        int at = data.AsSpan().IndexOf(mark);
        while (at >= 0)
        {
            int start = at + mark.Length;
            int next = data.AsSpan(start).IndexOf(mark);
            if (next < 0) break;
            next += start;
            var part = data.AsSpan(start, next - start);
            int headEnd = part.IndexOf("\r\n\r\n"u8);
            if (headEnd >= 0)
            {
                var head = Encoding.UTF8.GetString(part[..headEnd]);
                var name = Regex.Match(head, "(?<!file)name=\"?([^\";\r\n]+)\"?").Groups[1].Value;
                var content = part[(headEnd + 4)..];
                if (content.EndsWith("\r\n"u8)) content = content[..^2];
                fields[name] = content.ToArray();
            }
            at = next;
        }
        return fields;
    }

    private static async Task ReplyAsync(HttpListenerContext ctx, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
}
