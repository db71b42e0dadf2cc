using System;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    public static class TranscriptionFallbackState
    {
        public static event Action? StateChanged;

        public static bool IsLocalFallbackActive { get; private set; }
        public static string? Reason { get; private set; }

        public static void ActivateLocalFallback(string reason)
        {
            // Repeat activations keep the first reason and raise no second StateChanged, so
            // subscribers see one event per transition.
            if (IsLocalFallbackActive) return;
            IsLocalFallbackActive = true;
            Reason = reason;
            StateChanged?.Invoke();
        }

        public static void Clear()
        {
            // Clearing an inactive state is a no-op and raises no event.
            if (!IsLocalFallbackActive) return;
            IsLocalFallbackActive = false;
            Reason = null;
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Replaces a cloud transcription failure with a local Whisper retry.
    /// Falls back only when cloud is the user's configured provider (so privacy is
    /// never downgraded without consent), the local model is already downloaded,
    /// and the error is not a too-short-audio error or a cancellation.
    /// Cloud refusals (billing/auth/quota) still fall back, since the user's cloud
    /// path is broken regardless.
    /// </summary>
    public class FallbackTranscriptionService : ITranscriptionService
    {
        private readonly ITranscriptionService _primary;
        private readonly Lazy<ITranscriptionService> _fallback;
        private bool _useFallback;

        public FallbackTranscriptionService(ITranscriptionService primary, Func<ITranscriptionService> fallbackFactory)
        {
            _primary = primary;
            // Lazy defers building the local service until a fallback actually happens, so a cloud
            // request that succeeds never loads the local model.
            _fallback = new Lazy<ITranscriptionService>(fallbackFactory);
        }

        public Task<string> TranscribeAsync(byte[] audioData) => TranscribeAsync(audioData, null, System.Threading.CancellationToken.None);
        public Task<string> TranscribeAsync(byte[] audioData, string? previousText) => TranscribeAsync(audioData, previousText, System.Threading.CancellationToken.None);
        public async Task<string> TranscribeAsync(byte[] audioData, string? previousText, System.Threading.CancellationToken cancel)
        {
            // Cloud already failed in a prior request or was refused — keep using local.
            if (_useFallback || CloudStatus.IsRefused)
            {
                // Once a transient failure has set the sticky flag, every later call on this
                // instance goes straight to local with no further cloud attempt. A refusal is read
                // from CloudStatus on each call instead, so it lasts only as long as that status
                // stays set.
                return await _fallback.Value.TranscribeAsync(audioData, previousText, cancel);
            }

            try
            {
                var text = await _primary.TranscribeAsync(audioData, previousText, cancel);
                // The cloud works again, so the editor's "Offline" pill goes away.
                TranscriptionFallbackState.Clear();
                return text;
            }
            catch (CloudRefusedException refusal)
            {
                // Cloud refused the request (auth / billing / quota). Mark it and
                // fall back per-request without a sticky flag.
                CloudStatus.MarkRefused(refusal);
                return await _fallback.Value.TranscribeAsync(audioData, previousText, cancel);
            }
            catch (Exception ex) when (!IsAudioTooShort(ex) && ex is not OperationCanceledException)
            {
                // Sticky fallback for other (presumed transient) cloud failures.
                _useFallback = true;
                // Only the first message reaches the shared state. Later failures are ignored
                // until Clear is called, because ActivateLocalFallback returns early while the
                // fallback is already active.
                TranscriptionFallbackState.ActivateLocalFallback(ex.Message);
                return await _fallback.Value.TranscribeAsync(audioData, previousText, cancel);
            }
        }

        /// <summary>
        /// This matches on message text, so a provider that words its too-short error differently
        /// will trigger the sticky fallback instead of rethrowing.
        /// </summary>
        private static bool IsAudioTooShort(Exception ex) =>
            ex.Message.Contains("too short", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("Minimum audio length", StringComparison.OrdinalIgnoreCase);
    }

    public static class TranscriptionServiceFactory
    {
        public static ITranscriptionService Create()
        {
            // Any unrecognised provider string, including an empty one, selects
            // WhisperTranscriptionService.
            ITranscriptionService primary = ConfigManager.ApiProvider switch
            {
                "Gemini" => new GeminiTranscriptionService(),
                "LocalWhisper" => new LocalWhisperTranscriptionService(),
                _ => new WhisperTranscriptionService(),
            };

            // For local transcription, just return the local service directly
            if (primary is LocalWhisperTranscriptionService)
                return primary;

            // Wrap cloud primaries only when the local model is available
            if (!LocalWhisperTranscriptionService.IsModelDownloaded)
                return primary;

            // The model check runs once here, at creation time. Any service built before the
            // download finished stays unwrapped.
            return new FallbackTranscriptionService(primary, () => new LocalWhisperTranscriptionService());
        }
    }
}
