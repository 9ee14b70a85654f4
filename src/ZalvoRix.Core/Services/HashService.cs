/*
 * Hashes a file with SHA-256 in 64 KiB reads and returns lowercase hex.
 */
using System.Security.Cryptography;

namespace ZalvoRix.Core.Services;

public static class HashService
{
    /// <summary>
    /// Lowercase hex, the form the manifest and the verification cache use.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, IProgress<long>? progress, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            total += read;
            // Reports the running total, not the chunk size: reads of 65536 then 1000 bytes report
            // 65536 and then 66536. An empty file reports nothing.
            progress?.Report(total);
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }
}
