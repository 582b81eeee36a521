// Stand-in for the Elite timing software, for machines without it: sends the commands typed on
// standard input to the collector over UDP and prints what the collector sends back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

const string Usage = "usage: Elite [--ack] [--port N] [--collector-port N] [--collector-ip IP]";
const string Words = "commands: status, start, stop, ack, repeat, nak";
var commands = new Dictionary<string, byte[]>
{
    ["status"] = new byte[] { 0x1B, 0x05 },
    ["start"] = new byte[] { 0x1B, 0x07 },
    ["stop"] = new byte[] { 0x1B, 0x13, 0x5C },
    ["ack"] = new byte[] { 0x1B, 0x11 },
    ["repeat"] = new byte[] { 0x1B, 0x12 },
    ["nak"] = new byte[] { 0x07 },
};

bool autoAck = false;
int port = 3030, collectorPort = 2030;
IPAddress collectorIp = IPAddress.Loopback;
for (int i = 0; i < args.Length; i++)
{
    string? value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--ack": autoAck = true; break;
        case "--port" when Port(value, out port): i++; break;
        case "--collector-port" when Port(value, out collectorPort): i++; break;
        case "--collector-ip" when IPAddress.TryParse(value, out collectorIp): i++; break;
        default: Console.Error.WriteLine(Usage); return 2;
    }
}

using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
var collector = new IPEndPoint(collectorIp, collectorPort);

new Thread(() =>
{
    while (true)
    {
        byte[] data;
        try { IPEndPoint? from = null; data = udp.Receive(ref from); }
        // Windows reports an earlier send to a closed port on the next receive; it is harmless.
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }

        int n = data.Length;
        while (n > 0 && data[n - 1] is 13 or 10) n--;
        if (n == 0 || data.Take(n).Any(b => b is < 0x20 or > 0x7E))
        {
            Console.WriteLine(BitConverter.ToString(data).Replace('-', ' '));
            continue;
        }
        string text = Encoding.ASCII.GetString(data, 0, n);
        Console.WriteLine(text);
        if (!text.StartsWith("<")) continue;

        // As in Protocol.Frame: the checksum is the sum of the body's bytes, from after "<" up to
        // and including the last space.
        var m = Regex.Match(text, @"^<(.* )(\d{4,9})>$");
        int sum = m.Success ? m.Groups[1].Value.Sum(c => c) : -1;
        if (!m.Success) Console.WriteLine("malformed passing, not acknowledged");
        else if (sum != int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
            Console.WriteLine($"wrong checksum {m.Groups[2].Value}, body sums to {sum}: not acknowledged");
        else if (autoAck && Send(commands["ack"])) Console.WriteLine("acknowledged");
    }
}) { IsBackground = true }.Start();

Console.WriteLine($"listening on 127.0.0.1:{port}, sending to {collector}; {Words}");
string? line;
while ((line = Console.ReadLine()) != null)
{
    string word = line.Trim().ToLowerInvariant();
    if (word.Length == 0) continue;
    if (commands.TryGetValue(word, out var bytes)) Send(bytes);
    else Console.WriteLine(Words);
}
return 0;

bool Send(byte[] bytes)
{
    try { udp.Send(bytes, bytes.Length, collector); return true; }
    catch (SocketException e) { Console.WriteLine("send failed: " + e.Message); return false; }
}

static bool Port(string? s, out int p) =>
    int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out p) && p is >= 1 and <= 65535;
