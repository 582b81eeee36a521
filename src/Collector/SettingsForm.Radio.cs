/*
 * Reads and changes each reader's RF power, radio region and reception mode from the settings
 * dialog, with one handler per button. Every handler follows the same path. It refuses with a
 * message box when the dialog was opened without readers, shows a silver progress text, and awaits
 * the matching Readers call with the dialog's closing token. It then refreshes the combo box and a
 * status label coloured green, gold or salmon. Cancellation from closing the dialog is swallowed
 * so no status is written, and any other failure puts its message in the status label.
 */
namespace Peldevik.Collector;

internal sealed partial class SettingsForm
{
    /// <summary>
    /// Handles the power Relire button and is also the first step of the automatic read when the
    /// dialog is shown; index is 0 or 1 and selects the reader, its status label and its combo box
    /// together.
    /// </summary>
    private async Task ReadPowerAsync(int index)
    {
        // The readers field is fixed at construction, so the message asks the user to reopen the
        // dialog rather than retrying here.
        if (readers == null) { MessageBox.Show(this, "Connectez d'abord les lecteurs, puis rouvrez Paramètres.", "Lecture de la puissance RF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            powerStatus[index].Text = "Lecture…"; powerStatus[index].ForeColor = Color.Silver;
            var actual = await readers.ReadPowerAsync(index, closing.Token);
            // The combo box list is rebuilt before the heading is written, so the selected item
            // matches the value the reader reported.
            CompletePowerRange(index, actual);
            powerStatus[index].Text = PowerHeading(index, "", actual);
            powerStatus[index].ForeColor = Color.LightGreen;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            powerStatus[index].Text = exception.Message; powerStatus[index].ForeColor = Color.Salmon;
        }
    }

    /// <summary>
    /// Sends the power picked in the combo box and shows the value the reader answers with, which
    /// can differ from the request; only that returned value is selected and logged.
    /// </summary>
    private async Task SetPowerAsync(int index)
    {
        if (readers == null) { MessageBox.Show(this, "Connectez d'abord les lecteurs, puis rouvrez Paramètres.", "Modification de la puissance RF", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            // The combo box holds boxed ints, so this pattern fails only when nothing is selected.
            if (power[index].SelectedItem is not int requested)
                throw new InvalidOperationException("Choisissez une puissance RF.");
            powerStatus[index].Text = $"Application de {requested} dBm…"; powerStatus[index].ForeColor = Color.Silver;
            var actual = await readers.SetPowerAsync(index, requested, closing.Token);
            CompletePowerRange(index, actual);
            powerStatus[index].Text = PowerHeading(index, "", actual);
            powerStatus[index].ForeColor = Color.LightGreen;
            // Logging is optional, and the name comes from the saved settings, not from the Nom
            // field being edited.
            log?.Invoke($"{settings.Readers[index].Name} confirmé à {actual} dBm.");
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            powerStatus[index].Text = exception.Message; powerStatus[index].ForeColor = Color.Salmon;
        }
    }

    /// <summary>
    /// Builds the status text for a power value, appending the range and the format only when the
    /// reader's snapshot provides them; with an empty prefix, actual 20 and bounds 0 and 33 the
    /// result is " : 20 dBm · plage 0–33 dBm".
    /// </summary>
    private string PowerHeading(int index, string prefix, int actual)
    {
        var snapshot = readers?.Snapshot()[index];
        // The range appears only when both bounds are present; one missing bound drops the whole
        // range part.
        var range = snapshot?.PowerMinimumDbm is int minimum && snapshot.PowerMaximumDbm is int maximum
            ? $" · plage {minimum}–{maximum} dBm" : string.Empty;
        var format = string.IsNullOrWhiteSpace(snapshot?.PowerFormat) ? string.Empty : " · " + snapshot.PowerFormat;
        return $"{prefix} : {actual} dBm{range}{format}";
    }

    /// <summary>
    /// Replaces the power choices with every whole dBm from the reported minimum to the reported
    /// maximum, clamped to 0–33 and then widened to include the actual value, then selects that
    /// value and enables the box.
    /// </summary>
    private void CompletePowerRange(int index, int actual)
    {
        var snapshot = readers?.Snapshot()[index];
        // Missing bounds default to 0 and 33, and the maximum is never below the clamped minimum,
        // so the list has at least one item; bounds 5 and 30 with actual 33 give 5–33, which is 29
        // items.
        var minimum = Math.Clamp(snapshot?.PowerMinimumDbm ?? 0, 0, 33);
        var maximum = Math.Clamp(snapshot?.PowerMaximumDbm ?? 33, minimum, 33);
        // Widening after clamping keeps an out-of-range reported value selectable; actual -2 with
        // bounds 0–33 gives -2–33.
        minimum = Math.Min(minimum, actual);
        maximum = Math.Max(maximum, actual);
        power[index].BeginUpdate(); power[index].Items.Clear();
        // Values are boxed ints so that the SelectedItem assignment below and the is int test in
        // SetPowerAsync compare equal.
        power[index].Items.AddRange(Enumerable.Range(minimum, maximum - minimum + 1).Select(value => (object)value).ToArray());
        power[index].EndUpdate(); power[index].SelectedItem = actual; power[index].Enabled = true;
    }

    /// <summary>
    /// Reads the region code, selects it in the combo box (adding an entry if the code is unknown)
    /// and describes it; green marks Europe and gold marks any other region.
    /// </summary>
    private async Task ReadRegionAsync(int index)
    {
        if (readers == null) { MessageBox.Show(this, "Connectez d'abord les lecteurs, puis rouvrez Paramètres.", "Lecture de la région radio", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try { regionStatus[index].Text = "Lecture…"; regionStatus[index].ForeColor = Color.Silver; var value = await readers.ReadRegionAsync(index, closing.Token); SelectRegion(index, value); regionStatus[index].Text = RadioRegions.Describe(value); regionStatus[index].ForeColor = value == RadioRegions.Europe ? Color.LightGreen : Color.Gold; }
        catch (OperationCanceledException) { } catch (Exception ex) when (ex is not OperationCanceledException) { regionStatus[index].Text = ex.Message; regionStatus[index].ForeColor = Color.Salmon; }
    }

    /// <summary>
    /// Applies the selected region after two checks and a confirmation whose default button is No,
    /// then shows and logs the code the reader reports back.
    /// </summary>
    private async Task SetRegionAsync(int index)
    {
        if (readers == null) { MessageBox.Show(this, "Connectez d'abord les lecteurs, puis rouvrez Paramètres.", "Modification de la région radio", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            if (region[index].SelectedItem is not RadioRegionOption selected)
                throw new InvalidOperationException("Choisissez une région radio reconnue.");
            // Entries that SelectRegion adds for unknown codes can be selected, but they are
            // refused here.
            if (!RadioRegions.IsKnown(selected.Code))
                throw new InvalidOperationException("Cette valeur inconnue peut seulement être consultée.");
            var answer = MessageBox.Show(this, $"Appliquer {selected.Label} au lecteur {settings.Readers[index].Name} ?\n\nChoisissez uniquement la région correspondant au pays d'utilisation.", "Confirmer la région radio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            // X2 writes the code as two uppercase hex digits.
            regionStatus[index].Text = $"Application de 0x{selected.Code:X2}…"; regionStatus[index].ForeColor = Color.Silver;
            // The returned code, not the requested one, is selected, so the box reflects what the
            // reader reports.
            var actual = await readers.SetRegionAsync(index, selected.Code, closing.Token); SelectRegion(index, actual);
            regionStatus[index].Text = "Confirmée : " + RadioRegions.Describe(actual); regionStatus[index].ForeColor = actual == RadioRegions.Europe ? Color.LightGreen : Color.Gold;
            log?.Invoke(settings.Readers[index].Name + " : région " + RadioRegions.Describe(actual) + ".");
        }
        catch (OperationCanceledException) { } catch (Exception ex) when (ex is not OperationCanceledException) { regionStatus[index].Text = ex.Message; regionStatus[index].ForeColor = Color.Salmon; }
    }

    /// <summary>
    /// Reads the reception mode and appends any detail text held in the reader snapshot; green
    /// means the high sensitivity value and gold means any other.
    /// </summary>
    private async Task ReadModulationAsync(int index)
    {
        if (readers == null) { MessageBox.Show(this, "Connectez d'abord les lecteurs, puis rouvrez Paramètres.", "Lecture du mode de réception", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            modulationStatus[index].Text = "Lecture…"; modulationStatus[index].ForeColor = Color.Silver;
            var value = await readers.ReadModulationAsync(index, closing.Token);
            // Taken after the await returns, so the details come from the snapshot as it stands
            // after the read.
            var details = readers.Snapshot()[index].ModulationDetails;
            modulationStatus[index].Text = $"{RadioModulation.Describe(value)} (0x{value:X2})" + (string.IsNullOrWhiteSpace(details) ? "" : " · " + details);
            modulationStatus[index].ForeColor = value == RadioModulation.HighSensitivity ? Color.LightGreen : Color.Gold;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            modulationStatus[index].Text = exception.Message; modulationStatus[index].ForeColor = Color.Salmon;
        }
    }

    /// <summary>
    /// Writes only the high sensitivity mode; the question is asked before the try block, so
    /// declining leaves the status label untouched.
    /// </summary>
    private async Task ApplyHighSensitivityAsync(int index)
    {
        if (readers == null) { MessageBox.Show(this, "Connectez d'abord les lecteurs, puis rouvrez Paramètres.", "Mode haute sensibilité", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var answer = MessageBox.Show(this, "Restaurer le profil Haute sensibilité sur " + settings.Readers[index].Name + " ?\n\nLa région radio et la puissance ne seront pas modifiées.", "Confirmer le mode de réception", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        try
        {
            modulationStatus[index].Text = "Application…"; modulationStatus[index].ForeColor = Color.Silver;
            var actual = await readers.SetModulationAsync(index, RadioModulation.HighSensitivity, closing.Token);
            var details = readers.Snapshot()[index].ModulationDetails;
            // The reader's answer decides the outcome: any other returned value is reported as not
            // confirmed, in gold, with its hex code in the log.
            var confirmed = actual == RadioModulation.HighSensitivity;
            modulationStatus[index].Text = (confirmed ? "Confirmé : " : "Non confirmé : ") + $"{RadioModulation.Describe(actual)} (0x{actual:X2})" + (string.IsNullOrWhiteSpace(details) ? "" : " · " + details);
            modulationStatus[index].ForeColor = confirmed ? Color.LightGreen : Color.Gold;
            log?.Invoke(settings.Readers[index].Name + (confirmed ? " : mode Haute sensibilité confirmé." : $" : mode Haute sensibilité non confirmé, le lecteur indique 0x{actual:X2}."));
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            modulationStatus[index].Text = exception.Message; modulationStatus[index].ForeColor = Color.Salmon;
        }
    }

    /// <summary>
    /// Selects the entry whose code matches; an unknown code gets a new "Valeur inconnue" entry
    /// once, and later reads of the same code reuse it because the search finds it.
    /// </summary>
    private void SelectRegion(int index, int code)
    {
        var existing = region[index].Items.Cast<RadioRegionOption>().FirstOrDefault(candidate => candidate.Code == code);
        if (existing == null)
        {
            existing = new RadioRegionOption((byte)code, $"Valeur inconnue — 0x{code:X2}");
            region[index].Items.Add(existing);
        }
        region[index].SelectedItem = existing;
    }
}
