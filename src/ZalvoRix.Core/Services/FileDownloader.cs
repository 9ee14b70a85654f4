/*
 * Fetches one URL into a .part file beside the target and counts bytes through a callback. The
 * .part file replaces the target only after a finished transfer, and only if the size matches when
 * a size was given. DownloadAsync owns the retries and the cleanup, while DownloadOnceAsync does
 * one streamed GET in 64 KiB chunks. Failed attempts are retried at once up to the limit, but a
 * cancellation of the caller's token stops immediately.
 */
namespace ZalvoRix.Core.Services;

/// <summary>
/// Downloads one file into a temporary file beside it, so the target is only replaced by a
/// complete copy.
/// </summary>
public sealed class FileDownloader
{
    private const int ChunkSize = 64 * 1024;
    private readonly HttpClient _http;
    private readonly int _maxAttempts;

    public FileDownloader(HttpClient http, int maxAttempts)
    {
        _http = http;
        _maxAttempts = maxAttempts;
    }

    /// <summary>
    /// onProgress gets each chunk's byte count. A failed attempt reports minus what it counted,
    /// so the caller's totals go back before the next try.
    /// </summary>
    public async Task DownloadAsync(string url, string localPath, long expectedSize, Action<long> onProgress, CancellationToken ct)
    {
        var folder = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var temporary = localPath + ".part";

        // With maxAttempts of 2, the first failure loops again and the second rethrows. A limit of
        // zero or less still makes one attempt.
        for (var attempt = 1; ; attempt++)
        {
            long counted = 0;
            try
            {
                await DownloadOnceAsync(url, temporary, read => { counted += read; onProgress(read); }, ct).ConfigureAwait(false);
                // An expected size of zero or less skips this check. For example, 10 expected and
                // 5 received throws an IOException, which is then handled below like any other
                // failed attempt.
                if (expectedSize > 0 && counted != expectedSize)
                    throw new IOException(L10n.T($"Expected {expectedSize} bytes but received {counted}.", $"Se esperaban {expectedSize} bytes pero se recibieron {counted}."));
                File.Move(temporary, localPath, overwrite: true);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of this token lands here, and it is never retried. An
                // OperationCanceledException from elsewhere, such as a request timing out, goes to
                // the retry path below.
                TryDelete(temporary);
                throw;
            }
            catch (Exception)
            {
                onProgress(-counted);
                TryDelete(temporary);
                if (attempt >= _maxAttempts) throw;
            }
        }
    }

    private async Task DownloadOnceAsync(string url, string temporary, Action<long> onChunk, CancellationToken ct)
    {
        // Completing on headers lets the body stream straight to disk instead of being buffered
        // whole.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // FileMode.Create truncates a .part file left by an earlier attempt. Both streams are
        // closed when this method returns, before DownloadAsync moves the file.
        await using var target = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, ChunkSize, useAsync: true);
        var buffer = new byte[ChunkSize];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            onChunk(read);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { /* a leftover temporary file is overwritten by the next attempt */ }
    }
}
