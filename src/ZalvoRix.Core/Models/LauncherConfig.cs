/*
 * Holds the launcher's settings in two groups: server details (name, site links, rate strings, and
 * image paths paired with link targets) and download details. Both nested objects are created
 * along with the config, so Server and Downloads are never null even when nothing has been filled
 * in.
 */
namespace ZalvoRix.Core.Models;

/// <summary>
/// Launcher configuration: server metadata and download information.
/// </summary>
public sealed class LauncherConfig
{
    public ServerInfo Server { get; set; } = new();
    public DownloadsInfo Downloads { get; set; } = new();
}

public sealed class ServerInfo
{
    public string ServerName { get; set; } = "ZalvoRix";
    public string? WebsiteUrl { get; set; }
    public string? ForumUrl { get; set; }
    public string? VoteUrl { get; set; }
    public string? DiscordUrl { get; set; }
    public string? ExpRate { get; set; }
    public string? MesoRate { get; set; }
    public string? DropRate { get; set; }
    public string? BannerImage { get; set; }
    public string? BannerUrl { get; set; }
    public string? NewsImage { get; set; }
    public string? NewsUrl { get; set; }
    public string? EventsImage { get; set; }
    public string? EventsUrl { get; set; }
    public string? BackgroundImage { get; set; }
}

public sealed class DownloadsInfo
{
    public string? Url { get; set; }

    /// <summary>
    /// Version falls back to "0" rather than null, so it always holds a string even when no version
    /// was supplied.
    /// </summary>
    public string Version { get; set; } = "0";
    public string? LauncherName { get; set; }
    public string? ClientName { get; set; }
    public string? LauncherLink { get; set; }

    /// <summary>
    /// Getter-only with case-insensitive keys, so callers fill this existing dictionary instead of
    /// replacing it, and "Url" and "url" address the same entry.
    /// </summary>
    public Dictionary<string, string> Raw { get; } = new(StringComparer.OrdinalIgnoreCase);
}
