/*
 * Main first checks the command-line arguments for one-shot tool modes. These write a public key,
 * run self tests, render settings or main-window images, probe a reader, or sync the trust cache.
 * Each returns an exit code without starting the interactive UI. Otherwise a named mutex allows
 * only one running copy in the session. The main window then runs, and any exception escaping it
 * is shown in a message box and gives exit code 1.
 */
namespace Peldevik.Collector;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Needs exactly two arguments; the second is the output file for the installation public
        // key.
        if (args.Length == 2 && args[0] == "--installation-public-key")
        {
            File.WriteAllText(args[1], new InstallationIdentity(Settings.DataDirectory).PublicKey);
            return 0;
        }
        // These flags may appear anywhere among the arguments; the isolated variant passes true.
        if (args.Contains("--self-test")) return SelfTest.Run(false).GetAwaiter().GetResult();
        if (args.Contains("--self-test-isolated")) return SelfTest.Run(true).GetAwaiter().GetResult();
        if (args is [var previewMode, var image] && previewMode == "--preview-settings")
        {
            // The sample installation ID appears in the rendered settings image.
            var previewSettings = new Settings { InstallationId = "exemple de configuration" };
            using var settingsForm = new SettingsForm(previewSettings, null, null);
            settingsForm.Show();
            // Lets the shown form lay out and paint before it is copied into a bitmap of its own
            // size.
            Application.DoEvents();
            using var settingsPicture = new Bitmap(settingsForm.Width, settingsForm.Height);
            settingsForm.DrawToBitmap(settingsPicture, new Rectangle(0, 0, settingsForm.Width, settingsForm.Height));
            settingsPicture.Save(image);
            return 0;
        }
        if (args is [var previewOption, var previewImage] && previewOption == "--preview")
        {
            // The true argument opens MainForm in preview mode; the capture then follows the same
            // steps as the settings image.
            using var preview = new MainForm(new Settings(), true);
            preview.Show();
            Application.DoEvents();
            using var picture = new Bitmap(preview.Width, preview.Height);
            preview.DrawToBitmap(picture, new Rectangle(0, 0, preview.Width, preview.Height));
            picture.Save(previewImage);
            return 0;
        }
        if (args is [var probeOption, var probeIp, var probeOutput] && probeOption == "--probe-reader")
        {
            return ReaderProbe.Run(probeIp, probeOutput).GetAwaiter().GetResult();
        }
        if (args is [var syncOption, var syncIp, var syncOutput] && syncOption == "--sync-cache")
        {
            var configuration = Settings.Load();
            using var keyStream = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TrustKey")!);
            var trustKey = keyStream.ReadToEnd().Trim();
            // The embedded TrustKey text UNPROVISIONED gives an empty key; any other text is
            // decoded as hex.
            using var store = new TrustStore(Settings.DataDirectory, configuration.InstallationId, trustKey == "UNPROVISIONED" ? [] : Convert.FromHexString(trustKey));
            var cacheLines = new List<string>();
            store.Load(cacheLines.Add);
            store.SyncAsync([syncIp], cacheLines.Add).GetAwaiter().GetResult();
            cacheLines.Add($"Catalogue valide : {store.Catalog is not null}");
            cacheLines.Add($"Autorisé : {store.Authorized(syncIp)}");
            File.WriteAllLines(syncOutput, cacheLines);
            // Exit code 0 only if the given IP is authorized after the sync; the output file also
            // lists the log and catalog state.
            return store.Authorized(syncIp) ? 0 : 1;
        }
        // The Local prefix scopes the mutex to the current session; a second copy shows a message
        // and exits with 1.
        using var instance = new Mutex(true, @"Local\PELDEVIK-RFID-Collector", out var first);
        if (!first)
        {
            MessageBox.Show("RFID Collector est déjà ouvert, vérifiez la zone de notification.");
            return 1;
        }
        try
        {
            Application.Run(new MainForm(Settings.Load(), false));
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "PELDEVIK — erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
