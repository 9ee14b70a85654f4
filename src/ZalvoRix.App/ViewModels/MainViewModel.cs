/*
 * Drives the launcher window. It runs update passes through UpdateService (configuration,
 * manifest, verification plan, then applying the plan), turns every progress report into bindable
 * state and log lines, and launches the client after a successful pass. RunUpdateAsync is the only
 * writer of IsBusy, _lastResult and _cancellation, and the commands' CanExecute checks read them.
 * So Play is offered only after a pass that ended Done, and Verify only while idle. OnProgress is
 * the single sink for reports, both the view model's own phase messages and the service's.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZalvoRix.App.Mvvm;
using ZalvoRix.App.Services;
using ZalvoRix.Core.Models;
using ZalvoRix.Core.Services;

namespace ZalvoRix.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private const string CacheFileName = "zalvorix.verify.json";
    private readonly UpdateService _updater = new(new HttpClient());
    // One Progress instance for every report, so the view model's own phases and the service's
    // reports reach the UI thread in the order they were made.
    private readonly IProgress<UpdateProgress> _progress;
    /// <summary>
    /// Maps a file's relative path to its row in Downloads, ignoring case, so OnProgress can find
    /// the row that a report's FilePath names. It is rebuilt for each pass.
    /// </summary>
    private readonly Dictionary<string, DownloadProgressItem> _items = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _cancellation;
    private UpdatePhase _lastResult = UpdatePhase.Idle;
    private LauncherConfig _config = new();
    private UpdateProgress? _progressValue;
    private bool _isBusy;

    public MainViewModel()
    {
        // Settings are read once from launcher.settings.json beside the executable, and every
        // later pass uses this same object.
        Settings = LauncherSettings.Load(Path.Combine(AppContext.BaseDirectory, "launcher.settings.json"));
        // Progress<T> captures the synchronization context of the constructing thread, so
        // OnProgress runs on the UI thread when the view model is built there.
        _progress = new Progress<UpdateProgress>(OnProgress);
        PlayCommand = new RelayCommand(_ => Play(), () => !IsBusy && _lastResult == UpdatePhase.Done);
        VerifyCommand = new RelayCommand(async _ => await RunUpdateAsync(true), () => !IsBusy);
        CancelCommand = new RelayCommand(_ => _cancellation?.Cancel(), () => IsBusy);
        OpenLinkCommand = new RelayCommand(url => OpenLink(url as string));
    }

    public LauncherSettings Settings { get; }
    public LauncherConfig Config { get => _config; private set => SetProperty(ref _config, value); }
    public ObservableCollection<string> Log { get; } = new();
    public ObservableCollection<DownloadProgressItem> Downloads { get; } = new();

    public UpdateProgress? Progress
    {
        get => _progressValue;
        private set
        {
            // TransferText is derived from Progress, so its change is raised only when SetProperty
            // reports that Progress changed.
            if (SetProperty(ref _progressValue, value))
                OnPropertyChanged(nameof(TransferText));
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Asks WPF to re-query every command's CanExecute, since all of them depend on IsBusy.
            if (SetProperty(ref _isBusy, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Files and bytes done and the speed, for the line under the progress bar.</summary>
    public string TransferText
    {
        get
        {
            // Returns empty outside the Downloading phase. Byte counts are divided by 1048576:
            // 5242880 of 10485760 bytes at 524288 bytes per second reads 5.0/10.0 MB - 0.50 MB/s.
            if (Progress is not { Phase: UpdatePhase.Downloading } p) return string.Empty;
            var amounts = $"{p.BytesDone / 1048576d:0.0}/{p.BytesTotal / 1048576d:0.0} MB - {p.BytesPerSecond / 1048576d:0.00} MB/s";
            return L10n.T($"{p.FilesDone}/{p.FilesTotal} files - {amounts}", $"{p.FilesDone}/{p.FilesTotal} archivos - {amounts}");
        }
    }

    public ICommand PlayCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenLinkCommand { get; }

    public async Task InitializeAsync(bool startedFromClient)
    {
        // Only a start from the client plays on its own, and only after a pass that ended Done. A
        // cancelled or failed pass leaves the window open.
        if (await RunUpdateAsync(false) == UpdatePhase.Done && startedFromClient)
            Play();
    }

    private async Task<UpdatePhase> RunUpdateAsync(bool fullVerification)
    {
        // A second call while a pass runs does nothing and returns Idle, which callers treat as
        // not Done.
        if (IsBusy) return UpdatePhase.Idle;
        IsBusy = true;
        // Cleared at the start so Play stays unavailable while the pass runs, even if the previous
        // pass succeeded.
        _lastResult = UpdatePhase.Idle;
        // The field lets CancelCommand reach the source. The local using disposes it when the
        // method returns, after the finally block has already cleared the field, so the field
        // never points at a disposed source.
        using var cancellation = _cancellation = new CancellationTokenSource();
        var ct = cancellation.Token;
        var result = UpdatePhase.Done;
        try
        {
            Report(UpdatePhase.LoadingConfig, L10n.T("Loading the server configuration", "Cargando la configuracion del servidor"));
            Config = await _updater.LoadConfigAsync(Settings, ct);
            Report(UpdatePhase.LoadingManifest, L10n.T("Loading the file list", "Cargando la lista de archivos"));
            var manifest = await _updater.LoadManifestAsync(Settings, ct);
            // The cache file lives in the game directory, and the same cache object is handed to
            // both planning and applying.
            var cache = VerificationCache.Load(Path.Combine(Settings.GameDirectory, CacheFileName));
            var plan = await _updater.BuildPlanAsync(Settings, manifest, cache, fullVerification, _progress, ct);

            // Rows are rebuilt from the plan's downloads only, so files that need no download get
            // no row.
            Downloads.Clear();
            _items.Clear();
            foreach (var action in plan.Downloads)
            {
                var item = new DownloadProgressItem { FilePath = action.Entry.RelativePath, TotalBytes = action.Bytes };
                _items[item.FilePath] = item;
                Downloads.Add(item);
            }
            await _updater.ApplyAsync(plan, Settings, cache, _progress, ct);
            // Posted like every other report. The result stays Done because nothing was thrown.
            Report(UpdatePhase.Done, L10n.T("The game is up to date.", "El juego esta actualizado."));
        }
        catch (OperationCanceledException)
        {
            result = UpdatePhase.Cancelled;
            Report(result, L10n.T("The update was cancelled.", "La actualizacion fue cancelada."));
        }
        catch (Exception ex)
        {
            result = UpdatePhase.Failed;
            Report(result, ex.Message);
        }
        finally
        {
            _cancellation = null;
            // _lastResult is set before IsBusy turns false, so the command re-query that IsBusy
            // triggers already sees the new result.
            _lastResult = result;
            IsBusy = false;
        }
        return result;
    }

    private void Report(UpdatePhase phase, string message) => _progress.Report(new UpdateProgress { Phase = phase, Message = message });

    private void OnProgress(UpdateProgress report)
    {
        // Compared before Progress is replaced. The first report always counts as a phase change,
        // because Progress starts null.
        var phaseChanged = Progress?.Phase != report.Phase;
        Progress = report;
        if (report.FilePath != null && _items.TryGetValue(report.FilePath, out var item))
        {
            // A finished file shows 1. Otherwise the row shows the share of its size: 32768 of
            // 131072 bytes gives 0.25. A row with no known size stays at 0 instead of dividing by
            // zero.
            item.Progress = report.FileCompleted ? 1d : item.TotalBytes > 0 ? (double)report.FileBytesDone / item.TotalBytes : 0d;
            item.Status = report.FileCompleted ? L10n.T("Updated", "Actualizado") : L10n.T("Downloading", "Descargando");
        }
        // Chunks and verified files are too many to log; phase changes, completed files, removals
        // and errors are kept.
        if (phaseChanged || report.FileCompleted || report.Phase is UpdatePhase.Cleaning or UpdatePhase.Failed)
            AddLog(report.Message);
    }

    private void AddLog(string message)
    {
        // The on-screen line carries the local time, while the app log gets the bare message.
        Log.Add($"{DateTime.Now:HH:mm:ss} {message}");
        AppLog.Write(message);
    }

    private void Play()
    {
        // The client's file name comes from the server configuration loaded by the last pass.
        var name = Config.Downloads.ClientName;
        var clientPath = string.IsNullOrWhiteSpace(name) ? null : Path.Combine(Settings.GameDirectory, name);
        if (clientPath == null || !File.Exists(clientPath))
        {
            AddLog(L10n.T($"The game client was not found: {name}", $"No se encontro el cliente del juego: {name}"));
            return;
        }
        // The launcher shuts itself down right after starting the client.
        LaunchGate.StartClient(clientPath);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Used by the link buttons and the news page: only http and https open, in the default browser.
    /// </summary>
    internal static void OpenLink(string? url)
    {
        // Null, relative or malformed text is ignored without any message.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
        // Shell execution hands the URL to the system's default handler for its scheme.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
