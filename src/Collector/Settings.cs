/*
 * Loads, checks and saves the collector settings as indented JSON in the user's local application
 * data folder. Load reads the file if it exists or starts from the defaults, then validates and
 * saves it back, so a first run writes the defaults to disk and an invalid file throws instead of
 * being used. Save also validates first and writes through AtomicFile.
 */
using System;using System.IO;using System.Linq;using System.Net;using System.Net.Sockets;using System.Text.Json;using System.Text.RegularExpressions;
namespace Peldevik.Collector;public sealed class ReaderConfig{public bool Enabled{get;set;}=true;public string Name{get;set;}="RFID UNO";public string Ip{get;set;}="10.81.3.84";public int Port{get;set;}=49152;}
public sealed class Settings{
 public const string Server="https://tracking.example/remote-timing/";
 public static string DataDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PELDEVIK","RFID Collector");
 public static string SessionsDirectory=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"PELDEVIK","RFID Collector","Sessions");
 /// <summary>
 /// Validate requires exactly two reader entries, so these defaults set the expected shape.
 /// </summary>
 public ReaderConfig[] Readers{get;set;}=[new ReaderConfig{Name="UNO 1"},new ReaderConfig{Name="UNO 2",Ip="10.81.3.85"}];
 public string EliteIp{get;set;}="127.0.0.1";public int ListenPort{get;set;}=2030;public int ElitePort{get;set;}=3030;
 public string Loop{get;set;}="STA";
 public int LockMilliseconds{get;set;}=5000;
 public bool AudioBeepEnabled{get;set;}=true;
 public int AudioBeepFrequency{get;set;}=900;
 public int ManualBeepFrequency{get;set;}=1000;
 public int AudioBeepDurationMilliseconds{get;set;}=50;
 public int AudioBeepVolumePercent{get;set;}=100;
 public bool ManualTriggerEnabled{get;set;}=true;
 public string ManualTriggerPort{get;set;}="AUTO";
 public int ManualTriggerBaud{get;set;}=115200;
 /// <summary>
 /// A missing InstallationId in the JSON keeps this freshly generated GUID, and the save in Load
 /// persists it.
 /// </summary>
 public string InstallationId{get;set;}=Guid.NewGuid().ToString();
 public void Validate(){
  if(Readers.Length!=2)throw new ArgumentException("Deux configurations lecteurs sont requises.");
  foreach(var r in Readers){if(!IPv4(r.Ip)||r.Port is<1 or>65535||string.IsNullOrWhiteSpace(r.Name))throw new ArgumentException("Nom, IPv4 ou port lecteur invalide.");}
  // Only enabled readers are compared, so a disabled reader may share an IP. Addresses are
  // compared after parsing.
  if(Readers.Where(r=>r.Enabled).GroupBy(r=>IPAddress.Parse(r.Ip)).Any(g=>g.Count()>1))throw new ArgumentException("Un lecteur ne peut être connecté deux fois (même IP).");
  if(!IPv4(EliteIp)||ListenPort is<1 or>65535||ElitePort is<1 or>65535||ListenPort==ElitePort)throw new ArgumentException("Configuration UDP Elite invalide.");
  // Accepts STA, BOX or B01 to B99. For example, B00 and B5 fail.
  if(!Regex.IsMatch(Loop,"^(STA|BOX|B(0[1-9]|[1-9][0-9]))$"))throw new ArgumentException("Boucle invalide.");
  if(LockMilliseconds is<100 or>300000)throw new ArgumentException("Lock time : 100 à 300000 ms.");
  if(AudioBeepFrequency is<200 or>5000)throw new ArgumentException("Fréquence du bip : 200 à 5000 Hz.");
  if(ManualBeepFrequency is<200 or>5000)throw new ArgumentException("Fréquence du bip MAN : 200 à 5000 Hz.");
  if(AudioBeepDurationMilliseconds is<20 or>1000)throw new ArgumentException("Durée du bip : 20 à 1000 ms.");
  if(AudioBeepVolumePercent is<0 or>100)throw new ArgumentException("Volume du bip : 0 à 100 %.");
  // The match ignores case and surrounding spaces, but the stored value is not trimmed. COM0 is
  // rejected because the first digit must be 1 to 9.
  if(string.IsNullOrWhiteSpace(ManualTriggerPort)||!Regex.IsMatch(ManualTriggerPort.Trim(),"^(?i:AUTO|COM[1-9][0-9]{0,2})$"))throw new ArgumentException("Port du contacteur manuel : AUTO ou COM1 à COM999.");
  if(ManualTriggerBaud is<1200 or>921600)throw new ArgumentException("Vitesse du contacteur manuel invalide.");
  if(!Guid.TryParse(InstallationId,out _))throw new ArgumentException("Identifiant installation invalide.");
 }
 static bool IPv4(string ip)=>IPAddress.TryParse(ip,out var a)&&a.AddressFamily==AddressFamily.InterNetwork;
 /// <summary>
 /// A file containing only null throws InvalidDataException. The value returned is the one just
 /// written back.
 /// </summary>
 public static Settings Load(){var p=Path.Combine(DataDirectory,"settings.json");Settings s=File.Exists(p)?JsonSerializer.Deserialize<Settings>(File.ReadAllText(p))??throw new InvalidDataException("Paramètres vides"):new();s.Validate();s.Save();return s;}
 public void Save(){Validate();Directory.CreateDirectory(DataDirectory);AtomicFile.Write(Path.Combine(DataDirectory,"settings.json"),JsonSerializer.SerializeToUtf8Bytes(this,new JsonSerializerOptions{WriteIndented=true}));}
}
/// <summary>
/// Writes to a uniquely named temp file opened with CreateNew and flushed to disk, then moves it
/// over the target. If writing or moving fails, the finally block deletes the leftover temp file.
/// </summary>
internal static class AtomicFile{public static void Write(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}}
