using System;
using System.Text.Json;

namespace basictranscription_csharp
{
    /// <summary>Why the cloud provider refuses to transcribe.</summary>
    public enum CloudProblem
    {
        NoCredits,
        NoKey,
        KeyRefused
    }

    /// <summary>The cloud provider said no for good (key, billing or quota), not a passing failure.</summary>
    public class CloudRefusedException : Exception
    {
        public CloudProblem Problem { get; }

        public CloudRefusedException(CloudProblem problem, string message) : base(message)
        {
            Problem = problem;
        }
    }

    /// <summary>
    /// Whether the cloud provider is refusing the user's requests. Set by the first refusal,
    /// cleared by the next request that works; while set, transcription runs offline. A refusal
    /// holds only for the provider and key refused: another one is tried afresh.
    /// </summary>
    public static class CloudStatus
    {
        /// <summary>Raised whenever Problem changes.</summary>
        public static event Action? Changed;

        /// <summary>Raised when a refusal starts or changes reason, not on each repeat.</summary>
        public static event Action<CloudProblem>? Refused;

        private static CloudProblem? _problem;
        private static string? _refusedKey;

        // The provider and key in use now, to tell whether the refusal was about them.
        private static string ActiveKey => ConfigManager.ApiProvider + "|" + ConfigManager.GetActiveApiKey();

        public static CloudProblem? Problem => _refusedKey == ActiveKey ? _problem : null;

        public static bool IsRefused => Problem != null;

        public static void MarkRefused(CloudRefusedException refusal)
        {
            // Every request after a refusal is refused again; only a new reason is news.
            if (Problem == refusal.Problem) return;
            _problem = refusal.Problem;
            _refusedKey = ActiveKey;
            Refused?.Invoke(refusal.Problem);
            Changed?.Invoke();
        }

        public static void MarkWorking()
        {
            if (_problem == null) return;
            _problem = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// The refusal in an OpenAI error answer (HTTP status and body, or status 0 and a realtime
        /// "error" event), or null when the error is a passing one such as a rate limit.
        /// </summary>
        public static CloudRefusedException? FromOpenAIError(int status, string body)
        {
            string code = "", message = body;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                {
                    if (err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString()!;
                    if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString()!;
                }
            }
            catch (JsonException) { /* not JSON: only the status can tell */ }

            if (code == "insufficient_quota" || code.StartsWith("billing_", StringComparison.Ordinal))
                return new CloudRefusedException(CloudProblem.NoCredits, "OpenAI: " + message);
            if (code == "invalid_api_key" || status == 401)
                return new CloudRefusedException(CloudProblem.KeyRefused, "OpenAI: " + message);
            return null;
        }
    }
}
