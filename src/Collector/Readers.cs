// Relie les deux lecteurs UNO à la course : connexions indépendantes, reconnexion, réglages RF.
namespace Peldevik.Collector;
using Peldevik.RfidManager.Models;
using Peldevik.RfidManager.Services;

/// <summary>
/// Each configured reader gets a Connection, and each enabled one gets its own reconnecting loop
/// that feeds tag reads to the race. The caller can also read or change RF settings on one reader
/// through Exchange, while Snapshot copies every connection's state for display.
/// </summary>
internal sealed class Readers : IAsyncDisposable
{
    private readonly RaceEngine race;
    private readonly Action<string> log;
    private readonly Func<IReaderTransport> createTransport;
    private readonly Func<string, ReaderDeviceInfo, string?> identify;
    private readonly Action? identified;
    /// <summary>
    /// Holds one entry per configured reader, in settings order, so the index passed to the
    /// Read/Set methods is that reader's position in settings.Readers.
    /// </summary>
    private readonly Connection[] connections;
    private readonly CancellationTokenSource cts = new();
    private readonly Task[] loops;

    /// <summary>
    /// A null factory means the real RfidReaderClient; a null identify means the MAC fingerprint.
    /// </summary>
    public Readers(Settings settings, RaceEngine race, Action<string> log, Func<IReaderTransport>? createTransport,
        Func<string, ReaderDeviceInfo, string?>? identify, Action? identified)
    {
        this.race = race;
        this.log = log;
        this.createTransport = createTransport ?? (() => new RfidReaderClient());
        this.identify = identify ?? ((ip, info) => HardwareIdentity.Mac(ip) is { } mac ? HardwareIdentity.Fingerprint(mac, info) : null);
        this.identified = identified;
        connections = settings.Readers.Select(config => new Connection(config)).ToArray();
        // Disabled readers get a Connection but no loop, so they still appear in Snapshot with the
        // state "DÉSACTIVÉ".
        loops = connections.Where(c => c.Config.Enabled).Select(c => Task.Run(() => Run(c))).ToArray();
    }

    public ReaderSnapshot[] Snapshot() => connections.Select(c => c.Snapshot()).ToArray();

