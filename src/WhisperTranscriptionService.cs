using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    /// <summary>
    /// Cloud transcription through OpenAI's audio transcription endpoint (provider "Whisper"),
    /// with the user's OpenAI key.
    /// </summary>
    public class WhisperTranscriptionService : ITranscriptionService
    {
        private const string Model = "whisper-1";
        internal static string Url { get; set; } = "https://api.openai.com/v1/audio/transcriptions";

        private static readonly HttpClient httpClient = new HttpClient();

        public Task<string> TranscribeAsync(byte[] audioData) => TranscribeAsync(audioData, null, CancellationToken.None);
        public Task<string> TranscribeAsync(byte[] audioData, string? previousText) => TranscribeAsync(audioData, previousText, CancellationToken.None);

        public async Task<string> TranscribeAsync(byte[] audioData, string? previousText, CancellationToken cancel)
        {
            string apiKey = ConfigManager.WhisperApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
                throw Refuse(new CloudRefusedException(CloudProblem.NoKey, "OpenAI API key is not configured."));

            using var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(audioData);
            file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            form.Add(file, "file", "audio.wav");
            form.Add(new StringContent(Model), "model");
            // Only a single expected language can be named; with several the model detects it.
            var languages = Utilities.ExpectedLanguages();
            if (languages.Length == 1) form.Add(new StringContent(languages[0]), "language");
            var prompt = Prompt(previousText);
            if (prompt != null) form.Add(new StringContent(prompt), "prompt");

            using var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var response = await httpClient.SendAsync(request, cancel);
            var body = await response.Content.ReadAsStringAsync(cancel);

            if (!response.IsSuccessStatusCode)
            {
                var refused = CloudStatus.FromOpenAIError((int)response.StatusCode, body);
                if (refused != null) throw Refuse(refused);
                // The API's own words, e.g. "Audio file is too short. Minimum audio length is 0.1 seconds."
                throw new Exception("OpenAI transcription error: " + ErrorMessage(body));
            }

            CloudStatus.MarkWorking();
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.GetProperty("text").GetString()?.Trim() ?? "";
        }

        /// <summary>
        /// The user's words, then the text just before this piece, so the model spells names
        /// the user's way and carries the sentence on.
        /// </summary>
        internal static string? Prompt(string? previousText)
        {
            // The model reads only the end of a long prompt, so the words go first and only the
            // last part of the earlier text follows them.
            var before = previousText?.Trim() ?? "";
            if (before.Length > 400) before = before[^400..];
            var prompt = string.Join(" ", new[] { WordFixes.Hint(400), before }
                .Where(p => !string.IsNullOrEmpty(p)));
            return prompt.Length == 0 ? null : prompt;
        }

        /// <summary>
        /// A refusal is marked here as well as by the fallback wrapper, so the notice shows even when
        /// there is no offline model to fall back to.
        /// </summary>
        internal static CloudRefusedException Refuse(CloudRefusedException refusal)
        {
            CloudStatus.MarkRefused(refusal);
            return refusal;
        }

        private static string ErrorMessage(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? body;
            }
            catch { return body; }
        }
    }
}
