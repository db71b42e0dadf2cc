/*
 * Streams live audio to OpenAI's realtime transcription socket and gathers the per-item
 * transcripts it sends back. The constructor starts RunAsync, which connects, starts a receive
 * loop and sends session settings. It then drains one queue in which byte chunks are resampled and
 * sent as append events and null entries become commit events. Handle files each server event
 * under its item_id in arrival order; Text joins each item's final transcript, or its partial
 * deltas until then. Three counters under _lock let CheckDone resolve _allDone once sending has
 * ended and every commit is acknowledged and transcribed; Fail resolves it false, and FinishAsync
 * waits on it with a timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    /// <summary>Realtime transcription: one WebSocket to OpenAI's Realtime API in transcription
    /// mode, streaming 16 kHz → 24 kHz PCM. Each speech piece cut by the caller is committed as
    /// its own item, so the raw text stays segmented by input events.</summary>
    internal sealed class RealtimeEngine : ILiveEngine
    {
        private const string Model = "gpt-live-transcribe";
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
        internal static string Url { get; set; } =
            "wss://api.openai.com/v1/realtime?intent=transcription";

        private readonly ClientWebSocket _ws = new();
        /// <summary>
        /// Audio and commit markers share this FIFO, so each commit reaches the server right after
        /// exactly the audio appended before its Cut.
        /// </summary>
        private readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource _cts = new();
        private readonly Resampler16To24 _resampler = new();
        private readonly object _lock = new();
        /// <summary>
        /// Item ids in first-seen order, because the dictionary alone gives Text no dependable
        /// order.
        /// </summary>
        private readonly List<string> _order = new();
        private readonly Dictionary<string, Item> _items = new();
        private readonly TaskCompletionSource<bool> _allDone =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private sealed class Item
        {
            public string Final;
            public bool Committed;
            public StringBuilder Partial = new();
        }

        /// <summary>
        /// _commitsSent counts commit markers sent, _committed counts acknowledged commits, and
        /// _done counts committed items with a final transcript; all three change only under _lock.
        /// </summary>
        private int _commitsSent;
        private int _committed;
        private int _done;
        private bool _senderFinished;
        private bool _failedRaised;
        /// <summary>
        /// Counts 16 kHz input bytes queued since the last commit marker; Append and Cut update it
        /// without a lock.
        /// </summary>
        private long _bytesSinceCommit;

        public event Action Changed;
        public event Action<Exception> Failed;

        public RealtimeEngine(string apiKey)
        {
            _ws.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
            // The task is not kept; its errors reach callers only through Fail and the Failed
            // event.
            Task.Run(() => RunAsync());
        }

        public string Text
        {
            get
            {
                lock (_lock) return string.Join(" ", _order
                    .Select(id => (_items[id].Final ?? _items[id].Partial.ToString()).Trim())
                    .Where(t => t.Length > 0));
            }
        }

        public void Append(byte[] pcm, int offset, int count)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(pcm, offset, copy, 0, count);
            _out.Writer.TryWrite(copy);
            _bytesSinceCommit += count;
        }

        /// <summary>
        /// Queues a commit marker only for speech with at least 3200 bytes buffered, which at 16
        /// kHz 16-bit mono is 1600 samples, or 100 ms. Shorter or silent pieces leave the count
        /// running, so their audio is committed with the next qualifying cut.
        /// </summary>
        public void Cut(bool hadSpeech)
        {
            // The API rejects commits under 100 ms of buffered audio.
            if (!hadSpeech || _bytesSinceCommit < 3200) return;
            _out.Writer.TryWrite(null);     // null = commit marker (same FIFO as the audio)
            _bytesSinceCommit = 0;
        }

        private async Task RunAsync()
        {
            try
            {
                // The connect deadline is linked to _cts, so Dispose also stops a connect in
                // progress.
                using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                {
                    connectCts.CancelAfter(ConnectTimeout);   // 5 s
                    await _ws.ConnectAsync(new Uri(Url), connectCts.Token);
                }
                var receive = Task.Run(ReceiveAsync);
                await SendJsonAsync(SessionUpdate());
                await foreach (var pcm in _out.Reader.ReadAllAsync(_cts.Token))
                {
                    if (pcm == null)
                    {
                        // Counted before sending, so the acknowledgment can never be checked
                        // against a total that misses this commit.
                        lock (_lock) _commitsSent++;
                        await SendJsonAsync("{\"type\":\"input_audio_buffer.commit\"}");
                        continue;
                    }
                    var out24 = _resampler.Process(pcm);
                    // A block can yield no bytes when it is too short to reach the next output
                    // position, such as a single sample at the very start; nothing is sent then.
                    if (out24.Length == 0) continue;
                    await SendJsonAsync("{\"type\":\"input_audio_buffer.append\",\"audio\":\""
                                        + Convert.ToBase64String(out24) + "\"}");
                }
                lock (_lock) { _senderFinished = true; CheckDone(); }
                await receive;
            }
            catch (System.Exception) when (_cts.IsCancellationRequested) { /* disposed */ }
            catch (System.Exception ex) { Fail(ex); }
        }

        private static string SessionUpdate()
        {
            var transcription = new Dictionary<string, object> { ["model"] = Model, ["delay"] = "low" };
            var languages = Utilities.ExpectedLanguages();
            // Languages and prompt are added only when present, so an empty list or a null hint
            // leaves the key out of the JSON.
            if (languages.Length > 0) transcription["languages"] = languages;
            var prompt = WordFixes.Hint(400);
            if (prompt != null) transcription["prompt"] = prompt;
            return JsonSerializer.Serialize(new {
                type = "session.update",
                session = new {
                    type = "transcription",
                    audio = new {
                        input = new Dictionary<string, object> {
                            ["format"] = new { type = "audio/pcm", rate = 24000 },
                            ["transcription"] = transcription,
                            ["turn_detection"] = null,      // VAD commits via our own markers
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Each message is one complete text frame; every call comes from RunAsync and is awaited
        /// before the next, keeping to one send at a time.
        /// </summary>
        private Task SendJsonAsync(string json)
            => _ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text,
                             true, _cts.Token);

        private async Task ReceiveAsync()
        {
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    var r = await _ws.ReceiveAsync(buf, _cts.Token);
                    // A server close is reported through Fail, which ignores it if _allDone has
                    // already resolved.
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        Fail(new System.Exception(
                            $"OpenAI closed the live connection ({r.CloseStatus} {r.CloseStatusDescription})"));
                        return;
                    }
                    msg.Write(buf, 0, r.Count);
                    if (r.EndOfMessage)
                    {
                        // Decodes only the written bytes of the reused buffer, then resets the
                        // stream for the next message.
                        var json = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
                        msg.SetLength(0);
                        Handle(json);
                    }
                }
            }
            catch (System.Exception ex) when (!_cts.IsCancellationRequested) { Fail(ex); }
            catch { /* shutdown */ }
        }

        private void Handle(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            string itemId = root.TryGetProperty("item_id", out var ii) ? ii.GetString() : null;
            switch (type)
            {
                // Committed guards against duplicate acknowledgments; if the transcript arrived
                // first, the item is counted as done here.
                case "input_audio_buffer.committed":
                    if (itemId == null) break;
                    lock (_lock)
                    {
                        var it = ItemFor(itemId);
                        if (!it.Committed)
                        {
                            it.Committed = true;
                            _committed++;
                            if (it.Final != null) _done++;
                        }
                        CheckDone();
                    }
                    break;
                // Deltas accumulate into Partial, which Text shows until the final transcript
                // arrives; a delta without text appends nothing.
                case "conversation.item.input_audio_transcription.delta":
                    if (itemId == null) break;
                    lock (_lock)
                        ItemFor(itemId).Partial.Append(
                            root.TryGetProperty("delta", out var d) ? d.GetString() : "");
                    Changed?.Invoke();
                    break;
                case "conversation.item.input_audio_transcription.completed":
                    if (itemId == null) break;
                    lock (_lock)
                    {
                        var it = ItemFor(itemId);
                        // Done is counted once per committed item. If completed arrives before
                        // committed, Final is set with _done unchanged, and the later committed
                        // branch sees Final and counts it.
                        if (it.Final == null && it.Committed) _done++;
                        // An empty final transcript replaces the partial text, so the item then
                        // drops out of Text.
                        it.Final = root.TryGetProperty("transcript", out var tx)
                            ? tx.GetString() ?? "" : "";
                        CheckDone();
                    }
                    CloudStatus.MarkWorking();
                    Changed?.Invoke();
                    break;
                case "conversation.item.input_audio_transcription.failed":
                    Fail(new System.Exception("OpenAI could not transcribe a part: "
                        + ErrorMessage(root)));
                    break;
                case "error":
                    var raw = root.GetRawText();
                    var blocked = CloudStatus.FromOpenAIError(0, raw);
                    if (blocked != null) { Fail(blocked); break; }
                    Fail(new System.Exception("OpenAI live: " + ErrorMessage(root)));
                    break;
            }
        }

        private static string ErrorMessage(JsonElement e)
            => e.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var m)
                ? m.GetString() ?? "" : e.GetRawText();

        /// <summary>
        /// Called only under _lock; creates an item the first time its id is seen and records the
        /// id in _order.
        /// </summary>
        private Item ItemFor(string id)
        {
            if (!_items.TryGetValue(id, out var it))
            {
                it = new Item();
                _items[id] = it;
                _order.Add(id);
            }
            return it;
        }

        private void CheckDone()
        {
            // For example, three commits sent and acknowledged with two transcripts gives _done 2
            // below _committed 3, so the wait continues.
            if (_senderFinished && _committed >= _commitsSent && _done >= _committed)
                _allDone.TrySetResult(true);
        }

        private void Fail(System.Exception ex)
        {
            lock (_lock)
            {
                // Only the first failure is raised, and none once _allDone has resolved.
                if (_failedRaised || _allDone.Task.IsCompleted) return;
                _failedRaised = true;
            }
            Failed?.Invoke(ex);
            _allDone.TrySetResult(false);
        }

        public async Task<string> FinishAsync(TimeSpan timeout)
        {
            _out.Writer.TryComplete();      // release cuts the remainder before this
            // The delay is not cancellable; a timed-out wait returns null without closing the
            // socket.
            if (await Task.WhenAny(_allDone.Task, Task.Delay(timeout)) != _allDone.Task)
                return null;                // incomplete → caller falls back
            if (!_allDone.Task.Result) return null;
            try
            {
                using var close = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", close.Token);
            }
            catch { /* the text is already in hand */ }
            return Text;
        }

        public void Dispose()
        {
            _out.Writer.TryComplete();
            // Resolving false releases any FinishAsync still waiting, which then returns null.
            _allDone.TrySetResult(false);
            _cts.Cancel();
            try { _ws.Abort(); } catch { }
            _ws.Dispose();
        }
    }
}
