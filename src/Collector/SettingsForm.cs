/*
 * Builds the settings dialog for two readers, the timing software link, the beep and the USB
 * manual trigger, and saves the edited values. Text fields are registered by key through Field and
 * read back only when Enregistrer is clicked. That handler parses them into a new Settings,
 * validates it, copies it into the shared settings object, saves and closes with OK. Each reader
 * row wires its buttons to the radio handlers. When readers are supplied, showing the dialog reads
 * every enabled reader in turn, and closing it cancels the token those handlers pass on.
 */
using System.IO.Ports;

namespace Peldevik.Collector;

internal sealed partial class SettingsForm : Form
{
    /// <summary>
    /// Cancelled when the dialog closes so pending reader calls stop; disposed with the form.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly Settings settings;
    /// <summary>
    /// Null when the dialog is opened without connected readers; each radio handler then only shows
    /// a message.
    /// </summary>
    private readonly Readers? readers;
    /// <summary>
    /// Optional sink for confirmation messages after a change is applied.
    /// </summary>
    private readonly Action<string>? log;
    private readonly TableLayoutPanel panel;
    /// <summary>
    /// Text boxes keyed n0, i0 and p0 (and n1, i1, p1) for reader name, address and port, and by
    /// name for the other fields; the Save handler reads them all back by the same keys.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields;
    private readonly ComboBox manualPort;
    /// <summary>
    /// The per-reader arrays all have two slots, indexed by reader and shared with the radio
    /// handlers.
    /// </summary>
    private readonly CheckBox[] enabled;
    private readonly CheckBox audioEnabled;
    private readonly CheckBox manualEnabled;
    private readonly Label[] powerStatus;
    private readonly ComboBox[] power;
    private readonly Label[] regionStatus;
    private readonly ComboBox[] region;
    private readonly Label[] modulationStatus;

    /// <summary>
    /// settings must hold at least two readers, since entries 0 and 1 are read while building the
    /// rows.
    /// </summary>
    public SettingsForm(Settings settings, Readers? readers = null, Action<string>? log = null)
    {
        this.settings = settings; this.readers = readers; this.log = log;
        Text = "Paramètres — PELDEVIK";
        Size = new Size(980, 940); MinimumSize = new Size(900, 760);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10f);
        BackColor = Color.FromArgb(24, 26, 31); ForeColor = Color.WhiteSmoke;

        // Scrolling content on top and a fixed 66 pixel footer for the save button below.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0) };
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        Controls.Add(root);

