/*
 * Builds the main window from the service provider it is given, handing that same provider to the
 * Blazor web view and attaching WebView2 lifecycle handlers that only log. Outside a self-test
 * run, it restores size and maximized state from settings and watches window state changes. A
 * change into or out of minimized hides and reshows the web view, and every change queues a
 * repaint through the shared DocumentSession. On closing, the maximized flag and, in Normal state,
 * the size are written back to settings and saved.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using TorlaRex.Core.Services;
using TorlaRex.Services;

namespace TorlaRex;

/// <summary>
/// Represents the MainWindow control.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ISettingsService _settingsService;
    private readonly DocumentSession _session;
    private readonly ILogger<MainWindow> _logger;
    private WindowState _previousWindowState;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow" /> class.
    /// </summary>
    /// <param name="serviceProvider">The service provider.</param>
    public MainWindow(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        _session = serviceProvider.GetRequiredService<DocumentSession>();
        _logger = serviceProvider.GetRequiredService<ILogger<MainWindow>>();

        // The view resolves its components from this provider, so singletons such as
        // DocumentSession are the same instances the window and App use.
        BlazorView.Services = serviceProvider;
        BlazorView.BlazorWebViewInitialized += (_, args) =>
        {
            _logger.LogInformation("BlazorWebView initialized.");
            args.WebView.CoreWebView2.NavigationCompleted += (_, completed) =>
            {
                _logger.LogInformation(
                    "WebView2 navigation completed. Success={Success}, Status={Status}.",
                    completed.IsSuccess,
                    completed.WebErrorStatus);
            };
            args.WebView.CoreWebView2.DOMContentLoaded += (_, _) =>
            {
                _logger.LogInformation("WebView2 DOM content loaded.");
            };
            args.WebView.CoreWebView2.ProcessFailed += (_, failed) =>
            {
                _logger.LogError("WebView2 process failed: {Kind}.", failed.ProcessFailedKind);
            };
        };
        BlazorView.UrlLoading += (_, args) =>
        {
            _logger.LogInformation("BlazorWebView loading '{Url}'.", args.Url);
        };

        // App minimizes the window for a self-test after construction, so skipping this keeps
        // saved placement out of that run and never attaches the state handler or its surface
        // recreation.
        if (!_session.IsSelfTest)
        {
            RestoreWindowPlacement();
            StateChanged += OnStateChanged;
        }

        // Seeds the value OnStateChanged compares against, so the first change is judged from the
        // restored state, for example Maximized after RestoreWindowPlacement.
        _previousWindowState = WindowState;
        Closing += OnClosing;
    }

    /// <summary>
    /// Restores the window placement.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        Core.Models.UserSettingsModel settings = _settingsService.Current;

        // Saved size is applied only when both dimensions meet the XAML minimums; if either is
        // smaller, both keep the XAML size.
        if (settings.WindowWidth >= MinWidth && settings.WindowHeight >= MinHeight)
        {
            Width = settings.WindowWidth;
            Height = settings.WindowHeight;
        }

        // Either flag maximizes the window, but only WindowMaximized is written back on close.
        if (settings.OpenMaximized || settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // The stored state is updated before any refresh work, so it stays current even if the
        // code below throws.
        WindowState previousWindowState = _previousWindowState;
        _previousWindowState = WindowState;
        try
        {
            // For example, Normal to Minimized or Minimized to Maximized recreates the surface,
            // while Normal to Maximized only queues a repaint.
            if (previousWindowState == WindowState.Minimized || WindowState == WindowState.Minimized)
            {
                RecreateWebViewSurface();
            }

            // Background priority runs after pending render work, including the Render-priority
            // reshow queued by RecreateWebViewSurface.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                _session.RequestRepaint);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Refreshing the web view after a window state change failed.");
        }
    }

    /// <summary>
    /// Recreates the WebView2 surface by hiding the control and showing it again at render priority.
    /// </summary>
    private void RecreateWebViewSurface()
    {
        BlazorView.Visibility = Visibility.Collapsed;
        // The reshow is queued instead of done inline, so the collapse takes effect in an earlier
        // dispatcher pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () => BlazorView.Visibility = Visibility.Visible);
    }

    /// <summary>
    /// Handles the closing event.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event data.</param>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        Core.Models.UserSettingsModel settings = _settingsService.Current;
        settings.WindowMaximized = WindowState == WindowState.Maximized;

        // Size is recorded only in Normal state; in other states the previously saved size is
        // kept.
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = Width;
            settings.WindowHeight = Height;
        }

        // Runs on every close, including a self-test run.
        _settingsService.Save();
    }
}
