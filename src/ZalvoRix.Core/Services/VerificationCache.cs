using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace ZalvoRix.Core.Services;

/// <summary>
/// Persists verified file hashes keyed by relative path, together with the file's size
/// and last-write timestamp. The cache is only a shortcut: a cached hash is trusted only
/// while size and timestamp are unchanged, so any modified file is always re-hashed.
/// </summary>
public sealed class VerificationCache
{
    /// <summary>
    /// Keys compare case-insensitively, matching how paths are compared elsewhere.
    /// </summary>
    private readonly string _path;
    // Relative path -> (size, last write time ticks, sha256).
    private readonly ConcurrentDictionary<string, Record> _records;
    private int _dirty;

    private VerificationCache(string path, ConcurrentDictionary<string, Record> records)
    {
        _path = path;
        _records = records;
    }

    /// <summary>
    /// A missing, unreadable or corrupt file gives an empty cache, so every hashed file is hashed
    /// again.
    /// </summary>
    public static VerificationCache Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var data = JsonSerializer.Deserialize<Dictionary<string, Record>>(json);
                if (data != null)
                    return new VerificationCache(path, new ConcurrentDictionary<string, Record>(data, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch { /* a corrupt cache is simply rebuilt */ }
        return new VerificationCache(path, new ConcurrentDictionary<string, Record>(StringComparer.OrdinalIgnoreCase));
    }

    public string? TryGet(string key, FileInfo info)
    {
        // Both size and last-write ticks must match exactly; otherwise the caller hashes the file.
        return _records.TryGetValue(key, out var record)
               && record.Size == info.Length
               && record.Ticks == info.LastWriteTimeUtc.Ticks
                ? record.Sha256
                : null;
    }

    public void Set(string key, FileInfo info, string sha256)
    {
        _records[key] = new Record { Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Sha256 = sha256 };
        Interlocked.Exchange(ref _dirty, 1);
    }

    public void Remove(string key)
    {
        if (_records.TryRemove(key, out _)) Interlocked.Exchange(ref _dirty, 1);
    }

    /// <summary>Writes the cache only when there are unsaved changes.</summary>
    public void Save()
    {
        // The flag is cleared before writing, so a Set during the write marks the cache dirty
        // again.
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A snapshot copy of the concurrent dictionary is serialized.
            var json = JsonSerializer.Serialize(new Dictionary<string, Record>(_records), new JsonSerializerOptions
            {
                WriteIndented = false,
            });
            File.WriteAllText(_path, json);
        }
        catch { /* The cache is an optimisation; a failed write must never break the run. */ }
    }

    private sealed class Record
    {
        public long Size { get; set; }
        public long Ticks { get; set; }
        public string Sha256 { get; set; } = string.Empty;
    }
}
