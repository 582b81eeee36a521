// Bip de passage synthétisé localement (WAV PCM 16 bits mono), joué par le lecteur son du framework.
namespace Peldevik.Collector;
using System.Media;
using System.Text;

internal sealed class AudioBeeper : IDisposable
{
    private const int SampleRate = 44100;
    private readonly Action<string> log;
    private readonly object gate = new();
    private SoundPlayer? playing;
    private string? lastError;
    private bool disposed;

    public AudioBeeper(Action<string> log) => this.log = log;

    public static byte[] CreateWave(int frequency, int durationMs, int volumePercent)
    {
        int samples = SampleRate * durationMs / 1000;
        double amplitude = short.MaxValue * volumePercent / 100.0;
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + samples * 2); writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(SampleRate); writer.Write(SampleRate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(samples * 2);
        for (int i = 0; i < samples; i++)
            writer.Write((short)Math.Round(amplitude * Math.Sin(2 * Math.PI * frequency * i / SampleRate)));
        writer.Flush();
        return memory.ToArray();
    }

    /// <summary>
    /// Plays to the end on the calling thread; errors reach the caller.
    /// </summary>
    public static void PlayOnce(int frequency, int durationMs, int volumePercent)
    {
        using var player = new SoundPlayer(new MemoryStream(CreateWave(frequency, durationMs, volumePercent)));
        player.PlaySync();
    }

    /// <summary>
    /// Returns at once: the tone plays in the background, and a request made while one plays is
    /// dropped. A playback error is logged once until it changes.
    /// </summary>
    public void Request(bool enabled, int frequency, int durationMs, int volumePercent)
    {
        if (!enabled) return;
        SoundPlayer player;
        lock (gate)
        {
            if (disposed || playing is not null) return;
            playing = player = new SoundPlayer(new MemoryStream(CreateWave(frequency, durationMs, volumePercent)));
        }
        Task.Run(() =>
        {
            try { player.PlaySync(); lastError = null; }
            catch (Exception ex) { if (lastError != ex.Message) { lastError = ex.Message; log(ex.Message); } }
            finally { lock (gate) playing = null; player.Dispose(); }
        });
    }

    public void Dispose()
    {
        lock (gate) { disposed = true; playing?.Stop(); }
    }
}
