using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    public sealed class LiveSession : IDisposable
    {
         public event Action<string>? TextChanged;

         public string? EngineName { get; private set; }
         public event Action? EngineChanged;

         public bool IsOffline
         {
             // This reads the current engine under the lock, since a failed realtime engine can be
             // swapped for a chunked one at any time.
             get { lock (_lock) return _engine is ChunkedEngine && ChunksRunOffline; }
         }

         private const float SpeechThreshold = 0.01f;
         private const int OnsetMs = 150;
 
         // The silence that ENDS a piece. Raise these if pieces still break
         // words; lower them if a slow speaker's pauses are being ignored.
         private const int PauseMs = 700;
         private int _minPieceMs;   // never cut a piece shorter than this
         private int _maxPieceMs;   // force a cut even inside continuous speech
         /// <summary>
         /// 16,000 samples a second times 2 bytes gives 32 bytes per millisecond. Integer division
         /// drops any leftover, so a buffer under 32 bytes counts as 0 ms.
         /// </summary>
         private const int BytesPerMs = 32;  // 16 kHz, 16-bit, mono

         private static readonly (int Min, int Max) RealtimePieces = (2000, 60000);

         /// <summary>
         /// Offline pieces are long and nearly fixed, between 20 and 25 seconds.
         /// </summary>
         private static readonly (int Min, int Max) OfflinePieces = (20000, 25000);

         private static readonly (int Min, int Max) CloudPieces = (4000, 25000);

         private int _speechRunMs;     // unbroken speech, for onset detection
         private int _silenceRunMs;    // unbroken silence

         private readonly object _lock = new();
         private readonly MemoryStream _all = new();          // the whole dictation
         private readonly List<(long End, bool Speech)> _cuts = new();

         private ILiveEngine _engine;
         private bool _swapped, _failed, _finished, _disposed;
         private static bool ChunksRunOffline =>
             ConfigManager.ApiProvider == "LocalWhisper"   // no cloud in the picture
             || CloudStatus.IsRefused;                     // the relay said no

         private long _pieceStart;
         private bool _pieceHasSpeech;

         private LiveSession(ILiveEngine engine, string name, (int Min, int Max) pieces)
         { _engine = engine; EngineName = name; (_minPieceMs, _maxPieceMs) = pieces; Hook(engine); }

         public static LiveSession TryStart()
         {
             // This returns null when live mode is off or the source is system audio; callers must
             // handle the null.
             if (!ConfigManager.LiveTranscription) return null;
             if (ConfigManager.AudioSource == "System") return null;

             // A configured OpenAI key gets the realtime engine.
             if (ConfigManager.ApiProvider == "Whisper" && !string.IsNullOrWhiteSpace(ConfigManager.WhisperApiKey))
                 return new LiveSession(new RealtimeEngine(ConfigManager.WhisperApiKey), "OpenAI live", RealtimePieces);
             return Chunked(TranscriptionServiceFactory.Create());
         }

         private static LiveSession Chunked(ITranscriptionService service)
             => new(new ChunkedEngine(service), ChunkedName(), ChunkedPieces());

         private static (int Min, int Max) ChunkedPieces()
             => ChunksRunOffline ? OfflinePieces : CloudPieces;

         private static string ChunkedName()
         {
             if (ChunksRunOffline) return "offline Whisper";
             return ConfigManager.ApiProvider == "Gemini" ? "Gemini pieces" : "OpenAI pieces";
         }

         private void Hook(ILiveEngine engine)
         {
             // ReferenceEquals stops a replaced engine's late events from reaching listeners.
             engine.Changed += () => { if (!ReferenceEquals(engine, _engine)) return; TextChanged?.Invoke(engine.Text); };
             // Guarded, same as Changed: a replaced engine's failure is ignored.
             engine.Failed += ex => OnEngineFailed(engine, ex);
         }

         public void Feed(byte[] buffer, int count)
         {
             if (count <= 0) return;
             lock (_lock)
             {
                 if (_finished) return;

                 _all.Write(buffer, 0, count);
                 _engine.Append(buffer, 0, count);

                 int ms = count / BytesPerMs;
                 // A piece counts as speech only after 150 ms of unbroken sound above the
                 // threshold, so short clicks do not mark it.
                 if (Peak(buffer, count) > SpeechThreshold) { _speechRunMs += ms; _silenceRunMs = 0; if (_speechRunMs >= OnsetMs) _pieceHasSpeech = true; }
                 else { _speechRunMs = 0; _silenceRunMs += ms; }

                 // With the 20/25 s offline limits, a 30 s monologue with no pauses is cut at 30
                 // s, that is the 25 s limit plus the 5 s grace.
                 long pieceMs = (_all.Length - _pieceStart) / BytesPerMs;
                 bool cutOnPause   = _pieceHasSpeech && _silenceRunMs >= PauseMs && pieceMs >= _minPieceMs;
                 // Past _maxPieceMs, cut at the first silence, or 5 s later
                 // at the latest if the speech never pauses.
                 bool cutOnMaxSize = pieceMs >= _maxPieceMs
                                  && (_silenceRunMs > 0 || pieceMs >= _maxPieceMs + 5000);
 
                 if (cutOnPause || cutOnMaxSize) CutHere();
             }
         }

         private void CutHere()
         {
             // Every cut is recorded against the whole recording so it can be replayed if the
             // engine is swapped.
             _cuts.Add((_all.Length, _pieceHasSpeech));
             _engine.Cut(_pieceHasSpeech);
             _pieceStart = _all.Length;
             _pieceHasSpeech = false;
             _speechRunMs = 0;
         }

         private void OnEngineFailed(ILiveEngine engine, Exception ex)
         {
             ILiveEngine dead = null;
             lock (_lock)
             {
                 if (_disposed || !ReferenceEquals(engine, _engine)) return; // replaced already
                 if (ex is CloudRefusedException refused) CloudStatus.MarkRefused(refused);

                 // Only one swap is allowed, and only away from a realtime engine. After that, a
                 // failure just marks live text as unavailable.
                 if (_swapped || engine is ChunkedEngine)
                 {
                     // Live is best-effort — the batch file is the transcript.
                     _failed = true;
                     return;
                 }

                 _swapped = true;   // at most one swap
                 (_minPieceMs, _maxPieceMs) = ChunkedPieces();
                 dead = ReplayIntoChunked(ChunkedName() + " (after: " + ex.Message + ")");
             }
             // Off the lock: Dispose waits for the worker's in-flight call, and
             // the worker's Changed handler needs this lock to leave that call.
             dead.Dispose();
             EngineChanged?.Invoke();
         }

         // Lock held. The whole dictation so far is replayed into a new chunked
         // engine. Cuts merge until each piece is at least _minPieceMs long.
         private ILiveEngine ReplayIntoChunked(string name)
         {
             var chunked = new ChunkedEngine(TranscriptionServiceFactory.Create());
             Hook(chunked);

             var merged = new List<(long End, bool Speech)>();
             long start = 0; bool speech = false;
             foreach (var (end, s) in _cuts)
             {
                 speech |= s;
                 // Recorded cuts are merged against the chunked minimum. For example, cuts at 3 s,
                 // 6 s and 25 s with a 20 s minimum become a single cut at 25 s.
                 if ((end - start) / BytesPerMs < _minPieceMs) continue;
                 merged.Add((end, speech));
                 start = end;
                 speech = false;
             }
             _cuts.Clear();
             _cuts.AddRange(merged);

             var buf = _all.GetBuffer();
             long at = 0;
             foreach (var (end, s) in _cuts)
             {
                 chunked.Append(buf, (int)at, (int)(end - at));
                 chunked.Cut(s);
                 at = end;
             }
             chunked.Append(buf, (int)at, (int)(_all.Length - at));
             _pieceStart = at;
             // Speech from a merged tail that never reached the minimum carries into the open
             // piece, so its speech flag is kept.
             _pieceHasSpeech |= speech;

             // If the dictation already finished, the final piece is cut now, because
             // FinishAsync's own cut went to the dead engine.
             if (_finished && _all.Length > at) chunked.Cut(_pieceHasSpeech);

             var dead = _engine;
             _engine = chunked;
             EngineName = name;
             return dead;
         }

         public async Task<string?> FinishAsync()
         {
             ILiveEngine engine;
             lock (_lock)
             {
                 if (_finished) return null;
                 _finished = true;
                 // The tail is cut only when audio arrived after the last cut, so the engine never
                 // gets an empty piece.
                 if (_all.Length > _pieceStart) CutHere();
                 engine = _engine;
             }

             while (true)
             {
                 if (_failed) return null;

                 // A realtime socket that has gone silent will never answer,
                 // and a stalled chunked request fails one piece, not the
                 // dictation — the batch transcription still has the whole
                 // file. An offline load is bounded by the audio rather than
                 // by the network, and a long file might queue behind other work
                 // before it starts.
                 var wait = engine is RealtimeEngine
                     ? TimeSpan.FromSeconds(10)
                     : ChunksRunOffline ? Timeout.InfiniteTimeSpan : TimeSpan.FromMinutes(5);
                 string result = await engine.FinishAsync(wait);

                 // If the engine was swapped while waiting, the loop waits on the new engine,
                 // which already has all the audio replayed into it.
                 lock (_lock) { if (_disposed) return null; if (ReferenceEquals(engine, _engine)) return _failed ? null : result; engine = _engine; }
             }
         }

        private static float Peak(byte[] buf, int count)
        {
            int peak = 0;
            for (int i = 0; i + 1 < count; i += 2)
            {
                // Samples are read as little-endian signed 16-bit values. An odd trailing byte is
                // skipped.
                int s = Math.Abs((int)(short)(buf[i] | (buf[i + 1] << 8)));
                if (s > peak) peak = s;
            }
            return peak / 32768f;
        }

        public void Dispose()
        {
            // Off the lock first: Dispose waits for the worker's in-flight
            // call, and that worker's Changed handler needs this lock to leave
            // the call.
            ILiveEngine engine;
            lock (_lock) { _finished = true; _disposed = true; engine = _engine; }
            engine.Dispose();
            // The buffer is disposed under the lock, so it cannot be freed while a Feed call is
            // writing to it.
            lock (_lock) _all.Dispose();
        }
     }
}
