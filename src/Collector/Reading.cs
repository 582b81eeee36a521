/*
 * Immutable records for one raw tag read and the passing built from it.
 */
namespace Peldevik.Collector;

internal sealed record Reading(string Epc, string Pc, string Crc, int Rssi, int Antenna, DateTime Time, string Reader, string Ip, string Hardware);

internal sealed record Passing(long Sequence, Reading Reading, int? Number, string Status, bool Sent = false, bool Ack = false);
