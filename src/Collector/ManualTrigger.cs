/*
 * When enabled in settings, runs a background loop that opens a serial port and reads
 * newline-terminated lines. The port is either the configured one or the single device found in
 * the registry. Each TRIGGER line passes the current local time to the race engine. Any failure is
 * logged once per distinct message, and the loop retries every 3 seconds until disposal.
 * DisposeAsync cancels the loop, closes the open port under the shared lock, then waits for the
 * loop to finish. The current port is shared between the loop and DisposeAsync only through
 * `serial`, guarded by `gate`.
 */
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Peldevik.Collector;

internal sealed class ManualTrigger : IAsyncDisposable
{
    readonly Settings settings;
    readonly RaceEngine race;
    readonly Action<string> log;
    /// <summary>
    /// Cancels both the read loop and the delay between reconnect attempts.
    /// </summary>
    readonly CancellationTokenSource cts = new();
    readonly Task worker;
    /// <summary>
    /// Guards `serial`, which the worker sets and clears while DisposeAsync may close it.
    /// </summary>
    readonly object gate = new();
    SerialPort? serial;
    /// <summary>
    /// Last logged error message, so a device that keeps failing the same way is not logged every 3
    /// seconds.
    /// </summary>
    string? lastError;

    public ManualTrigger(Settings settings, RaceEngine race, Action<string> log)
    {
        this.settings = settings;
        this.race = race;
        this.log = log;
        // The worker starts here; when disabled, a completed task lets DisposeAsync await it the
        // same way.
        worker = settings.ManualTriggerEnabled ? Task.Run(Run) : Task.CompletedTask;
        if (!settings.ManualTriggerEnabled) log("CONTACTEUR MANUEL : désactivé dans les paramètres.");
    }

    /// <summary>
    /// Trims and ignores case, so " trigger\r" also counts.
    /// </summary>
    internal static bool IsTrigger(string line) =>
        line.Trim().Equals("TRIGGER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any value other than AUTO is used directly. AUTO needs exactly one detected port, and zero
    /// or several throw IOException, which Run logs before retrying.
    /// </summary>
    internal static string ResolvePort(string configured)
    {
        if (!configured.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
            return configured.Trim().ToUpperInvariant();
        var candidates = FindCompatiblePorts();
        return candidates.Count switch
        {
            1 => candidates[0],
            0 => throw new IOException("Aucun contacteur manuel compatible détecté. Sélectionnez son port COM dans Paramètres."),
            _ => throw new IOException("Plusieurs contacteurs manuels compatibles détectés (" + string.Join(", ", candidates) + "). Sélectionnez le port voulu dans Paramètres.")
        };
    }

    /// <summary>
    /// Looks under the USB enumeration registry key for device keys starting with either listed ID
    /// prefix. It collects each instance's PortName beginning with COM, without duplicates
    /// regardless of case. If the registry cannot be read, whatever was collected so far is
    /// returned.
    /// </summary>
    static List<string> FindCompatiblePorts()
    {
        var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var usb = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb is null) return [];
            foreach (var device in usb.GetSubKeyNames().Where(name =>
                         name.StartsWith("VID_1A86&PID_7523", StringComparison.OrdinalIgnoreCase) ||
                         name.StartsWith("VID_1A86&PID_5523", StringComparison.OrdinalIgnoreCase)))
            {
                using var devices = usb.OpenSubKey(device);
                if (devices is null) continue;
                foreach (var instance in devices.GetSubKeyNames())
                {
                    using var key = devices.OpenSubKey(instance + @"\Device Parameters");
                    if (key?.GetValue("PortName") is string port && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                        ports.Add(port.ToUpperInvariant());
                }
            }
        }
        catch (Exception)
        {
            // Le registre reste la méthode principale ; en cas de lecture
            // impossible, l'utilisateur peut indiquer clairement le COM exact.
        }
        // Sorted by port number, so COM3 comes before COM10.
        return ports.OrderBy(PortNumber).ToList();
    }

    /// <summary>
    /// Parses the text after the first three characters; a name with no number there sorts last.
    /// </summary>
    static int PortNumber(string value) => int.TryParse(value.AsSpan(3), out var number) ? number : int.MaxValue;

    async Task Run()
    {
        while (!cts.IsCancellationRequested)
        {
            try
            {
                var port = ResolvePort(settings.ManualTriggerPort);
                // The 1-second read timeout lets the loop recheck cancellation every second
                // instead of blocking.
                using var device = new SerialPort(port, settings.ManualTriggerBaud) { NewLine = "\n", ReadTimeout = 1000, WriteTimeout = 1000, DtrEnable = true, RtsEnable = false };
                // Stored before Open so DisposeAsync can close it even while the port is being
                // opened.
                lock (gate) serial = device;
                device.Open();
                // Cleared after a successful open so that a later repeat of an earlier error is
                // logged again.
                lastError = null;
                log($"CONTACTEUR MANUEL : connecté sur {port} à {settings.ManualTriggerBaud} bauds. En attente de TRIGGER.");
                while (!cts.IsCancellationRequested && device.IsOpen)
                {
                    string line;
                    try { line = device.ReadLine().Trim(); }
                    catch (TimeoutException) { continue; }
                    if (IsTrigger(line))
                    {
                        // When AcceptManual returns false, only a log line is written.
                        var time = DateTime.Now;
                        if (race.AcceptManual(time, "CONTACTEUR MANUEL " + port))
                            log("CONTACTEUR MANUEL : TRIGGER → trame MAN 000000 à " + Protocol.Time(time) + ".");
                        else
                            log("CONTACTEUR MANUEL : TRIGGER reçu hors course, aucune trame envoyée à Elite.");
                    }
                    else if (line.Contains("READY", StringComparison.OrdinalIgnoreCase))
                    {
                        log("CONTACTEUR MANUEL : prêt sur " + port + ".");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Only a change of message is logged; identical repeated failures stay silent.
                if (lastError != ex.Message) { lastError = ex.Message; log("CONTACTEUR MANUEL : " + ex.Message); }
            }
            finally
            {
                // Cleared between attempts so DisposeAsync never closes a port from a finished
                // attempt.
                lock (gate) { serial?.Dispose(); serial = null; }
            }
            // Wait 3 seconds before reconnecting; cancellation ends the wait at once and leaves
            // the loop.
            try { await Task.Delay(3000, cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        cts.Cancel();
        // Closing ends any pending read without waiting for its timeout; errors from an already
        // closed port are ignored.
        lock (gate) { try { serial?.Close(); } catch (Exception) { /* déjà fermé */ } }
        // The worker is awaited before `cts` is disposed, because the loop still reads its token.
        await worker;
        cts.Dispose();
    }
}
