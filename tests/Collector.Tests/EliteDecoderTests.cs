namespace Peldevik.Collector.Tests;
using System.Net;
using System.Net.Sockets;
using System.Text;

public class EliteDecoderTests
{
    [Fact]
    public async Task RaceRunsOverUdpAsTheSelfTestSpecifies()
    {
        var dir = Path.Combine(Path.GetTempPath(), "collector-tests", Guid.NewGuid().ToString("N"));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var elite = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Binding and then closing a socket yields a port that is likely free for the decoder's
        // listener.
        using var free = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var settings = new Settings { ElitePort = ((IPEndPoint)elite.Client.LocalEndPoint!).Port, ListenPort = ((IPEndPoint)free.Client.LocalEndPoint!).Port };
        free.Close();
        // Here ABCD9999 maps to null, which the CSV later shows as "PUCE NON RÉPERTORIÉE".
        using var race = new RaceEngine(100, dir, _ => true, epc => epc == "ABCD9999" ? null : 45);
        await using var decoder = new EliteDecoder(settings, race, _ => { });
        // A second decoder on the same port must fail to bind.
        Assert.Throws<SocketException>(() => new EliteDecoder(settings, race, _ => { }));
        var endpoint = new IPEndPoint(IPAddress.Loopback, settings.ListenPort);
        async Task Send(params byte[] bytes) => await elite.SendAsync(bytes, endpoint, timeout.Token);
        async Task<byte[]> Receive() => (await elite.ReceiveAsync(timeout.Token)).Buffer;
        Reading Read(string epc) => new(epc, "1000", "FFFF", -40, 1, DateTime.Now, "UNO 1", "127.0.0.1", "approved");

        await Send(0x1B, 0x05);
        Assert.Matches(@"^\[\d\dh\d\d'\d\d"" 00 00 10 10\]", Encoding.ASCII.GetString(await Receive()));
        // A status request from another endpoint is answered too.
        using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            await other.SendAsync(new byte[] { 0x1B, 0x05 }, endpoint, timeout.Token);
            Assert.Equal((byte)'[', (await other.ReceiveAsync(timeout.Token)).Buffer[0]);
        }
        await Send(0x1B, 0x07);
        while (!race.Active) await Task.Delay(10, timeout.Token);
        var read = Read("ABCD1234");
        Assert.True(race.Accept(read));
        Assert.True(race.Accept(Read("ABCD9999")));
        byte[] first = await Receive();
        Assert.Equal(Protocol.Frame("STA", 45, read.Time), Encoding.ASCII.GetString(first));
        race.Accept(Read("ABCD5678"));
        // While the first passing is unacknowledged, the next one must not be sent.
        await Task.Delay(120);
        Assert.Equal(0, elite.Available);
        // The first datagram after repeat is not checked. The next one must be the first frame
        // again.
        await Send(0x1B, 0x12); await Receive();
        Assert.Equal(first, await Receive());
        // After nak the first frame comes again, followed by a single byte 7.
        await Send(0x07); await Receive();
        Assert.Equal(first, await Receive());
        Assert.Equal(new byte[] { 7 }, await Receive());
        // Acknowledging releases the queued passing.
        await Send(0x1B, 0x11); await Receive();
        Assert.StartsWith("<STA 000045 ", Encoding.ASCII.GetString(await Receive()));
        await Send(0x1B, 0x13, 0x5C);
        while (race.State != "STOP") await Task.Delay(10, timeout.Token);
        // Stopping leaves nothing awaiting. The passing still unacknowledged is written as "NON
        // ACQUITTÉ AU STOP".
        Assert.Null(race.Awaiting);
        var csv = File.ReadAllText(race.CsvPath!);
        Assert.Contains("PUCE NON RÉPERTORIÉE", csv);
        Assert.Contains("NON ACQUITTÉ AU STOP", csv);
    }
}
