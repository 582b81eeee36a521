namespace Peldevik.Collector.Tests;
using System.Text;

public class AudioBeeperTests
{
    [Fact]
    public void WaveHeaderAndSamplesFollowFrequencyAndVolume()
    {
        var wave = AudioBeeper.CreateWave(1000, 50, 100);
        // 50 ms at 44100 Hz is 2205 samples of 2 bytes. With the 44-byte header that makes 4454
        // bytes.
        Assert.Equal(4454, wave.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wave, 0, 4));
        Assert.Equal(wave.Length - 8, BitConverter.ToInt32(wave, 4));
        // PCM format 1, mono, 44100 Hz, 16 bits, and 4410 data bytes.
        Assert.Equal((1, 1, 44100, 16, 4410), (BitConverter.ToInt16(wave, 20), BitConverter.ToInt16(wave, 22), BitConverter.ToInt32(wave, 24), BitConverter.ToInt16(wave, 34), BitConverter.ToInt32(wave, 40)));
        short Sample(byte[] bytes, int i) => BitConverter.ToInt16(bytes, 44 + 2 * i);
        var samples = Enumerable.Range(0, 2205).Select(i => Sample(wave, i)).ToArray();
        Assert.InRange(samples.Max(), 32000, short.MaxValue);
        // 1000 Hz over 50 ms: 50 periods, so 100 sign changes.
        Assert.InRange(Enumerable.Range(1, samples.Length - 1).Count(i => samples[i - 1] < 0 != samples[i] < 0), 98, 101);
        var half = AudioBeeper.CreateWave(1000, 50, 50);
        // Volume 50 halves the peak to about 16384.
        Assert.InRange(Enumerable.Range(0, 2205).Max(i => Sample(half, i)), 16000, 16400);
        // Volume 0 gives only zero samples.
        Assert.True(AudioBeeper.CreateWave(900, 50, 0).Skip(44).All(b => b == 0));
    }
}
