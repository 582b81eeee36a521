/*
 * Enumerates power encodings: unknown, a whole-dBm byte, or big-endian UInt16 tenths of dBm.
 */
using System.Buffers.Binary; using Peldevik.RfidManager.Models;
namespace Peldevik.RfidManager.Services;
enum PowerWireFormat { Unknown, LegacyWholeDbmByte, TenthsDbmUInt16BigEndian }
