/*
 * Brings a game installation in line with a remote manifest in two passes that share one
 * VerificationCache. BuildPlanAsync resolves the download base URL, checks every manifest entry
 * against its local file, and collects the listed obsolete files that exist. ApplyAsync deletes
 * those files first, then downloads the planned files in parallel while reporting throttled
 * progress. It re-hashes each downloaded file and stamps it with the manifest time. Each pass
 * saves the cache at its end. Download failures are gathered and raised together only after every
 * download has finished, while cancellation aborts at once.
 */
using System.IO;
using ZalvoRix.Core.Models;
using ZalvoRix.Core.Util;

namespace ZalvoRix.Core.Services;

/// <summary>
/// Builds and applies an update plan: verify each manifest entry, download only
/// what is missing or corrupt, remove obsolete files, and always leave the
/// launcher's own executable untouched.
/// </summary>
public sealed class UpdateService
{
    private readonly HttpClient _http;
    private readonly ManifestService _manifests;
    private readonly FileDownloader _downloader;

    /// <summary>
    /// One HttpClient is shared by config loading, the manifest service and the downloader.
    /// </summary>
    public UpdateService(HttpClient http)
    {
        _http = http;
        _manifests = new ManifestService(http);
        _downloader = new FileDownloader(http, 4);
    }

    public async Task<LauncherConfig> LoadConfigAsync(LauncherSettings settings, CancellationToken ct)
    {
        return await LauncherConfigParser.LoadAsync(_http, settings.ConfigUrl, ct).ConfigureAwait(false);
    }

