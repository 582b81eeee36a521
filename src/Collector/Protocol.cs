/*
 * Formats the ASCII frames and status lines sent downstream and checks raw tag readings before
 * use.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldevik.Collector;

internal static class Protocol
{
    /// <summary>
    /// For 14:05:07.042 this gives 14:05'07"042.
    /// </summary>
    public static string Time(DateTime time) =>
        FormattableString.Invariant($"{time:HH:mm}'{time:ss}\"{time.Millisecond:000}");

    public static string Frame(string loop, int number, DateTime time)
    {
        if (number is < 1 or > 999999) throw new ArgumentOutOfRangeException(nameof(number));
        var body = $"{loop} {number.ToString("000000", CultureInfo.InvariantCulture)} {Time(time)} 38 01 0 ";
        // Checksum is the decimal sum of the body's ASCII bytes, padded to at least four digits.
        return "<" + body + Encoding.ASCII.GetBytes(body).Sum(b => b).ToString("0000", CultureInfo.InvariantCulture) + ">\r\n";
    }

    public static string ManualFrame(DateTime time)
    {
        var body = "MAN 000000 " + Time(time) + " 01 01 1 ";
        return "<" + body + Encoding.ASCII.GetBytes(body).Sum(b => b).ToString("0000", CultureInfo.InvariantCulture) + ">\r\n";
    }

    public static string Status(DateTime now)
    {
        // Stamped one second ahead; at 14:05:07 it gives [14h05'08" 00 00 10 10].
        var next = now.AddSeconds(1);
        return FormattableString.Invariant($"[{next:HH}h{next:mm}'{next:ss}\" 00 00 10 10]\r\n");
    }

    /// <summary>
    /// Bits 11–15 of PC give the EPC length in 16-bit words; PC 3000 gives 6 words, so the EPC must
    /// be 24 hex characters.
    /// </summary>
    public static bool Valid(Reading r) =>
        Regex.IsMatch(r.Epc, "^[0-9A-F]+$")
        && r.Epc.Length is >= 4 and <= 124
        && r.Epc.Length % 4 == 0
        && r.Epc.Any(c => c != '0')
        && r.Epc != "FF00"
        && Regex.IsMatch(r.Pc, "^[0-9A-F]{4}$")
        && ((Convert.ToUInt16(r.Pc, 16) >> 11) & 31) * 4 == r.Epc.Length
        && r.Rssi is >= -128 and <= 127
        && r.Antenna is >= 0 and <= 16;
}
