/*
 * Lets code on any thread show the open-file dialog, set the window title and shut down, by
 * routing UI work through Invoke. Invoke runs the callback directly when there is no application
 * or the caller is already on the dispatcher thread, and otherwise marshals it synchronously. App
 * sets HostWindow after creating the window; until then the dialog has no owner and title changes
 * are ignored. Every public member except Exit catches and logs failures, so callers get null or
 * nothing instead of an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TorlaRex.Core;
using TorlaRex.Core.Services;

namespace TorlaRex.Services;

/// <summary>
/// Implements shell interactions through WPF dispatcher and dialog types.
/// </summary>
public sealed class ShellService : IShellService
{
    private readonly ILogger<ShellService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShellService" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public ShellService(ILogger<ShellService> logger) => _logger = logger;

    /// <summary>
    /// Gets or sets the host window.
    /// </summary>
    /// <value>The window.</value>
    public Window? HostWindow { get; set; }

    /// <inheritdoc />
    public string? PickMarkdownFile(string initialDirectory)
    {
        string? result = null;
        try
        {
            // Returns null both when the user cancels and when showing the dialog fails.
            result = Invoke(() =>
            {
                // With extensions ".md" and ".markdown", the label reads "*.md; *.markdown" while
                // the pattern after the bar is "*.md;*.markdown"; a second entry offers all files.
                string extensions = string.Join(
                    "; ",
                    AppPaths.MarkdownExtensions.Select(extension => "*" + extension));

                OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = "Open markdown file",
                    Filter = "Markdown files (" + extensions + ")|" + string.Join(";", AppPaths.MarkdownExtensions.Select(extension => "*" + extension)) + "|All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };

                // An empty, whitespace or nonexistent directory leaves the dialog at its own
                // default location.
                if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
                {
                    dialog.InitialDirectory = initialDirectory;
                }

                // Passing HostWindow makes the dialog modal to that window.
                bool? accepted = HostWindow is null ? dialog.ShowDialog() : dialog.ShowDialog(HostWindow);
                return accepted == true ? dialog.FileName : null;
            });
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Showing the open-file dialog failed.");
        }

        return result;
    }

    /// <inheritdoc />
    public void SetWindowTitle(string title)
    {
        try
        {
            // The true result only satisfies Invoke's Func<T> signature.
            Invoke(() =>
            {
                if (HostWindow is not null)
                {
                    HostWindow.Title = title;
                }

                return true;
            });
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Setting the window title failed.");
        }
    }

    /// <inheritdoc />
    public void RevealInExplorer(string filePath)
    {
        try
        {
            // The full path is quoted so spaces survive, and /select opens the containing folder
            // with the file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(filePath) + "\"") { UseShellExecute = true });
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Opening Explorer for '{FilePath}' failed.", filePath);
        }
    }

    /// <inheritdoc />
    public void OpenWithDefaultApplication(string filePath)
    {
        try
        {
            // With UseShellExecute, the shell chooses the handler registered for the file's type.
            Process.Start(new ProcessStartInfo(Path.GetFullPath(filePath)) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Opening '{FilePath}' with its default application failed.", filePath);
        }
    }

    /// <inheritdoc />
    public void OpenDefaultAppsSettings()
    {
        try
        {
            FileAssociationService.OpenWindowsDefaultAppsSettings();
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Opening the Windows default apps settings failed.");
        }
    }

    /// <inheritdoc />
    public void Exit() => Invoke(() =>
    {
        // Exit has no catch, so a marshalling failure reaches the caller; with no current
        // application it does nothing.
        Application.Current?.Shutdown();
        return true;
    });

    /// <summary>
    /// Invokes the specified callback.
    /// </summary>
    /// <typeparam name="T">The type parameter.</typeparam>
    /// <param name="callback">The callback.</param>
    /// <returns>The invoke result.</returns>
    private static T Invoke<T>(Func<T> callback)
    {
        T result;
        // With no Application there is no dispatcher, so the callback runs on the caller's thread.
        if (Application.Current is null || Application.Current.Dispatcher.CheckAccess())
        {
            result = callback();
        }
        else
        {
            // Dispatcher.Invoke blocks until the callback finishes on the UI thread and rethrows
            // its exception here, where the public members catch it.
            result = Application.Current.Dispatcher.Invoke(callback);
        }
        return result;
    }
}
