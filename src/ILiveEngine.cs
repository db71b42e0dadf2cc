using System;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    /// <summary>
    /// A live transcriber fed by LiveSession: audio goes in as it is captured, and the caller cuts
    /// it into speech pieces. Text is everything transcribed so far.
    /// </summary>
    internal interface ILiveEngine : IDisposable
    {
        event Action Changed;
        event Action<Exception> Failed;
        string Text { get; }
        void Append(byte[] pcm, int offset, int count);
        void Cut(bool hadSpeech);
        /// <summary>The whole text, or null on timeout or failure (the caller then decodes the WAV).</summary>
        Task<string> FinishAsync(TimeSpan timeout);
    }
}
