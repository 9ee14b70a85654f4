/*
 * Hosts the launcher view, with MainViewModel as its data context. When the window has loaded, it
 * starts setting up the news WebView2 without awaiting it, then awaits the view model's
 * InitializeAsync unless launcher initialization is turned off. The news view stays on the
 * configured NewsUrl: pop-ups and links that lead elsewhere go to MainViewModel.OpenLink instead.
 * Any failure replaces the view with a fallback panel. The log list scrolls to its newest entry
 * after each addition.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalvoRix.App.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace ZalvoRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Chains with startedFromClient false and launcher initialization turned on.
    /// </summary>
    public MainWindow() : this(false, true) { }
    private readonly MainViewModel _viewModel = new();

    public MainWindow(bool startedFromClient, bool initializeLauncher = true)
    {
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.Log.CollectionChanged += ScrollLogToEnd;

        Loaded += async (_, _) =>
        {
            // The task is discarded, so news setup does not hold up launcher initialization; its
            // own catch handles failures.
            _ = InitializeNewsAsync();
            if (initializeLauncher)
                await _viewModel.InitializeAsync(startedFromClient);
        };
    }

    private async Task InitializeNewsAsync()
    {
        try
        {
            await NewsWebView.EnsureCoreWebView2Async();
            NewsWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            NewsWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            NewsWebView.CoreWebView2.NewWindowRequested += OpenNewsLinkExternally;
            NewsWebView.CoreWebView2.NavigationStarting += KeepNewsNavigationExternal;
            NewsWebView.NavigationCompleted += OnNewsNavigationCompleted;
            // Setting Source starts the first navigation, so the handlers are attached before it.
            // A relative or malformed NewsUrl throws here and is caught below.
            NewsWebView.Source = new Uri(_viewModel.Settings.NewsUrl, UriKind.Absolute);
        }
        catch
        {
            // Any failure during setup swaps the loading indicator and view for the fallback
            // panel.
            NewsLoading.Visibility = Visibility.Collapsed;
            NewsWebView.Visibility = Visibility.Collapsed;
            NewsFallback.Visibility = Visibility.Visible;
        }
    }

    private void OnNewsNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A link that KeepNewsNavigationExternal cancelled also ends here as failed; the news page
        // already shown stays. A cancelled first load still shows the fallback.
        if (!e.IsSuccess && !(e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled && NewsWebView.Visibility == Visibility.Visible))
        {
            NewsLoading.Visibility = Visibility.Collapsed;
            NewsWebView.Visibility = Visibility.Collapsed;
            NewsFallback.Visibility = Visibility.Visible;
            return;
        }

        NewsLoading.Visibility = Visibility.Collapsed;
        NewsWebView.Visibility = Visibility.Visible;
    }

    private static void OpenNewsLinkExternally(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled stops WebView2 from opening its own pop-up window.
        e.Handled = true;
        MainViewModel.OpenLink(e.Uri);
    }

    private void KeepNewsNavigationExternal(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (string.Equals(e.Uri?.TrimEnd('/'), _viewModel.Settings.NewsUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return;
        if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
            return;

        // The in-view navigation is cancelled and the link is handed off instead.
        e.Cancel = true;
        MainViewModel.OpenLink(e.Uri);
    }

    private void ScrollLogToEnd(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions scroll the list, and nothing happens when it is empty.
        if (e.Action != NotifyCollectionChangedAction.Add || LogList.Items.Count == 0) return;
        // ContextIdle defers the scroll until pending layout has run; the count is checked again
        // because the list may have emptied before then.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (LogList.Items.Count > 0)
                LogList.ScrollIntoView(LogList.Items[^1]!);
        });
    }
}
