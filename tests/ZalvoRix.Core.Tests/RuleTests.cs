/*
 * Unit tests for path containment, the downloader's retry and cancellation paths, settings loading
 * and the two-language text helper.
 */
using System.Globalization;
using System.Net;
using ZalvoRix.Core.Models;
using ZalvoRix.Core.Services;
using ZalvoRix.Core.Util;

namespace ZalvoRix.Core.Tests;

/// <summary>
/// The rules and error paths that the update jobs rest on.
/// </summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData("Data\\Map 1.wz", true)]
    [InlineData("", false)]
    [InlineData("../x", false)]
    [InlineData("a/../../x", false)]
    [InlineData("/etc/x", false)]
    [InlineData("C:\\x", false)]
    [InlineData("..\\game2\\x", false)]
    public void SafePathKeepsPathsInsideRoot(string relative, bool inside)
    {
        // Only the first case stays inside the root. The last case resolves to a sibling folder
        // whose path begins with the same text as the root. The others climb out, are rooted or
        // are empty. A rejected path leaves an empty out value.
        var root = Path.Combine(Path.GetTempPath(), "game");
        Assert.Equal(inside, SafePath.TryResolve(root, relative, out var full));
        Assert.Equal(inside ? Path.Combine(root, "Data", "Map 1.wz") : "", full);
    }

    [Fact]
    public async Task DownloaderRetriesThenThrowsAndTakesBackCountedBytes()
    {
        var server = new FakeServer();
        server.Serve("http://patch.test/a.bin", "short");
        var target = Path.Combine(FakeServer.TempFolder(), "sub", "a.bin");
        long reported = 0;

        // The served body is 5 bytes against an expected 10, so both allowed attempts fail the
        // size check.
        await Assert.ThrowsAsync<IOException>(() => new FileDownloader(server.Client(), 2)
            .DownloadAsync("http://patch.test/a.bin", target, 10, delta => reported += delta, default));

        Assert.Equal(2, server.Requests.Count);
        // Each attempt reported +5 and then -5, so the running total ends back at zero.
        Assert.Equal(0, reported);
        // The sub folder was created for the download, and the .part file was removed after each
        // attempt.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public async Task DownloaderDoesNotRetryACancellation()
    {
        var server = new FakeServer();
        using var cts = new CancellationTokenSource();
        server.Routes["http://patch.test/a.bin"] = () =>
        {
            // Cancelling while answering makes the cancellation surface after the request was
            // sent, so none of the other three attempts may run.
            cts.Cancel();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("alpha") };
        };
        var target = Path.Combine(FakeServer.TempFolder(), "a.bin");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FileDownloader(server.Client(), 4)
            .DownloadAsync("http://patch.test/a.bin", target, 0, _ => { }, cts.Token));

        Assert.Single(server.Requests);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public void SettingsLoadReadsTheFileAndFallsBackToDefaults()
    {
        var folder = FakeServer.TempFolder();
        var path = Path.Combine(folder, "launcher.settings.json");

        var defaults = LauncherSettings.Load(path);
        // With no settings file, the game directory defaults to the settings file's own folder.
        Assert.Equal((folder, true, 4), (defaults.GameDirectory, defaults.VerifyHashes, defaults.ParallelDownloads));

        File.WriteAllText(path, """{"ManifestUrl":"http://patch.test/data.json","GameDirectory":"game","VerifyHashes":false}""");
        var read = LauncherSettings.Load(path);
        // A relative GameDirectory is resolved against that same folder.
        Assert.Equal(("http://patch.test/data.json", Path.Combine(folder, "game"), false), (read.ManifestUrl, read.GameDirectory, read.VerifyHashes));

        File.WriteAllText(path, "{ not json");
        // Unparsable JSON falls back to the defaults instead of throwing.
        Assert.Equal("", LauncherSettings.Load(path).ManifestUrl);
    }

    [Fact]
    public void L10nFollowsTheUiLanguage()
    {
        var before = CultureInfo.CurrentUICulture;
        // The finally block puts back the caller's UI culture, so later tests on this thread see
        // it unchanged.
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("es-MX");
            Assert.Equal("Hola", L10n.T("Hello", "Hola"));
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("Hello", L10n.T("Hello", "Hola"));
        }
        finally { CultureInfo.CurrentUICulture = before; }
    }
}
