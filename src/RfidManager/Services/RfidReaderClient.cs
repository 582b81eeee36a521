/*
 * Drives an RFID reader over a TCP session (SioNet) and uses RcpBase to frame and parse protocol
 * packets. Commands are built as ProtocolPacket values and sent through Send, which only reports
 * false when no session is up. Incoming bytes go from OnSioReceived into _rcp, and parsed replies
 * come back through OnProtocolReceived. That method dispatches on the reply code, caches power,
 * region, modulation and work mode, and republishes them through DeviceInfoChanged. A successful
 * connection starts a chain: the connect status sends GetInformation, and its reply sends the
 * base-parameter, power and region queries. The power format learned from a power reply decides
 * how SetPower encodes later values.
 */
using ADReader.Rcp;
using ADReader.Sio;
using Peldevik.RfidManager.Models;
using System;
using System.Linq;

namespace Peldevik.RfidManager.Services;

/// <summary>
/// Client TCP pour lecteur ADRcp.
/// </summary>
internal sealed class RfidReaderClient : Peldevik.Collector.IReaderTransport
{
    /// <summary>
    /// Serialises writes so that two threads never interleave bytes of different packets on the
    /// socket.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// Parser and source of the reader's address, mode, type, class and version, which are used in
    /// outgoing packets and in the published device info.
    /// </summary>
    private readonly RcpBase _rcp = new();
    private SioNet? _sio;
    private bool _disposed;
    /// <summary>
    /// The cached values below start null and stay null until the matching reply is parsed.
    /// PublishDeviceInfo sends them as they stand.
    /// </summary>
    private int? _powerDbm;
    private int? _powerMinimumDbm;
    private int? _powerMaximumDbm;
    /// <summary>
    /// Set only by a parsed 0x50 reply. Before any such reply it holds the enum's default value,
    /// and SetPower encodes with it.
    /// </summary>
    private PowerWireFormat _powerFormat;
    private int? _regionCode;
    private int? _modulationMode;
    private string? _modulationDetails;
    private int? _workMode;
    /// <summary>
    /// Set while a SetWorkMode reply is awaited, so the base parameter query after connecting,
    /// which has the same reply code, is not reported as a mode change.
    /// </summary>
    private bool _workModeRequested;

    public event EventHandler<ReaderStatus>? StatusChanged;
    public event EventHandler<TagObservation>? TagRead;
    public event EventHandler<MemoryResult>? MemoryRead;
    public event EventHandler<ReaderDeviceInfo>? DeviceInfoChanged;
    public event EventHandler<CommandResult>? CommandCompleted;
    public event EventHandler<string>? Trace;

    /// <summary>
    /// False when there is no session at all.
    /// </summary>
    public bool IsConnected => _sio?.bConnected == true;

    public RfidReaderClient()
    {
        _rcp.RxRspParsed += OnProtocolReceived;
        _rcp.TxRspParsed += OnProtocolTransmitted;
    }

