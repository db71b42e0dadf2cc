using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Whisper.net;
using Whisper.net.Ggml;

namespace basictranscription_csharp
{
    /// <summary>
    /// Offline transcription (provider "LocalWhisper", and the fallback when the cloud fails):
    /// Whisper.net on a ggml model kept under ConfigManager.LocalDataDir. The model is downloaded
    /// from the settings window through DownloadModelAsync.
    /// </summary>
    public class LocalWhisperTranscriptionService : ITranscriptionService
    {
        /// <summary>One downloadable model; Id is what ConfigManager.LocalWhisperModel holds.</summary>
        public sealed record ModelInfo(string Id, GgmlType Type, string DisplayName, long Bytes)
        {
            public string SizeLabel => Bytes >= 1_000_000_000 ? $"{Bytes / 1e9:0.0} GB" : $"{Bytes / 1_000_000} MB";
            internal string FilePath => Path.Combine(ConfigManager.LocalDataDir, "models", $"ggml-{Id}.bin");
        }

        /// <summary>The models offered, smallest first. An unknown or empty setting means the first.</summary>
        internal static readonly ModelInfo[] Models =
        {
            new("base", GgmlType.Base, "Base", 147_951_465),
            new("small", GgmlType.Small, "Small", 487_601_967),
            new("medium", GgmlType.Medium, "Medium", 1_533_763_059),
            new("large-v3-turbo", GgmlType.LargeV3Turbo, "Large v3 Turbo", 1_624_555_275),
        };

        public static ModelInfo SelectedModel =>
            Models.FirstOrDefault(m => m.Id == ConfigManager.LocalWhisperModel) ?? Models[0];

        public static bool IsModelDownloaded => File.Exists(SelectedModel.FilePath);

        /// <summary>
        /// Downloads the selected model, reporting the share done (0 to 1). It is written beside
        /// the final name first, so a broken download never counts as downloaded.
        /// </summary>
        public static async Task DownloadModelAsync(Action<double>? progress = null)
        {
            var model = SelectedModel;
            Directory.CreateDirectory(Path.GetDirectoryName(model.FilePath)!);
            var part = model.FilePath + ".part";
            using (var source = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(model.Type, QuantizationType.NoQuantization))
            using (var file = File.Create(part))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    progress?.Invoke(Math.Min(1.0, (double)done / model.Bytes));
                }
            }
            File.Move(part, model.FilePath, overwrite: true);
            progress?.Invoke(1.0);
        }

        // Loading a model takes seconds, so the factory is kept for as long as the model stays chosen.
        private static readonly object FactoryLock = new();
        private static (string Path, WhisperFactory Factory)? _factory;

        private static WhisperFactory Factory()
        {
            var path = SelectedModel.FilePath;
            lock (FactoryLock)
            {
                if (_factory is { } f && f.Path == path) return f.Factory;
                if (!File.Exists(path))
                    throw new FileNotFoundException($"The offline model ({SelectedModel.DisplayName}) is not downloaded.", path);
                _factory?.Factory.Dispose();
                _factory = (path, WhisperFactory.FromPath(path));
                return _factory.Value.Factory;
            }
        }

        public Task<string> TranscribeAsync(byte[] audioData) => TranscribeAsync(audioData, null, CancellationToken.None);
        public Task<string> TranscribeAsync(byte[] audioData, string? previousText) => TranscribeAsync(audioData, previousText, CancellationToken.None);

        public async Task<string> TranscribeAsync(byte[] audioData, string? previousText, CancellationToken cancel)
        {
            // whisper.cpp refuses input under 100 ms.
            using (var wav = new WaveFileReader(new MemoryStream(audioData)))
                if (wav.TotalTime < TimeSpan.FromSeconds(0.1))
                    throw new Exception("Audio is too short. Minimum audio length is 0.1 seconds.");

            var builder = Factory().CreateBuilder();
            // Only a single expected language can be pinned; otherwise the model detects it.
            var languages = Utilities.ExpectedLanguages();
            builder = languages.Length == 1 ? builder.WithLanguage(languages[0]) : builder.WithLanguageDetection();
            var prompt = WhisperTranscriptionService.Prompt(previousText);
            if (prompt != null) builder = builder.WithPrompt(prompt);

            var text = new StringBuilder();
            await using var processor = builder.Build();
            await foreach (var segment in processor.ProcessAsync(new MemoryStream(audioData), cancel))
                text.Append(segment.Text);
            return text.ToString().Trim();
        }
    }
}
