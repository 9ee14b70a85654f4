using System;
using System.IO;

namespace ZalvoRix.App.Services;

/// <summary>
/// A plain text log in the user's local data folder, so a failure can be read after the launcher
/// has closed.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoRix", "launcher.log");

    public static void Initialize()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); }
        catch { /* Write swallows the failure again; the launcher runs without a log */ }
        Write($"ZalvoRix started: {Environment.CommandLine}");
    }

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { /* logging must never take the launcher down */ }
    }

    public static void WriteException(string context, Exception exception) => Write(context + ": " + exception);
}
