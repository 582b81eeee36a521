// Stand-in replacement of the reader vendor's SDK (ADReader), written from the program's calls.
// RcpBase gathers the bytes received from a reader into frames (see ProtocolPacket) and decodes them.
// Payload layouts this stand-in uses (the same as the UnoReader stand-in sends):
// - information reply (code 82): four length-prefixed ASCII strings, in order Mode, Type, Class,
//   Version, each as [length (1 byte)][bytes]; the reader's address is the frame's address.
// - tag record (code 20): PC (2 bytes) | EPC (PC bits 15..11 words x 2 bytes) | CRC (2 bytes) |
//   RSSI (1 byte, optional, raw byte) | antenna (1 byte, optional).
// - memory read (code 21): PC (2 bytes) | EPC (PC bits 15..11 words x 2 bytes) | data (the rest).
using System;
using System.Collections.Generic;
using System.Text;

namespace ADReader.Rcp;

public sealed class ProtocolEventArgs(ProtocolPacket protocol) : EventArgs
{
    public ProtocolPacket Protocol { get; } = protocol;
}

/// <summary>A decoded tag record or memory read; hex strings are uppercase without separators.</summary>
public sealed class TagInfo
{
    public const int NoRssi = 0xFFFF;

    public string PCString { get; set; } = "";
    public string EPCString { get; set; } = "";
    public string CRCString { get; set; } = "";
    /// <summary>The raw RSSI byte (0–255), or NoRssi when the record has none.</summary>
    public int Rssi { get; set; } = NoRssi;
    /// <summary>The antenna port, or 0 when the record has none.</summary>
    public int Antenna { get; set; }
    public string DataString { get; set; } = "";
}

public class RcpBase : IDisposable
{
    private readonly List<byte> _buffer = [];
    private readonly object _bufferLock = new();

    public event EventHandler<ProtocolEventArgs>? RxRspParsed;
    /// <summary>Declared for the program's subscription; this stand-in transmits nothing itself, so it is never raised.</summary>
#pragma warning disable CS0067
    public event EventHandler<ProtocolEventArgs>? TxRspParsed;
#pragma warning restore CS0067

    /// <summary>The reader's address, learned from its information reply; FFFF (broadcast) until then.</summary>
    public int Address { get; private set; } = ProtocolPacket.BroadcastAddress;
    public string Mode { get; private set; } = "";
    public string Type { get; private set; } = "";
    public string Class { get; private set; } = "";
    public string Version { get; private set; } = "";

    /// <summary>Adds received bytes and raises RxRspParsed for each complete reader frame.</summary>
    public void ReciveBytePkt(byte[] data)
    {
        var packets = new List<ProtocolPacket>();
        lock (_bufferLock)
        {
            _buffer.AddRange(data);
            while (ProtocolPacket.Extract(_buffer, ProtocolPacket.ReaderPreamble) is { } packet) packets.Add(packet);
        }

        foreach (var packet in packets)
        {
            if (packet.Code == 0x82 && (packet.Type & 0x7F) is 0x00 or 0x02 && packet.Length > 0)
                ReadInformation(packet);
            RxRspParsed?.Invoke(this, new ProtocolEventArgs(packet));
        }
    }

    /// <summary>Decodes a tag record (code 20) or a memory read (code 21).</summary>
    public TagInfo ParsePacket(ProtocolPacket packet)
    {
        if (packet.Code is not (0x20 or 0x21))
            throw new ArgumentException($"Code {packet.Code:X2} is neither a tag record nor a memory read.", nameof(packet));

        var payload = packet.Payload;
        if (payload.Length < 2) throw new ArgumentException("Payload too short for a PC word.", nameof(packet));
        var info = new TagInfo { PCString = Hex(payload, 0, 2) };
        var epcLength = Math.Min((payload[0] >> 3) * 2, payload.Length - 2);
        info.EPCString = Hex(payload, 2, epcLength);
        var offset = 2 + epcLength;

        if (packet.Code == 0x21)
        {
            info.DataString = Hex(payload, offset, payload.Length - offset);
            return info;
        }

        info.CRCString = Hex(payload, offset, Math.Min(2, payload.Length - offset));
        offset += 2;
        if (payload.Length > offset) info.Rssi = payload[offset];
        if (payload.Length > offset + 1) info.Antenna = payload[offset + 1];
        return info;
    }

    public void Dispose()
    {
        lock (_bufferLock) _buffer.Clear();
    }

    private void ReadInformation(ProtocolPacket packet)
    {
        var offset = 0;
        string Next()
        {
            if (offset >= packet.Length) return "";
            var length = Math.Min(packet.Payload[offset], packet.Length - offset - 1);
            var text = Encoding.ASCII.GetString(packet.Payload, offset + 1, length);
            offset += 1 + length;
            return text;
        }

        Address = packet.Address;
        Mode = Next();
        Type = Next();
        Class = Next();
        Version = Next();
    }

    private static string Hex(byte[] bytes, int offset, int count) =>
        count <= 0 ? "" : BitConverter.ToString(bytes, offset, count).Replace("-", "");
}
