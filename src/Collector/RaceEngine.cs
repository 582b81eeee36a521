// Valide les lectures, applique l'anti-rebond et alimente la file d'envoi vers Elite.
namespace Peldevik.Collector;
using System.Text;

/// <summary>
/// Runs one race at a time: accepted readings become passings numbered by sequence, each written to
/// the CSV and raised through Changed, and numbered ones queue for Pump, which sends one and waits
/// for Ack before the next.
/// </summary>
internal sealed class RaceEngine : IDisposable
{
    /// <summary>
    /// All state changes lock on Gate, and the Changed and StateChanged handlers run while it is
    /// held.
    /// </summary>
    internal readonly object Gate = new();
    private readonly Func<string, bool> authorized;
    private readonly Func<string, int?> lookup;
    private readonly string directory;
    private readonly int lockMs;
    private readonly Dictionary<string, DateTime> locks = new(StringComparer.Ordinal);
    private readonly Queue<Passing> queue = new();
    /// <summary>
    /// Hardware already cleared for this race; once added, authorized is not asked again until
    /// Start clears the set.
    /// </summary>
    private readonly HashSet<string> raceAuthorizations = new();
    private CsvSession? csv;
    private long sequence;
    public string State { get; private set; } = "EN ATTENTE DE START";
    public event Action<Passing>? Changed;
    public event Action<string>? StateChanged;
    public bool Active { get; private set; }
    public string? CsvPath { get; private set; }
    public Passing? Awaiting { get; private set; }
    public byte[]? LastFrame { get; private set; }
    private DateTime startedAt;

    public RaceEngine(int lockMs, string directory, Func<string, bool> authorized, Func<string, int?> lookup)
    {
        this.lockMs = lockMs;
        this.directory = directory;
        this.authorized = authorized;
        this.lookup = lookup;
    }

    /// <summary>
    /// A running race is closed first, marking its pending passings, then a new CSV and counters
    /// begin.
    /// </summary>
    public void Start(DateTime now)
    {
        lock (Gate)
        {
            StopInternal();
            csv = new CsvSession(directory, now);
            CsvPath = csv.PathName; startedAt = now; sequence = 0; locks.Clear(); raceAuthorizations.Clear();
            Active = true; State = "COURSE ACTIVE"; StateChanged?.Invoke(State);
        }
    }

    public void Stop()
    {
        lock (Gate) { StopInternal(); State = "STOP"; StateChanged?.Invoke(State); }
    }

    public void PinAuthorizations(IEnumerable<string> hardware) { lock (Gate) foreach (var h in hardware) if (authorized(h)) raceAuthorizations.Add(h); }

    /// <summary>
    /// The awaiting passing and every queued one are republished with a stop status before csv is
    /// disposed, so those lines still reach the file.
    /// </summary>
    private void StopInternal()
    {
        Active = false;
        if (Awaiting is { } pending) Publish(pending with { Status = "NON ACQUITTÉ AU STOP" });
        while (queue.TryDequeue(out var p)) Publish(p with { Status = "ANNULÉ AU STOP" });
        Awaiting = null; LastFrame = null; csv?.Dispose(); csv = null;
    }

    public bool Accept(Reading reading)
    {
        lock (Gate)
        {
            // Readings at or before the start time leave no record.
            if (!Active || reading.Time <= startedAt) return false;
            if (!Protocol.Valid(reading)) { Publish(new Passing(++sequence, reading, null, "ERREUR TRAME", false, false)); return false; }
            if (!raceAuthorizations.Contains(reading.Hardware))
            {
                if (!authorized(reading.Hardware)) { Publish(new Passing(++sequence, reading, null, "NON AUTORISÉ", false, false)); return false; }
                raceAuthorizations.Add(reading.Hardware);
            }
            // With lockMs 2000, a tag read at 10.0 s and again at 11.5 s is dropped; a read at
            // 12.0 s is accepted and becomes the reference.
            if (locks.TryGetValue(reading.Epc, out var old) && (reading.Time - old).TotalMilliseconds < lockMs) return false;
            locks[reading.Epc] = reading.Time;
            // Past 10000 entries, only entries older than the window are removed, so the map can
            // stay above that size.
            if (locks.Count > 10000)
                foreach (var k in locks.Where(k => (reading.Time - k.Value).TotalMilliseconds >= lockMs).Select(k => k.Key).ToArray()) locks.Remove(k);
            var number = lookup(reading.Epc); var pending = new Passing(++sequence, reading, number, number == null ? "PUCE NON RÉPERTORIÉE" : "EN FILE", false, false);
            // Unknown tags are recorded but never queued.
            Publish(pending); if (number != null) queue.Enqueue(pending);
            return true;
        }
    }

    public bool AcceptManual(DateTime time, string source)
    {
        lock (Gate)
        {
            if (!Active || time <= startedAt) return false;
            // Manual passings carry number 0 and hardware MANUAL, which Pump checks to build the
            // manual frame.
            var pending = new Passing(++sequence, new Reading("MANUAL-000000", "0000", "0000", 0, 0, time, source, "USB", "MANUAL"), 0, "MANUEL EN FILE", false, false);
            Publish(pending); queue.Enqueue(pending);
            return true;
        }
    }

    public void Pump(string loop, Action<byte[]> send)
    {
        lock (Gate)
        {
            // Only one frame is in flight while a passing awaits Ack.
            if (!Active || Awaiting is not null || !queue.TryPeek(out var p)) return;
            byte[] frame = Encoding.ASCII.GetBytes(p.Reading.Hardware == "MANUAL" ? Protocol.ManualFrame(p.Reading.Time) : Protocol.Frame(loop, p.Number!.Value, p.Reading.Time));
            // Dequeue follows send, so if send throws the passing stays at the head for the next
            // Pump.
            send(frame); queue.Dequeue(); LastFrame = frame; Awaiting = p with { Sent = true, Status = "ENVOYÉ" }; Publish(Awaiting);
        }
    }

    public void Ack()
    {
        // Ack with nothing awaiting does nothing.
        lock (Gate) if (Awaiting is { } p) { Publish(p with { Ack = true, Status = "ACQUITTÉ" }); Awaiting = null; }
    }

    private void Publish(Passing p) { csv?.Append(p); Changed?.Invoke(p); }
    public void Dispose() { lock (Gate) StopInternal(); }
}

internal static class RadioModulation
{
    public const byte HighSensitivity = 0x00;
    public const byte HighDensity = 0x01;
    public const byte Custom = 0xFF;

    /// <summary>
    /// Unknown modes show in hex, so 2 gives Mode inconnu 0x02.
    /// </summary>
    public static string Describe(int? mode) => mode switch {
        HighSensitivity => "Haute sensibilité",
        HighDensity => "Haute densité (portée potentiellement réduite)",
        Custom => "Personnalisé",
        null => "—",
        _ => $"Mode inconnu 0x{mode:X2}"
    };
}
