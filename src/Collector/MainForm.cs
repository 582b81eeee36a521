/*
 * Builds the collector's main window and ties it to the race engine, reader connections, decoder
 * listener, manual trigger and trust store. The constructor loads embedded resources and lays out
 * six rows: header, action buttons, two reader cards, catalog/license footer, passing grid and log
 * journal. Race events feed the grid, the beeper and the state label through Ui, which moves work
 * onto the UI thread. A half-second timer redraws reader health from reader snapshots. Startup
 * work waits for the Shown event, and closing tears these parts down in a fixed order before the
 * window goes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
namespace Peldevik.Collector;
internal sealed class MainForm:Form{
private readonly Settings settings;private readonly TrustStore trust;private readonly RaceEngine race;private readonly AudioBeeper beeper;
/// <summary>
/// Created after the form is shown or on user action, so each of these may still be null and is
/// checked before use.
/// </summary>
private EliteDecoder? decoder;private ManualTrigger? manualTrigger;private Readers? readers;private Task? syncTask;
/// <summary>
/// One token source for all background work (periodic sync, clock and update checks); it is
/// cancelled when the form closes.
/// </summary>
private readonly CancellationTokenSource cts=new();
/// <summary>
/// One card label per reader slot; the code always handles exactly two readers.
/// </summary>
private readonly Label state=new(),catalog=new(),license=new();private readonly Label[] cards=[new Label(),new Label()];
private readonly DataGridView grid=new();private readonly TextBox journal=new();private readonly System.Windows.Forms.Timer timer=new(){Interval=500};
/// <summary>
/// Set once teardown has started, so the second Close() passes straight through OnClosing.
/// </summary>
private readonly NotifyIcon tray=new();private readonly object logLock=new();private bool closing;
/// <summary>
/// Keeps the update prompt to one showing per run, even when the check is repeated.
/// </summary>
private bool updatePromptShown;private static readonly Version CurrentVersion=GetCurrentVersion();
private static readonly string CurrentVersionText=$"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build}";
private readonly Color gold=Color.FromArgb(216,177,91);
public MainForm(Settings settings,bool preview=false){
this.settings=settings;Text="PELDEVIK RFID COLLECTOR — v"+CurrentVersionText;MinimumSize=new Size(1024,740);Size=new Size(1280,860);StartPosition=FormStartPosition.CenterScreen;
BackColor=Color.FromArgb(17,19,23);ForeColor=Color.WhiteSmoke;Font=new Font("Segoe UI",10F);
// The resource lookups use the null-forgiving operator, so a missing resource makes construction
// fail.
using var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("Icon")!;Icon=new Icon(icon);
// The embedded key text is trimmed; "UNPROVISIONED" passes an empty array, and any other text must
// be valid hex or Convert.FromHexString throws.
using var key=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("TrustKey")!);var provisioned=key.ReadToEnd().Trim();trust=new TrustStore(Settings.DataDirectory,settings.InstallationId,provisioned=="UNPROVISIONED"?[]:Convert.FromHexString(provisioned));
race=new RaceEngine(settings.LockMilliseconds,Settings.SessionsDirectory,trust.Authorized,trust.Lookup);beeper=new AudioBeeper(message=>Log("AUDIO : "+message));
// Five absolute heights and one percent row match the order in which children are added below:
// header 86, actions 62, cards 128, footer 48, grid takes the rest, journal 126.
var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(22)};foreach(float p in new[]{86F,62,128,48})panel.RowStyles.Add(new RowStyle(SizeType.Absolute,p));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100F));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,126F));Controls.Add(panel);
var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3};header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,230F));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,300F));
header.Controls.Add(new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,Image=Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("Logo")!)});
header.Controls.Add(new Label{Text="RFID COLLECTOR\nPOINT DE CHRONOMÉTRAGE • 2 LECTEURS",Dock=DockStyle.Fill,Font=new("Segoe UI",16,FontStyle.Bold),ForeColor=gold,Padding=new Padding(14,12,0,0)});
state.Text=StateAndVersion(race.State);state.Dock=DockStyle.Fill;state.TextAlign=ContentAlignment.MiddleRight;state.ForeColor=gold;state.Font=new("Segoe UI",10,FontStyle.Bold);header.Controls.Add(state);panel.Controls.Add(header);
var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,10,0,0),WrapContents=false,AutoScroll=true};
AddButton(actions,"Connecter les lecteurs",ConnectReaders);AddButton(actions,"Déconnecter",DisconnectReaders);
AddButton(actions,"Tester Elite",TestElite);AddButton(actions,"Mettre à jour le catalogue",Sync);
AddButton(actions,"Paramètres",EditSettings);AddButton(actions,"Mise à jour",()=>CheckUpdate(true));AddButton(actions,"Activation",ShowActivation);
AddButton(actions,"Dossier CSV",()=>{Directory.CreateDirectory(Settings.SessionsDirectory);Process.Start(new ProcessStartInfo(Settings.SessionsDirectory){UseShellExecute=true});return Task.CompletedTask;});
AddButton(actions,"Exporter CSV",Export);
panel.Controls.Add(actions);
var cardGrid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};cardGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));cardGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
// The margins leave an 8-pixel gap on the inner side of each card: the right side of card 0 and
// the left side of card 1.
for(int i=0;i<2;i++){cards[i].Dock=DockStyle.Fill;cards[i].BackColor=Color.FromArgb(29,32,38);cards[i].Padding=new Padding(16);cards[i].Margin=new Padding(i==0?0:8,0,i==0?8:0,0);cards[i].Font=new Font("Segoe UI",10);cardGrid.Controls.Add(cards[i]);}panel.Controls.Add(cardGrid);
var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65F));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35F));catalog.Dock=license.Dock=DockStyle.Fill;catalog.TextAlign=license.TextAlign=ContentAlignment.MiddleLeft;catalog.ForeColor=license.ForeColor=gold;footer.Controls.Add(catalog);footer.Controls.Add(license);panel.Controls.Add(footer);
grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.BackgroundColor=BackColor;grid.BorderStyle=BorderStyle.None;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
// Column order here must match the SetValues order in UpdatePassing; the chip-number column gets a
// wider fill weight of 140.
grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(35,38,44),ForeColor=gold,Padding=new Padding(0,8,0,8),Font=Font};grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(23,26,31),ForeColor=ForeColor,Font=Font,SelectionBackColor=Color.FromArgb(57,62,72),SelectionForeColor=ForeColor};grid.RowTemplate.Height=32;grid.ColumnHeadersHeight=44;foreach(var name in new[]{"Heure","Numéro de puce","Premier lecteur","RSSI","Statut Elite"})grid.Columns.Add(name,name);grid.Columns[1].FillWeight=140;panel.Controls.Add(grid);
journal.Dock=DockStyle.Fill;journal.Multiline=true;journal.ReadOnly=true;journal.ScrollBars=ScrollBars.Vertical;journal.BackColor=Color.FromArgb(12,14,17);journal.ForeColor=Color.Silver;journal.BorderStyle=BorderStyle.None;journal.Margin=new Padding(0,12,0,0);panel.Controls.Add(journal);
// Only these three statuses beep, and manual passings use their own frequency. The beep request
// runs on the raising thread, while the grid update is sent to the UI thread.
race.Changed+=p=>{if(p.Status is "EN FILE" or "PUCE NON RÉPERTORIÉE" or "MANUEL EN FILE")beeper.Request(settings.AudioBeepEnabled,p.Reading.Hardware=="MANUAL"?settings.ManualBeepFrequency:settings.AudioBeepFrequency,settings.AudioBeepDurationMilliseconds,settings.AudioBeepVolumePercent);Ui(()=>UpdatePassing(p));};
// When a race starts, authorizations are pinned to the hardware IDs of the readers connected at
// that moment, or to none, and the grid is cleared. A STOP log line also records the CSV path.
race.StateChanged+=s=>{if(s=="COURSE ACTIVE"){race.PinAuthorizations(readers?.Snapshot().Select(r=>r.Hardware)??[]);Ui(()=>grid.Rows.Clear());}Log(s+(s=="STOP"?$" — CSV : {race.CsvPath}":""));Ui(()=>state.Text=StateAndVersion(s));};
timer.Tick+=(_,_)=>RefreshHealth();timer.Start();tray.Icon=Icon;tray.Text="PELDEVIK RFID Collector";tray.Visible=true;
tray.DoubleClick+=(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();};tray.ContextMenuStrip=new ContextMenuStrip();tray.ContextMenuStrip.Items.Add("Ouvrir",null,(_,_)=>{Show();WindowState=FormWindowState.Normal;});tray.ContextMenuStrip.Items.Add("Quitter",null,(_,_)=>Close());
// Minimizing hides the window so it lives only in the tray. In preview mode the Shown handler does
// nothing, so no listeners, trust loading or network checks run.
Resize+=(_,_)=>{if(WindowState==FormWindowState.Minimized)Hide();};Shown+=async(_,_)=>{if(preview)return;trust.Load(Log);RefreshHealth();
// A failure to start the decoder listener is logged, not thrown, so the manual trigger, sync and
// checks still start.
try{decoder=new(settings,race,Log);Log($"Elite : écoute {settings.ListenPort} → {settings.EliteIp}:{settings.ElitePort} / {settings.Loop}");}catch(Exception e){Log("ERREUR écoute Elite : "+e.Message);}
// markerPath[..^7] strips the seven characters of ".active", leaving the CSV path of a session
// that did not reach STOP. The periodic sync is not awaited; its task is kept so closing can wait
// for it.
manualTrigger=new(settings,race,Log);Directory.CreateDirectory(Settings.SessionsDirectory);foreach(var markerPath in Directory.GetFiles(Settings.SessionsDirectory,"*.active"))Log("SESSION INTERROMPUE : CSV conservé, aucun renvoi automatique — "+markerPath[..^7]);syncTask=PeriodicSync();await CheckClock();await CheckUpdate();};
// Preview forms never hook the closing teardown.
if(!preview)FormClosing+=OnClosing;RefreshHealth();
}
/// <summary>
/// The button stays disabled while its action runs, so it cannot be started twice. Any exception is
/// logged and shown. The IsDisposed check covers a form that closed during the await.
/// </summary>
private void AddButton(FlowLayoutPanel panel,string text,Func<Task> action){var b=new Button{Text=text,AutoSize=true,Height=36};b.FlatStyle=FlatStyle.Flat;b.BackColor=Color.FromArgb(34,36,41);b.ForeColor=gold;b.FlatAppearance.BorderColor=Color.FromArgb(83,74,52);b.Margin=new Padding(0,0,8,0);b.Padding=new Padding(8,4,8,4);b.Click+=async(_,_)=>{b.Enabled=false;try{await action();}catch(Exception e){Log("ERREUR : "+e.Message);MessageBox.Show(this,e.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{if(!b.IsDisposed)b.Enabled=true;}};panel.Controls.Add(b);}
/// <summary>
/// Calls made before the handle exists or after disposal are dropped. BeginInvoke queues the action
/// without waiting, so callers on other threads go on at once.
/// </summary>
private void Ui(Action action){if(IsDisposed||!IsHandleCreated)return;if(InvokeRequired)BeginInvoke(action);else action();}
/// <summary>
/// Rows are keyed by passing Sequence in Tag, so a later event for the same passing updates its row
/// in place, for example a queued passing turning green when sent. The lookup is a linear scan over
/// at most 1000 rows; past that the oldest is removed. A number of 42 shows as "000042". "AUTORISÉ"
/// also matches "NON AUTORISÉ", which turns those rows salmon.
/// </summary>
private void UpdatePassing(Passing p){var row=grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Equals(r.Tag,p.Sequence));if(row is null){int i=grid.Rows.Add();row=grid.Rows[i];row.Tag=p.Sequence;}row.SetValues(Protocol.Time(p.Reading.Time),p.Number?.ToString("000000")??"—",p.Reading.Reader,p.Reading.Rssi,p.Status);row.DefaultCellStyle.ForeColor=p.Status.Contains("ERREUR")||p.Status.Contains("AUTORISÉ")?Color.Salmon:p.Number is null?Color.Orange:p.Sent?Color.LightGreen:Color.WhiteSmoke;if(grid.Rows.Count>1000)grid.Rows.RemoveAt(0);if(grid.Rows.Count>0){int last=grid.Rows.Count-1;grid.CurrentCell=grid.Rows[last].Cells[0];grid.FirstDisplayedScrollingRowIndex=last;}}
private void RefreshHealth(){
// Null until readers are connected, in which case each card falls back to its settings-based text.
var snapshots=readers?.Snapshot();
// Snapshot entry i is paired with settings reader i.
for(int i=0;i<2;i++){var c=settings.Readers[i];var s=snapshots?[i];
// An empty hardware ID means the reader has not identified itself yet, so its authorization is not
// checked.
cards[i].Text=$"LECTEUR RFID UNO {i+1}  ·  {c.Name}     {s?.State ?? (c.Enabled?"DÉCONNECTÉ":"DÉSACTIVÉ")}\n{c.Ip}:{c.Port}   ·   {(s is null||s.Hardware==""?"VALIDATION REQUISE":trust.Authorized(s.Hardware)?"AUTORISÉ":"NON AUTORISÉ")}\n{s?.Model ?? "—"} / {s?.Firmware ?? "—"}  ·  RF {s?.PowerDbm?.ToString()??"—"} dBm  ·  Région {RadioRegions.ShortDescribe(s?.RegionCode)}  ·  {s?.Count??0} lectures  ·  RSSI {s?.Rssi?.ToString()??"—"}\nDernière : {s?.Last?.ToString("HH:mm:ss.fff")??"—"}  ·  ID : {s?.Hardware ?? "—"}";
}
// A loaded catalog with no recorded sync time is shown as offline.
catalog.Text=trust.Catalog is null?"CATALOGUE : synchronisation requise":"CATALOGUE À JOUR  ·  synchro "+(trust.LastSync?.ToString("HH:mm")??"hors ligne");
license.Text=trust.LicenseStatus;
}
/// <summary>
/// Sends the distinct, non-empty hardware IDs of connected readers, or an empty list when none are
/// connected.
/// </summary>
private async Task Sync(){await trust.SyncAsync(readers?.Snapshot().Select(r=>r.Hardware).Where(h=>h.Length>0).Distinct().ToArray()??[],Log,cts.Token);}
/// <summary>
/// Given to Readers as a callback. The sync runs through the UI dispatcher, and only cancellation
/// is caught.
/// </summary>
private void RequestSync(){Ui(async()=>{try{await Sync();}catch(OperationCanceledException){}});}
/// <summary>
/// Syncs at once, then every 15 minutes. Cancelling cts ends the delay and the loop. Only
/// cancellation is caught here.
/// </summary>
private async Task PeriodicSync(){try{while(!cts.IsCancellationRequested){await Sync();await Task.Delay(TimeSpan.FromMinutes(15),cts.Token);}}catch(OperationCanceledException){}}
/// <summary>
/// Sends a probe to the local decoder listener on ListenPort and waits up to 2 seconds for any
/// reply. A timeout throws, and the button handler reports it.
/// </summary>
private async Task TestElite(){using var udp=new UdpClient();using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(2));await udp.SendAsync(new byte[]{0x1b,0x05},new System.Net.IPEndPoint(System.Net.IPAddress.Loopback,settings.ListenPort),timeout.Token);var response=await udp.ReceiveAsync(timeout.Token);Log("Test décodeur UDP local OK : "+Encoding.ASCII.GetString(response.Buffer).Trim()+" — réception dans Elite à vérifier dans Elite V3.");}
/// <summary>
/// Blocked during an active race. Settings are saved only when the dialog returns OK; audio changes
/// take effect at once, while ports and lock time need a restart.
/// </summary>
private Task EditSettings(){if(race.Active)throw new InvalidOperationException("Arrêtez la course avant de modifier les paramètres.");using var form=new SettingsForm(settings,readers,message=>Log("LECTEUR RFID : "+message));if(form.ShowDialog(this)==DialogResult.OK){settings.Save();Log("Paramètres sauvegardés. Les réglages audio sont appliqués immédiatement ; redémarrez le logiciel pour les ports et le lock time.");RefreshHealth();}return Task.CompletedTask;}
/// <summary>
/// The activation code is Base64 of JSON holding the installation ID, this installation's public
/// key and the identity of each reader that has reported a hardware ID. At least one such reader is
/// required.
/// </summary>
private Task ShowActivation(){var hw=readers?.Snapshot().Where(r=>!string.IsNullOrEmpty(r.Hardware)).ToArray()??[];if(hw.Length==0)throw new InvalidOperationException("Connectez votre lecteur avant de créer le code d'activation.");var identity=new InstallationIdentity(Settings.DataDirectory);string code=Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new{installation=settings.InstallationId,publicKey=identity.PublicKey,readers=hw.Select(r=>new{id=r.Hardware,name=r.Name,ip=r.Ip,model=r.Model,firmware=r.Firmware}).ToArray()},TrustStore.Json));using var form=new Form{Text="Activation PELDEVIK",Size=new Size(620,320),StartPosition=FormStartPosition.CenterParent,BackColor=BackColor,ForeColor=ForeColor,Font=Font};var text=new Label{Dock=DockStyle.Top,Height=90,Text="Transmettez ce code à votre administrateur PELDEVIK.\nUne seule autorisation par lecteur, valable sur tous les PC.\nAprès autorisation, cliquez sur Mettre à jour le catalogue.",Padding=new Padding(16)};var box=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,Text=code,ScrollBars=ScrollBars.Vertical};var copy=new Button{Dock=DockStyle.Bottom,Height=45,Text="Copier le code d'activation"};copy.Click+=(_,_)=>{Clipboard.SetText(code);copy.Text="Code copié";};form.Controls.Add(box);form.Controls.Add(copy);form.Controls.Add(text);form.ShowDialog(this);return Task.CompletedTask;}
/// <summary>
/// Standard output is read to the end before waiting for exit, so a full output pipe cannot stall
/// the process. A non-zero exit, a local CMOS source or one specific error code counts as
/// unconfirmed sync. Otherwise the first line starting with "Source" is logged.
/// </summary>
private async Task CheckClock(){try{var check=new ProcessStartInfo("w32tm","/query /status /verbose"){CreateNoWindow=true,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true};using var process=Process.Start(check)!;var result=await process.StandardOutput.ReadToEndAsync();await process.WaitForExitAsync(cts.Token);if(process.ExitCode!=0||result.Contains("Local CMOS",StringComparison.OrdinalIgnoreCase)||result.Contains("0x80070426")){Log("HORLOGE : synchronisation Windows non confirmée. Vérifiez l'heure du PC avant la course.");return;}Log("Horloge Windows : "+result.Replace("\r","").Split('\n').FirstOrDefault(l=>l.StartsWith("Source",StringComparison.OrdinalIgnoreCase)));}catch(Exception e){Log("Horloge : vérification indisponible. "+e.Message);}}
/// <summary>
/// A relative installer path is resolved against the service base address, and a missing one falls
/// back to the download page. announceCurrent is true only for the button: it adds the "up to date"
/// and failure dialogs. Automatic checks only log.
/// </summary>
private async Task CheckUpdate(bool announceCurrent=false){try{using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(5)};using var response=JsonDocument.Parse(await http.GetStringAsync("https://tracking.timing-vendor.example/remote-timing/api/collector/release",cts.Token));var root=response.RootElement;if(!Version.TryParse(root.GetProperty("version").GetString(),out var latest))throw new InvalidDataException("Version publiée invalide.");if(latest>CurrentVersion){string? installer=root.TryGetProperty("installer",out var path)?path.GetString():null;string url=string.IsNullOrWhiteSpace(installer)?"https://www.timing-vendor.example/rfid-collector/":new Uri(new Uri("https://tracking.timing-vendor.example/remote-timing/"),installer).AbsoluteUri;Log($"Mise à jour disponible : {CurrentVersionText} → {latest}.");if(!updatePromptShown){updatePromptShown=true;if(MessageBox.Show(this,$"Une nouvelle version de RFID Collector est disponible.\n\nVersion installée : {CurrentVersionText}\nNouvelle version : {latest}\n\nTélécharger la mise à jour maintenant ?","Mise à jour RFID Collector",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}}else if(announceCurrent)MessageBox.Show(this,"RFID Collector "+CurrentVersionText+" est à jour.","Mise à jour RFID Collector",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception e){Log("Vérification des mises à jour indisponible ; utilisation locale maintenue. "+e.Message);if(announceCurrent)MessageBox.Show(this,"Impossible de vérifier les mises à jour. Vérifiez la connexion Internet puis réessayez.","Mise à jour RFID Collector",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// Undefined Version parts read as -1, so they are clamped to 0; an assembly version 1.2 becomes
/// 1.2.0.
/// </summary>
private static Version GetCurrentVersion(){var v=Assembly.GetExecutingAssembly().GetName().Version??new(0,0,0);return new(Math.Max(0,v.Major),Math.Max(0,v.Minor),Math.Max(0,v.Build));}
private static string StateAndVersion(string value)=>value+"\nVERSION "+CurrentVersionText;
/// <summary>
/// The lock covers only file writes from concurrent callers. Above 2,000,000 bytes the log rotates:
/// .4→.5 down to .1→.2, then the live file becomes .1, keeping five old files. IO errors are
/// ignored so logging never throws.
/// </summary>
private void Log(string message){string line=$"{DateTime.Now:HH:mm:ss}  {message}";lock(logLock)try{Directory.CreateDirectory(Settings.DataDirectory);string file=Path.Combine(Settings.DataDirectory,"collector.log");if(File.Exists(file)&&new FileInfo(file).Length>2_000_000){for(int i=4;i>=1;i--)if(File.Exists(file+"."+i))File.Move(file+"."+i,file+"."+(i+1),true);File.Move(file,file+".1",true);}File.AppendAllText(file,line+Environment.NewLine);}catch(IOException){}
// Past 50,000 characters the journal keeps only its last 20,000, then appends the line.
Ui(()=>{if(journal.TextLength>50000)journal.Text=journal.Text[^20000..];journal.AppendText(line+Environment.NewLine);});}
/// <summary>
/// Closing is done in two passes: the first cancels the close, tears down and sets closing, then
/// re-enables the form (Mono ignores Close() on a disabled form) and calls Close() again, which
/// returns early and lets the form close. Declining the prompt leaves
/// e.Cancel set, so the window stays open. cts is cancelled before syncTask is awaited so
/// PeriodicSync can leave its delay.
/// </summary>
private async void OnClosing(object? sender,FormClosingEventArgs e){if(closing)return;e.Cancel=true;if(race.Active&&MessageBox.Show(this,"Une course est active. Quitter arrêtera la collecte. Continuer ?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;closing=true;Enabled=false;timer.Stop();settings.Save();cts.Cancel();if(readers is not null)await readers.DisposeAsync();if(manualTrigger is not null)await manualTrigger.DisposeAsync();if(decoder is not null)await decoder.DisposeAsync();if(syncTask is not null)await syncTask;race.Dispose();beeper.Dispose();trust.Dispose();tray.Visible=false;tray.Dispose();timer.Dispose();cts.Dispose();Enabled=true;Close();}
/// <summary>
/// Does nothing if readers are already connected. Settings are saved first so Readers gets the
/// values currently on disk. RequestSync lets a reader trigger a catalog sync.
/// </summary>
private async Task ConnectReaders(){if(readers is not null)return;settings.Save();readers=new(settings,race,Log,null,null,RequestSync);await Task.CompletedTask;}
/// <summary>
/// The field is cleared before disposal, so health refreshes and syncs during the await see no
/// readers.
/// </summary>
private async Task DisconnectReaders(){var available=readers;if(available is null)return;readers=null;await available.DisposeAsync();Log("Lecteurs déconnectés.");}
/// <summary>
/// Needs a stopped session with a CSV. Choosing the CSV's own path skips the copy rather than
/// copying the file onto itself.
/// </summary>
private Task Export(){if(race.Active||race.CsvPath is null)throw new InvalidOperationException("Terminez une session avec STOP avant l'export.");using var dialog=new SaveFileDialog{Filter="Fichier CSV|*.csv",FileName=Path.GetFileName(race.CsvPath)};if(dialog.ShowDialog(this)==DialogResult.OK&&Path.GetFullPath(dialog.FileName)!=Path.GetFullPath(race.CsvPath))File.Copy(race.CsvPath,dialog.FileName,true);return Task.CompletedTask;}
}
