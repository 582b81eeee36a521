// Joue le rôle du décodeur face à Elite : commandes UDP reçues, passages envoyés un par un.
namespace Peldevik.Collector;
using System.Net;
using System.Net.Sockets;
using System.Text;

internal sealed class EliteDecoder : IAsyncDisposable
{
    private readonly Settings settings;
    private readonly RaceEngine race;
    private readonly Action<string> log;
    private readonly UdpClient udp;
    private readonly IPEndPoint elite;
    private readonly CancellationTokenSource cts = new();
    private readonly Task worker;
    private DateTime lastSent;
    private string? lastError;

    /// <summary>
    /// A port already taken throws here. One loop handles commands, passings and reminders, so a
    /// reply and the frame after it leave in that order.
    /// </summary>
    public EliteDecoder(Settings settings, RaceEngine race, Action<string> log)
    {
        this.settings = settings;
        this.race = race;
        this.log = log;
        elite = new IPEndPoint(IPAddress.Parse(settings.EliteIp), settings.ElitePort);
        udp = new UdpClient(AddressFamily.InterNetwork);
        // Mono sets SO_REUSEADDR on every socket; cleared so that a port already taken is refused.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, settings.ListenPort));
        // A thread of its own: the loop blocks, and must not hold one of the thread pool's few threads.
        worker = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
    }

    private void Run()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                if (udp.Client.Poll(20_000, SelectMode.SelectRead))
                {
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    var command = udp.Receive(ref sender);
                    Handle(Convert.ToHexString(command), sender);
                }
                race.Pump(settings.Loop, Send);
                // A frame waiting for its ACK gets a 07 reminder each full second since it was last sent.
                if (race.Awaiting is not null && DateTime.UtcNow - lastSent >= TimeSpan.FromSeconds(1))
                {
                    udp.Send([0x07], 1, elite);
                    lastSent = DateTime.UtcNow;
                }
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                // Windows reports an unreachable Elite port on the next receive; it is logged once.
                if (lastError != ex.Message) { lastError = ex.Message; log("ERREUR Elite : " + ex.Message); }
            }
            catch (Exception) { break; }
        }
    }

    private void Handle(string command, IPEndPoint sender)
    {
        switch (command)
        {
            case "1B05": Reply(sender); break;
            case "1B07": race.Start(DateTime.Now); break;
            case "1B135C": race.Stop(); break;
            case "1B11": Reply(sender); race.Ack(); break;
            case "1B12":
            case "07":
                Reply(sender);
                if (race.LastFrame is { } frame) Send(frame);
                break;
        }
    }

    private void Reply(IPEndPoint sender)
    {
        var status = Encoding.ASCII.GetBytes(Protocol.Status(DateTime.Now));
        udp.Send(status, status.Length, sender);
    }

    private void Send(byte[] frame)
    {
        udp.Send(frame, frame.Length, elite);
        lastSent = DateTime.UtcNow;
    }

    public async ValueTask DisposeAsync()
    {
        cts.Cancel();
        await worker;
        udp.Dispose();
        cts.Dispose();
    }
}
