/*
 * Immutable records and classes that carry reader details, connection status, memory-read and
 * command results, plus single tag reads and mutable per-tag rows.
 */
using System;

namespace Peldevik.RfidManager.Models;

/// <summary>
/// Every setting after Address defaults to null, so a reader that reports only model, version and
/// address can still be described.
/// </summary>
internal sealed record ReaderDeviceInfo(string Model, string Version, int Address, int? PowerDbm = null, int? RegionCode = null,
    int? WorkMode = null, int? PowerMinimumDbm = null, int? PowerMaximumDbm = null, string? PowerFormat = null,
    int? ModulationMode = null, string? ModulationDetails = null);

internal sealed record ReaderStatus(bool IsConnected, string Message, bool IsError = false);
internal sealed record MemoryResult(int Bank, int StartWord, int LengthWords, string DataHex, string Epc);
internal sealed record CommandResult(byte Code, bool Success, string Message);

internal sealed class TagObservation
{
    public string Epc { get; init; } = string.Empty;
    public string Pc { get; init; } = string.Empty;
    public string Crc { get; init; } = string.Empty;
    public int Rssi { get; init; }
    /// <summary>
    /// Formats the raw value, e.g. Rssi -58 gives "-58 dBm".
    /// </summary>
    public string RssiDisplay => $"{Rssi} dBm";
    public int Antenna { get; init; }
    /// <summary>
    /// Defaults to local time when the object is created, unless the initializer sets it.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
}

internal sealed class TagRow
{
    public string Epc { get; set; } = string.Empty;
    public string Pc { get; set; } = string.Empty;
    public int Count { get; set; }
    public int Rssi { get; set; }
    public int Antenna { get; set; }
    /// <summary>
    /// Neither date has a default, so each reads DateTime.MinValue until assigned.
    /// </summary>
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
}
