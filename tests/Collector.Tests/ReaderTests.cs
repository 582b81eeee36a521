namespace Peldevik.Collector.Tests;
using ADReader.Rcp;
using Peldevik.RfidManager.Models;
using Peldevik.RfidManager.Services;
using UnoReader;

public class ReaderTests
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "collector-tests", Guid.NewGuid().ToString("N"));

    private static async Task Until(Func<bool> condition, string what)
    {
        // Polls up to 1000 × 10 ms, so about 10 s.
        for (int i = 0; i < 1000 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition(), what);
    }

    [Fact]
    public async Task ClientReadsDeviceInfoTagsAndPowerFromTheStandIn()
    {
        using var reader = new UnoReaderServer("127.0.0.1", 0, TextWriter.Null);
        reader.Start();
        using var client = new RfidReaderClient();
        var infos = new List<ReaderDeviceInfo>();
        var tags = new List<TagObservation>();
        client.DeviceInfoChanged += (_, info) => { lock (infos) infos.Add(info); };
        client.TagRead += (_, tag) => { lock (tags) tags.Add(tag); };
        ReaderDeviceInfo Last() { lock (infos) return infos[infos.Count - 1]; }
        Assert.True(client.Connect("127.0.0.1", reader.Port));
        // Device info arrives in parts, so the test waits for an info carrying power, region and
        // work mode together.
        await Until(() => infos.Count > 0 && Last() is { PowerDbm: not null, RegionCode: not null, WorkMode: not null }, "device info");
        Assert.Equal(new ReaderDeviceInfo("UNO-1", "1.0.0", 1, 20, 4, 1, 10, 30, "16 bits / 0,1 dBm"), Last());

        reader.AddTag("E28011606000020D1B2C3D4E -55 2");
        await Until(() => tags.Count == 1, "tag read");
        Assert.Equal(("E28011606000020D1B2C3D4E", "3000", -55, 2), (tags[0].Epc, tags[0].Pc, tags[0].Rssi, tags[0].Antenna));

        Assert.True(client.SetPower(25));
        await Until(() => Last().PowerDbm == 25, "power re-read after set");
    }

    [Fact]
    public void RcpBaseReassemblesSplitFramesAndSkipsJunk()
    {
        using var rcp = new RcpBase();
        var codes = new List<byte>();
        rcp.RxRspParsed += (_, e) => codes.Add(e.Protocol.Code);
        var power = new ProtocolPacket(1, 0x50, 0x00, [0, 200, 0, 100, 1, 44]).ToArray(ProtocolPacket.ReaderPreamble);
        var region = new ProtocolPacket(1, 0x52, 0x00, [4]).ToArray(ProtocolPacket.ReaderPreamble);
        // The first 5 bytes alone parse nothing. The rest, then three stray bytes, then a whole
        // frame must give both codes in order.
        rcp.ReciveBytePkt(power.Take(5).ToArray());
        Assert.Empty(codes);
        rcp.ReciveBytePkt(power.Skip(5).Concat(new byte[] { 0x13, 0xCC, 0x37 }).Concat(region).ToArray());
        Assert.Equal(new byte[] { 0x50, 0x52 }, codes);
    }

    [Fact]
    public async Task ReadersConnectIdentifyFeedTheRaceAndApplySettings()
    {
        using var first = new UnoReaderServer("127.0.0.1", 0, TextWriter.Null);
        using var second = new UnoReaderServer("127.0.0.2", 0, TextWriter.Null);
        first.Start(); second.Start();
        var settings = new Settings();
        settings.Readers[0].Ip = "127.0.0.1"; settings.Readers[0].Port = first.Port;
        settings.Readers[1].Ip = "127.0.0.2"; settings.Readers[1].Port = second.Port;
        // Only hardware starting with "UNO-1@" is approved. identify below yields model@ip, so
        // both readers pass.
        using var race = new RaceEngine(100, dir, hardware => hardware.StartsWith("UNO-1@"), _ => 45);
        var queued = 0;
        race.Changed += passing => { if (passing.Status == "EN FILE") Interlocked.Increment(ref queued); };
        int transports = 0, identifications = 0;
        await using var readers = new Readers(settings, race, _ => { }, () => { Interlocked.Increment(ref transports); return new RfidReaderClient(); },
            (ip, info) => info.Model + "@" + ip, () => Interlocked.Increment(ref identifications));
        await Until(() => readers.Snapshot().All(s => s.State == "CONNECTÉ" && s.Hardware != "" && s.RegionCode != null), "both readers identified");
        Assert.Equal(new[] { "UNO-1@127.0.0.1", "UNO-1@127.0.0.2" }, readers.Snapshot().Select(s => s.Hardware));
        // One transport and one identification per reader while nothing drops.
        Assert.Equal((2, 2), (transports, identifications));

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.Equal(20, await readers.ReadPowerAsync(0, timeout.Token));
        Assert.Equal(29, await readers.SetPowerAsync(0, 29, timeout.Token));
        Assert.Equal(29, readers.Snapshot()[0].PowerDbm);
        Assert.Equal(4, await readers.ReadRegionAsync(0, timeout.Token));
        Assert.Equal(3, await readers.SetRegionAsync(0, 3, timeout.Token));
        Assert.Equal(1, await readers.ReadModulationAsync(0, timeout.Token));
        Assert.Equal(0, await readers.SetModulationAsync(0, 0, timeout.Token));
        // Region and modulation read back the new values, and the second reader's power is left at
        // 20.
        Assert.Equal((3, 0, 20), (readers.Snapshot()[0].RegionCode, readers.Snapshot()[0].ModulationMode, readers.Snapshot()[1].PowerDbm));

        // The race starts 1 ms in the past so the reads below come after it.
        race.Start(DateTime.Now.AddMilliseconds(-1));
        first.AddTag("ABCD1234 -40 1");
        await Task.Delay(20);
        // The same tag through both readers 20 ms apart counts on each reader but queues one
        // passing.
        second.AddTag("ABCD1234 -41 1");
        await Until(() => readers.Snapshot().All(s => s.Count == 1) && queued == 1, "both reads counted, one passing");
        // The extra wait shows no second passing turns up late.
        await Task.Delay(50);
        Assert.Equal(1, queued);

        first.Dispose();
        await Until(() => readers.Snapshot()[0].State != "CONNECTÉ", "drop seen");
        using var again = new UnoReaderServer("127.0.0.1", first.Port, TextWriter.Null);
        again.Start();
        await Until(() => readers.Snapshot()[0].State == "CONNECTÉ", "reconnected");
        Assert.True(transports >= 3);
        Assert.Equal("CONNECTÉ", readers.Snapshot()[1].State);
    }

    [Fact]
    public async Task DisabledReaderIsLeftAloneAndSilentOrMissingReadersFail()
    {
        var settings = new Settings();
        settings.Readers[1].Enabled = false;
        using var race = new RaceEngine(100, dir, _ => true, _ => 45);
        var silent = new SilentTransport();
        int transports = 0;
        // Every attempt gets the same SilentTransport, so its Pauses record all exchanges.
        await using var readers = new Readers(settings, race, _ => { }, () => { Interlocked.Increment(ref transports); return silent; }, (_, _) => null, null);
        await Until(() => readers.Snapshot()[0].State == "CONNECTÉ", "connected");
        // The disabled reader never asks for a transport.
        Assert.Equal(("DÉSACTIVÉ", 1), (readers.Snapshot()[1].State, transports));
        await Assert.ThrowsAsync<InvalidOperationException>(() => readers.ReadPowerAsync(1, CancellationToken.None));
        // The silent reader accepts the request but never answers, so this takes the 5 s timeout.
        await Assert.ThrowsAsync<TimeoutException>(() => readers.ReadRegionAsync(0, CancellationToken.None));
        // Only the timed-out exchange paused and resumed. The one on the disabled reader threw
        // before pausing.
        Assert.Equal(new[] { true, false }, silent.Pauses);
    }

    /// <summary>
    /// Connects and accepts every request, but never answers one.
    /// </summary>
    private sealed class SilentTransport : IReaderTransport
    {
        public List<bool> Pauses { get; } = [];
        public event EventHandler<ReaderStatus>? StatusChanged;
        /// <summary>
        /// Handlers are dropped, so no tag and no device info ever reaches Readers.
        /// </summary>
        public event EventHandler<TagObservation>? TagRead { add { } remove { } }
        public event EventHandler<ReaderDeviceInfo>? DeviceInfoChanged { add { } remove { } }
        public bool IsConnected { get; private set; }
        public bool Connect(string ip, int port) { IsConnected = true; StatusChanged?.Invoke(this, new ReaderStatus(true, "Connecté")); return true; }
        public void Disconnect() => IsConnected = false;
        public bool PauseAutonomousReading(bool pause) { Pauses.Add(pause); return true; }
        public bool InventoryOnce() => true;
        public bool GetPower() => true;
        public bool SetPower(int dbm) => true;
        public bool GetRegion() => true;
        public bool SetRegion(byte code) => true;
        public bool GetModulation() => true;
        public bool SetModulation(byte mode) => true;
        public void Dispose() { }
    }
}
