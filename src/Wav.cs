using System.IO;
using System.Text;

namespace basictranscription_csharp
{
    /// <summary>Wraps raw 16 kHz mono 16-bit PCM in a WAV header.</summary>
    internal static class Wav
    {
        /// <summary>
        /// Writes a 44-byte header before count bytes of PCM. Example: 32000 bytes (1 s) give a
        /// RIFF size of 32036 and a 32044-byte file.
        /// </summary>
        public static byte[] FromPcm(byte[] pcm, int count)
        {
            var ms = new MemoryStream(44 + count);
            using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + count);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                w.Write(16);            // fmt chunk size
                w.Write((short)1);      // PCM
                w.Write((short)1);      // mono
                w.Write(AudioRecorder.SampleRate); // sample rate
                // Byte rate is 16000 samples × 2 bytes × 1 channel. Block align is 2 bytes per
                // mono 16-bit frame.
                w.Write(32000);         // byte rate
                w.Write((short)2);      // block align
                w.Write((short)AudioRecorder.BitsPerSample); // bits per sample
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(count);
                w.Write(pcm, 0, count);
            }
            return ms.ToArray();
        }
    }
}
