// Écrit chaque passage complet au moment même où il est émis ou refusé.
namespace Peldevik.Collector;
using System.Text;

internal sealed class CsvSession : IDisposable
{
    private readonly FileStream stream;
    private readonly StreamWriter writer;
    public string PathName { get; }

    /// <summary>
    /// Creates the directory if needed and, when the timestamped name is taken, tries _1, _2 and so
    /// on; CreateNew still throws if a file appears after that check. The header is flushed before
    /// the .active marker, holding the start time, is written.
    /// </summary>
    public CsvSession(string directory, DateTime start)
    {
        Directory.CreateDirectory(directory);
        string baseName = Path.Combine(directory, $"RFID_Collector_{start:yyyyMMdd_HHmmss}");
        PathName = baseName + ".csv";
        int suffix = 1;
        while (File.Exists(PathName)) PathName = $"{baseName}_{suffix++}.csv";
        stream = new FileStream(PathName, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // leaveOpen is true, so Dispose closes the stream itself after the writer.
        writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true);
        writer.WriteLine("Séquence;DateHeureISO;HeureElite;NuméroPuce;Lecteur;AdresseIP;RSSI;Antenne;Statut;EnvoyéElite;AcquittéElite");
        Flush();
        File.WriteAllText(PathName + ".active", start.ToString("O"));
    }

    /// <summary>
    /// Each field is quoted and joined with semicolons; a null number leaves an empty field and 42
    /// becomes 000042. Every line is flushed to disk at once.
    /// </summary>
    public void Append(Passing p)
    {
        Reading r = p.Reading;
        writer.WriteLine(string.Join(";", new object?[]
        {
            p.Sequence, r.Time.ToString("O"), Protocol.Time(r.Time), p.Number?.ToString("000000"), r.Reader,
            r.Ip, r.Rssi, r.Antenna, p.Status, p.Sent ? "OUI" : "NON", p.Ack ? "OUI" : "NON"
        }.Select(v => Quote(v?.ToString() ?? ""))));
        Flush();
    }

    /// <summary>
    /// Doubles inner quotes and puts an apostrophe before a leading =, + or @, so =1 becomes "'=1".
    /// </summary>
    private static string Quote(string s)
        => "\"" + (s.StartsWith('=') || s.StartsWith('+') || s.StartsWith('@') ? "'" : "") + s.Replace("\"", "\"\"") + "\"";

    private void Flush()
    {
        writer.Flush();
        stream.Flush(true);
    }

    public void Dispose()
    {
        Flush();
        writer.Dispose();
        stream.Dispose();
        File.Delete(PathName + ".active");
    }
}
