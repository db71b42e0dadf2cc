/*
 * Collects live PCM between cuts, wraps each cut that had speech as a WAV piece, and queues it for
 * one background worker started in the constructor. The worker transcribes pieces in the order
 * they were cut, prompting each with the joined text of all earlier pieces. It appends the
 * placeholder-stripped result under a lock, then raises Changed. FinishAsync closes the queue and
 * waits a bounded time for the worker; Dispose cancels both the queue read and any request in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    /// <summary>Live engine that sends each finalized speech piece to the transcription service in the
    /// background, each piece prompted with everything before it. Silence placeholders are stripped
    /// before the context feeds forward.</summary>
    internal sealed class ChunkedEngine : ILiveEngine
    {
        private readonly ITranscriptionService _service;
        /// <summary>
        /// With a single reader, pieces are transcribed strictly one after another, so each prompt
        /// already includes every earlier result.
        /// </summary>
        private readonly Channel<byte[]> _pieces = Channel.CreateUnbounded<byte[]>(
            new UnboundedChannelOptions { SingleReader = true });
        private readonly MemoryStream _current = new();
        private readonly List<string> _texts = new();
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _worker;
        /// <summary>
        /// Set on the worker thread and read by FinishAsync on another, hence volatile.
        /// </summary>
        private volatile bool _hasFailed;

        public event Action Changed;
        public event Action<System.Exception> Failed;

        public ChunkedEngine(ITranscriptionService service)
        {
            _service = service;
            _worker = Task.Run(WorkAsync);
        }

        public string Text { get { lock (_texts) return string.Join(" ", _texts); } }

        public void Append(byte[] pcm, int offset, int count) => _current.Write(pcm, offset, count);

        public void Cut(bool hadSpeech)
        {
            // GetBuffer may be longer than the written data, so only Length bytes are wrapped;
            // Wav.FromPcm copies them, which lets the buffer be cleared right after.
            if (hadSpeech && _current.Length > 0) _pieces.Writer.TryWrite(Wav.FromPcm(_current.GetBuffer(), (int)_current.Length));
            _current.SetLength(0);
        }

        private async Task WorkAsync()
        {
            try
            {
                await foreach (var piece in _pieces.Reader.ReadAllAsync(_cts.Token))
                {
                    var text = Utilities.StripSilencePlaceholders(
                        await _service.TranscribeAsync(piece, Text, _cts.Token));
                    if (text.Length == 0) continue;
                    lock (_texts) _texts.Add(text);
                    Changed?.Invoke();
                }
            }
            catch (OperationCanceledException) { /* disposed / timed out */ }
            catch (System.Exception ex) { _hasFailed = true; Failed?.Invoke(ex); }
        }

        public async Task<string> FinishAsync(System.TimeSpan timeout)
        {
            _pieces.Writer.TryComplete();   // the remainder was cut before this
            // A timeout, or Dispose cancelling the delay, both yield null.
            if (await Task.WhenAny(_worker, Task.Delay(timeout, _cts.Token)) != _worker) return null;
            return _hasFailed ? null : Text;
        }

        public void Dispose()
        {
            _pieces.Writer.TryComplete();
            _cts.Cancel();
        }
    }
}
