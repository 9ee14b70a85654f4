using System.Reflection;
using ZalvoRix.Core.Models;

namespace ZalvoRix.Core.Services;

/// <summary>
/// Reads the server's launcher configuration, an INI file with [Server] and [Downloads] sections
/// whose keys are the property names of ServerInfo and DownloadsInfo.
/// </summary>
public static class LauncherConfigParser
{
    public static async Task<LauncherConfig> LoadAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return Parse(text);
    }

    private static LauncherConfig Parse(string text)
    {
        var config = new LauncherConfig();
        object? section = null;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] is ';' or '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                var name = line[1..^1].Trim();
                section = name.Equals("Server", StringComparison.OrdinalIgnoreCase) ? config.Server
                    : name.Equals("Downloads", StringComparison.OrdinalIgnoreCase) ? config.Downloads
                    : null;
                continue;
            }

            var separator = line.IndexOf('=');
            // Lines outside a known section, or without a key, are ignored.
            if (section == null || separator <= 0) continue;
            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (section == config.Downloads) config.Downloads.Raw[key] = value;
            // An empty value keeps the model's default.
            if (value.Length == 0) continue;
            var property = section.GetType().GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is { CanWrite: true } && property.PropertyType == typeof(string))
                property.SetValue(section, value);
        }
        return config;
    }
}
