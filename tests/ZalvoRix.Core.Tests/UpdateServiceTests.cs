/*
 * End-to-end tests of UpdateService against FakeServer and temporary folders. They cover INI
 * configuration parsing, manifest loading and its errors, and base URL choice. They also cover
 * plan building with the verification cache, parallel applying with retries, and the cache's own
 * rules. A final test runs a full pass with the shipped settings over the repository's stub server
 * files. Each test builds its own server and folder, so none depends on another.
 */
using System.Net;
using ZalvoRix.Core.Models;
using ZalvoRix.Core.Services;
using ZalvoRix.Core.Util;

namespace ZalvoRix.Core.Tests;

/// <summary>
/// The Core's jobs, called the way the App's view model calls them.
/// </summary>
public sealed class UpdateServiceTests
{
    private const string ManifestUrl = "http://patch.test/patch/data.json";

    [Fact]
    public async Task LoadConfigReadsServerDownloadsAndRawPairs()
    {
        var server = new FakeServer();
        // Sections and keys match regardless of case, lines starting with ; or # are comments, and
        // spaces around = are trimmed. A key under any other section is not applied.
        server.Serve("http://patch.test/launcher.ini", """
            ; served launcher configuration
            [server]
            ServerName = Test Realm
            exprate=10x
            Unknown=1
            [Other]
            WebsiteUrl=http://wrong.test
            [DOWNLOADS]
            # versions are optional
            Version=
            ClientName = Game.exe
            Extra = yes
            """);

        var config = await new UpdateService(server.Client()).LoadConfigAsync(new LauncherSettings { ConfigUrl = "http://patch.test/launcher.ini" }, default);

        Assert.Equal("Test Realm", config.Server.ServerName);
        Assert.Equal("10x", config.Server.ExpRate);
        Assert.Null(config.Server.WebsiteUrl);
        // An empty Version becomes "0" on the typed property, while Raw keeps the text as written.
        Assert.Equal("0", config.Downloads.Version);
        Assert.Equal("Game.exe", config.Downloads.ClientName);
        // Raw lookups ignore case, since the key was written as Extra.
        Assert.Equal("yes", config.Downloads.Raw["extra"]);
        Assert.Equal("", config.Downloads.Raw["Version"]);
    }

