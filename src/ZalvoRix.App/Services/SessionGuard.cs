/*
 * Holds a named manual-reset event for as long as a chosen game client process runs, then releases
 * it. RunAsync opens the event, asks FindClient for the process, and awaits its exit. FindClient
 * looks the process up by id, or, when there is no id, scans every process for one started from
 * the given executable. Both handles are released when RunAsync ends, including the early return
 * when no client is found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoRix.App.Services;

/// <summary>
/// Keeps the launcher's session event open while the game client runs, after the launcher window
/// has closed.
/// </summary>
public static class SessionGuard
{
    public static async Task RunAsync(int processId, string? executablePath)
    {
        // The handle is opened before the client is looked up and kept until RunAsync returns. It
        // is never signalled here, only held.
        using var session = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\ZalvoRix.Session");
        using var client = FindClient(processId, executablePath);
        if (client == null)
        {
            AppLog.Write($"Session guard: no client process {processId} ({executablePath}).");
            return;
        }

        AppLog.Write($"Session guard: waiting for process {client.Id} ({executablePath}).");
        await client.WaitForExitAsync();
        AppLog.Write($"Session guard: process {client.Id} exited.");
    }

    private static Process? FindClient(int processId, string? executablePath)
    {
        // With a positive id only that process is considered. Zero or a negative id falls through
        // to the path scan.
        if (processId > 0)
        {
            try
            {
                var process = Process.GetProcessById(processId);
                // A reused process id must not keep the session open for another program.
                if (executablePath == null || RunsFrom(process, executablePath)) return process;
                process.Dispose();
            }
            catch (ArgumentException) { /* the client has already exited */ }
            return null;
        }

        if (executablePath == null) return null;
        foreach (var process in Process.GetProcesses())
        {
            if (RunsFrom(process, executablePath)) return process;
            process.Dispose();
        }
        return null;
    }

    private static bool RunsFrom(Process process, string executablePath)
    {
        try
        {
            var module = process.MainModule?.FileName;
            // Both paths go through GetFullPath, so differently written paths to the same file
            // compare equal, ignoring case.
            return module != null && string.Equals(Path.GetFullPath(module), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; /* exited, or another user's process */ }
    }
}
