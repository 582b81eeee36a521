namespace Peldevik.Collector;

/// <summary>
/// What the SDK generates for .NET 6 and later, written out for the net48 build.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
