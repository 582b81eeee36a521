/*
 * Probes one reader's device information and writes the outcome as JSON to the output file,
 * returning 0 on success and 1 on failure. It refuses to connect if an established TCP connection
 * to that IP on port 49152 already exists, then connects and waits up to eight seconds for device
 * information, adding the MAC and a fingerprint when a MAC is found. Any exception, the timeout
 * included, is written as an error JSON.
 */
namespace Peldevik.Collector;
using Peldevik.RfidManager.Models; using Peldevik.RfidManager.Services; using System.Net; using System.Net.NetworkInformation; using System.Text.Json;

// Sous-processus isolé : ne touche jamais au flux TCP temps réel de l'application.
internal static class ReaderProbe
{
    public static async Task<int> Run(string ip, string output)
    {
        try
        {
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c =>
                    c.State == TcpState.Established && c.RemoteEndPoint.Address.Equals(IPAddress.Parse(ip)) && c.RemoteEndPoint.Port == 49152))
                throw new IOException("Lecteur déjà connecté : aucune seconde connexion ouverte.");
            using var client = new RfidReaderClient();
            var info = new TaskCompletionSource<ReaderDeviceInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps only the first value; later events are ignored.
            client.DeviceInfoChanged += (_, value) => info.TrySetResult(value);
            client.Connect(ip, 49152);
            var value = await info.Task.WaitAsync(TimeSpan.FromSeconds(8));
            string? mac = HardwareIdentity.Mac(ip);
            File.WriteAllText(output, JsonSerializer.Serialize(new { Ip = ip, Info = value, Hardware = mac, Id = mac == null ? null : HardwareIdentity.Fingerprint(mac, value), Ok = true, Busy = false }, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception error) { File.WriteAllText(output, JsonSerializer.Serialize(new { Ip = ip, Error = error.Message, Ok = false })); return 1; }
    }
}
