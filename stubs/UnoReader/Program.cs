// Stand-in for the UNO reader device: `mono UnoReader.exe <ip> [port]` (port 49152 by default).
// Each line on standard input is a tag "EPC [RSSI dBm] [ANTENNA]"; see UnoReaderServer.cs.
using System;
using System.Threading;
using UnoReader;

if (args.Length is < 1 or > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("usage: UnoReader <ip> [port]");
    return 2;
}

using var server = new UnoReaderServer(args[0], args.Length == 2 ? int.Parse(args[1]) : UnoReaderServer.DefaultPort);
server.Start();
Console.WriteLine($"UNO reader stand-in listening on {args[0]}:{server.Port}; tag lines: EPC [RSSI] [ANTENNA]");
while (Console.ReadLine() is { } line)
{
    if (line.Trim().Length == 0) continue;
    try { server.AddTag(line); }
    catch (Exception ex) when (ex is FormatException or OverflowException) { Console.WriteLine($"ignored: {ex.Message}"); }
}

// Standard input closed (e.g. run in the background): keep serving until the process is stopped.
Thread.Sleep(Timeout.Infinite);
return 0;
