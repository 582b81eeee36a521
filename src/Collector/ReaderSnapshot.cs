// Résumé d'un lecteur transmis à l'interface.
namespace Peldevik.Collector;

/// <summary>
/// Immutable reader summary: identity, power limits, radio region and modulation codes, reading
/// count, last reading time and RSSI.
/// </summary>
internal sealed record ReaderSnapshot(
    string Name, string Ip, string State, string? Hardware, string? Model, string? Firmware,
    int? PowerDbm, int? PowerMinimumDbm, int? PowerMaximumDbm, string? PowerFormat,
    int? RegionCode, int? ModulationMode, string? ModulationDetails, long Count, DateTime? Last, int? Rssi);