        // Two columns, so each label and the control added after it land on the same row.
        panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(24, 20, 24, 10) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        root.Controls.Add(panel, 0, 0);
        var footer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(20, 10, 24, 10), BackColor = Color.FromArgb(19, 21, 25) };
        root.Controls.Add(footer, 0, 1);

        fields = new Dictionary<string, TextBox>();
        enabled = new CheckBox[2]; power = new ComboBox[2]; powerStatus = new Label[2];
        region = new ComboBox[2]; regionStatus = new Label[2]; modulationStatus = new Label[2];
        for (var i = 0; i < enabled.Length; i++)
        {
            // Copied per iteration so each button handler keeps its own reader index; capturing
            // the for-loop variable would give every handler its final value, 2.
            var readerIndex = i;
            panel.Controls.Add(new Label { Text = $"LECTEUR UNO {i + 1}", AutoSize = true });
            enabled[i] = new CheckBox { Text = "Activé", Checked = settings.Readers[i].Enabled };
            panel.Controls.Add(enabled[i]);
            Field($"n{i}", "Nom", settings.Readers[i].Name);
            Field($"i{i}", "IPv4", settings.Readers[i].Ip);
            Field($"p{i}", "Port TCP", settings.Readers[i].Port.ToString());
            panel.Controls.Add(new Label { Text = "Puissance RF (dBm)", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
            var powerLine = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
            power[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 72, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
            // Placeholder list of 0–33 dBm with 20 selected, replaced by the reader's range on the
            // first read or write.
            power[i].Items.AddRange(Enumerable.Range(0, 34).Select(value => (object)value).ToArray()); power[i].SelectedItem = 20;
            var readPower = Button("Relire", Color.FromArgb(49, 97, 146));
            var applyPower = Button("Appliquer", Color.FromArgb(216, 177, 91), Color.FromArgb(20, 20, 20));
            powerStatus[i] = new Label { Text = readers == null ? "Connectez les lecteurs pour lire ou modifier." : "Lecture en attente", AutoSize = true, ForeColor = Color.Silver, Margin = new Padding(8, 7, 0, 0) };
            powerLine.Controls.Add(power[i]); powerLine.Controls.Add(readPower); powerLine.Controls.Add(applyPower); powerLine.Controls.Add(powerStatus[i]);
            panel.Controls.Add(powerLine);
            // Each radio method catches failures inside its own try block and reports them in its
            // status label.
            readPower.Click += async (_, _) => await ReadPowerAsync(readerIndex);
            applyPower.Click += async (_, _) => await SetPowerAsync(readerIndex);
            panel.Controls.Add(new Label { Text = "Région radio", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
            var regionLine = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
            region[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 275 };
            region[i].Items.AddRange(RadioRegions.Known.Cast<object>().ToArray());
            // Europe is preselected; First throws if the known list has no Europe entry.
            region[i].SelectedItem = RadioRegions.Known.First(item => item.Code == RadioRegions.Europe);
            var readRegion = Button("Relire", Color.FromArgb(49, 97, 146));
            var applyRegion = Button("Appliquer", Color.FromArgb(216, 177, 91), Color.FromArgb(20, 20, 20));
            regionStatus[i] = new Label { Text = readers == null ? "Connectez les lecteurs pour lire ou modifier." : "Lecture en attente", AutoSize = true, ForeColor = Color.Silver, Margin = new Padding(8, 7, 0, 0) };
            regionLine.Controls.Add(region[i]); regionLine.Controls.Add(readRegion); regionLine.Controls.Add(applyRegion); regionLine.Controls.Add(regionStatus[i]);
            panel.Controls.Add(regionLine);
            readRegion.Click += async (_, _) => await ReadRegionAsync(readerIndex);
            applyRegion.Click += async (_, _) => await SetRegionAsync(readerIndex);
            panel.Controls.Add(new Label { Text = "Mode de réception", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
            var modulationLine = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0) };
            var readModulation = Button("Relire", Color.FromArgb(49, 97, 146));
            var applyModulation = Button("Restaurer haute sensibilité", Color.FromArgb(216, 177, 91), Color.FromArgb(20, 20, 20));
            modulationStatus[i] = new Label { Text = readers == null ? "Connectez les lecteurs pour lire ou modifier." : "Lecture en attente", AutoSize = true, ForeColor = Color.Silver, Margin = new Padding(8, 7, 0, 0) };
            modulationLine.Controls.Add(readModulation); modulationLine.Controls.Add(applyModulation); modulationLine.Controls.Add(modulationStatus[i]);
            panel.Controls.Add(modulationLine);
            readModulation.Click += async (_, _) => await ReadModulationAsync(readerIndex);
            applyModulation.Click += async (_, _) => await ApplyHighSensitivityAsync(readerIndex);
        }

        panel.Controls.Add(new Label { Text = "LOGICIEL CHRONOMÉTRAGE", AutoSize = true, Margin = new Padding(0, 22, 0, 12) });
        // Section headings span both columns; Controls[^1] is the heading just added.
        panel.SetColumnSpan(panel.Controls[^1], 2);
        Field("elite", "Adresse", settings.EliteIp); Field("listen", "Port distant Elite / écoute", settings.ListenPort.ToString());
        Field("dest", "Port local Elite / destination", settings.ElitePort.ToString()); Field("loop", "Boucle STA, BOX, B01…B99", settings.Loop);
        Field("lock", "Lock time (millisecondes)", settings.LockMilliseconds.ToString());
        panel.Controls.Add(new Label { Text = "SIGNAL SONORE", AutoSize = true, Margin = new Padding(0, 22, 0, 12) });
        panel.SetColumnSpan(panel.Controls[^1], 2);
        panel.Controls.Add(new Label { Text = "Bip après réception", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
        audioEnabled = new CheckBox { Text = "Activé", Checked = settings.AudioBeepEnabled, AutoSize = true }; panel.Controls.Add(audioEnabled);
        Field("beepFrequency", "Fréquence (Hz)", settings.AudioBeepFrequency.ToString());
        Field("manualBeepFrequency", "Fréquence MAN (Hz)", settings.ManualBeepFrequency.ToString());
        Field("beepDuration", "Durée (millisecondes)", settings.AudioBeepDurationMilliseconds.ToString());
        Field("beepVolume", "Volume du bip (%)", settings.AudioBeepVolumePercent.ToString());
        panel.Controls.Add(new Label { Text = "Sortie audio", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
        var test = new Button { Text = "Tester le bip", AutoSize = true }; panel.Controls.Add(test);
        test.Click += (_, _) =>
        {
            // Plays from the text currently typed, not from the saved values, so a sound can be
            // tried before saving; a parse error or playback failure shows in a warning box.
            try { AudioBeeper.PlayOnce(int.Parse(fields["beepFrequency"].Text), int.Parse(fields["beepDuration"].Text), int.Parse(fields["beepVolume"].Text)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Test audio impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        panel.Controls.Add(new Label { Text = "Sortie audio MAN", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
        var manualTest = new Button { Text = "Tester le bip MAN", AutoSize = true };
        panel.Controls.Add(manualTest);
        manualTest.Click += (_, _) =>
        {
            // Uses the MAN frequency but the same duration and volume fields as the normal beep.
            try { AudioBeeper.PlayOnce(int.Parse(fields["manualBeepFrequency"].Text), int.Parse(fields["beepDuration"].Text), int.Parse(fields["beepVolume"].Text)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Test audio MAN impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        panel.Controls.Add(new Label { Text = "CONTACTEUR MANUEL USB", AutoSize = true, Margin = new Padding(0, 22, 0, 12) });
        panel.SetColumnSpan(panel.Controls[^1], 2);
        panel.Controls.Add(new Label { Text = "Réception TRIGGER", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
        manualEnabled = new CheckBox { Text = "Activée", Checked = settings.ManualTriggerEnabled, AutoSize = true }; panel.Controls.Add(manualEnabled);
        panel.Controls.Add(new Label { Text = "Port du contacteur", AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
        var portLine = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0) };
        portLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); portLine.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        manualPort = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        var refreshPorts = new Button { Text = "Actualiser", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
        portLine.Controls.Add(manualPort, 0, 0); portLine.Controls.Add(refreshPorts, 1, 0); panel.Controls.Add(portLine);
        // Must run after manualPort is created; the rebuilt list keeps the saved port selected.
        RefreshManualPorts(); refreshPorts.Click += (_, _) => RefreshManualPorts(); Field("manualBaud", "Vitesse (bauds)", settings.ManualTriggerBaud.ToString());
        var manualHelp = new Label { Text = "Commande attendue : TRIGGER\nPassage Elite envoyé : MAN 000000. AUTO fonctionne lorsqu’un seul contacteur manuel compatible est connecté.", AutoSize = true, ForeColor = Color.Silver, Margin = new Padding(0, 8, 0, 12) };
        panel.Controls.Add(manualHelp); panel.SetColumnSpan(manualHelp, 2);
        panel.Controls.Add(new Label { Text = "Réseau lecteurs : masque 255.255.255.0 / passerelle 10.81.3.1\nIdentifiant installation : " + settings.InstallationId, AutoSize = true });
        panel.SetColumnSpan(panel.Controls[^1], 2);
        var save = new Button { Text = "Enregistrer", Width = 160, Height = 40, BackColor = Color.FromArgb(216, 177, 91), ForeColor = Color.FromArgb(20, 20, 20), FlatStyle = FlatStyle.Flat };
        footer.Controls.Add(save); AcceptButton = save;
        save.Click += (_, _) =>
        {
            try
            {
                // Everything is parsed into a separate Settings first, so a bad number or a failed
                // Validate leaves the shared settings untouched; the installation identifier is
                // carried over because it is not editable here.
                var candidate = new Settings { InstallationId = settings.InstallationId, Readers = Enumerable.Range(0, 2).Select(Reader).ToArray(), EliteIp = fields["elite"].Text.Trim(), ListenPort = int.Parse(fields["listen"].Text), ElitePort = int.Parse(fields["dest"].Text), Loop = fields["loop"].Text.Trim().ToUpperInvariant(), LockMilliseconds = int.Parse(fields["lock"].Text), AudioBeepEnabled = audioEnabled.Checked, AudioBeepFrequency = int.Parse(fields["beepFrequency"].Text), ManualBeepFrequency = int.Parse(fields["manualBeepFrequency"].Text), AudioBeepDurationMilliseconds = int.Parse(fields["beepDuration"].Text), AudioBeepVolumePercent = int.Parse(fields["beepVolume"].Text), ManualTriggerEnabled = manualEnabled.Checked, ManualTriggerPort = manualPort.SelectedItem?.ToString() ?? "AUTO", ManualTriggerBaud = int.Parse(fields["manualBaud"].Text) };
                candidate.Validate();
                // Copied field by field into the existing instance so the code that passed it in
                // sees the new values.
                settings.Readers = candidate.Readers; settings.EliteIp = candidate.EliteIp; settings.ListenPort = candidate.ListenPort; settings.ElitePort = candidate.ElitePort; settings.Loop = candidate.Loop; settings.LockMilliseconds = candidate.LockMilliseconds;
                settings.AudioBeepEnabled = candidate.AudioBeepEnabled; settings.AudioBeepFrequency = candidate.AudioBeepFrequency; settings.ManualBeepFrequency = candidate.ManualBeepFrequency; settings.AudioBeepDurationMilliseconds = candidate.AudioBeepDurationMilliseconds; settings.AudioBeepVolumePercent = candidate.AudioBeepVolumePercent;
                settings.ManualTriggerEnabled = candidate.ManualTriggerEnabled; settings.ManualTriggerPort = candidate.ManualTriggerPort; settings.ManualTriggerBaud = candidate.ManualTriggerBaud;
                // Setting DialogResult closes a modal dialog and tells the caller the values were
                // saved.
                settings.Save(); DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Paramètres invalides"); }
        };
        // Local function called by the Save handler above; it trims name and address and throws on
        // a non-numeric port, which the Save handler reports.
        ReaderConfig Reader(int index) => new()
        {
            Enabled = enabled[index].Checked, Name = fields[$"n{index}"].Text.Trim(), Ip = fields[$"i{index}"].Text.Trim(),
            Port = int.Parse(fields[$"p{index}"].Text)
        };
        if (readers != null)
            Shown += async (_, _) => { for (var i = 0; i < 2; i++) if (settings.Readers[i].Enabled) { await ReadPowerAsync(i); await ReadRegionAsync(i); await ReadModulationAsync(i); } };
        // Cancels any reader call still pending, and each handler then swallows the cancellation.
        FormClosed += (_, _) => closing.Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        // The token source is owned by the form and is released only when disposing is true.
        if (disposing) closing.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sort key for port names: COM12 gives 12, while AUTO or any name without a number after COM
    /// gives int.MaxValue, so it sorts last.
    /// </summary>
    internal static int PortNumber(string value)
        => value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(value.AsSpan(3), out var number)
            ? number : int.MaxValue;

    /// <summary>
    /// Shared flat style for the dialog's buttons; the foreground defaults to white, and turning
    /// off visual styles lets the background colour show.
    /// </summary>
    internal static Button Button(string text, Color background, Color? foreground = null)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = background, ForeColor = foreground ?? Color.White, UseVisualStyleBackColor = false, Margin = new Padding(6, 0, 0, 0), Padding = new Padding(7, 2, 7, 2) };
        button.FlatAppearance.BorderColor = Color.FromArgb(225, 225, 225);
        return button;
    }
}
