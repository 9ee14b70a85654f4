/*
 * Starts the WPF launcher in one of two modes. When the first argument is "--guard", it reads a
 * process id and an executable path, awaits SessionGuard.RunAsync and then shuts down without
 * showing a window. Otherwise it takes a named event so that only one launcher runs per session,
 * opens the shared session event and shows MainWindow. Handlers registered in the constructor log
 * every unhandled exception, and a dispatcher exception also shows one error box and exits with
 * code -1.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalvoRix.App.Services;
using ZalvoRix.Core.Services;

namespace ZalvoRix.App;

public partial class App : System.Windows.Application
{
    private EventWaitHandle? _session;
    private EventWaitHandle? _instance;
    /// <summary>
    /// Set from 0 to 1 with Interlocked.Exchange, so only the first dispatcher exception shows the
    /// error box.
    /// </summary>
    private int _fatalErrorShown;

    public App()
    {
        // The log is set up before any handler is attached, so early failures can still be
        // written.
        AppLog.Initialize();
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLog.Write("WPF startup entered.");

        if (e.Args.Length >= 1 && e.Args[0] == "--guard")
        {
            // No window is shown in guard mode, so the process stays alive until the finally block
            // calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // A missing or non-numeric id becomes 0; for example "--guard abc" passes 0.
                var processId = e.Args.Length > 1 && int.TryParse(e.Args[1], out var parsed) ? parsed : 0;
                var executablePath = e.Args.Length > 2 ? e.Args[2] : string.Empty;
                // An empty, whitespace-only or "none" path is passed as null.
                await SessionGuard.RunAsync(processId, string.IsNullOrWhiteSpace(executablePath) || executablePath == "none" ? null : executablePath);
            }
            finally
            {
                Shutdown();
            }
            return;
        }

        var startedFromClient = LaunchGate.WasInvokedForClient(e.Args, out _);

        // The "Local\\" prefix limits the name to the current Windows session. The handle stays in
        // a field, so the name is held until OnExit disposes it.
        _instance = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\ZalvoRix.LauncherInstance", out var createdNew);
        if (!createdNew)
        {
            Shutdown();
            return;
        }

        _session = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\ZalvoRix.Session", out _);
        var window = new MainWindow(startedFromClient);
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Write($"ZalvoRix exiting with code {e.ApplicationExitCode}.");
        _instance?.Dispose();
        _session?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.WriteException("DispatcherUnhandledException", e.Exception);
        // Marking the exception handled stops WPF from ending the process before the message box
        // can appear.
        e.Handled = true;
        // Exchange returns the previous value, so later exceptions are only logged.
        if (Interlocked.Exchange(ref _fatalErrorShown, 1) != 0) return;
        MessageBox.Show(L10n.T("ZalvoRix could not continue. Details were saved to:\n\n", "ZalvoRix no pudo continuar. Los detalles se guardaron en:\n\n") + AppLog.FilePath,
            "ZalvoRix Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(-1);
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
            AppLog.WriteException("AppDomain.UnhandledException", exception);
        else
            AppLog.Write("AppDomain.UnhandledException: " + e.ExceptionObject);
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        AppLog.WriteException("TaskScheduler.UnobservedTaskException", e.Exception);
        // The exception is marked observed once it has been logged.
        e.SetObserved();
    }
}
