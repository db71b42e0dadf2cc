/*
 * Tests the dictation pipeline end to end against one shared local server. Each test first calls
 * Use, which repoints the services' static URLs and resets provider, keys and cloud state in
 * ConfigManager, CloudStatus and TranscriptionFallbackState. Audio comes from SpeechCode, either
 * wrapped as a 16 kHz WAV for TranscriptionServiceFactory or fed to a LiveSession in 50 ms
 * buffers. The asserts cover the returned text, how refusals are classed (refused key, no credits,
 * no key), when the factory's local fallback is used, LLMService prompts, and how WordFixes learns
 * words. All of this state is static, so tests that add server keys or event handlers remove them
 * in finally blocks.
 */
using NAudio.Wave;
using Stubs;

namespace basictranscription_csharp.Tests;

/// <summary>The dictation pipeline against the loopback OpenAI/Gemini stand-in.</summary>
[Collection("App")]
public class TranscriptionTests
{
    /// <summary>
    /// One server serves the whole class, so its RefusedKeys, NoCreditKeys and Requests count are
    /// shared across tests.
    /// </summary>
    private static readonly OpenAIServer Server = new();

    /// <summary>Points every endpoint at the stand-in and picks a provider and key.</summary>
    private static void Use(string provider, string key)
    {
        // Every URL is set on each call because the statics outlive a test and a test may have
        // moved one, as the 404 test does with the Whisper URL.
        WhisperTranscriptionService.Url = Server.TranscriptionsUrl;
        GeminiTranscriptionService.Url = Server.GeminiUrl;
        RealtimeEngine.Url = Server.RealtimeUrl;
        LLMService.OpenAIUrl = Server.ChatUrl;
        LLMService.GeminiUrl = Server.GeminiUrl;
        ConfigManager.ApiProvider = provider;
        // Only the chosen provider gets the key and the other key is set to "". The no-key test
        // depends on this when it passes "" for Gemini.
        ConfigManager.WhisperApiKey = provider == "Gemini" ? "" : key;
        ConfigManager.GeminiApiKey = provider == "Gemini" ? key : "";
        ConfigManager.Language = "auto";
        ConfigManager.AutoLanguages = "";
        ConfigManager.Vocabulary = "";
        ConfigManager.LiveTranscription = true;
        ConfigManager.AudioSource = "Microphone";
        // A working cloud and a cleared fallback state mean the later asserts on Problem,
        // IsRefused and IsLocalFallbackActive see only what the current test's calls set.
        CloudStatus.MarkWorking();
        TranscriptionFallbackState.Clear();
    }

    /// <summary>A WAV as AudioRecorder writes it (NAudio's writer at 16 kHz mono 16-bit).</summary>
    private static byte[] Recording(byte[] pcm)
    {
        var ms = new MemoryStream();
        // The using block ends before ToArray, so the writer has finished the header with the data
        // length. ToArray still works on a MemoryStream after it is closed.
        using (var w = new WaveFileWriter(ms, new WaveFormat(16000, 16, 1))) w.Write(pcm, 0, pcm.Length);
        return ms.ToArray();
    }

