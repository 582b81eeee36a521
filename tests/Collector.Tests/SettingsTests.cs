/*
 * Checks that values written by Save come back unchanged from Load, including the generated
 * installation id, and that Validate throws ArgumentException on rejected values. Two readers may
 * share an address only while one of them is disabled.
 */
namespace Peldevik.Collector.Tests;

public class SettingsTests
{
    [Fact]
    public void SaveThenLoadKeepsValuesAndValidateRefusesBadOnes()
    {
        using var data = new DataHome();
        var saved = new Settings { Loop = "B07", ListenPort = 2100 };
        saved.Readers[1].Enabled = false;
        saved.Save();
        var loaded = Settings.Load();
        Assert.Equal(("B07", 2100, false, saved.InstallationId), (loaded.Loop, loaded.ListenPort, loaded.Readers[1].Enabled, loaded.InstallationId));

        loaded.Readers[1].Ip = loaded.Readers[0].Ip;
        loaded.Validate(); // a disabled reader may share the address
        loaded.Readers[1].Enabled = true;
        Assert.Contains("même IP", Assert.Throws<ArgumentException>(loaded.Validate).Message);
        Assert.Throws<ArgumentException>(new Settings { Loop = "B00" }.Validate);
        Assert.Throws<ArgumentException>(new Settings { ElitePort = 2030 }.Validate);
    }
}