    public bool Connect(string ipAddress, int port)
    {
        // An earlier session is closed first. If one existed, a "Déconnecté" status is raised
        // before the new connection attempt.
        ThrowIfDisposed();
        Disconnect();

        _sio = new SioNet();
        // Handlers are attached before Connect so the Connect status, which starts the information
        // query chain, is not missed.
        _sio.OnStatus += OnSioStatus;
        _sio.OnReceived += OnSioReceived;

        StatusChanged?.Invoke(this, new ReaderStatus(false, $"Connexion à {ipAddress}:{port}…"));

        try
        {
            var connected = _sio.Connect(ipAddress, port);
            if (!connected)
                StatusChanged?.Invoke(this, new ReaderStatus(false, "Le lecteur a refusé la connexion.", true));

            return connected;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, new ReaderStatus(false, ex.Message, true));
            return false;
        }
    }

    public void Disconnect()
    {
        if (_sio is null) return;

        try
        {
            // Handlers are detached before closing, so any status raised while closing is not
            // handled by OnSioStatus. The finally block reports the disconnection itself.
            _sio.OnStatus -= OnSioStatus;
            _sio.OnReceived -= OnSioReceived;
            _sio.DisConnect();
            _sio.Dispose();
        }
        catch
        {
            // La session TCP peut déjà être fermée par le lecteur.
        }
        finally
        {
            _sio = null;
            StatusChanged?.Invoke(this, new ReaderStatus(false, "Déconnecté"));
        }
    }

    public bool GetInformation() =>
        Send(new ProtocolPacket(0x82, 0x32));

    public bool GetBaseParameters() =>
        Send(new ProtocolPacket(_rcp.Address, 0x81, 0x32));

    public bool SetWorkMode(bool autonomous) =>
        _workModeRequested = Send(new ProtocolPacket(_rcp.Address, 0x81, 0x31,
            [0x01, autonomous ? (byte)0x01 : (byte)0x00]));

    public bool InventoryOnce() =>
        Send(new ProtocolPacket(_rcp.Address, 0x20, 0x00));

    public bool PauseAutonomousReading(bool pause) =>
        Send(new ProtocolPacket(_rcp.Address, 0x34, 0x00,
            [pause ? (byte)0x00 : (byte)0x01]));

    public bool GetPower() =>
        Send(new ProtocolPacket(_rcp.Address, 0x50, 0x00));

    /// <summary>
    /// L’utilisateur choisit une valeur entière en dBm. Le format 16 bits attend deux octets
    /// en dixièmes de dBm ; la conversion est faite ici selon le format lu sur le lecteur.
    /// </summary>
    public bool SetPower(int dbm)
    {
        // The range is checked here as well as in BuildSetPayload, so the error is raised before
        // any packet is built.
        if (dbm is < 0 or > 33) throw new ArgumentOutOfRangeException(nameof(dbm));

        return Send(new ProtocolPacket(_rcp.Address, 0x51, 0x00,
            PowerProtocol.BuildSetPayload(dbm, _powerFormat)));
    }

    public bool GetRegion() =>
        Send(new ProtocolPacket(_rcp.Address, 0x52, 0x00));

    public bool SetRegion(byte code)
    {
        // Only region codes 1 to 5 are accepted.
        if (code is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(code));
        return Send(new ProtocolPacket(_rcp.Address, 0x53, 0x00, [code]));
    }

    public bool GetModulation() =>
        Send(new ProtocolPacket(_rcp.Address, 0x58, 0x00));

    public bool SetModulation(byte mode)
    {
        if (mode is not (0x00 or 0x01))
            throw new ArgumentOutOfRangeException(nameof(mode), "Seuls les profils radio prédéfinis peuvent être appliqués sans paramètres constructeur.");

        return Send(new ProtocolPacket(_rcp.Address, 0x59, 0x00, [mode]));
    }

    public bool SelectEpc(string epcHex)
    {
        // ParseHex drops separators, so "30 00 AB CD" gives four EPC bytes and a six-byte payload:
        // selector byte, length 4, then the EPC.
        var epc = ParseHex(epcHex);
        if (epc.Length is < 1 or > 16)
            throw new ArgumentException("L’EPC doit contenir de 1 à 16 octets.", nameof(epcHex));

        var payload = new byte[epc.Length + 2];
        // The first byte depends on whether the reader reported mode "I". ClearEpcSelection uses
        // the opposite choice for the same reader mode.
        payload[0] = _rcp.Mode == "I" ? (byte)0x00 : (byte)0x02;
        payload[1] = (byte)epc.Length;
        Buffer.BlockCopy(epc, 0, payload, 2, epc.Length);

        return Send(new ProtocolPacket(_rcp.Address, 0x2D, 0x00, payload));
    }

    public bool ClearEpcSelection()
    {
        var handler = (byte)(_rcp.Mode == "I" ? 0x01 : 0x00);
        // A zero length with no EPC bytes follows the selector byte.
        return Send(new ProtocolPacket(_rcp.Address, 0x2D, 0x00, [handler, 0x00]));
    }

    public bool ReadMemory(string accessPasswordHex, int bank, int startWord, int lengthWords)
    {
        var password = ParseHex(accessPasswordHex);
        // Separators are ignored, so "0000 0000" is accepted as four zero bytes.
        if (password.Length != 4)
            throw new ArgumentException("Le mot de passe doit contenir exactement 8 caractères hexadécimaux.", nameof(accessPasswordHex));
        if (bank is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(bank));
        if (startWord is < 0 or > 255)
            throw new ArgumentOutOfRangeException(nameof(startWord));
        if (lengthWords is < 1 or > 64)
            throw new ArgumentOutOfRangeException(nameof(lengthWords));

        // The payload is seven bytes: the four-byte password, bank, start word and word count,
        // each of the last three in one byte.
        var payload = new byte[7];
        Buffer.BlockCopy(password, 0, payload, 0, 4);
        payload[4] = (byte)bank;
        payload[5] = (byte)startWord;
        payload[6] = (byte)lengthWords;

        return Send(new ProtocolPacket(_rcp.Address, 0x21, 0x00, payload));
    }

    private bool Send(ProtocolPacket packet)
    {
        // Returns false without throwing when disconnected, so the automatic queries chained from
        // replies stop quietly after a drop.
        // The session is read once: Disconnect on another thread may clear _sio after the check.
        var sio = _sio;
        if (sio?.bConnected != true)
        {
            StatusChanged?.Invoke(this, new ReaderStatus(false, "Lecteur non connecté.", true));
            return false;
        }

        // The trace is raised before the lock is taken, so the trace shows the exact bytes even if
        // the write fails.
        var bytes = packet.ToArray();
        Trace?.Invoke(this, $"TX  {Convert.ToHexString(bytes)}");

        lock (_sendLock)
        {
            return sio.Send(bytes);
        }
    }

    private void OnSioStatus(object? sender, StatusEventArgs args)
    {
        // Status codes other than these four are ignored.
        switch ((StatusType)args.Status)
        {
            case StatusType.Connect:
                StatusChanged?.Invoke(this, new ReaderStatus(true, "Connecté au lecteur"));
                // Starts the automatic query chain. The 0x82 reply then requests base parameters,
                // power and region.
                GetInformation();
                break;

            case StatusType.ConnectFailed:
            case StatusType.Fault:
                StatusChanged?.Invoke(this, new ReaderStatus(false,
                    string.IsNullOrWhiteSpace(args.Msg) ? "Connexion impossible" : args.Msg, true));
                break;

            case StatusType.DisConnect:
                StatusChanged?.Invoke(this, new ReaderStatus(false, "Déconnecté"));
                break;
        }
    }

    private void OnSioReceived(object? sender, ReceivedEventArgs args)
    {
        Trace?.Invoke(this, $"RX  {Convert.ToHexString(args.Data)}");
        // Parsed packets come back through the RxRspParsed handler attached in the constructor.
        _rcp.ReciveBytePkt(args.Data);
    }

    private void OnProtocolTransmitted(object? sender, ProtocolEventArgs args)
    {
    }

    private void OnProtocolReceived(object? sender, ProtocolEventArgs args)
    {
        try
        {
            var packet = args.Protocol;
            // Only the low seven bits of Type are compared. For example, Type 0x82 masks to 0x02
            // and counts as success.
            var isSuccess = (packet.Type & 0x7F) is 0x00 or 0x02 or 0x05;

            switch (packet.Code)
            {
                // The follow-up queries are sent from inside this receive callback. Each one fails
                // quietly if the session has dropped.
                case 0x82:
                    PublishDeviceInfo();
                    GetBaseParameters();
                    GetPower();
                    GetRegion();
                    break;

                case 0x81:
                    // The second payload byte is cached as the work mode. Shorter payloads leave
                    // the previous value in place.
                    if (packet.Payload?.Length > 1) _workMode = packet.Payload[1];
                    PublishDeviceInfo();
                    // The same reply code also answers GetBaseParameters, so a command result is
                    // raised only when a SetWorkMode reply is pending.
                    if (!_workModeRequested) break;
                    _workModeRequested = false;
                    CommandCompleted?.Invoke(this, new CommandResult(packet.Code, isSuccess,
                        isSuccess ? "Mode lecteur mis à jour." : "Échec du réglage du mode."));
                    break;

                case 0x20:
                    if (isSuccess && packet.Payload?.Length > 0)
                    {
                        var info = _rcp.ParsePacket(packet);
                        // Frames that fail validation are traced rather than raised, so noise
                        // never reaches TagRead.
                        if (TryCreateObservation(info.EPCString, info.PCString, info.CRCString, info.Rssi,
                                info.Antenna, DateTime.Now, out var observation))
                        {
                            TagRead?.Invoke(this, observation);
                        }
                        else
                        {
                            Trace?.Invoke(this, $"TRAME IGNORÉE  EPC={info.EPCString} PC={info.PCString} RSSI={info.Rssi} ANT={info.Antenna}");
                        }
                    }

                    break;

                case 0x21:
                    if (isSuccess && packet.Payload?.Length > 0)
                    {
                        var info = _rcp.ParsePacket(packet);
                        // The first three fields are filled with -1. Only the data and EPC strings
                        // come from the reply.
                        MemoryRead?.Invoke(this, new MemoryResult(-1, -1, -1, info.DataString, info.EPCString));
                    }
                    else
                    {
                        // This path is also taken when a success type arrives with an empty
                        // payload.
                        CommandCompleted?.Invoke(this, new CommandResult(packet.Code, false,
                            "Lecture mémoire refusée ou aucun tag présent."));
                    }
                    break;

                case 0x50:
                    // packet.Length, not the payload array size, bounds parsing. On failure the
                    // cached power values and format are kept, and device info is still
                    // republished.
                    if (PowerProtocol.TryParse(packet.Payload, packet.Length, out var powerReading))
                    {
                        _powerDbm = powerReading.CurrentDbm;
                        _powerMinimumDbm = powerReading.MinimumDbm;
                        _powerMaximumDbm = powerReading.MaximumDbm;
                        _powerFormat = powerReading.Format;
                        Trace?.Invoke(this,
                            $"PUISSANCE RF  {powerReading.CurrentDbm} dBm · plage {powerReading.MinimumDbm?.ToString() ?? "?"}–{powerReading.MaximumDbm?.ToString() ?? "?"} · {powerReading.FormatLabel}");
                    }
                    else
                    {
                        CommandCompleted?.Invoke(this, new CommandResult(packet.Code, false,
                            $"Réponse de puissance non reconnue ({packet.Length} octet(s))."));
                    }

                    PublishDeviceInfo();
                    break;

                case 0x51:
                    CommandCompleted?.Invoke(this, new CommandResult(packet.Code, isSuccess,
                        isSuccess ? "Puissance RF appliquée." : "Le lecteur a refusé la puissance RF."));
                    if (isSuccess)
                        GetPower();
                    break;

                case 0x52:
                    // The length test guards the Payload index.
                    if (packet.Length > 0) _regionCode = packet.Payload[0];
                    PublishDeviceInfo();
                    break;

                case 0x53:
                    CommandCompleted?.Invoke(this, new CommandResult(packet.Code, isSuccess,
                        isSuccess ? "Région radio appliquée." : "Le lecteur a refusé la région radio."));
                    if (isSuccess)
                        GetRegion();
                    break;

                case 0x58:
                    if (packet.Length > 0)
                    {
                        _modulationMode = packet.Payload[0];
                        // Details need five bytes. For example, 01 0A 0B 01 2C gives mode 0x01 and
                        // "MG 0x0A · IF 0x0B · seuil 0x012C". A shorter reply clears earlier
                        // details.
                        _modulationDetails = packet.Length >= 5
                            ? $"MG 0x{packet.Payload[1]:X2} · IF 0x{packet.Payload[2]:X2} · seuil 0x{packet.Payload[3]:X2}{packet.Payload[4]:X2}"
                            : null;
                        Trace?.Invoke(this,
                            $"RÉCEPTION RF  mode 0x{_modulationMode:X2}{(string.IsNullOrWhiteSpace(_modulationDetails) ? "" : " · " + _modulationDetails)}");
                    }
                    else
                    {
                        CommandCompleted?.Invoke(this, new CommandResult(packet.Code, false,
                            "Réponse du mode de réception vide."));
                    }

                    PublishDeviceInfo();
                    break;

                case 0x59:
                    CommandCompleted?.Invoke(this, new CommandResult(packet.Code, isSuccess,
                        isSuccess ? "Mode de réception appliqué." : "Le lecteur a refusé le mode de réception."));
                    if (isSuccess)
                        GetModulation();
                    break;

                case 0x2D:
                    CommandCompleted?.Invoke(this, new CommandResult(packet.Code, isSuccess,
                        isSuccess ? "Sélection EPC appliquée." : "Sélection EPC refusée."));
                    break;
            }
        }
        catch (Exception ex)
        {
            Trace?.Invoke(this, $"ERREUR PARSING  {ex.Message}");
        }
    }

    private void PublishDeviceInfo()
    {
        // Mode, type and class are joined without separators. Fallback texts are used when the
        // reader has not reported them.
        var model = (_rcp.Mode + _rcp.Type + _rcp.Class).Trim();
        DeviceInfoChanged?.Invoke(this, new ReaderDeviceInfo(
            string.IsNullOrWhiteSpace(model) ? "Lecteur RFID UHF" : model,
            string.IsNullOrWhiteSpace(_rcp.Version) ? "—" : _rcp.Version,
            _rcp.Address,
            _powerDbm,
            _regionCode,
            _workMode,
            _powerMinimumDbm,
            _powerMaximumDbm,
            _powerFormat switch
            {
                PowerWireFormat.LegacyWholeDbmByte => "1 octet / 1 dBm",
                PowerWireFormat.TenthsDbmUInt16BigEndian => "16 bits / 0,1 dBm",
                _ => null
            },
            _modulationMode,
            _modulationDetails));
    }

    private static byte[] ParseHex(string value)
    {
        // Every non-hex character is discarded before conversion, so "AB-CD" gives two bytes. An
        // empty or odd-length remainder throws.
        var normalized = new string(value.Where(Uri.IsHexDigit).ToArray());
        if (normalized.Length == 0 || normalized.Length % 2 != 0)
            throw new ArgumentException("La valeur hexadécimale est vide ou incomplète.");

        return Convert.FromHexString(normalized);
    }

    private static bool TryCreateObservation(string epcValue, string pcValue, string crcValue, int rawRssi,
        int antenna, DateTime timestamp, out TagObservation observation)
    {
        observation = new TagObservation();
        var epc = NormalizeHex(epcValue);
        var pc = NormalizeHex(pcValue);
        // The raw strings must be entirely hex. Otherwise NormalizeHex would silently strip bad
        // characters and let a corrupt frame through.
        if (string.IsNullOrWhiteSpace(epcValue) || epcValue.Any(static c => !Uri.IsHexDigit(c)) ||
            string.IsNullOrWhiteSpace(pcValue) || pcValue.Any(static c => !Uri.IsHexDigit(c)) ||
            epc == "FF00")
        {
            return false;
        }

        // EPC Gen2 : multiple de 4 hexadécimaux, non entièrement nul.
        if (epc.Length < 4 || epc.Length % 4 != 0 || epc.All(static character => character == '0'))
            return false;

        // PC = 16 bits : les 5 bits de poids fort donnent la longueur de l’EPC en mots,
        // qui doit être non nulle et correspondre à l’EPC reçu.
        if (pc.Length != 4 || !ushort.TryParse(pc, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var pcWord))
        {
            return false;
        }

        // Example: PC 3000 gives 0x3000 >> 11 = 6 words, so the EPC must be exactly 24 hex
        // characters.
        var words = (pcWord >> 11) & 0x1F;
        if (words == 0 || epc.Length != words * 4) return false;

        if (rawRssi == 0xFFFF || rawRssi is < -128 or > 255 || antenna is < 0 or > 16)
            return false;

        // Values from 128 to 255 are read as signed bytes: 200 becomes -56. Values from -128 to
        // 127 are kept as they are.
        var signedRssi = rawRssi >= 128 ? (sbyte)(byte)rawRssi : rawRssi;

        observation = new TagObservation
        {
            Epc = epc,
            Pc = pc,
            Crc = NormalizeHex(crcValue),
            Rssi = signedRssi,
            Antenna = antenna,
            Timestamp = timestamp == default ? DateTime.Now : timestamp
        };
        return true;
    }

    private static string NormalizeHex(string value)
        => new((value ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(GetType().FullName);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before cleanup so a second call returns at once. Connect checks it and
        // throws after disposal.
        _disposed = true;

        Disconnect();
        _rcp.RxRspParsed -= OnProtocolReceived;
        _rcp.TxRspParsed -= OnProtocolTransmitted;
        _rcp.Dispose();
    }
}
