/*
 * Starts the installed launcher: it resolves a root folder, loads the config, optionally updates
 * the launcher from the configured feed, then starts the current version with the root and any
 * screenshot path passed on. Any failure is appended to bootstrap.log and shown as a localized
 * warning, and Main returns 1.
 */
using System.IO;
using System.Windows;
using Odramir.Patching;

namespace Odramir.Bootstrap;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try { return Run(args).GetAwaiter().GetResult(); }
        catch (Exception exception)
        {
            var index = Array.IndexOf(args, "--root");
            // Same lookup as Run but without GetFullPath; with args ending in "--root", index + 1
            // equals Length, so the base directory is used.
            var root = index >= 0 && index + 1 < args.Length ? args[index + 1] : AppContext.BaseDirectory;
            var language = LauncherPreferences.LoadLanguage(root, "pt");
            var text = new LauncherText(language);
            // Only write errors are swallowed, so a log that cannot be written still lets the
            // warning show.
            try { File.AppendAllText(Path.Combine(root, "bootstrap.log"), exception.ToString()); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            MessageBox.Show(
                text.T("error.bootstrap"),
                "The War of Odramir",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return 1;
        }
    }

    private static async Task<int> Run(string[] args)
    {
        int rootIndex = Array.IndexOf(args, "--root");
        string root = rootIndex >= 0 && rootIndex + 1 < args.Length ? Path.GetFullPath(args[rootIndex + 1]) : AppContext.BaseDirectory;
        var config = LauncherConfig.Load(root);
        // The stream is opened and closed at once; FileShare.None makes the open throw an
        // IOException while another handle holds the lock file, which ends the run through Main's
        // error path.
        using (new FileStream(SafePath.Under(root, "launcher-instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { }
        var store = new InstallStore(Path.Combine(root, "launcher"), config.ReadKey(root), "odramir-launcher");
        if (!string.IsNullOrWhiteSpace(config.LauncherFeed))
        {
            try { using var source = config.CreateSource(root, true, null, null); await store.UpdateAsync(source); }
            catch (Exception exception)
            {
                File.AppendAllText(SafePath.Under(root, "bootstrap.log"),
                    $"{DateTimeOffset.Now:O} {exception}\n");
                // A failed update only stops the start when no version is installed yet; otherwise
                // it is logged and the existing version still runs.
                if (store.ReadState().Current == null) throw;
            }
        }
        var state = store.ReadState();
        if (state.Current == null) throw new IOException("Launcher ainda não instalado. Execute Preparar-Demo.ps1 ou instale o pacote completo.");
        var manifest = store.ReadManifest(state.Current);
        var launcherArguments = new List<string> { "--root", root };
        var screenshotIndex = Array.IndexOf(args, "--screenshot");
        if (screenshotIndex >= 0 && screenshotIndex + 1 < args.Length)
            launcherArguments.AddRange(["--screenshot", args[screenshotIndex + 1]]);
        using var process = await store.LaunchAsync(
            manifest with { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(1), Maintenance = false },
            arguments: launcherArguments);
        return 0;
    }
}
