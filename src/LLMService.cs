/*
 * Sends a piece of text plus a user instruction to either Gemini or OpenAI, chosen by
 * ConfigManager.ApiProvider, with one shared system prompt and temperature 0.3. Each provider
 * method checks its key and posts JSON through a single static HttpClient. It throws with the raw
 * body on a non-success status, and otherwise returns the trimmed text of the first reply.
 * ProcessPromptAsync then trims the result again and removes one enclosing pair of double or
 * single quotes.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace basictranscription_csharp
{
    public class LLMService : ILLMService
    {
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Both endpoints are settable within the assembly; each request reads them at call time.
        /// </summary>
        internal static string OpenAIUrl { get; set; } = "https://api.openai.com/v1/chat/completions";
        internal static string GeminiUrl { get; set; } =
            "https://generativelanguage.googleapis.com/v1beta/models/gemini-2.0-flash:generateContent";

        public async Task<string> ProcessPromptAsync(string text, string prompt)
        {
            string result;
            // Only the exact, case-sensitive value "Gemini" selects Gemini; anything else, null
            // included, goes to OpenAI.
            if (ConfigManager.ApiProvider == "Gemini")
            {
                result = await ProcessGeminiAsync(text, prompt);
            }
            else
            {
                // Default to OpenAI
                result = await ProcessOpenAIAsync(text, prompt);
            }

            // Strip quotes if model returned quoted result
            result = result.Trim();
            // One matching pair is removed, so a reply of "Hi" in double quotes becomes Hi while
            // any inner quotes stay; the length check keeps a lone quote character, which both
            // starts and ends with a quote, unchanged.
            if (result.StartsWith("\"") && result.EndsWith("\"") && result.Length >= 2)
            {
                result = result.Substring(1, result.Length - 2);
            }
            else if (result.StartsWith("'") && result.EndsWith("'") && result.Length >= 2)
            {
                result = result.Substring(1, result.Length - 2);
            }

            return result;
        }

        private async Task<string> ProcessOpenAIAsync(string text, string prompt)
        {
            // The OpenAI path reads the key stored as WhisperApiKey, not a separate chat key.
            string apiKey = ConfigManager.WhisperApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("OpenAI API key is not configured.");
            }

            var requestObj = new
            {
                model = "gpt-4o-mini",
                messages = new[]
                {
                    new { role = "system", content = GetSystemPrompt() },
                    new { role = "user", content = $"Text: \"{text}\"\nInstruction: {prompt}" }
                },
                temperature = 0.3
            };

            var content = new StringContent(JsonSerializer.Serialize(requestObj), Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, OpenAIUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            request.Content = content;

            var response = await httpClient.SendAsync(request);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"OpenAI API error: {responseBody}");
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            // Takes the first choice only; a missing property throws from GetProperty, while a
            // null content string becomes empty.
            return root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()?.Trim() ?? "";
        }

        private async Task<string> ProcessGeminiAsync(string text, string prompt)
        {
            string apiKey = ConfigManager.GeminiApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("Gemini API key is not configured.");
            }

            var requestObj = new
            {
                contents = new[]
                {
                    new
                    {
                        // The system prompt travels as the first part of the single user content
                        // rather than under a separate role.
                        parts = new[]
                        {
                            new { text = GetSystemPrompt() },
                            new { text = $"Text: \"{text}\"\nInstruction: {prompt}" }
                        }
                    }
                },
                generationConfig = new
                {
                    temperature = 0.3
                }
            };

            var content = new StringContent(JsonSerializer.Serialize(requestObj), Encoding.UTF8, "application/json");
            // The Gemini key goes in the query string, whereas the OpenAI request carries it in a
            // bearer header.
            var url = $"{GeminiUrl}?key={apiKey}";
            
            var response = await httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Gemini API error: {responseBody}");
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            var candidates = root.GetProperty("candidates");
            // An empty candidates or parts array yields an empty string instead of an exception; a
            // missing candidates property still throws.
            if (candidates.GetArrayLength() > 0)
            {
                var candidate = candidates[0];
                var contentElement = candidate.GetProperty("content");
                var parts = contentElement.GetProperty("parts");
                if (parts.GetArrayLength() > 0)
                {
                    return parts[0].GetProperty("text").GetString()?.Trim() ?? "";
                }
            }

            return "";
        }

        /// <summary>
        /// Tells the model to answer edit instructions with the transformed text alone, allows
        /// fuller replies to questions, and permits Markdown but not a response wrapped in a code
        /// block.
        /// </summary>
        private string GetSystemPrompt()
        {
            return "You are a helpful assistant that transforms text based on user instructions.\n" +
                   "CRITICAL: If the user expression is a direct instruction to modify, fix, correct, or rewrite the text (e.g., 'correct grammar', 'fix this', 'rewrite professionally', 'summarize'), you MUST return ONLY the transformed text. Do NOT include any conversational filler, explanations, or 'Here is the corrected text'.\n" +
                   "If the user asks a complex question or explicitly requests an explanation about the text, then you may provide a more detailed response.\n" +
                   "FORMATTING: You may use Markdown formatting (# headings, **bold**, *italic*, numbered lists, bullet lists) when it improves clarity. Do not wrap the entire response in a code block.";
        }
    }
}
