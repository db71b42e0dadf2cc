namespace basictranscription_csharp.Tests;

[Collection("App")]
public class Resampler16To24Tests
{
    static byte[] Pcm(IEnumerable<int> samples) => samples.SelectMany(s => BitConverter.GetBytes((short)s)).ToArray();
    static IEnumerable<int> Samples(byte[] pcm) => Enumerable.Range(0, pcm.Length / 2).Select(i => (int)BitConverter.ToInt16(pcm, i * 2));

    [Fact]
    public void Process_GivesThreeSamplesPerTwoInterpolatedAcrossBlockEdges()
    {
        // A ramp of 3 per 16 kHz sample is 2 per 24 kHz sample, through negative values too.
        var ramp = Enumerable.Range(0, 320).Select(i => 3 * i - 480).ToArray();
        var resampler = new Resampler16To24();
        var output = Samples(resampler.Process(Pcm(ramp[..160]))).Concat(Samples(resampler.Process(Pcm(ramp[160..]))));

        // The last output needing the next block's first sample waits for it.
        Assert.Equal(Enumerable.Range(0, 479).Select(k => 2 * k - 480), output);
        Assert.Empty(resampler.Process([0]));
    }
}
