/*
 * Turns a media file into one transcript string. The file is decoded through Media Foundation, or
 * first converted to a temporary WAV by ffmpeg when Media Foundation cannot open it. The audio is
 * then resampled to the recorder's mono format and cut into chunks of about three minutes, each
 * wrapped as a standalone WAV. The chunks are sent in order to a transcription service, and the
 * non-blank results are joined with spaces. Progress goes through an optional callback before
 * loading and before each chunk, and a separate method copies an uploaded file into the configured
 * save folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;

namespace basictranscription_csharp
{
    public class FileTranscriptionService
    {
        /// <summary>
        /// This is the chunk length in audio time. For a 16 kHz 16-bit mono format, for example, it
        /// is 32,000 bytes per second × 180 = 5,760,000 bytes per chunk.
        /// </summary>
        private static readonly TimeSpan ChunkDuration = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Uses the recorder's sample rate and bit depth but forces one channel, so decoded files
        /// are sent in the same format as recorded audio.
        /// </summary>
        private static readonly WaveFormat TargetFormat = new WaveFormat(AudioRecorder.SampleRate, AudioRecorder.BitsPerSample, 1);
        private const int WavHeaderBytes = 44;

        /// <summary>
        /// currentChunk is 0 (with totalChunks 1) for the loading step, then runs from 1 to
        /// totalChunks, reported before each chunk is sent.
        /// </summary>
        public delegate void ProgressCallback(int currentChunk, int totalChunks, string status);

        public async Task<string> TranscribeFileAsync(string filePath, ProgressCallback? onProgress = null, ITranscriptionService? service = null)
        {
            onProgress?.Invoke(0, 1, "Loading audio...");

            // Split the media into 3-minute chunks
            var chunks = SplitAudioIntoChunks(filePath);
            // Every chunk is decoded into memory before the first request, so a decoding error
            // shows up before any transcription starts.
            int totalChunks = chunks.Count;

            if (totalChunks == 0)
            {
                throw new Exception("Could not read any audio data from the file.");
            }

            if (service == null) service = TranscriptionServiceFactory.Create();

            var transcripts = new List<string>();

            // Transcribe each chunk sequentially
            for (int i = 0; i < totalChunks; i++)
            {
                // A single chunk shows "Transcribing..."; five chunks show "Transcribing chunk
                // 1/5..." through "Transcribing chunk 5/5...".
                onProgress?.Invoke(i + 1, totalChunks, $"Transcribing{(totalChunks > 1 ? $" chunk {i + 1}/{totalChunks}" : "")}...");
                
                // Chunks are awaited one after another so the results stay in order. An exception
                // from any chunk propagates, and the results gathered so far are lost.
                var text = await service.TranscribeAsync(chunks[i]);
                
                // Null or blank results are skipped, so silent chunks add no extra spaces, and an
                // all-blank file returns an empty string.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    transcripts.Add(text.Trim());
                }
            }

            return string.Join(" ", transcripts);
        }

        // Copies the source into the transcription save folder as "Upload-{ms}.{ext}" and
        // returns the new path.
        public string SaveToTranscriptionsFolder(string sourceFilePath)
        {
            var folder = ConfigManager.SavePath;
            Directory.CreateDirectory(folder);
            string ext = Path.GetExtension(sourceFilePath);
            // The extension is kept, so "talk.mp3" becomes "Upload-<milliseconds>.mp3". A source
            // without an extension gets none, and two copies made in the same millisecond
            // overwrite each other.
            string name = $"Upload-{DateTimeOffset.Now.ToUnixTimeMilliseconds()}{ext}";
            string destPath = Path.Combine(folder, name);
            File.Copy(sourceFilePath, destPath, overwrite: true);
            return destPath;
        }

        private List<byte[]> SplitAudioIntoChunks(string filePath)
        {
            // Windows Media Foundation reads the file directly when it can; anything it
            // can't open is converted to WAV with ffmpeg first.
            string? converted = null;
            string source = filePath;
            try
            {
                // Opening a reader and disposing it at once only tests whether Media Foundation
                // can decode the file; ReadAndChunk opens the file again.
                using (new MediaFoundationReader(filePath)) { }
            }
            catch
            {
                var ffmpeg = FindFfmpeg();
                if (ffmpeg == null)
                    throw new Exception($"Cannot decode '{Path.GetFileName(filePath)}' — Windows Media Foundation doesn't support this format and ffmpeg was not found. Install ffmpeg (ffmpeg.org) or convert the file to MP4.");
                converted = ConvertWithFfmpeg(filePath, ffmpeg);
                source = converted;
            }

            try
            {
                return ReadAndChunk(source);
            }
            finally
            {
                // The temporary WAV is deleted whether chunking succeeds or throws, and a failed
                // delete is ignored.
                if (converted != null) { try { File.Delete(converted); } catch { } }
            }
        }

        // Locate ffmpeg.exe: anywhere on PATH, or the standard OBS Studio install location.
        private static readonly string[] FfmpegSearchPaths = {
            @"C:\Program Files\obs-studio\bin\64bit\ffmpeg.exe",
            @"C:\Program Files (x86)\obs-studio\bin\64bit\ffmpeg.exe",
        };

        /// <summary>
        /// Tries each PATH entry, trimmed, before the fixed folders. An entry that makes
        /// Path.Combine throw is skipped.
        /// </summary>
        private static string? FindFfmpeg()
        {
            // Search PATH first
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                try { var p = Path.Combine(dir.Trim(), "ffmpeg.exe"); if (File.Exists(p)) return p; } catch { }

            // Then standard locations
            foreach (var p in FfmpegSearchPaths)
                if (File.Exists(p)) return p;

            return null;
        }

        private static string ConvertWithFfmpeg(string inputPath, string ffmpegExe)
        {
            var tempPath = Path.Combine(Path.GetTempPath(), $"bt_ffmpeg_{Guid.NewGuid():N}.wav");
            var psi = new ProcessStartInfo(ffmpegExe)
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true,
                WorkingDirectory = Path.GetTempPath()
            };
            // -y overwrites the output, -vn drops video, -ar and -ac 1 set the target rate and
            // mono, and -f wav sets the container. ArgumentList passes each item separately, so
            // paths with spaces stay intact.
            foreach (var arg in new[] { "-y", "-i", inputPath, "-vn", "-ar", TargetFormat.SampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "-ac", "1", "-f", "wav", tempPath })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi) ?? throw new Exception("Could not start ffmpeg process.");
            proc.BeginErrorReadLine(); // drain stderr so ffmpeg never blocks on a full pipe
            // A conversion still running after the timeout is stopped, so a partial WAV is
            // never transcribed and the temp file can be deleted.
            if (!proc.WaitForExit(120000)) // 2 min timeout
            {
                // Kill(true) ends the whole process tree, and the second wait lets it exit before
                // the temp file is deleted.
                try { proc.Kill(true); proc.WaitForExit(); } catch { }
                try { File.Delete(tempPath); } catch { }
                throw new Exception("ffmpeg took longer than 2 minutes to convert the file.");
            }
            if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
                throw new Exception("ffmpeg produced no output. The file may be corrupt or unsupported.");
            return tempPath;
        }

        private static List<byte[]> ReadAndChunk(string filePath)
        {
            var chunks = new List<byte[]>();
            using (var reader = new MediaFoundationReader(filePath))
            using (var resampler = new MediaFoundationResampler(reader, TargetFormat) { ResamplerQuality = 60 })
            {
                int chunkByteCount = TargetFormat.AverageBytesPerSecond * (int)ChunkDuration.TotalSeconds;
                byte[] buffer = new byte[4096];
                MemoryStream ms = new MemoryStream();
                int currentChunkSize = 0;
                int bytesRead;

                while ((bytesRead = resampler.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, bytesRead);
                    currentChunkSize += bytesRead;

                    // The size is checked after each 4096-byte read, so a chunk can run up to one
                    // buffer past the target. The last, shorter chunk is added after the loop.
                    if (currentChunkSize >= chunkByteCount)
                    {
                        chunks.Add(WrapInWav(ms.ToArray()));
                        ms = new MemoryStream();
                        currentChunkSize = 0;
                    }
                }

                if (currentChunkSize > 0)
                {
                    chunks.Add(WrapInWav(ms.ToArray()));
                }

                return chunks;
            }
        }

        private static byte[] WrapInWav(byte[] pcmData)
        {
            using (MemoryStream wavStream = new MemoryStream())
            {
                using (WaveFileWriter writer = new WaveFileWriter(wavStream, TargetFormat))
                {
                    writer.Write(pcmData, 0, pcmData.Length);
                    writer.Flush();
                    writer.Dispose(); // finalizes the WAV header
                    // Dispose writes the final sizes into the header. ToArray still returns the
                    // bytes even if the writer closed the stream, because MemoryStream.ToArray
                    // works on a closed stream.
                    return wavStream.ToArray();
                }
            }
        }
    }
}
