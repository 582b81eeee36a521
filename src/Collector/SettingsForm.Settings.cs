/*
 * Helpers that fill the settings panel: one adds a label and a text box as a pair and records the
 * box under a key, and the other rebuilds the manual trigger port list while keeping the current
 * or saved choice.
 */
using System.IO.Ports;

namespace Peldevik.Collector;

internal sealed partial class SettingsForm
{
    private void Field(string key, string label, string value)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 0, 8) });
        var field = new TextBox { Text = value, Dock = DockStyle.Top };
        fields[key] = field; panel.Controls.Add(field);
    }

    private void RefreshManualPorts()
    {
        var selected = manualPort.SelectedItem?.ToString() ?? settings.ManualTriggerPort.Trim().ToUpperInvariant();
        // Sorted by COM number; names that are not COM followed by a number go last.
        var ports = SerialPort.GetPortNames().Select(p => p.ToUpperInvariant())
            .OrderBy(PortNumber).ToList();
        ports.Insert(0, "AUTO");
        // A saved port that is not plugged in is appended so it stays selectable, and First below
        // then finds a match.
        if (!ports.Contains(selected, StringComparer.OrdinalIgnoreCase)) ports.Add(selected);
        manualPort.BeginUpdate(); manualPort.Items.Clear(); manualPort.Items.AddRange(ports.Cast<object>().ToArray()); manualPort.EndUpdate();
        manualPort.SelectedItem = ports.First(p => p.Equals(selected, StringComparison.OrdinalIgnoreCase));
    }
}
