/*
 * Holds one file's download state for data binding: its path, its size, a progress fraction and a
 * localized status that starts as "Waiting".
 */
using System;
using ZalvoRix.App.Mvvm;
using ZalvoRix.Core.Services;

namespace ZalvoRix.App.ViewModels;

public sealed class DownloadProgressItem : ObservableObject
{
    private double _progress;
    public required string FilePath { get; init; }
    public long TotalBytes { get; init; }
    public double Progress
    {
        get => _progress;
        set
        {
            // Values are clamped, so 1.3 is stored as 1, and PercentText is refreshed only when
            // the stored value changes.
            if (SetProperty(ref _progress, Math.Clamp(value, 0d, 1d)))
                OnPropertyChanged(nameof(PercentText));
        }
    }
    public string PercentText => $"{Progress:P0}";
    private string _status = L10n.T("Waiting", "En espera");
    public string Status { get => _status; set => SetProperty(ref _status, value); }
}
