using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace basictranscription_csharp
{
    /// <summary>
    /// Cloud transcription through Gemini (provider "Gemini"): the WAV goes inline to
    /// generateContent with an instruction to write down what is said.
    /// </summary>
    public class GeminiTranscriptionService : ITranscriptionService
    {
        internal static string Url { get; set; } =
            "https://generativelanguage.googleapis.com/v1beta/models/gemini-2.0-flash:generateContent";

        private static readonly HttpClient httpClient = new HttpClient();

        public Task<string> TranscribeAsync(byte[] audioData) => TranscribeAsync(audioData, null, CancellationToken.None);
        public Task<string> TranscribeAsync(byte[] audioData, string? previousText) => TranscribeAsync(audioData, previousText, CancellationToken.None);

        public async Task<string> TranscribeAsync(byte[] audioData, string? previousText, CancellationToken cancel)
        {
            string apiKey = ConfigManager.GeminiApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
                throw WhisperTranscriptionService.Refuse(new CloudRefusedException(CloudProblem.NoKey, "Gemini API key is not configured."));
            // The same 0.1 s floor as OpenAI's, so the callers' too-short handling covers both.
            using (var wav = new WaveFileReader(new System.IO.MemoryStream(audioData)))
                if (wav.TotalTime < TimeSpan.FromSeconds(0.1))
                    throw new Exception("Audio is too short. Minimum audio length is 0.1 seconds.");

            var requestObj = new
            {
                contents = new[]
                {
                    new
                    {
                        parts = new object[]
                        {
                            new { text = Instruction(previousText) },
                            new { inline_data = new { mime_type = "audio/wav", data = Convert.ToBase64String(audioData) } }
                        }
                    }
                },
                generationConfig = new { temperature = 0.0 }
            };

            var content = new StringContent(JsonSerializer.Serialize(requestObj), Encoding.UTF8, "application/json");
            // This API takes the key in the query string, not in a header.
            using var response = await httpClient.PostAsync($"{Url}?key={apiKey}", content, cancel);
            var body = await response.Content.ReadAsStringAsync(cancel);

            if (!response.IsSuccessStatusCode)
            {
                var refused = Refusal((int)response.StatusCode, body);
                if (refused != null) throw WhisperTranscriptionService.Refuse(refused);
                throw new Exception("Gemini API error: " + body);
            }

            CloudStatus.MarkWorking();
            using var doc = JsonDocument.Parse(body);
            // No candidate or no part means Gemini heard nothing to write down.
            var candidates = doc.RootElement.GetProperty("candidates");
            if (candidates.GetArrayLength() == 0) return "";
            if (!candidates[0].TryGetProperty("content", out var c) || !c.TryGetProperty("parts", out var parts) || parts.GetArrayLength() == 0)
                return "";
            return parts[0].GetProperty("text").GetString()?.Trim() ?? "";
        }

        private static string Instruction(string? previousText)
        {
            var sb = new StringBuilder("Transcribe this audio word for word. Reply with the transcript only, no comments; reply with nothing if there is no speech.");
            var languages = Utilities.ExpectedLanguages();
            if (languages.Length > 0) sb.Append(" The speech is in ").Append(string.Join(" or ", languages.Select(Utilities.LanguageName))).Append('.');
            if (WordFixes.Hint(400) is { } words) sb.Append(" Words the speaker uses: ").Append(words).Append('.');
            var before = previousText?.Trim() ?? "";
            if (before.Length > 400) before = before[^400..];
            if (before.Length > 0) sb.Append(" It continues: \"").Append(before).Append('"');
            return sb.ToString();
        }

        /// <summary>Gemini's refusals: a bad key (400 API_KEY_INVALID, 401, 403) or a spent quota (429).</summary>
        private static CloudRefusedException? Refusal(int status, string body)
        {
            if (status == 429 || body.Contains("RESOURCE_EXHAUSTED", StringComparison.Ordinal))
                return new CloudRefusedException(CloudProblem.NoCredits, "Gemini: the quota is used up.");
            if (status is 401 or 403 || body.Contains("API_KEY_INVALID", StringComparison.Ordinal))
                return new CloudRefusedException(CloudProblem.KeyRefused, "Gemini: the API key was refused.");
            return null;
        }
    }
}
