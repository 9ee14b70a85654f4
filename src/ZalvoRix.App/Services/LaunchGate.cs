using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ZalvoRix.Core.Services;

namespace ZalvoRix.App.Services;

/// <summary>
/// Starts the game client and hands its session to a guard process, and tells when the client
/// itself started the launcher.
/// </summary>
public static class LaunchGate
{
    public static bool WasInvokedForClient(string[] args, out string? clientPath)
    {
        clientPath = null;
        if (args.Length == 0 || args[0] != "--client") return false;
        clientPath = args.Length > 1 ? args[1] : null;
        return true;
    }

    /// <summary>
    /// The guard is this executable in --guard mode; it holds the session until the client exits,
    /// so the launcher itself may close.
    /// </summary>
    public static void StartClient(string clientPath)
    {
        using var client = Process.Start(new ProcessStartInfo(clientPath)
        {
            WorkingDirectory = Path.GetDirectoryName(clientPath) ?? string.Empty,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException(L10n.T("The game client did not start.", "El cliente del juego no se inicio."));
        AppLog.Write($"Started the client {clientPath} as process {client.Id}.");

        var guard = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
        guard.ArgumentList.Add("--guard");
        guard.ArgumentList.Add(client.Id.ToString(CultureInfo.InvariantCulture));
        guard.ArgumentList.Add(clientPath);
        Process.Start(guard)?.Dispose();
    }
}
