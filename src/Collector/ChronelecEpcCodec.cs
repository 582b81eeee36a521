namespace Peldevik.Collector;

// The Chronelec number layout is not implemented: the project holds only a few sample EPCs and no
// rule that decodes them, so no EPC is decoded and chips are numbered by the signed catalogue only.
internal static class ChronelecEpcCodec
{
    public static bool TryDecode(string epc, out int number)
    {
        number = 0;
        return false;
    }
}
