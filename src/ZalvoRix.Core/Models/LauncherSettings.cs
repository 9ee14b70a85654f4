using System.Text.Json;

namespace ZalvoRix.Core.Models;

/// <summary>
/// Local settings, read from a JSON file beside the launcher.
/// </summary>
public sealed class LauncherSettings
{
    public string ConfigUrl { get; set; } = string.Empty;
    public string ManifestUrl { get; set; } = string.Empty;
    /// <summary>
    /// Takes precedence over the manifest's baseUrl when set.
    /// </summary>
    public string? BaseUrlOverride { get; set; }
    public string NewsUrl { get; set; } = string.Empty;
    public string GameDirectory { get; set; } = string.Empty;
    public bool VerifyHashes { get; set; } = true;
    public bool ApplyDeletions { get; set; } = true;
    public int ParallelDownloads { get; set; } = 4;

    /// <summary>
    /// A missing or unreadable file gives the defaults, so the launcher still starts. An empty or
    /// relative GameDirectory is resolved against the settings file's folder.
    /// </summary>
    public static LauncherSettings Load(string path)
    {
        LauncherSettings? settings = null;
        try
        {
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path));
        }
        catch { /* unreadable settings fall back to the defaults */ }
        settings ??= new LauncherSettings();

        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        settings.GameDirectory = Path.GetFullPath(Path.Combine(folder, settings.GameDirectory ?? string.Empty));
        return settings;
    }
}
