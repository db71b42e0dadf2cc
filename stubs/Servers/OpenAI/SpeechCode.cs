// Stands in for speech itself: the stand-in transcription servers cannot recognise real voices,
// so tests "speak" text as level-coded PCM and the servers "hear" it by reading the levels back.
using System.Text;

namespace Stubs;

/// <summary>
/// Text as 16-bit PCM: each character is a steady run of samples at (code × 64), the sign flipping
/// from one character to the next; a space is silence. Steady runs survive linear resampling, so
/// the realtime engine's 16 → 24 kHz audio reads back the same.
/// </summary>
public static class SpeechCode
{
    private const int Scale = 64;
    private const int MinRun = 8;   // shorter runs are the ramps resampling puts between levels

    /// <summary>16 kHz mono PCM of the text, msPerChar for each character.</summary>
    public static byte[] Encode(string text, int msPerChar = 40)
    {
        int n = 16 * msPerChar;
        var pcm = new byte[text.Length * n * 2];
        int sign = 1, at = 0;
        foreach (var ch in text)
        {
            short v = ch == ' ' ? (short)0 : (short)(sign * ch * Scale);
            if (ch != ' ') sign = -sign;
            for (int i = 0; i < n; i++, at += 2) { pcm[at] = (byte)v; pcm[at + 1] = (byte)(v >> 8); }
        }
        return pcm;
    }

    /// <summary>16 kHz mono PCM of silence.</summary>
    public static byte[] Silence(int ms) => new byte[ms * 32];

    /// <summary>Reads PCM (any rate) back into text; silence of any length is one space.</summary>
    public static string Decode(ReadOnlySpan<byte> pcm)
    {
        var sb = new StringBuilder();
        int i = 0, samples = pcm.Length / 2;
        while (i < samples)
        {
            short v = Sample(pcm, i);
            int j = i + 1;
            while (j < samples && Sample(pcm, j) == v) j++;
            if (j - i >= MinRun)
            {
                if (v == 0) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
                else sb.Append((char)(Math.Abs((int)v) / Scale));
            }
            i = j;
        }
        return sb.ToString().Trim();
    }

    /// <summary>The PCM inside a WAV file (the "data" chunk).</summary>
    public static ReadOnlySpan<byte> WavData(byte[] wav)
    {
        int at = 12;
        while (at + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, at, 4);
            int size = BitConverter.ToInt32(wav, at + 4);
            if (id == "data") return wav.AsSpan(at + 8, Math.Min(size, wav.Length - at - 8));
            at += 8 + size + (size & 1);
        }
        return ReadOnlySpan<byte>.Empty;
    }

    private static short Sample(ReadOnlySpan<byte> pcm, int i) => (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
}
