/*
 * Checks that Wav.FromPcm wraps only the first count bytes of a PCM buffer in a 44-byte 16 kHz
 * header.
 */
namespace basictranscription_csharp.Tests;

[Collection("App")]
public class WavTests
{
    [Fact]
    public void FromPcm_WrapsOnlyCountBytesInA16kMonoHeader()
    {
        var pcm = new byte[40000];
        pcm[0] = 7;
        var wav = Wav.FromPcm(pcm, 32000);

        // 32000 data bytes plus 44 header bytes give 32044. Offset 4 holds 32044 − 8, offset 40
        // the data size, and byte 44 the first data byte.
        Assert.Equal(32044, wav.Length);
        Assert.Equal(32036, BitConverter.ToInt32(wav, 4));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(32000, BitConverter.ToInt32(wav, 40));
        Assert.Equal(7, wav[44]);
    }
}
