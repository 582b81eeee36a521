[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peldevik.Collector.Tests;

/// <summary>
/// Points Settings.DataDirectory (XDG_DATA_HOME under Mono) at a fresh folder for one test.
/// </summary>
internal sealed class DataHome : IDisposable
{
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "collector-tests", Guid.NewGuid().ToString("N"));

    public DataHome()
    {
        Directory.CreateDirectory(Root);
        // This environment variable is shared by the whole process, which is why the assembly
        // disables test parallelization.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
