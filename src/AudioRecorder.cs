/*
 * Records either the microphone through WaveInEvent at the target format or system output through
 * WASAPI loopback at the device's format, writing into an in-memory WAV. OnDataAvailable appends
 * each buffer, reports the buffer's peak level and, for the microphone only, forwards the raw PCM.
 * Stop tears the capture down and returns the WAV bytes, resampling loopback audio through Media
 * Foundation. Start and Stop pair up: Start fills the capture, stream and writer fields, and Stop
 * nulls them again.
 */
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace basictranscription_csharp;

/// <summary>
/// Captures microphone or system audio and hands it back in the format
/// Whisper wants (16 kHz, mono, 16-bit WAV).
/// </summary>
public class AudioRecorder : IDisposable
{
    public const int SampleRate = 16000;
    public const int BitsPerSample = 16;
    /// <summary>
    /// At 16,000 samples per second and 2 bytes each, a 50 ms buffer is about 1,600 bytes per
    /// callback.
    /// </summary>
    public const int BufferMilliseconds = 50;
    /// <summary>
    /// At 32,000 bytes per second, 1000 bytes is about 31 ms.
    /// </summary>
    public const int MinAudioBytes = 1000; // ~0.03s

    private static readonly WaveFormat TargetFormat = new(SampleRate, BitsPerSample, 1);

    private IWaveIn? waveIn;
    private MemoryStream? memoryStream;
    private WaveFileWriter? writer;
    private bool isRecording;
    private DateTime recordingStartTime;
    private AudioSource currentSource = AudioSource.Microphone;

    public bool IsRecording => isRecording;
    public TimeSpan ElapsedTime => isRecording ? DateTime.Now - recordingStartTime : TimeSpan.Zero;

    public event EventHandler<float>? AudioLevelChanged;

    /// <summary>
    /// Raw PCM chunks as they arrive (16 kHz mono 16-bit), for live
    /// transcription. Only fired for microphone recordings.
    /// </summary>
    public event Action<byte[], int>? PcmAvailable;

    public void Start(AudioSource source = AudioSource.Microphone)
    {
        // A repeated Start is ignored, so the running capture is not replaced and left open.
        if (isRecording) return;
        currentSource = source;

        memoryStream = new MemoryStream();

        if (source == AudioSource.System)
        {
            var loopback = new WasapiLoopbackCapture();
            waveIn = loopback;
            // The WAV header carries the loopback format, so ResampleToTarget later reads the
            // float samples at the right rate.
            writer = new WaveFileWriter(memoryStream, loopback.WaveFormat);
        }
        else
        {
            var device = new WaveInEvent
            {
                WaveFormat = TargetFormat,
                BufferMilliseconds = BufferMilliseconds
            };
            waveIn = device;
            writer = new WaveFileWriter(memoryStream, device.WaveFormat);
        }

        waveIn.DataAvailable += OnDataAvailable;
        // Flushes whatever the writer holds once the device reports that recording has stopped.
        waveIn.RecordingStopped += (s, e) => writer?.Flush();
        waveIn.StartRecording();

        isRecording = true;
        recordingStartTime = DateTime.Now;
    }

    public byte[] Stop()
    {
        // Returns an empty array when nothing is recording, so callers can check the length
        // instead of catching.
        if (!isRecording || waveIn == null || writer == null || memoryStream == null)
            return Array.Empty<byte>();

        // The flag is cleared first, so ElapsedTime reads zero from here on.
        isRecording = false;
        waveIn.StopRecording();
        waveIn.Dispose();
        waveIn = null;

        // The writer fills in the WAV header's length fields on flush and dispose, so the bytes
        // are copied out only afterwards.
        writer.Flush();
        writer.Dispose();
        writer = null;

        var wavData = memoryStream.ToArray();
        memoryStream.Dispose();
        memoryStream = null;

        // System loopback is 32-bit float at the device rate; Whisper wants 16 kHz mono PCM.
        if (currentSource == AudioSource.System)
            return ResampleToTarget(wavData);

        return wavData;
    }

    /// <summary>
    /// Saves the captured audio to the configured save folder and returns
    /// the path written.
    /// </summary>
    public string SaveToFile(byte[] audioData)
    {
        var dir = ConfigManager.SavePath;
        Directory.CreateDirectory(dir);

        var name = $"Recording-{DateTimeOffset.Now.ToUnixTimeMilliseconds()}.wav";
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, audioData);

        return path;
    }

    public void Dispose()
    {
        // Each release is wrapped separately, so one failure does not stop the rest from being
        // disposed.
        try { if (isRecording) Stop(); } catch { }
        try { waveIn?.Dispose(); } catch { }
        try { writer?.Dispose(); } catch { }
        try { memoryStream?.Dispose(); } catch { }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // The writer is null once Stop has run, so buffers arriving late are dropped.
        writer?.Write(e.Buffer, 0, e.BytesRecorded);

        if (currentSource == AudioSource.Microphone)
            PcmAvailable?.Invoke(e.Buffer, e.BytesRecorded);

        float peak = 0f;
        if (currentSource == AudioSource.System)
        {
            // IEEE float (32-bit)
            for (int i = 0; i < e.BytesRecorded - 3; i += 4)
            {
                var sample = Math.Abs(BitConverter.ToSingle(e.Buffer, i));
                if (sample > peak) peak = sample;
            }
        }
        else
        {
            // 16-bit PCM
            for (int i = 0; i < e.BytesRecorded; i += sizeof(short))
            {
                // Dividing by 32768 maps -32768 to 1.0, so the peak stays within 0 to 1 like the
                // float branch.
                var sample = Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f);
                if (sample > peak) peak = sample;
            }
        }
        AudioLevelChanged?.Invoke(this, peak);
    }

    private static byte[] ResampleToTarget(byte[] wavData)
    {
        using var sourceStream = new MemoryStream(wavData);
        using var reader = new WaveFileReader(sourceStream);

        // Media Foundation's resampler quality runs from 1 to 60, with 60 the highest.
        using var resampler = new MediaFoundationResampler(reader, TargetFormat)
        {
            ResamplerQuality = 60
        };

        using var outStream = new MemoryStream();
        // The writer is closed before ToArray, so the returned WAV has a complete header.
        using (var writer = new WaveFileWriter(outStream, TargetFormat))
        {
            var buffer = new byte[4096];
            int read;
            // Reads until the resampler returns 0, which marks the end of the source.
            while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                writer.Write(buffer, 0, read);
            writer.Flush();
        }

        return outStream.ToArray();
    }
}
