/*
 * Declares the contract for a reader connection: connecting by IP and port, commands for
 * inventory, power, region and modulation that each return a bool, and events for status, tags and
 * device info.
 */
using Peldevik.RfidManager.Models; namespace Peldevik.Collector;
interface IReaderTransport:IDisposable
{event EventHandler<ReaderStatus>? StatusChanged;event EventHandler<TagObservation>? TagRead;event EventHandler<ReaderDeviceInfo>? DeviceInfoChanged;bool IsConnected{get;}bool Connect(string ip,int port);void Disconnect();bool PauseAutonomousReading(bool pause);bool InventoryOnce();bool GetPower();bool SetPower(int dbm);bool GetRegion();bool SetRegion(byte code);bool GetModulation();bool SetModulation(byte mode);}
