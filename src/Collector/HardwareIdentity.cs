// Identifiant matériel d'un lecteur : adresse MAC (cache ARP) et empreinte listée par la licence.
namespace Peldevik.Collector;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Peldevik.RfidManager.Models;

internal static class HardwareIdentity
{
    /// <summary>
    /// Asks "arp -a IP", which Windows and Linux both answer with the entry line; null when there is
    /// no entry (loopback, unreachable) or the lookup fails.
    /// </summary>
    public static string? Mac(string ip)
    {
        try
        {
            using var arp = Process.Start(new ProcessStartInfo("arp", "-a " + ip) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            var output = arp.StandardOutput.ReadToEnd();
            arp.WaitForExit(3000);
            return ParseArp(output, ip);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Windows writes "10.81.3.84  aa-bb-cc-dd-ee-ff  dynamic", Debian "? (10.81.3.84) at
    /// aa:bb:cc:dd:ee:ff [ether] on eth0"; both give AA:BB:CC:DD:EE:FF.
    /// </summary>
    internal static string? ParseArp(string output, string ip)
    {
        foreach (var line in output.Split('\n'))
        {
            if (!Regex.IsMatch(line, @"(^|[\s(])" + Regex.Escape(ip) + @"($|[\s)])")) continue;
            var mac = Regex.Match(line, "(?<![0-9A-Fa-f])([0-9A-Fa-f]{2}[-:]){5}[0-9A-Fa-f]{2}(?![0-9A-Fa-f])");
            if (mac.Success) return mac.Value.Replace('-', ':').ToUpperInvariant();
        }
        return null;
    }

    /// <summary>
    /// Only the MAC and the model count, so a firmware update or a settings change keeps the ID.
    /// </summary>
    public static string Fingerprint(string mac, ReaderDeviceInfo info) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mac.ToUpperInvariant() + "\n" + info.Model))).Substring(0, 16);
}