    public Task<Manifest> LoadManifestAsync(LauncherSettings settings, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.ManifestUrl))
            throw new InvalidOperationException(L10n.T("The data.json URL is not configured.", "La URL de data.json no esta configurada."));
        return _manifests.LoadAsync(settings.ManifestUrl, ct);
    }

    public static string ResolveBaseUrl(LauncherSettings settings, Manifest manifest)
    {
        if (!string.IsNullOrWhiteSpace(settings.BaseUrlOverride))
            return settings.BaseUrlOverride.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(manifest.BaseUrl))
            return manifest.BaseUrl.TrimEnd('/');
        if (Uri.TryCreate(settings.ManifestUrl, UriKind.Absolute, out var manifestUri)
            && (manifestUri.Scheme == Uri.UriSchemeHttp || manifestUri.Scheme == Uri.UriSchemeHttps))
        {
            return new Uri(manifestUri, ".").AbsoluteUri.TrimEnd('/');
        }
        throw new InvalidOperationException(L10n.T("No file download base URL is configured.", "No hay una URL base configurada para descargar archivos."));
    }

    public async Task<UpdatePlan> BuildPlanAsync(LauncherSettings settings, Manifest manifest,
        VerificationCache cache, bool forceFullVerification, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Resolved before touching the disk, so a missing base URL fails before any directory is
        // created or any file is hashed.
        var baseUrl = ResolveBaseUrl(settings, manifest);
        var root = settings.GameDirectory;
        Directory.CreateDirectory(root);

        var plan = new UpdatePlan();
        var index = 0;
        var total = manifest.Files.Count;

        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // The index advances before the skip checks, so Overall reflects the entry's position
            // in the manifest even when earlier entries were skipped. Entry 3 of 12 reports 0.25.
            index++;
            // Entries that SafePath.TryResolve rejects are dropped without a report or a plan
            // action.
            if (!SafePath.TryResolve(root, entry.RelativePath, out var localPath)) continue;
            // The launcher cannot patch the executable it is running.
            var self = Environment.ProcessPath;
            if (self != null && string.Equals(Path.GetFullPath(localPath), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase)) continue;

            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Verifying,
                Message = L10n.T($"Verifying {entry.RelativePath}", $"Verificando {entry.RelativePath}"),
                Overall = total == 0 ? 1d : (double)index / total,
                FilesDone = index, FilesTotal = total,
            });

            // A null reason means the local file is kept as it is.
            var reason = await EvaluateAsync(entry, localPath, settings, cache, forceFullVerification, ct).ConfigureAwait(false);
            if (reason == null) continue;
            plan.Downloads.Add(new UpdateAction
            {
                Entry = entry,
                Reason = reason.Value,
                LocalPath = localPath,
                RemoteUrl = SafePath.CombineUrl(baseUrl, entry.RelativePath),
            });
        }

        // Only paths that resolve and currently exist are planned, so a listed file that is
        // already gone produces no deletion.
        if (settings.ApplyDeletions)
        {
            foreach (var obsolete in manifest.Delete)
            {
                if (SafePath.TryResolve(root, obsolete, out var path) && File.Exists(path))
                    plan.Deletions.Add(path);
            }
        }

        // Saves hashes computed during evaluation. Save writes only when something changed. A
        // cancellation skips this save.
        cache.Save();
        return plan;
    }

    /// <summary>
    /// The order of checks matters. Existence comes first, so a missing kaotic.ini or optional file
    /// is still downloaded. Size is checked only when the entry's size is positive, so a size of 0
    /// means unknown. When a hash check runs, its result is final and the timestamp is ignored.
    /// </summary>
    private static async Task<UpdateReason?> EvaluateAsync(ManifestEntry entry, string localPath,
        LauncherSettings settings, VerificationCache cache, bool forceFullVerification, CancellationToken ct)
    {
        var info = new FileInfo(localPath);
        if (!info.Exists) return UpdateReason.Missing;

        // Never overwrite the player's client configuration.
        if (string.Equals(entry.RelativePath, "kaotic.ini", StringComparison.OrdinalIgnoreCase))
            return null;
        // Optional content is only checked when the user asks for a full verification.
        if (entry.Optional && !forceFullVerification) return null;
        if (entry.Size > 0 && info.Length != entry.Size) return UpdateReason.SizeMismatch;

        if (settings.VerifyHashes && !string.IsNullOrWhiteSpace(entry.Sha256))
        {
            var expected = entry.Sha256.Trim().ToLowerInvariant();
            // A forced full verification bypasses the cache, so every hashed file is read again.
            var cached = forceFullVerification ? null : cache.TryGet(entry.RelativePath, info);
            var actual = cached ?? await HashService.ComputeSha256Async(localPath, null, ct).ConfigureAwait(false);
            // A freshly computed hash is cached before comparing. On a mismatch it is removed
            // again, so a corrupt file never keeps a cached hash.
            if (cached == null) cache.Set(entry.RelativePath, info, actual);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                cache.Remove(entry.RelativePath);
                return UpdateReason.HashMismatch;
            }
            return null;
        }

        // Without a hash, only replace when the local file is clearly older (or absent above).
        if (entry.Time is > 0)
        {
            // The check has a two-second tolerance. A local file written 3 s before the manifest
            // time is replaced, while one written 1 s before is kept.
            var remote = DateTimeOffset.FromUnixTimeSeconds(entry.Time.Value).UtcDateTime;
            // FAT and some network filesystems only store two-second timestamps.
            if (info.LastWriteTimeUtc < remote.AddSeconds(-2))
                return UpdateReason.TimeMismatch;
        }

        return null;
    }

    public async Task ApplyAsync(UpdatePlan plan, LauncherSettings settings, VerificationCache cache,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Remove obsolete files first.
        foreach (var file in plan.Deletions)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Cleaning,
                Message = L10n.T($"Removing {Path.GetFileName(file)}", $"Eliminando {Path.GetFileName(file)}"),
            });
            // A failed delete is only reported, and the run continues with the remaining files and
            // the downloads.
            try { File.Delete(file); }
            catch (Exception ex) { progress?.Report(new UpdateProgress { Phase = UpdatePhase.Cleaning, Message = L10n.T($"Could not remove {Path.GetFileName(file)}: {ex.Message}", $"No se pudo eliminar {Path.GetFileName(file)}: {ex.Message}") }); }
        }

        if (plan.Downloads.Count == 0) return;

        // Negative entry sizes count as 0 here.
        var totalBytes = plan.TotalBytes;
        long doneBytes = 0;
        int doneFiles = 0;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Called concurrently by several downloads. Interlocked.Add both accumulates the shared
        // byte total and returns the value used for this report. Overall is null when no sizes are
        // known. Clamping keeps it in 0–1 even if deltas overshoot or go negative. The speed stays
        // 0 until a quarter second has passed, so it is never computed from a near-zero elapsed
        // time.
        void Report(long delta, string label, long fileBytes, long fileTotal, bool fileCompleted = false)
        {
            var done = Interlocked.Add(ref doneBytes, delta);
            var elapsed = stopwatch.Elapsed.TotalSeconds;
        progress?.Report(new UpdateProgress
        {
            Phase = UpdatePhase.Downloading,
            Message = fileCompleted ? L10n.T($"Updated {label}", $"Actualizado {label}") : L10n.T($"Downloading {label}", $"Descargando {label}"),
            Overall = totalBytes > 0 ? Math.Clamp((double)done / totalBytes, 0d, 1d) : null,
            BytesDone = done,
            BytesTotal = totalBytes,
            FilesDone = Volatile.Read(ref doneFiles),
            FilesTotal = plan.Downloads.Count,
            BytesPerSecond = elapsed > 0.25 ? done / elapsed : 0d,
            FilePath = label,
            FileBytesDone = fileBytes,
            FileBytesTotal = fileTotal,
            FileCompleted = fileCompleted,
        });
        }

        // Every download task starts at once and waits on this gate, so at most ParallelDownloads
        // run at the same time.
        using var gate = new SemaphoreSlim(settings.ParallelDownloads);
        var failureLock = new object();
        var failures = new List<string>();

        async Task DownloadOneAsync(UpdateAction action)
        {
            // Waiting happens outside the try, so a cancellation while queued does not release a
            // slot that was never taken.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var label = action.Entry.RelativePath;
                // throttle holds bytes not yet reported, and fileBytes holds the running total for
                // this file.
                var throttle = 0L;
                var fileBytes = 0L;
                await _downloader.DownloadAsync(action.RemoteUrl, action.LocalPath, action.Entry.Size,
                    delta =>
                    {
                        var currentFileBytes = Interlocked.Add(ref fileBytes, delta);
                        // Publish in chunks so the UI is not flooded by a hot progress loop.
                        var pending = Interlocked.Add(ref throttle, delta);
                        // For example, two 64 KiB deltas reach the 128 KiB threshold and produce
                        // one report of 131072 bytes. A negative delta, which takes bytes back out
                        // of the totals, is published immediately.
                        if (Math.Abs(pending) >= 128 * 1024 || delta < 0)
                        {
                            // Subtracting the published amount, rather than resetting to zero,
                            // keeps bytes added by a concurrent callback between the two
                            // Interlocked calls.
                            Interlocked.Add(ref throttle, -pending);
                            Report(pending, label, currentFileBytes, action.Entry.Size);
                        }
                    }, ct).ConfigureAwait(false);
                // Flushes whatever stayed below the threshold, so the reported totals include
                // every byte of the file.
                var leftover = Interlocked.Exchange(ref throttle, 0);
                if (leftover != 0) Report(leftover, label, Volatile.Read(ref fileBytes), action.Entry.Size);

                // Verify what we just wrote before declaring success.
                if (!string.IsNullOrWhiteSpace(action.Entry.Sha256))
                {
                    var downloaded = await HashService.ComputeSha256Async(action.LocalPath, null, ct).ConfigureAwait(false);
                    // A mismatch thrown here is caught below and recorded as a failure for this
                    // file. It does not abort the other downloads.
                    if (!string.Equals(downloaded, action.Entry.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new IOException(L10n.T($"The downloaded file does not match the published hash ({label}).", $"El archivo descargado no coincide con el hash publicado ({label})."));
                    cache.Set(label, new FileInfo(action.LocalPath), downloaded);
                }
                // Stamping the manifest time lets the later TimeMismatch check, with its
                // two-second tolerance, accept this file.
                if (action.Entry.Time is > 0)
                {
                    try { File.SetLastWriteTimeUtc(action.LocalPath, DateTimeOffset.FromUnixTimeSeconds(action.Entry.Time.Value).UtcDateTime); }
                    catch { /* timestamps are best-effort only */ }
                }

                // Counted only after the download, its hash check and stamping finish without
                // throwing.
                Interlocked.Increment(ref doneFiles);
                Report(0, label, action.Entry.Size, action.Entry.Size, fileCompleted: true);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Downloads finish concurrently, so the shared list is guarded by a lock.
                lock (failureLock) failures.Add(action.Entry.RelativePath + ": " + ex.Message);
            }
            finally { gate.Release(); }
        }

        await Task.WhenAll(plan.Downloads.Select(DownloadOneAsync)).ConfigureAwait(false);
        // Saved before raising failures, so the hashes of files that did succeed persist.
        cache.Save();

        // One exception lists every failed file as "path: message" on its own line.
        if (failures.Count > 0)
            throw new AggregateException(L10n.T("Some files could not be updated:\n - ", "No se pudieron actualizar algunos archivos:\n - ") + string.Join("\n - ", failures));
    }
}