    private async Task Run(Connection c)
    {
        var token = cts.Token;
        string? lastFailure = null;
        while (!token.IsCancellationRequested)
        {
            var transport = createTransport();
            // Continuations run asynchronously, so a transport event that completes this task does
            // not resume the loop on the transport's own thread.
            var dropped = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool wasConnected = false;
            // Hardware is cleared on each attempt, so Update identifies the reader again after
            // every reconnect.
            lock (c) { c.Transport = transport; c.State = "CONNEXION…"; c.Hardware = ""; }
            // A non-error disconnect that comes before the first connect is ignored. Any error, or
            // any disconnect after a connect, ends this attempt. The first reason given wins,
            // because TrySetResult keeps only the first result.
            transport.StatusChanged += (_, status) =>
            {
                if (status.IsConnected)
                {
                    wasConnected = true;
                    lock (c) c.State = "CONNECTÉ";
                    lastFailure = null;
                    log($"LECTEUR {c.Config.Name} : connecté à {c.Config.Ip}:{c.Config.Port}.");
                }
                else if (status.IsError || wasConnected) dropped.TrySetResult(status.Message);
            };
            transport.DeviceInfoChanged += (_, info) => Update(c, info);
            transport.TagRead += (_, tag) =>
            {
                string hardware;
                // The hardware ID is read under the same lock as the counters. Readings that
                // arrive before identification carry an empty hardware string.
                lock (c) { c.Count++; c.Last = tag.Timestamp; c.Rssi = tag.Rssi; hardware = c.Hardware; }
                race.Accept(new Reading(tag.Epc, tag.Pc, tag.Crc, tag.Rssi, tag.Antenna, tag.Timestamp, c.Config.Name, c.Config.Ip, hardware));
            };
            try
            {
                if (!transport.Connect(c.Config.Ip, c.Config.Port)) dropped.TrySetResult("connexion impossible");
                // A reader in command mode (work mode 0) is polled; in autonomous mode it pushes its tags.
                while (!dropped.Task.IsCompleted && !token.IsCancellationRequested)
                {
                    // WorkMode is null until a device info reports it. In that case the reader is
                    // not polled and the loop waits 500 ms, like the autonomous mode.
                    if (c.WorkMode == 0 && transport.IsConnected) transport.InventoryOnce();
                    // WhenAny returns as soon as the connection drops. A cancelled delay does not
                    // throw here; the loop condition ends the loop instead.
                    await Task.WhenAny(dropped.Task, Task.Delay(c.WorkMode == 0 ? 100 : 500, token));
                }
            }
            catch (Exception ex) { dropped.TrySetResult(ex.Message); }
            // Transport is cleared before disconnecting, so an Exchange that starts now reports
            // "non connecté" and does not use a closing transport.
            lock (c) { c.Transport = null; c.State = "DÉCONNECTÉ"; }
            try { transport.Disconnect(); transport.Dispose(); } catch (Exception) { /* déjà fermé */ }
            // The loop must leave here on cancellation, because dropped may never be completed
            // then, and reading Result would block.
            if (token.IsCancellationRequested) break;
            // Here the inner loop ended because dropped completed, so Result does not block.
            var reason = dropped.Task.Result;
            // lastFailure is reset by a successful connect. The same reason repeating over failed
            // attempts is therefore logged once, and logged again after a connection has worked.
            if (reason != lastFailure) { lastFailure = reason; log($"LECTEUR {c.Config.Name} : déconnecté ({reason}), nouvelle tentative…"); }
            try { await Task.Delay(1000, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// A null field in a new info keeps the last known value. Identification is tried until the
    /// connection has a hardware ID.
    /// </summary>
    private void Update(Connection c, ReaderDeviceInfo info)
    {
        string hardware;
        lock (c)
        {
            c.Info = c.Info is not { } last ? info : info with
            {
                PowerDbm = info.PowerDbm ?? last.PowerDbm, RegionCode = info.RegionCode ?? last.RegionCode,
                WorkMode = info.WorkMode ?? last.WorkMode, PowerMinimumDbm = info.PowerMinimumDbm ?? last.PowerMinimumDbm,
                PowerMaximumDbm = info.PowerMaximumDbm ?? last.PowerMaximumDbm, PowerFormat = info.PowerFormat ?? last.PowerFormat,
                ModulationMode = info.ModulationMode ?? last.ModulationMode, ModulationDetails = info.ModulationDetails ?? last.ModulationDetails
            };
            hardware = c.Hardware;
        }
        // Identification runs outside the lock, because the default identify starts an arp process
        // and waits up to 3 s for it. A null or empty ID leaves Hardware empty, so the next device
        // info tries again.
        if (hardware != "" || identify(c.Config.Ip, info) is not { Length: > 0 } id) return;
        lock (c) c.Hardware = id;
        log($"LECTEUR {c.Config.Name} : identifiant matériel {id}.");
        // The callback runs once per successful identification, which means once per connection
        // attempt.
        identified?.Invoke();
    }

    public Task<int> ReadPowerAsync(int index, CancellationToken ct) => Exchange(index, t => t.GetPower(), i => i.PowerDbm, ct);
    public Task<int> SetPowerAsync(int index, int dbm, CancellationToken ct) => Exchange(index, t => t.SetPower(dbm), i => i.PowerDbm, ct);
    public Task<int> ReadRegionAsync(int index, CancellationToken ct) => Exchange(index, t => t.GetRegion(), i => i.RegionCode, ct);
    public Task<int> SetRegionAsync(int index, byte code, CancellationToken ct) => Exchange(index, t => t.SetRegion(code), i => i.RegionCode, ct);
    public Task<int> ReadModulationAsync(int index, CancellationToken ct) => Exchange(index, t => t.GetModulation(), i => i.ModulationMode, ct);
    public Task<int> SetModulationAsync(int index, byte mode, CancellationToken ct) => Exchange(index, t => t.SetModulation(mode), i => i.ModulationMode, ct);

    /// <summary>
    /// The transport answers through its events only, so the listener is attached before the
    /// request, and the answer is the field in the next device info that carries it.
    /// </summary>
    private async Task<int> Exchange(int index, Func<IReaderTransport, bool> request, Func<ReaderDeviceInfo, int?> field, CancellationToken ct)
    {
        var c = connections[index];
        // The semaphore lets only one exchange run at a time on each reader, so two answers cannot
        // satisfy the same listener.
        await c.Exchange.WaitAsync(ct);
        try
        {
            IReaderTransport? transport;
            lock (c) transport = c.Transport;
            if (transport is null || !transport.IsConnected) throw new InvalidOperationException($"Lecteur {c.Config.Name} non connecté.");
            var answer = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Any device info whose field is not null completes the exchange, even one not caused
            // by this request.
            EventHandler<ReaderDeviceInfo> listener = (_, info) => { if (field(info) is int value) answer.TrySetResult(value); };
            transport.DeviceInfoChanged += listener;
            // Autonomous reading is paused while the command runs, and the finally block always
            // resumes it.
            transport.PauseAutonomousReading(true);
            try
            {
                if (!request(transport)) throw new InvalidOperationException($"Lecteur {c.Config.Name} : commande refusée.");
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout is linked to the caller's token. With no answer after 5 s, the wait
                // becomes a TimeoutException. Cancellation by the caller still surfaces as
                // OperationCanceledException.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                using (timeout.Token.Register(() => answer.TrySetCanceled()))
                {
                    try { return await answer.Task; }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException($"Lecteur {c.Config.Name} : aucune réponse.");
                    }
                }
            }
            finally
            {
                transport.DeviceInfoChanged -= listener;
                transport.PauseAutonomousReading(false);
            }
        }
        finally { c.Exchange.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        cts.Cancel();
        // Each loop disconnects and disposes its own transport before it ends, so awaiting the
        // loops closes every reader.
        await Task.WhenAll(loops);
        cts.Dispose();
    }

    /// <summary>
    /// Every mutable field is guarded by locking the Connection itself, except Exchange, which does
    /// its own synchronisation.
    /// </summary>
    private sealed class Connection(ReaderConfig config)
    {
        public ReaderConfig Config { get; } = config;
        public SemaphoreSlim Exchange { get; } = new(1);
        public IReaderTransport? Transport;
        public string State = config.Enabled ? "DÉCONNECTÉ" : "DÉSACTIVÉ";
        public string Hardware = "";
        public ReaderDeviceInfo? Info;
        public long Count;
        public DateTime? Last;
        public int? Rssi;
        public int? WorkMode { get { lock (this) return Info?.WorkMode; } }

        public ReaderSnapshot Snapshot()
        {
            lock (this)
                return new ReaderSnapshot(Config.Name, Config.Ip, State, Hardware, Info?.Model, Info?.Version, Info?.PowerDbm,
                    Info?.PowerMinimumDbm, Info?.PowerMaximumDbm, Info?.PowerFormat, Info?.RegionCode, Info?.ModulationMode,
                    Info?.ModulationDetails, Count, Last, Rssi);
        }
    }
}
