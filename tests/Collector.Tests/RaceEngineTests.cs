namespace Peldevik.Collector.Tests;
using System.Text;

public class RaceEngineTests
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "collector-tests", Guid.NewGuid().ToString("N"));
    private readonly DateTime now = new(2026, 10, 2, 14, 32, 8, 125);

    private Reading Read(int ms, string hardware = "approved") =>
        new("ABCD1234", "1000", "FFFF", -40, 1, now.AddMilliseconds(ms), "UNO 1", "127.0.0.1", hardware);

    [Fact]
    public void ManualTriggerBecomesAManFrameAndACsvRow()
    {
        using var race = new RaceEngine(100, dir, _ => false, _ => null);
        // A manual trigger before Start is refused.
        Assert.False(race.AcceptManual(now, "CONTACTEUR MANUEL COM7"));
        race.Start(now);
        Assert.True(race.AcceptManual(now.AddMilliseconds(1), "CONTACTEUR MANUEL COM7"));
        byte[]? frame = null;
        race.Pump("STA", bytes => frame = bytes);
        Assert.Equal(Protocol.ManualFrame(now.AddMilliseconds(1)), Encoding.ASCII.GetString(frame!));
        race.Ack();
        race.Stop();
        Assert.Contains("CONTACTEUR MANUEL COM7", File.ReadAllText(race.CsvPath!));
    }

    [Fact]
    public void LockWindowAuthorisationAndStartRules()
    {
        using var race = new RaceEngine(100, dir, h => h == "approved", _ => 45);
        Assert.False(race.Accept(Read(1)));
        race.Start(now);
        // A read at the start time is refused and one 1 ms later is accepted.
        Assert.False(race.Accept(Read(0)));
        Assert.True(race.Accept(Read(1)));
        // 79 ms after the accepted read it is refused, while 100 ms after (at 101) it is accepted
        // again.
        Assert.False(race.Accept(Read(80)));
        Assert.True(race.Accept(Read(101)));
        Assert.False(race.Accept(Read(300, "unapproved")));
        // PC "3000" is refused even with approved hardware.
        Assert.False(race.Accept(Read(300) with { Pc = "3000" }));
        int sent = 0;
        race.Pump("STA", _ => sent++);
        // The second Pump sends nothing while the first passing is unacknowledged.
        race.Pump("STA", _ => sent++);
        Assert.Equal(1, sent);
        race.Stop();
        // Stopping removes the ".active" companion of the CSV.
        Assert.False(File.Exists(race.CsvPath + ".active"));
    }
}
