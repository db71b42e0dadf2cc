using System.Threading;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    /// <summary>
    /// Turns one complete 16 kHz mono 16-bit WAV into text. previousText is what was said just
    /// before (live pieces), given to the model as context.
    /// </summary>
    public interface ITranscriptionService
    {
        Task<string> TranscribeAsync(byte[] audioData);
        Task<string> TranscribeAsync(byte[] audioData, string? previousText);
        Task<string> TranscribeAsync(byte[] audioData, string? previousText, CancellationToken cancel);
    }

    /// <summary>Turns selected text by a spoken instruction (prompt mode and voice commands).</summary>
    public interface ILLMService
    {
        Task<string> ProcessPromptAsync(string text, string prompt);
    }
}
