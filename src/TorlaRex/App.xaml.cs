using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorlaRex.Core;
using TorlaRex.Core.Logging;
using TorlaRex.Core.Services;
using TorlaRex.Services;

namespace TorlaRex;

/// <summary>
/// Implements the Standalone application root and composition root.
/// </summary>
public partial class App : Application
{
    // Process arguments understood by this entry executable.
    private const string RegisterSwitch = "--register";
    private const string UnregisterSwitch = "--unregister";
    private const string SelfTestSwitch = "--selftest";

    /// <summary>
    /// The HRESULT that WebView2 raises when no usable Direct3D device exists,
    /// typically inside a disconnected remote desktop session.
    /// </summary>
    private const int NoDirect3DDeviceHResult = unchecked((int)0x8876086A);

    /// <summary>
    /// Prefix on a self test result meaning the run could not be evaluated on this
    /// machine rather than that the application is broken.
    /// </summary>
    private const string SelfTestSkippedPrefix = "SKIPPED";

    private ServiceProvider? _serviceProvider;
    private bool _isSelfTest;

    /// <summary>
    /// Handles the startup event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The process ID is set before any window exists so that Windows groups the taskbar entry
        // under it. Failure is absorbed inside.
        TrySetAppUserModelId();

        // The provider is built before the handler is attached, so the handler can log and reach
        // DocumentSession. Exceptions raised before the next line never reach that handler.
        _serviceProvider = BuildServiceProvider();
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        ParseArguments(e.Args, out string? filePath, out bool selfTest, out string? maintenanceSwitch);
        // This must be set before any window exists, so that UI-thread failures go to the self
        // test result and no message box appears.
        _isSelfTest = selfTest;

        // The register and unregister switches never create a window. They end the process with
        // their own exit code, even when a file or --selftest is also given.
        if (maintenanceSwitch is not null)
        {
            RunMaintenanceSwitch(maintenanceSwitch);
            return;
        }

        // The session is filled before MainWindow is constructed, because its constructor reads
        // IsSelfTest.
        DocumentSession session = _serviceProvider.GetRequiredService<DocumentSession>();
        session.InitialFilePath = filePath;
        session.IsSelfTest = selfTest;

        // The cast requires IShellService to be registered as ShellService. HostWindow lets
        // dialogs and title changes target this window.
        MainWindow window = new MainWindow(_serviceProvider);
        ((ShellService)_serviceProvider.GetRequiredService<IShellService>()).HostWindow = window;
        MainWindow = window;