    [Fact]
    public async Task LoadManifestReadsDataJsonAndFailsWithoutUrlOrOnBadBody()
    {
        var server = new FakeServer();
        var updater = new UpdateService(server.Client());
        server.Serve(ManifestUrl, """{"version":"7","files":[{"dir":"Data","name":"a.bin","size":3}],"delete":["old.bin"]}""");

        var manifest = await updater.LoadManifestAsync(new LauncherSettings { ManifestUrl = ManifestUrl }, default);
        Assert.Equal("7", manifest.Version);
        // Dir and Name are joined with a forward slash.
        Assert.Equal("Data/a.bin", Assert.Single(manifest.Files).RelativePath);
        Assert.Equal("old.bin", Assert.Single(manifest.Delete));

        // With no manifest URL the call fails before sending any request, so the request count
        // stays at one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.LoadManifestAsync(new LauncherSettings(), default));
        Assert.Single(server.Requests);

        server.Serve(ManifestUrl, "<html>not found</html>");
        // A body that is not manifest JSON gives InvalidDataException, and a server error gives
        // HttpRequestException.
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.LoadManifestAsync(new LauncherSettings { ManifestUrl = ManifestUrl }, default));
        server.Routes[ManifestUrl] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.LoadManifestAsync(new LauncherSettings { ManifestUrl = ManifestUrl }, default));
    }

    [Theory]
    [InlineData("http://override.test/files/", "http://base.test/", "http://override.test/files")]
    [InlineData(null, "http://base.test/files/", "http://base.test/files")]
    [InlineData(null, null, "http://patch.test/patch")]
    public void ResolveBaseUrlPrefersOverrideThenManifestThenItsFolder(string? baseOverride, string? manifestBase, string expected)
    {
        var settings = new LauncherSettings { BaseUrlOverride = baseOverride, ManifestUrl = ManifestUrl };
        // The chosen base loses its trailing slash. With neither an override nor a manifest base,
        // the folder of the manifest URL is used.
        Assert.Equal(expected, UpdateService.ResolveBaseUrl(settings, new Manifest { BaseUrl = manifestBase }));
        // A relative manifest URL leaves no folder to fall back on, so this throws.
        Assert.Throws<InvalidOperationException>(() => UpdateService.ResolveBaseUrl(new LauncherSettings { ManifestUrl = "data.json" }, new Manifest()));
    }

    [Fact]
    public async Task BuildPlanListsWhatDiffersAndReusesTheCache()
    {
        var root = FakeServer.TempFolder();
        var game = Path.Combine(root, "game");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Write(game, "Data/ok.bin", "ok");
        Write(game, "size.bin", "abc");
        Write(game, "hash.bin", "xyz");
        Write(game, "old.bin", "old");
        File.SetLastWriteTimeUtc(Path.Combine(game, "old.bin"), DateTime.UtcNow.AddHours(-1));
        Write(game, "kaotic.ini", "player's own");
        Write(game, "opt.bin", "xyz");
        // stale.dat is inside the game folder and on the delete list. outside.dat sits beside the
        // game folder and can only be reached through a ../ entry.
        Write(game, "stale.dat", "");
        Write(root, "outside.dat", "");
        // Expected outcomes per entry: ok.bin matches both size and hash, Map 1.wz is missing, and
        // size.bin has 3 bytes against 5. hash.bin's content differs from its hash, and old.bin is
        // an hour older than the manifest time. escape.bin points outside the game folder. The
        // .ini entry and the optional opt.bin differ only in hash.
        var manifest = new Manifest
        {
            Files =
            {
                new() { Dir = "Data", Name = "ok.bin", Size = 2, Sha256 = FakeServer.Sha256("ok") },
                new() { Dir = "Data", Name = "Map 1.wz", Size = 4 },
                new() { Name = "size.bin", Size = 5 },
                new() { Name = "hash.bin", Size = 3, Sha256 = FakeServer.Sha256("abc").ToUpperInvariant() },
                new() { Name = "old.bin", Time = now },
                new() { Dir = "..", Name = "escape.bin" },
                new() { Name = "kaotic.ini", Sha256 = FakeServer.Sha256("server's") },
                new() { Name = "opt.bin", Sha256 = FakeServer.Sha256("abc"), Optional = true },
            },
            Delete = { "stale.dat", "gone.dat", "../outside.dat" },
        };
        var settings = new LauncherSettings { ManifestUrl = ManifestUrl, GameDirectory = game };
        var cachePath = Path.Combine(game, "cache.json");
        var updater = new UpdateService(new FakeServer().Client());

        var plan = await updater.BuildPlanAsync(settings, manifest, VerificationCache.Load(cachePath), false, null, default);

        // Downloads keep manifest order and leave out ok.bin, escape.bin, the .ini entry and
        // opt.bin. The missing file's URL is escaped, with %20 for the space.
        Assert.Equal(
            ["Data/Map 1.wz Missing http://patch.test/patch/Data/Map%201.wz", "size.bin SizeMismatch", "hash.bin HashMismatch", "old.bin TimeMismatch"],
            plan.Downloads.Select(d => $"{d.Entry.RelativePath} {d.Reason}" + (d.Reason == UpdateReason.Missing ? " " + d.RemoteUrl : "")));
        Assert.Equal(Path.Combine(game, "Data", "Map 1.wz"), plan.Downloads[0].LocalPath);
        // Only stale.dat is deleted, because gone.dat does not exist and ../outside.dat leaves the
        // game folder.
        Assert.Equal([Path.Combine(game, "stale.dat")], plan.Deletions);

        // Same size and time: the cached hash is trusted, unless a full verification is asked for.
        var okPath = Path.Combine(game, "Data", "ok.bin");
        // The first plan saved ok.bin's hash to the cache file that is loaded again below. The
        // content changes to another two-character text and the old write time is put back, so
        // only a hash could notice.
        var okTime = File.GetLastWriteTimeUtc(okPath);
        File.WriteAllText(okPath, "no");
        File.SetLastWriteTimeUtc(okPath, okTime);
        plan = await updater.BuildPlanAsync(settings, manifest, VerificationCache.Load(cachePath), false, null, default);
        Assert.DoesNotContain(plan.Downloads, d => d.Entry.Name == "ok.bin");

        // With deletions switched off the plan lists none, even though stale.dat still exists.
        settings.ApplyDeletions = false;
        plan = await updater.BuildPlanAsync(settings, manifest, VerificationCache.Load(cachePath), true, null, default);
        Assert.Contains(plan.Downloads, d => d.Entry.Name == "ok.bin" && d.Reason == UpdateReason.HashMismatch);
        // A full verification also hashes the optional file, which the quick pass left alone.
        Assert.Contains(plan.Downloads, d => d.Entry.Name == "opt.bin" && d.Reason == UpdateReason.HashMismatch);
        Assert.Empty(plan.Deletions);
    }

    [Fact]
    public async Task ApplyDownloadsInParallelRetriesAndNamesEveryFailure()
    {
        var game = Path.Combine(FakeServer.TempFolder(), "game");
        Write(game, "stale.dat", "");
        var server = new FakeServer();
        // a.bin and d.bin are served whole, b.bin is short on its first try, and c.bin always
        // answers with a server error.
        server.Serve("http://patch.test/patch/Data/a.bin", "alpha");
        var bAttempts = 0;
        // The first attempt is short, so it fails the size check and is tried again.
        server.Routes["http://patch.test/patch/Data/Sub/b.bin"] = () => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(Interlocked.Increment(ref bAttempts) == 1 ? "br" : "bravo"),
        };
        // c.bin never succeeds, so it uses up all its attempts.
        server.Routes["http://patch.test/patch/c.bin"] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
        // d.bin arrives whole, but its manifest hash is of other text.
        server.Serve("http://patch.test/patch/d.bin", "delta");
        var time = new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var manifest = new Manifest
        {
            Files =
            {
                new() { Dir = "Data", Name = "a.bin", Size = 5, Sha256 = FakeServer.Sha256("alpha"), Time = time.ToUnixTimeSeconds() },
                new() { Dir = "Data/Sub", Name = "b.bin", Size = 5 },
                new() { Name = "c.bin", Size = 5 },
                new() { Name = "d.bin", Size = 5, Sha256 = FakeServer.Sha256("other") },
            },
            Delete = { "stale.dat" },
        };
        var settings = new LauncherSettings { ManifestUrl = ManifestUrl, GameDirectory = game };
        var cache = VerificationCache.Load(Path.Combine(game, "cache.json"));
        var updater = new UpdateService(server.Client());
        // The game folder holds only stale.dat, so all four files are planned as missing.
        var plan = await updater.BuildPlanAsync(settings, manifest, cache, false, null, default);
        var reports = new List<UpdateProgress>();
        // The list is locked because parallel downloads report at the same time.
        var progress = new SyncProgress(r => { lock (reports) reports.Add(r); });

        // ApplyAsync completes the remaining work and then throws one AggregateException naming
        // every failed file.
        var error = await Assert.ThrowsAsync<AggregateException>(() => updater.ApplyAsync(plan, settings, cache, progress, default));

        Assert.Contains("c.bin", error.Message);
        Assert.Contains("d.bin", error.Message);
        Assert.DoesNotContain("b.bin", error.Message);
        // The deletion runs even though some downloads failed.
        Assert.False(File.Exists(Path.Combine(game, "stale.dat")));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(game, "Data", "a.bin")));
        // A downloaded file takes the manifest's Time as its write time.
        Assert.Equal(time.UtcDateTime, File.GetLastWriteTimeUtc(Path.Combine(game, "Data", "a.bin")));
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(game, "Data", "Sub", "b.bin")));
        // c.bin was requested four times before its failure was kept.
        Assert.Equal(4, server.Requests.Count(u => u.EndsWith("/c.bin")));
        Assert.Contains(reports, r => r.Phase == UpdatePhase.Cleaning);
        Assert.Contains(reports, r => r.FileCompleted && r.FilePath == "Data/Sub/b.bin" && r.FileBytesDone == 5);
        var downloads = reports.Where(r => r.Phase == UpdatePhase.Downloading).ToList();
        // Totals cover the whole plan: four files of 5 bytes give 20.
        Assert.All(downloads, r => Assert.Equal((20, 4), (r.BytesTotal, r.FilesTotal)));
        // Only a and b count as done, because c never downloaded and d's content does not match
        // its hash.
        Assert.Equal(2, downloads.Max(r => r.FilesDone));
        // a, b and d arrived whole; b's short first attempt was taken back.
        Assert.Equal(15, downloads.Max(r => r.BytesDone));
    }

    [Fact]
    public void VerificationCacheKeepsHashesUntilSizeOrTimeChanges()
    {
        var folder = FakeServer.TempFolder();
        var file = Write(folder, "a.bin", "abc");
        var cachePath = Path.Combine(folder, "cache", "verify.json");
        var cache = VerificationCache.Load(cachePath);
        cache.Set("Data/A.bin", new FileInfo(file), "hash");
        cache.Save();

        // Keys match regardless of case, and Save created the cache subfolder that this Load reads
        // from.
        Assert.Equal("hash", VerificationCache.Load(cachePath).TryGet("data/a.bin", new FileInfo(file)));
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
        // An older write time on the file makes the stored hash stale.
        Assert.Null(VerificationCache.Load(cachePath).TryGet("Data/A.bin", new FileInfo(file)));
        cache.Set("Data/A.bin", new FileInfo(file), "hash");
        File.AppendAllText(file, "d");
        // Appending one byte changes the size, which also drops the stored hash, even in the cache
        // object still in memory.
        Assert.Null(cache.TryGet("Data/A.bin", new FileInfo(file)));
    }

    [Fact]
    public async Task ShippedSettingsBringAnEmptyFolderToTheStandInServersFiles()
    {
        // Walks up from the test output folder to the folder that holds the solution file.
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "ZalvoRix.slnx"))) repo = Path.GetDirectoryName(repo)!;
        var stub = Path.Combine(repo, "stubs", "patch-server");
        var server = new FakeServer();
        foreach (var file in Directory.GetFiles(stub, "*", SearchOption.AllDirectories))
            server.Serve(SafePath.CombineUrl("http://localhost:8080", Path.GetRelativePath(stub, file)), File.ReadAllText(file));
        // Loads the settings file the app ships with, then points it at an empty temporary game
        // folder.
        var settings = LauncherSettings.Load(Path.Combine(repo, "src", "ZalvoRix.App", "launcher.settings.json"));
        settings.GameDirectory = FakeServer.TempFolder();
        var updater = new UpdateService(server.Client());

        var config = await updater.LoadConfigAsync(settings, default);
        var manifest = await updater.LoadManifestAsync(settings, default);
        var cache = VerificationCache.Load(Path.Combine(settings.GameDirectory, "cache.json"));
        await updater.ApplyAsync(await updater.BuildPlanAsync(settings, manifest, cache, false, null, default), settings, cache, null, default);

        Assert.NotNull(config.Downloads.ClientName);
        Assert.NotEmpty(manifest.Files);
        // A second plan with full verification must find nothing left to do.
        Assert.True((await updater.BuildPlanAsync(settings, manifest, cache, true, null, default)).IsUpToDate);
    }

    private static string Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        // Creates the parent folders first, since tests write into subfolders such as Data.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; the tests need every report before asserting.</summary>
    private sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        /// <summary>
        /// Calls the action on the reporting thread, so every report is recorded by the time
        /// ApplyAsync returns.
        /// </summary>
        public void Report(UpdateProgress value) => report(value);
    }
}
