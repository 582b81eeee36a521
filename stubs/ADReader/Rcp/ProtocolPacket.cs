// Stand-in replacement of the reader vendor's SDK (ADReader), written from the program's calls.
// RCP frame: preamble (7C from the host, CC from the reader) | address (2 bytes, little-endian,
// FFFF broadcast) | code | type | payload length (1 byte) | payload | checksum (1 byte, making the
// sum of all frame bytes 0 mod 256). Reply types: 00 ok, 01 error, 02 data, 05 unsolicited.
using System;
using System.Collections.Generic;

namespace ADReader.Rcp;

public sealed class ProtocolPacket
{
    public const byte HostPreamble = 0x7C;
    public const byte ReaderPreamble = 0xCC;
    public const int BroadcastAddress = 0xFFFF;
    /// <summary>Preamble, address (2), code, type, length and checksum.</summary>
    public const int OverheadLength = 7;

    public ProtocolPacket(byte code, byte type) : this(BroadcastAddress, code, type) { }

    public ProtocolPacket(int address, byte code, byte type, byte[]? payload = null)
    {
        if (address is < 0 or > 0xFFFF) throw new ArgumentOutOfRangeException(nameof(address));
        if (payload is { Length: > 255 }) throw new ArgumentException("Payload longer than 255 bytes.", nameof(payload));
        Address = address;
        Code = code;
        Type = type;
        Payload = payload ?? [];
    }

    public int Address { get; }
    public byte Code { get; }
    public byte Type { get; }
    public byte[] Payload { get; }
    public int Length => Payload.Length;

    /// <summary>The host frame (preamble 7C).</summary>
    public byte[] ToArray() => ToArray(HostPreamble);

    /// <summary>The frame with the given preamble: HostPreamble, or ReaderPreamble for a reader's reply.</summary>
    public byte[] ToArray(byte preamble)
    {
        var frame = new byte[OverheadLength + Payload.Length];
        frame[0] = preamble;
        frame[1] = (byte)Address;
        frame[2] = (byte)(Address >> 8);
        frame[3] = Code;
        frame[4] = Type;
        frame[5] = (byte)Payload.Length;
        Buffer.BlockCopy(Payload, 0, frame, 6, Payload.Length);
        byte sum = 0;
        for (var i = 0; i < frame.Length - 1; i++) sum += frame[i];
        frame[frame.Length - 1] = (byte)-sum;
        return frame;
    }

    /// <summary>
    /// Takes the first complete frame with the given preamble out of buffer, dropping junk bytes and
    /// candidate frames with a bad checksum before it; returns null (keeping a possible partial frame)
    /// when none is complete yet.
    /// </summary>
    public static ProtocolPacket? Extract(List<byte> buffer, byte preamble)
    {
        var firstPartial = -1;
        for (var start = buffer.IndexOf(preamble); start >= 0; start = buffer.IndexOf(preamble, start + 1))
        {
            var available = buffer.Count - start;
            if (available < OverheadLength || available < OverheadLength + buffer[start + 5])
            {
                // Possibly a frame still arriving, unless a later candidate proves it was junk.
                if (firstPartial < 0) firstPartial = start;
                continue;
            }

            var total = OverheadLength + buffer[start + 5];
            byte sum = 0;
            for (var i = 0; i < total; i++) sum += buffer[start + i];
            if (sum != 0) continue;

            var payload = buffer.GetRange(start + 6, buffer[start + 5]).ToArray();
            var packet = new ProtocolPacket(buffer[start + 1] | (buffer[start + 2] << 8),
                buffer[start + 3], buffer[start + 4], payload);
            buffer.RemoveRange(0, start + total);
            return packet;
        }

        if (firstPartial < 0) buffer.Clear();
        else buffer.RemoveRange(0, firstPartial);
        return null;
    }
}
