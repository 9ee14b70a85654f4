using System.Text.Json.Serialization;

namespace ZalvoRix.Core.Models;

/// <summary>
/// A ZalvoRix file manifest. It describes the game as a set of files with a
/// relative path, an expected size and, optionally, a SHA-256 hash. The updater
/// downloads only what differs from the local installation and removes entries
/// listed in <see cref="Delete"/>.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "0";

    [JsonPropertyName("generated")]
    public long Generated { get; set; }

    /// <summary>
    /// Optional base URL for file downloads. When empty, files are fetched
    /// relative to the location of the manifest itself.
    /// </summary>
    [JsonPropertyName("baseUrl")]
    public string? BaseUrl { get; set; }

    [JsonPropertyName("files")]
    public List<ManifestEntry> Files { get; set; } = new();

    [JsonPropertyName("delete")]
    public List<string> Delete { get; set; } = new();
}

public sealed class ManifestEntry
{
    [JsonPropertyName("dir")]
    public string Dir { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 0 turns off the size check and adds nothing to the byte total.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Unix seconds. Only used when no hash is checked, and set on the downloaded file.
    /// </summary>
    [JsonPropertyName("time")]
    public long? Time { get; set; }

    /// <summary>
    /// Compared ignoring case and surrounding whitespace.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>
    /// Optional entries that already exist locally are checked only by an
    /// explicit full verification.
    /// </summary>
    [JsonPropertyName("optional")]
    public bool Optional { get; set; }

    /// <summary>
    /// Backslashes become forward slashes and outer slashes are trimmed: Dir "data\" and Name
    /// "a.bin" give "data/a.bin". With an empty Dir it is just the name.
    /// </summary>
    [JsonIgnore]
    public string RelativePath
    {
        get
        {
            var d = (Dir ?? string.Empty).Replace('\\', '/').Trim('/');
            var n = (Name ?? string.Empty).Replace('\\', '/').Trim('/');
            return d.Length == 0 ? n : d + "/" + n;
        }
    }

    public override string ToString() => RelativePath;
}
