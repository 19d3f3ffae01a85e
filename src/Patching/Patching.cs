/*
 * Downloads a signed product archive from a feed, verifies it, unpacks it into a per-version
 * folder and starts its entry program. LauncherConfig reads launcher.json and builds a FeedSource
 * that reads either local files or HTTP. InstallStore.UpdateAsync fetches and checks the package
 * and records its version in current.txt; ReadManifest and then LaunchAsync start it. SafePath
 * keeps paths built from configuration and manifest values inside a root, and the last two classes
 * pick the message language and text.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Odramir.Patching;

public static class SafePath
{
    /// <summary>
    /// Resolves relative against root and requires the result to lie strictly inside it, using an
    /// ordinal, case-sensitive match after appending one separator: with root /a, "x" gives /a/x,
    /// while "../b" gives /b and "." gives /a itself, and both of those throw.
    /// </summary>
    public static string Under(string root, string relative)
    {
        var full = Path.GetFullPath(relative, root);
        return full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? full : throw new UnauthorizedAccessException(relative);
    }
}

public record LauncherConfig(string LauncherFeed, string KeyFile)
{
    public static LauncherConfig Load(string root) =>
        JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(SafePath.Under(root, "launcher.json")));

    public string ReadKey(string root) => File.ReadAllText(SafePath.Under(root, KeyFile));

    /// <summary>
    /// The feed, or LauncherFeed when feed is null, is resolved against launcher.json's file URI,
    /// so a relative feed points inside root and an absolute http URL is kept; disposeHandler
    /// decides whether disposing the client also disposes the handler.
    /// </summary>
    public FeedSource CreateSource(string root, bool disposeHandler, HttpMessageHandler handler, string feed) =>
        new(new Uri(new Uri(Path.Combine(root, "launcher.json")), feed ?? LauncherFeed), new HttpClient(handler ?? new HttpClientHandler(), disposeHandler));
}

public class FeedSource(Uri feed, HttpClient client) : IDisposable
{
    /// <summary>
    /// Names are resolved against the feed URI, so a feed without a trailing slash has its last
    /// segment replaced.
    /// </summary>
    public Task<byte[]> ReadAsync(string name) =>
        feed.IsFile ? File.ReadAllBytesAsync(new Uri(feed, name).LocalPath) : client.GetByteArrayAsync(new Uri(feed, name));

    public void Dispose() => client.Dispose();
}

public record InstallState(string Current);

public record PackageManifest(string Version, string Entry, DateTimeOffset ExpiresUtc, bool Maintenance);

public class InstallStore(string directory, string key, string product)
{
    private string CurrentFile => Path.Combine(directory, "current.txt");

    public async Task UpdateAsync(FeedSource source)
    {
        var zip = await source.ReadAsync(product + ".zip");
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(key);
        // The signature covers the raw zip bytes and is checked before the archive is opened, so
        // no unverified entry is read or extracted.
        if (!ecdsa.VerifyData(zip, await source.ReadAsync(product + ".sig"), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException(product + ".sig");
        using var archive = new ZipArchive(new MemoryStream(zip));
        var manifest = JsonSerializer.Deserialize<PackageManifest>(archive.GetEntry("manifest.json").Open());
        archive.ExtractToDirectory(SafePath.Under(directory, manifest.Version), overwriteFiles: true);
        // Written only after extraction succeeds, so a failed update leaves the previously
        // recorded version in place.
        File.WriteAllText(CurrentFile, manifest.Version);
    }

    /// <summary>
    /// Current is null until an update has completed.
    /// </summary>
    public InstallState ReadState() => new(File.Exists(CurrentFile) ? File.ReadAllText(CurrentFile) : null);

    public PackageManifest ReadManifest(string version) =>
        JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(SafePath.Under(directory, Path.Combine(version, "manifest.json"))));

    /// <summary>
    /// Throws at call time rather than returning a faulted task when the package is in maintenance
    /// or ExpiresUtc has passed.
    /// </summary>
    public Task<Process> LaunchAsync(PackageManifest manifest, IEnumerable<string> arguments) =>
        manifest.Maintenance || manifest.ExpiresUtc < DateTimeOffset.UtcNow
            ? throw new InvalidOperationException(manifest.Version)
            : Task.FromResult(Process.Start(SafePath.Under(directory, Path.Combine(manifest.Version, manifest.Entry)), arguments));
}

public static class LauncherPreferences
{
    public static string LoadLanguage(string root, string fallback)
    {
        // Any IOException, including a missing file, yields the fallback; other exceptions
        // propagate.
        try { return File.ReadAllText(Path.Combine(root, "language.txt")).Trim(); }
        catch (IOException) { return fallback; }
    }
}

public class LauncherText(string language)
{
    /// <summary>
    /// Only error.bootstrap is translated; other keys come back unchanged, and any language except
    /// en gets the Portuguese text.
    /// </summary>
    public string T(string key) => key != "error.bootstrap" ? key : language == "en"
        ? "The launcher could not be started. See bootstrap.log."
        : "Não foi possível iniciar o launcher. Veja bootstrap.log.";
}