        if (selfTest)
        {
            RunSelfTest(window, session);
        }
        else
        {
            window.Show();
        }
    }

    /// <summary>
    /// Handles the exit event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected override void OnExit(ExitEventArgs e)
    {
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Parses the arguments.
    /// </summary>
    /// <param name="args">The args.</param>
    /// <param name="filePath">The path or file/folder.</param>
    /// <param name="selfTest">The self test.</param>
    /// <param name="maintenanceSwitch">The maintenance switch.</param>
    private static void ParseArguments(string[] args, out string? filePath, out bool selfTest, out string? maintenanceSwitch)
    {
        filePath = null;
        selfTest = false;
        maintenanceSwitch = null;

        foreach (string argument in args)
        {
            if (string.Equals(argument, RegisterSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(argument, UnregisterSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // When both switches appear, the last one wins. For "--Register --unregister" the
                // switch is "--unregister".
                maintenanceSwitch = argument.ToLowerInvariant();
            }
            else if (string.Equals(argument, SelfTestSwitch, StringComparison.OrdinalIgnoreCase))
            {
                selfTest = true;
            }
            else if (!argument.StartsWith("--", StringComparison.Ordinal) && filePath is null)
            {
                filePath = argument;
            }
        }
    }

    /// <summary>
    /// Runs the maintenance switch.
    /// </summary>
    /// <param name="maintenanceSwitch">The maintenance switch.</param>
    private void RunMaintenanceSwitch(string maintenanceSwitch)
    {
        int exitCode = 0;
        IFileAssociationService associations = _serviceProvider!.GetRequiredService<IFileAssociationService>();
        try
        {
            if (string.Equals(maintenanceSwitch, RegisterSwitch, StringComparison.OrdinalIgnoreCase))
            {
                // Exit codes are 0 for success, 2 when Register reports false, and 1 when either
                // action throws. Unregister has no result, so it yields 0 unless it throws.
                exitCode = associations.Register() ? 0 : 2;
            }
            else
            {
                associations.Unregister();
            }
        }
        catch (Exception error)
        {
            _serviceProvider.GetRequiredService<ILogger<App>>().LogError(error, "Maintenance switch '{Switch}' failed.", maintenanceSwitch);
            exitCode = 1;
        }

        Shutdown(exitCode);
    }

    /// <summary>
    /// Runs the self test.
    /// </summary>
    /// <param name="window">The main window.</param>
    /// <param name="session">The session.</param>
    private void RunSelfTest(MainWindow window, DocumentSession session)
    {
        // The window must really be shown so the web view renders. It is minimized, kept off the
        // taskbar and not activated so it does not take focus.
        window.WindowState = WindowState.Minimized;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.Show();

        _ = Task.Run(async () =>
        {
            string result;
            int exitCode;
            Task<string> resultTask = session.SelfTestResult.Task;
            // The delay is not cancelled. A result that arrives after 90 seconds is ignored and
            // the run counts as a timeout.
            if (await Task.WhenAny(resultTask, Task.Delay(TimeSpan.FromSeconds(90))).ConfigureAwait(false) != resultTask)
            {
                result = "TIMEOUT: the viewer did not report a rendered document within 90 seconds.";
                exitCode = 1;
            }
            else
            {
                result = await resultTask.ConfigureAwait(false);
                // Prefix checks are ordinal and case-sensitive. "OK…" maps to 0, "SKIPPED…" to 3,
                // and anything else to 1, as does a timeout.
                exitCode = result.StartsWith("OK", StringComparison.Ordinal)
                    ? 0
                    : result.StartsWith(SelfTestSkippedPrefix, StringComparison.Ordinal) ? 3 : 1;
            }

            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                await File.WriteAllTextAsync(
                    Path.Combine(AppPaths.DataDirectory, "selftest-result.txt"),
                    result).ConfigureAwait(false);
            }
            catch
            {
                // Result file is informational only.
            }

            // This runs on a pool thread, so Shutdown is marshalled back to the UI thread.
            Dispatcher.Invoke(() => Shutdown(exitCode));
        });
    }

    /// <summary>
    /// Builds the service provider.
    /// </summary>
    /// <returns>The service provider.</returns>
    private ServiceProvider BuildServiceProvider()
    {
        ServiceCollection services = new ServiceCollection();
        services.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(new FileLoggerProvider(AppPaths.LogDirectory, LogLevel.Information));
        });
        services.AddWpfBlazorWebView();
        services.AddTelerikBlazor();
        services.AddSingleton<IMarkdownService, MarkdownService>();
        services.AddSingleton<IWordExportService, WordExportService>();
        services.AddSingleton<IFileAssociationService, FileAssociationService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IRecentFilesService, RecentFilesService>();
        services.AddSingleton<IShellService, ShellService>();
        services.AddSingleton<DocumentSession>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Handles the dispatcher unhandled exception event.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event data.</param>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            _serviceProvider?.GetRequiredService<ILogger<App>>().LogError(e.Exception, "Unhandled exception on the UI thread.");
        }
        catch (Exception)
        {
            // Never let logging mask the original exception.
        }

        if (_isSelfTest)
        {
            // A GPU/driver limitation makes rendering unverifiable on this machine; that
            // is an inconclusive outcome, not evidence the application is broken.
            string result = e.Exception.HResult == NoDirect3DDeviceHResult
                ? SelfTestSkippedPrefix + ": this Windows session has no usable Direct3D device (disconnected remote desktop or no GPU), "
                  + "so the web view could not be rendered. Run the self test again from a connected session."
                : "FAIL: " + e.Exception.GetType().Name + ": " + e.Exception.Message;
            // TrySetResult keeps only the first outcome. Later UI exceptions cannot overwrite an
            // earlier result.
            _serviceProvider?.GetRequiredService<DocumentSession>().SelfTestResult.TrySetResult(result);
        }
        else
        {
            MessageBox.Show(
                "An unexpected error occurred:" + Environment.NewLine + Environment.NewLine + e.Exception.Message,
                "JALDANIX MD Reader",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        // Every UI-thread exception is marked handled, so the application keeps running. In a self
        // test the waiting task ends the process.
        e.Handled = true;
    }

    /// <summary>
    /// Tries to set the app user model id.
    /// </summary>
    private static void TrySetAppUserModelId()
    {
        try
        {
            SetCurrentProcessExplicitAppUserModelID("BRILERO.TorlaRex");
        }
        catch (Exception)
        {
            // Non-fatal: taskbar grouping simply falls back to default behavior.
        }
    }

    /// <summary>
    /// With PreserveSig = false, a failing HRESULT is thrown as an exception rather than returned.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);
}
