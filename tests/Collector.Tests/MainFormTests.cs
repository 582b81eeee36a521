namespace Peldevik.Collector.Tests;

public class MainFormTests
{
    [Fact]
    public void ClosingTheMainWindowEndsApplicationRunAndSavesSettings()
    {
        using var data = new DataHome();
        var settings = Settings.Load();
        var saved = Path.Combine(Settings.DataDirectory, "settings.json");
        File.Delete(saved);
        Exception? failure = null;
        // The window runs as Program runs it: Application.Run on an STA thread; a close is requested once it is shown.
        var ui = new Thread(() =>
        {
            try
            {
                var form = new MainForm(settings, false);
                form.Shown += (_, _) => form.BeginInvoke(new Action(form.Close));
                Application.Run(form);
            }
            catch (Exception e) { failure = e; }
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(30_000), "Application.Run did not return after the close request");
        Assert.Null(failure);
        Assert.True(File.Exists(saved));
    }
}
