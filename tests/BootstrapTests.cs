/*
 * Drives the bootstrap end to end on a copy of the feed directory: a tampered signature is
 * rejected, the genuine one installs and launches with the caller's arguments, and an expired
 * manifest is refused.
 */
using System.Reflection;
using Odramir.Bootstrap;
using Odramir.Patching;
using Xunit;

public class BootstrapTests
{
    /// <summary>
    /// Program.Run is non-public, so it is reached by reflection and its result cast back to
    /// Task&lt;int&gt;.
    /// </summary>
    private static Task<int> Run(params string[] args) =>
        (Task<int>)typeof(Program).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [args]);

    [Fact]
    public async Task UpdatesFromTheSignedFeedAndStartsTheLauncher()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles("feed")) File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
        var sig = Path.Combine(root, "odramir-launcher.sig");
        var signature = File.ReadAllBytes(sig);
        // Flipping the lowest bit of the last byte keeps the length but must fail verification.
        File.WriteAllBytes(sig, [.. signature[..^1], (byte)(signature[^1] ^ 1)]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Run("--root", root));

        File.WriteAllBytes(sig, signature);
        Assert.Equal(0, await Run("--root", root, "--screenshot", "shot.png"));
        var received = Path.Combine(root, "arguments.txt");
        // The file appears only once the started process runs, so this polls up to 100 times at
        // 100 ms, about ten seconds.
        for (var i = 0; i < 100 && !File.Exists(received); i++) await Task.Delay(100);
        Assert.Equal(["--root", root, "--screenshot", "shot.png"], File.ReadAllLines(received));

        // DateTimeOffset.MinValue is always past, so LaunchAsync throws before resolving any path.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InstallStore(root, "", "").LaunchAsync(new("1.0.0", "run.sh", DateTimeOffset.MinValue, false), []));
    }
}
