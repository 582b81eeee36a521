/*
 * Decodes the reader's RF power replies and encodes power settings. TryParse tries layouts from
 * largest to smallest: six bytes of big-endian tenths of dBm (current, minimum, maximum), then
 * three whole-dBm bytes, then a lone two-byte or one-byte current value. The layout that matched
 * is recorded in the PowerReading, and BuildSetPayload can encode a value in either layout.
 */
using System;

namespace Peldevik.RfidManager.Services;

/// <summary>
/// Power is in whole dBm after rounding. MinimumDbm and MaximumDbm are null when the reply carried
/// only the current value.
/// </summary>
internal sealed record PowerReading(
    int CurrentDbm,
    int? MinimumDbm,
    int? MaximumDbm,
    PowerWireFormat Format)
{
    public string FormatLabel => Format switch
    {
        PowerWireFormat.LegacyWholeDbmByte => "1 octet / 1 dBm",
        PowerWireFormat.TenthsDbmUInt16BigEndian => "16 bits / 0,1 dBm",
        _ => "format inconnu"
    };
}

internal static class PowerProtocol
{
    private const int TenthsToWholeDbm = 10;

    public static bool TryParse(byte[]? payload, int length, out PowerReading reading)
    {
        // The out value is an Unknown-format zero reading whenever false is returned. length
        // counts the valid bytes and must fit within payload.
        reading = new PowerReading(0, null, null, PowerWireFormat.Unknown);
        if (payload is null || length <= 0 || length > payload.Length) return false;

        // Format 16 bits en dixièmes de dBm : courant, min, max.
        if (length >= 6)
        {
            var current = ReadUInt16BigEndian(payload, 0);
            var minimum = ReadUInt16BigEndian(payload, 2);
            var maximum = ReadUInt16BigEndian(payload, 4);
            // Example: 01 2C 00 00 01 4A gives 300, 0 and 330 tenths, so 30, 0 and 33 dBm. If a
            // value exceeds 500 or min > max, the first three bytes are retried as whole dBm.
            if (PlausibleTenths(current) && PlausibleTenths(minimum) && PlausibleTenths(maximum) && minimum <= maximum)
            {
                reading = new PowerReading(ToWholeDbm(current), ToWholeDbm(minimum), ToWholeDbm(maximum),
                    PowerWireFormat.TenthsDbmUInt16BigEndian);
                return true;
            }
        }

        // Format alternatif 8 bits : courant, min, max.
        if (length >= 3 &&
            PlausibleWhole(payload[0]) && PlausibleWhole(payload[1]) && PlausibleWhole(payload[2]) &&
            payload[1] <= payload[2])
        {
            reading = new PowerReading(payload[0], payload[1], payload[2], PowerWireFormat.LegacyWholeDbmByte);
            return true;
        }

        // This applies to exactly two bytes. A two-byte value above 500 tenths is rejected.
        if (length == 2)
        {
            var tenths = ReadUInt16BigEndian(payload, 0);
            if (PlausibleTenths(tenths))
            {
                reading = new PowerReading(ToWholeDbm(tenths), null, null,
                    PowerWireFormat.TenthsDbmUInt16BigEndian);
                return true;
            }
        }

        if (length == 1 && PlausibleWhole(payload[0]))
        {
            reading = new PowerReading(payload[0], null, null, PowerWireFormat.LegacyWholeDbmByte);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Construit la valeur à envoyer pour l’attribut puissance. La valeur utilisateur reste en dBm
    /// (0–33). Le format 16 bits contient deux octets en dixièmes de dBm : 33 dBm = 014Ah.
    /// </summary>
    public static byte[] BuildSetPayload(int dbm, PowerWireFormat format)
    {
        if (dbm is < 0 or > 33) throw new ArgumentOutOfRangeException(nameof(dbm));
        if (format == PowerWireFormat.LegacyWholeDbmByte) return [(byte)dbm];

        // Example: 33 dBm gives 330 tenths, sent high byte first as 01 4A. Every format other than
        // the one-byte one gets this layout.
        var tenths = checked(dbm * TenthsToWholeDbm);
        return [(byte)(tenths >> 8), (byte)tenths];
    }

    private static int ReadUInt16BigEndian(byte[] payload, int offset)
        => (payload[offset] << 8) | payload[offset + 1];

    /// <summary>
    /// Rounds half away from zero: 305 tenths gives 31 dBm, and 304 gives 30.
    /// </summary>
    private static int ToWholeDbm(int tenths)
        => (int)Math.Round(tenths / (double)TenthsToWholeDbm, MidpointRounding.AwayFromZero);

    private static bool PlausibleTenths(int value) => value is >= 0 and <= 500;
    private static bool PlausibleWhole(int value) => value is >= 0 and <= 50;
}