    /// <summary>Stands a fake model file where the offline model goes, so the factory wraps cloud services.</summary>
    private static IDisposable FakeModel()
    {
        // The file goes at the currently selected model's path, and the refusal test shows the
        // factory then returns a FallbackTranscriptionService. Disposing deletes the file, so
        // later tests see the no-model behaviour again.
        var path = LocalWhisperTranscriptionService.SelectedModel.FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "not a ggml model");
        return new Cleanup(() => File.Delete(path));
    }

    /// <summary>
    /// Turns any action into an IDisposable, which lets FakeModel's cleanup run at the end of a
    /// using block.
    /// </summary>
    private sealed class Cleanup(Action a) : IDisposable { public void Dispose() => a(); }

    /// <summary>Feeds the phrases to the session in 50 ms buffers, as AudioRecorder would, with pauses long enough to cut.</summary>
    private static void Dictate(LiveSession session, int pauseMs, params string[] phrases)
    {
        var pcm = new MemoryStream();
        // Silence follows every phrase, the last one included, so the final phrase also has a
        // pause after it that can cut.
        foreach (var p in phrases) { pcm.Write(SpeechCode.Encode(p)); pcm.Write(SpeechCode.Silence(pauseMs)); }
        var all = pcm.ToArray();
        // 1600 bytes are 800 16-bit samples, which is 50 ms at 16 kHz. The last buffer takes
        // whatever remains: 2500 bytes go as 1600 and then 900.
        for (int at = 0; at < all.Length; at += 1600)
        {
            var buf = all.AsSpan(at, Math.Min(1600, all.Length - at)).ToArray();
            session.Feed(buf, buf.Length);
        }
    }

    [Theory]
    [InlineData("Whisper")]
    [InlineData("Gemini")]
    public async Task Factory_TranscribesARecording(string provider)
    {
        Use(provider, "good-key");
        // The phrase must come back unchanged through whichever provider Use picked.
        var text = await TranscriptionServiceFactory.Create().TranscribeAsync(Recording(SpeechCode.Encode("meet me at noon")));
        Assert.Equal("meet me at noon", text);
    }

    [Fact]
    public async Task RefusedKey_MarksCloudStatus_AndTheFactoryFallsBackToLocal()
    {
        Use("Whisper", "sk-refused");
        // The key is registered after Use, so from here on every request made with it is answered
        // as refused.
        Server.RefusedKeys.Add("sk-refused");
        var refusals = new List<CloudProblem>();
        Action<CloudProblem> onRefused = refusals.Add;
        // The handler is kept in a variable so the finally block can unsubscribe the same
        // delegate.
        CloudStatus.Refused += onRefused;
        var wav = Recording(SpeechCode.Encode("hello"));
        try
        {
            // No offline model: the refusal reaches the caller, and the notice has its reason.
            var refusal = await Assert.ThrowsAsync<CloudRefusedException>(() => TranscriptionServiceFactory.Create().TranscribeAsync(wav));
            // The exception carries the problem, and CloudStatus records the same problem.
            Assert.Equal(CloudProblem.KeyRefused, refusal.Problem);
            Assert.Equal(CloudProblem.KeyRefused, CloudStatus.Problem);

            // Clearing the refusal here lets the factory, now with a model present, try the cloud
            // again.
            CloudStatus.MarkWorking();
            using (FakeModel())
            {
                var service = TranscriptionServiceFactory.Create();
                Assert.IsType<FallbackTranscriptionService>(service);
                // Recording the count here lets the assert below show exactly how many of the
                // following calls reached the server.
                int before = Server.Requests;
                // Refused once: marked, and the local model takes the request (this fake one fails to load).
                var local = await Record.ExceptionAsync(() => service.TranscribeAsync(wav));
                Assert.NotNull(local);
                Assert.IsNotType<CloudRefusedException>(local);
                Assert.True(CloudStatus.IsRefused);
                // A refusal sets IsRefused but not the fallback flag. The 404 test shows that the
                // flag is set only by a passing failure.
                Assert.False(TranscriptionFallbackState.IsLocalFallbackActive);
                // While refused, later requests never go to the cloud.
                await Record.ExceptionAsync(() => TranscriptionServiceFactory.Create().TranscribeAsync(wav));
                // Only the first of the two calls reached the server; the second was kept local
                // while the refusal stood.
                Assert.Equal(before + 1, Server.Requests);
                // A new key is tried afresh: the cloud answers and the refusal is over.
                ConfigManager.WhisperApiKey = "good-key";
                Assert.Equal("hello", await TranscriptionServiceFactory.Create().TranscribeAsync(wav));
                Assert.False(CloudStatus.IsRefused);
                // The refused key is put back so the realtime session below is refused as well.
                ConfigManager.WhisperApiKey = "sk-refused";
            }
            // Exactly two notices were raised: the call with no model and the first call with the
            // fake model. The call that stayed local while refused raised none, and neither did
            // the success with the new key.
            Assert.Equal(new[] { CloudProblem.KeyRefused, CloudProblem.KeyRefused }, refusals);

            // The realtime session refused the same way is marked too, and gives no live text.
            CloudStatus.MarkWorking();
            using var session = LiveSession.TryStart();
            Dictate(session, 800, "hello there");
            // A refused live session finishes with null rather than an empty string.
            Assert.Null(await session.FinishAsync());
            Assert.Equal(CloudProblem.KeyRefused, CloudStatus.Problem);
        }
        finally
        {
            // Undoing the handler, the server key and the refusal keeps this test from affecting
            // later tests that share the statics.
            CloudStatus.Refused -= onRefused;
            Server.RefusedKeys.Remove("sk-refused");
            CloudStatus.MarkWorking();
        }
    }

    [Fact]
    public async Task NoCredits_IsMarkedForBothProviders()
    {
        Server.NoCreditKeys.Add("broke");
        try
        {
            foreach (var provider in new[] { "Whisper", "Gemini" })
            {
                Use(provider, "broke");
                // Running out of credits throws the same exception type as a refused key, and only
                // CloudStatus.Problem tells the two apart.
                await Assert.ThrowsAsync<CloudRefusedException>(() => TranscriptionServiceFactory.Create().TranscribeAsync(Recording(SpeechCode.Encode("hi there"))));
                Assert.Equal(CloudProblem.NoCredits, CloudStatus.Problem);
            }
            // No key at all is a refusal of its own, asked of no server.
            Use("Gemini", "");
            // Use with "" empties both keys, so the call fails as NoKey.
            await Assert.ThrowsAsync<CloudRefusedException>(() => TranscriptionServiceFactory.Create().TranscribeAsync(Recording(SpeechCode.Encode("hi"))));
            Assert.Equal(CloudProblem.NoKey, CloudStatus.Problem);
        }
        finally { Server.NoCreditKeys.Remove("broke"); CloudStatus.MarkWorking(); }
    }

    [Fact]
    public async Task TooShortAudio_IsRethrownNotFallenBackOn()
    {
        // 1600 zero bytes are 800 silent samples, 50 ms at 16 kHz.
        var click = Recording(new byte[1600]);   // 50 ms
        using (FakeModel())
        {
            foreach (var provider in new[] { "Whisper", "Gemini" })
            {
                Use(provider, "good-key");
                // Any exception type passes; only "too short" in the message is required, in any
                // case.
                var ex = await Assert.ThrowsAnyAsync<Exception>(() => TranscriptionServiceFactory.Create().TranscribeAsync(click));
                Assert.Contains("too short", ex.Message, StringComparison.OrdinalIgnoreCase);
                Assert.False(CloudStatus.IsRefused);
                // The fake model is present, yet the fallback flag stays off and nothing is marked
                // refused, so the error reached the caller as it was raised.
                Assert.False(TranscriptionFallbackState.IsLocalFallbackActive);
            }
        }
    }

    [Fact]
    public async Task PassingCloudFailure_ShowsOffline_UntilTheCloudWorksAgain()
    {
        Use("Whisper", "good-key");
        var wav = Recording(SpeechCode.Encode("back online"));
        using (FakeModel())
        {
            try
            {
                // A 404 is no refusal: the fallback takes over and the state says why.
                WhisperTranscriptionService.Url = Server.BaseUrl + "/gone";
                // The exception is ignored because the fake model cannot load. Only the state
                // flags are checked.
                await Record.ExceptionAsync(() => TranscriptionServiceFactory.Create().TranscribeAsync(wav));
                Assert.True(TranscriptionFallbackState.IsLocalFallbackActive);
                Assert.False(CloudStatus.IsRefused);
            }
            finally { WhisperTranscriptionService.Url = Server.TranscriptionsUrl; }
            Assert.Equal("back online", await TranscriptionServiceFactory.Create().TranscribeAsync(wav));
            // One successful cloud answer turns the fallback flag off again.
            Assert.False(TranscriptionFallbackState.IsLocalFallbackActive);
        }
    }

    [Fact]
    public async Task LiveSession_Realtime_FinishesWithEveryPiece()
    {
        Use("Whisper", "good-key");
        using var session = LiveSession.TryStart();
        // With the Whisper provider the session reports "OpenAI live"; the Gemini test expects
        // "Gemini pieces".
        Assert.Equal("OpenAI live", session.EngineName);
        var seen = new List<string>();
        session.TextChanged += t => { lock (seen) seen.Add(t); };
        // 2.5 s pauses pass the realtime engine's 2 s piece minimum, so each phrase is its own item.
        Dictate(session, 2500, "first piece", "second piece", "and the tail");
        // The final text joins the pieces in order with single spaces between them.
        Assert.Equal("first piece second piece and the tail", await session.FinishAsync());
        // This only checks that some live update arrived, not what any update said.
        Assert.NotEmpty(seen);
    }

    [Fact]
    public async Task LiveSession_Chunked_FinishesWithEveryPiece()
    {
        Use("Gemini", "good-key");
        using var session = LiveSession.TryStart();
        Assert.Equal("Gemini pieces", session.EngineName);
        session.Feed(new byte[] { 0x00, 0x80 }, 2); // one clipped sample at full-scale negative
        Dictate(session, 4500, "one for the road", "two for the show");
        Assert.Equal("one for the road two for the show", await session.FinishAsync());
    }

    [Theory]
    [InlineData("Whisper")]
    [InlineData("Gemini")]
    public async Task LLMService_PromptModeAndSummarize(string provider)
    {
        Use(provider, "good-key");
        var llm = new LLMService();
        Assert.Equal("WE SHIPPED IT", await llm.ProcessPromptAsync("we shipped it", "make it uppercase"));
        Assert.Equal("We shipped it.", await llm.ProcessPromptAsync(
            "We shipped it. Then we slept for a week.", "Summarize this concisely in a few sentences"));
    }

    [Fact]
    public async Task WordFixes_LearnedWordReachesTheRealtimePrompt()
    {
        Use("Whisper", "good-key");
        // Learn returns the word whose case differs between the heard and the corrected text.
        Assert.Equal(new[] { "Kubernetes" }, WordFixes.Learn("deploy to kubernetes now", "deploy to Kubernetes now"));
        using var session = LiveSession.TryStart();
        Dictate(session, 800, "deploy to kubernetes");
        // The session's text now has the learned capital, though the phrase was spoken in lower
        // case.
        Assert.Equal("deploy to Kubernetes", await session.FinishAsync());
    }

    [Fact]
    public void WordFixes_KeepsTheWordsInVocabulary()
    {
        Use("Whisper", "good-key");
        int changes = 0;
        Action onChanged = () => changes++;
        WordFixes.Changed += onChanged;
        try
        {
            Assert.Equal(new[] { "Ada" }, WordFixes.Learn("ask ada", "ask Ada"));
            // Learning a word already known returns nothing, and the count at the end shows it
            // raises no Changed event.
            Assert.Empty(WordFixes.Learn("ask ada", "ask Ada"));          // known already
            Assert.Equal(new[] { "Mckay" }, WordFixes.Learn("mckay", "Mckay"));
            Assert.Equal(new[] { "McKay" }, WordFixes.Learn("Mckay", "McKay")); // a respelling replaces it
            // McKay takes Mckay's place in the list rather than being added again, so the list
            // still has two entries.
            Assert.Equal("Ada, McKay", ConfigManager.Vocabulary);
            Assert.Equal("McKay, Ada", WordFixes.Hint(400));           // newest first
            // "McKay, Ada" is 10 characters, which exceeds 8, so only "McKay" fits.
            Assert.Equal("McKay", WordFixes.Hint(8));
            WordFixes.Remove("Ada");
            WordFixes.Remove("McKay");
            Assert.Null(WordFixes.Hint(400));
            // There are five events: three Learn calls that returned a word and two Remove calls.
            Assert.Equal(5, changes);

            // "don't" starts at index 4 and is 5 long, so caret 6 falls inside it and caret 9 sits
            // just after it.
            Assert.Equal((4, 5), WordFixes.WordAt("say don't stop", 6));
            Assert.Equal((4, 5), WordFixes.WordAt("say don't stop", 9)); // caret just after the word
            // Caret 2 falls between the two spaces, touching no word.
            Assert.Null(WordFixes.WordAt("a  b", 2));
        }
        finally { WordFixes.Changed -= onChanged; }
    }

    [Fact]
    public void FromOpenAIError_TellsRefusalsFromPassingErrors()
    {
        // The insufficient_quota code gives NoCredits at status 429.
        Assert.Equal(CloudProblem.NoCredits, CloudStatus.FromOpenAIError(429,
            "{\"error\":{\"message\":\"quota\",\"type\":\"insufficient_quota\",\"code\":\"insufficient_quota\"}}")?.Problem);
        // Status 0 with code invalid_api_key is classed from the body alone.
        Assert.Equal(CloudProblem.KeyRefused, CloudStatus.FromOpenAIError(0,
            "{\"type\":\"error\",\"error\":{\"message\":\"bad key\",\"code\":\"invalid_api_key\"}}")?.Problem);
        // A 401 with a body that is not JSON is still a refused key.
        Assert.Equal(CloudProblem.KeyRefused, CloudStatus.FromOpenAIError(401, "<html>Unauthorized</html>")?.Problem);
        // A 429 without a quota code is a passing error, so null.
        Assert.Null(CloudStatus.FromOpenAIError(429, "{\"error\":{\"message\":\"slow down\",\"code\":\"rate_limit_exceeded\"}}"));
        // A realtime error about an empty commit is not a refusal, so null.
        Assert.Null(CloudStatus.FromOpenAIError(0, "{\"type\":\"error\",\"error\":{\"message\":\"buffer too small\",\"code\":\"input_audio_buffer_commit_empty\"}}"));
    }
}
