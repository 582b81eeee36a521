namespace Peldevik.Collector.Tests;
using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Runs Collector.exe under Mono as its users do, with a home folder of the test's own.
/// </summary>
public class ProgramTests : IDisposable
{
    private readonly string home = Path.Combine(Path.GetTempPath(), "collector-tests", Guid.NewGuid().ToString("N"));

    public ProgramTests() => Directory.CreateDirectory(home);

    public void Dispose() { try { Directory.Delete(home, true); } catch (IOException) { } }

    internal Process Start(params string[] args)
    {
        // The path is quoted so a base directory with spaces stays one argument.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "Collector.exe") + "\" " + string.Join(" ", args))
            { UseShellExecute = false, WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true };
        // HOME and XDG_DATA_HOME point into the test folder, so runs never touch the user's own
        // data. The log path below follows from this.
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        return Process.Start(start)!;
    }

    internal int Run(params string[] args)
    {
        using var process = Start(args);
        // Standard error is read while the process runs, so a full pipe cannot block it before it
        // exits.
        var errors = process.StandardError.ReadToEndAsync();
        // A run that takes over 60 s fails the test rather than hanging it.
        Assert.True(process.WaitForExit(60_000), "Collector.exe " + string.Join(" ", args) + " did not end");
        Console.Error.Write(errors.Result);
        return process.ExitCode;
    }

    private string File(string name) => Path.Combine(home, name);

    [Fact]
    public void InstallationPublicKeyIsTheSameOnEveryRun()
    {
        Assert.Equal(0, Run("--installation-public-key", "a.txt"));
        // Both runs share the same home, so the second must find the key written by the first.
        Assert.Equal(0, Run("--installation-public-key", "b.txt"));
        Assert.Matches("^[0-9A-F]{64}$", System.IO.File.ReadAllText(File("a.txt")));
        Assert.Equal(System.IO.File.ReadAllText(File("a.txt")), System.IO.File.ReadAllText(File("b.txt")));
    }

    [Fact]
    public void PreviewsDrawBothWindows()
    {
        Assert.Equal(0, Run("--preview", "main.png"));
        Assert.Equal(0, Run("--preview-settings", "settings.png"));
        using var main = new Bitmap(File("main.png"));
        using var settings = new Bitmap(File("settings.png"));
        Assert.Equal((1280, 860), (main.Width, main.Height));
        Assert.Equal((980, 940), (settings.Width, settings.Height));
    }

    [Fact]
    public void SyncCacheOfflineWritesItsReportAndIsNotAuthorised()
    {
        // With no catalogue reachable, the run ends with 1 and still writes its report.
        Assert.Equal(1, Run("--sync-cache", "127.0.0.1", "sync.txt"));
        var report = System.IO.File.ReadAllText(File("sync.txt"));
        Assert.Contains("Catalogue hors ligne", report);
        Assert.Contains("Autorisé : False", report);
    }

    [Fact]
    public void ProbeReaderReportsTheStandInModel()
    {
        using (var reader = new UnoReader.UnoReaderServer("127.0.0.1", 49152, TextWriter.Null))
        {
            reader.Start();
            Assert.Equal(0, Run("--probe-reader", "127.0.0.1", "probe.json"));
        }
        var probe = JsonDocument.Parse(System.IO.File.ReadAllText(File("probe.json"))).RootElement;
        Assert.True(probe.GetProperty("Ok").GetBoolean());
        Assert.Equal("UNO-1", probe.GetProperty("Info").GetProperty("Model").GetString());
        Assert.Equal(JsonValueKind.Null, probe.GetProperty("Id").ValueKind);
        Assert.Equal(1, Run("--probe-reader", "127.0.0.1", "refused.json"));
    }

    [Fact]
    public async Task MainWindowStartsAndLogsItsStartUpSteps()
    {
        var log = Path.Combine(home, "data", "PELDEVIK", "RFID Collector", "collector.log");
        using var process = Start();
        var text = "";
        // The start-up steps log in no fixed order (the catalogue sync may finish last), so the test waits for all of them.
        var expected = new[] { "Elite : écoute 2030 → 127.0.0.1:3030 / STA", "Catalogue hors ligne", "CONTACTEUR MANUEL", "Horloge : vérification indisponible", "Vérification des mises à jour indisponible" };
        // Up to 300 × 100 ms, so 30 s for all steps to appear.
        for (int i = 0; i < 300 && !expected.All(text.Contains); i++)
        {
            await Task.Delay(100);
            // FileShare.ReadWrite because the collector still has the log open for writing.
            if (System.IO.File.Exists(log)) using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) text = reader.ReadToEnd();
        }
        process.Kill();
        foreach (var line in expected) Assert.Contains(line, text);
    }
}
