// Correspondance des codes RF renvoyés par les lecteurs ADRcp.
namespace Peldevik.Collector;

internal sealed record RadioRegionOption(byte Code, string Label)
{
    /// <summary>
    /// Returns only the label, so lists of these options display the text.
    /// </summary>
    public override string ToString() => Label;
}

internal static class RadioRegions
{
    public const byte Europe = 0x04;

    public static readonly RadioRegionOption[] Known =
    {
        new(0x01, "Chine 900 MHz — 920,125 à 924,875 MHz"),
        new(0x02, "Chine 800 MHz — 840,125 à 844,875 MHz"),
        new(0x03, "États-Unis — 902,25 à 926,75 MHz"),
        new(Europe, "Europe / ETSI — 865,1 à 867,9 MHz"),
        new(0x05, "Corée — 917,1 à 926,9 MHz")
    };

    /// <summary>
    /// True only for the five codes listed in Known.
    /// </summary>
    public static bool IsKnown(int code) => Known.Any(region => region.Code == code);

    /// <summary>
    /// Short labels for the five known codes; any other code is shown as bare hex, so 9 gives 0x09.
    /// </summary>
    public static string ShortDescribe(int? code) => code switch
    {
        null => "—",
        0x01 => "Chine 900 MHz",
        0x02 => "Chine 800 MHz",
        0x03 => "États-Unis",
        Europe => "Europe/ETSI",
        0x05 => "Corée",
        _ => $"0x{code.Value:X2}"
    };

    /// <summary>
    /// Appends the hex code to the full Known label, so 4 gives the Europe label followed by
    /// (0x04).
    /// </summary>
    public static string Describe(int? code)
    {
        if (code is null) return "—";
        var match = Known.FirstOrDefault(item => item.Code == code.Value);
        return match is null ? $"Code inconnu 0x{code.Value:X2}" : $"{match.Label} (0x{code.Value:X2})";
    }
}
