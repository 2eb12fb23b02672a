/*
 * Renders a markdown reader as one Blazor component built in code: a toolbar, an optional table of
 * contents, the rendered HTML of the current document, a status bar, a notification area and three
 * dialogs. Documents come from the markdown service into _document, which the derived properties
 * and the render tree read. Each load also records the file as recent, sets the window title and
 * restarts a file watcher whose debounced events reload the same path. User settings are read live
 * from the settings service and saved after each change. Keyboard shortcuts and probes go through
 * JavaScript interop once the first render has happened. When the session asks for a self test,
 * the component drives those probes and hands one OK or FAIL line back to the session.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using TorlaRex.Core.Models;
using TorlaRex.Core.Services;
using TorlaRex.Services;

namespace TorlaRex.Components;

/// <summary>
/// The whole viewer: toolbar, table of contents and the rendered document.
/// </summary>
public class Viewer : ComponentBase, IDisposable
{
    /// <summary>
    /// Themes are stored in the settings as plain strings. IsDarkTheme compares against DarkTheme
    /// ignoring case, so any other value, including an unknown one, renders as light, and the next
    /// toggle switches it to dark.
    /// </summary>
    private const string DarkTheme = "Dark";
    private const string LightTheme = "Light";

    [Inject]
    private IMarkdownService MarkdownService { get; set; } = default!;

    [Inject]
    private IWordExportService WordExportService { get; set; } = default!;

    [Inject]
    private IFileAssociationService FileAssociationService { get; set; } = default!;

    [Inject]
    private ISettingsService SettingsService { get; set; } = default!;

    [Inject]
    private IRecentFilesService RecentFilesService { get; set; } = default!;

    [Inject]
    private IShellService ShellService { get; set; } = default!;

    [Inject]
    private DocumentSession Session { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private ILogger<Viewer> Logger { get; set; } = default!;

    /// <summary>
    /// Filled by the reference capture in BuildRenderTree once the component has rendered;
    /// ShowNotification copes with it still being unset by using a null-conditional call.
    /// </summary>
    private TelerikNotification NotificationReference { get; set; } = default!;

    /// <summary>
    /// Null until a load succeeds. The assignment in LoadAsync only runs when the markdown service
    /// returns, so a failed load leaves the previous document in place and on screen.
    /// </summary>
    private MarkdownDocumentModel? _document;
    /// <summary>
    /// The watcher and its debounce timer are created together in StartWatching and torn down
    /// together in StopWatching. Because StartWatching stops the old pair first, at most one pair
    /// exists at a time.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private System.Timers.Timer? _reloadDebounce;
    /// <summary>
    /// Guards _reloadDebounce between the watcher's Changed callback, which runs on a thread-pool
    /// thread, and StopWatching, which disposes the timer and clears the field.
    /// </summary>
    private readonly object _watchLock = new();
    /// <summary>
    /// Created on demand and passed to the browser so it can call the JSInvokable methods; it is
    /// disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<Viewer>? _selfReference;
    /// <summary>
    /// Keeps the shortcut registration, the initial load and the self test to a single run per
    /// component instance.
    /// </summary>
    private bool _initialLoadStarted;

    // ----- Transient UI state ------------------------------------------------

    private bool IsBusy { get; set; }
    /// <summary>
    /// The dialogs are always present in the render tree, and these flags only feed their Visible
    /// parameter. The dialogs' VisibleChanged callbacks write the flags back when the user closes a
    /// dialog.
    /// </summary>
    private bool IsOverwriteDialogVisible { get; set; }
    private bool IsSettingsDialogVisible { get; set; }
    private bool IsAboutDialogVisible { get; set; }
    private string OverwritePrompt { get; set; } = string.Empty;
    private string AssociationStatus { get; set; } = string.Empty;
    /// <summary>
    /// A copy of the recent-files list, refreshed at initialization and after each successful add
    /// in LoadAsync; the welcome page renders from this copy.
    /// </summary>
    private IReadOnlyList<string> RecentFiles { get; set; } = [];

    private bool HasDocument => _document is not null;
    private bool HasHeadings => _document is not null && _document.Headings.Count > 0;

    private string DocumentHtml => _document?.Html ?? string.Empty;
    /// <summary>
    /// With no document this yields a new empty list, so loops over it render nothing.
    /// </summary>
    private List<MarkdownHeadingModel> Headings => _document?.Headings ?? [];

    /// <summary>
    /// Read from the settings service on every access. The change handlers mutate this object and
    /// then call SaveAsync, so the next render sees the new values.
    /// </summary>
    private UserSettingsModel Settings => SettingsService.Current;

    /// <summary>
    /// The saved preference is kept apart from whether headings exist. A document without headings
    /// hides the table of contents without changing the setting, and the next document with
    /// headings shows it again while the setting is on.
    /// </summary>
    private bool ShowTableOfContents => Settings.ShowTableOfContents && HasHeadings;
    private bool WatchFileChanges => Settings.WatchFileChanges;
    private bool OpenMaximized => Settings.OpenMaximized;
    private int FontSizePx => Settings.FontSizePx;

    private bool IsDarkTheme => string.Equals(Settings.Theme, DarkTheme, StringComparison.OrdinalIgnoreCase);
    private string RootCssClass => IsDarkTheme ? "mdr-app mdr-app--dark" : "mdr-app mdr-app--light";
    /// <summary>
    /// The label names the theme the button switches to, not the theme in use.
    /// </summary>
    private string ThemeButtonText => IsDarkTheme ? "Licht" : "Donker";
    /// <summary>
    /// Applied as an inline style on the main content element, carrying the font size as a CSS
    /// custom property; for example, 16 gives "--mdr-font-size: 16px;".
    /// </summary>
    private string ContentStyle => $"--mdr-font-size: {FontSizePx}px;";

    private string StatusPath => _document?.FilePath ?? "Geen bestand geopend";
    /// <summary>
    /// Empty when no document is open. Otherwise it shows the word count, the size through
    /// FormatSize, and the modification time converted from UTC to local time.
    /// </summary>
    private string StatusMeta => _document is null
        ? string.Empty
        : $"{_document.WordCount} woorden · {FormatSize(_document.SizeInBytes)} · gewijzigd {_document.LastModifiedUtc.ToLocalTime():dd-MM-yyyy HH:mm}";

    /// <summary>
    /// Takes the first three components (major, minor, build) of this assembly's version, with a
    /// fixed fallback when the assembly name carries no version.
    /// </summary>
    private static string VersionText => System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// The keyboard shortcuts the reader understands, for the information dialog.
    /// </summary>
    private static readonly ShortcutModel[] Shortcuts =
    [
        new("↑ / ↓", "Een paar regels omhoog of omlaag"),
        new("Page Up / Page Down", "Een scherm omhoog of omlaag"),
        new("Ctrl + Page Up", "Naar het begin van het document"),
        new("Ctrl + Page Down", "Naar het einde van het document"),
        new("Home / End", "Naar het begin of het einde van het document"),
        new("Ctrl + X", "Export naar Word"),
        new("Ctrl + I", "Inhoudsopgave tonen of verbergen"),
        new("F1", "Dit venster"),
    ];

    /// <summary>
    /// One line of the shortcuts list.
    /// </summary>
    private sealed record ShortcutModel(string Keys, string Description);

    protected override void OnInitialized()
    {
        Logger.LogInformation("Viewer component initialized.");

        // Loading happens in OnAfterRenderAsync once the JS interop is available.
        RecentFiles = RecentFilesService.GetRecentFiles();
        // Computed here so the settings dialog has a status text before it is first opened;
        // OpenSettings recomputes it each time the dialog opens.
        RefreshAssociationStatus();

        // Paired with the unsubscribe in Dispose. The handler only queues work through
        // InvokeAsync, so the event may be raised from any thread.
        Session.RepaintRequested += OnRepaintRequested;
    }

    /// <summary>
    /// Work that needs JavaScript interop waits for the first render. The order matters: shortcuts
    /// are registered first so the self test can find them, and the self test runs after the
    /// initial load so it inspects the loaded document.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_initialLoadStarted)
        {
            _initialLoadStarted = true;
            await RegisterShortcutsAsync().ConfigureAwait(true);

            // Without an initial path the welcome page stays up, and a self test then reports that
            // no document was loaded.
            if (!string.IsNullOrWhiteSpace(Session.InitialFilePath))
            {
                await LoadAsync(Session.InitialFilePath).ConfigureAwait(true);
            }

            if (Session.IsSelfTest)
            {
                await ReportSelfTestResultAsync().ConfigureAwait(true);
            }
        }
    }

    // ----- Actions -----------------------------------------------------------

    private async Task LoadAsync(string filePath)
    {
        // Setting IsBusy and rendering before the await lets the loader replace the content while
        // the file is read and converted.
        IsBusy = true;
        StateHasChanged();
        try
        {
            // ConfigureAwait(true), here and throughout, keeps continuations on the renderer's
            // synchronization context, which StateHasChanged and the component's fields depend on.
            _document = await MarkdownService.LoadAsync(filePath).ConfigureAwait(true);

            // Records the path the service put in the document rather than the argument. It then
            // re-reads the list so the welcome page reflects the change.
            await RecentFilesService.AddAsync(_document.FilePath).ConfigureAwait(true);
            RecentFiles = RecentFilesService.GetRecentFiles();

            ShellService.SetWindowTitle($"{_document.FileName} — JALDANIX MD Reader");
            // Also runs on reloads started by the watcher itself, replacing the watcher and timer
            // that just fired. With watching switched off in the settings, it only stops the old
            // pair.
            StartWatching(_document.FilePath);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown as a notification and not rethrown, so callers such as
            // the watcher's timer and the toolbar buttons never see the exception.
            Logger.LogError(ex, "Opening '{FilePath}' failed.", filePath);
            ShowNotification($"Openen mislukt: {ex.Message}", ThemeConstants.Notification.ThemeColor.Error);
        }
        finally
        {
            // Cleared in finally so a failed load does not leave the loader on screen.
            IsBusy = false;
            StateHasChanged();
        }
    }

    private async Task OpenFileAsync()
    {
        // Opens the picker in the current document's folder; null is passed when nothing is
        // loaded.
        var currentDirectory = _document is null ? null : Path.GetDirectoryName(_document.FilePath);
        var filePath = ShellService.PickMarkdownFile(currentDirectory);
        // An empty or null result means the picker was cancelled, and the current document stays.
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            await LoadAsync(filePath).ConfigureAwait(true);
        }
    }

    private async Task ReloadAsync()
    {
        // A reload is a full LoadAsync of the same path, so it also re-adds the file to the recent
        // list and restarts the watcher.
        if (_document is not null)
        {
            await LoadAsync(_document.FilePath).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Exports in two passes when the target already exists. The first call, with overwrite false,
    /// turns an IOException into the overwrite dialog, and ConfirmOverwriteAsync repeats the call
    /// with overwrite true.
    /// </summary>
    private async Task ExportToWordAsync(bool overwrite)
    {
        // With no document there is nothing to export, and IsBusy is left untouched.
        if (_document is null)
        {
            return;
        }

        IsBusy = true;
        StateHasChanged();
        try
        {
            // The service works out the target path from the markdown path and returns it; only
            // its file name appears in the success message.
            var wordPath = await WordExportService.ExportAsync(_document.FilePath, overwrite).ConfigureAwait(true);
            ShowNotification(
                $"Word-bestand aangemaakt: {Path.GetFileName(wordPath)}",
                ThemeConstants.Notification.ThemeColor.Success);
        }
        catch (IOException ioEx) when (!overwrite)
        {
            // Because of the exception filter, this branch only handles the first attempt. The
            // dialog text reuses the IOException message. With overwrite true, the same exception
            // falls through to the generic handler below.
            OverwritePrompt = $"{ioEx.Message} Wil je het overschrijven?";
            IsOverwriteDialogVisible = true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Exporting '{FilePath}' to Word failed.", _document.FilePath);
            ShowNotification($"Export mislukt: {ex.Message}", ThemeConstants.Notification.ThemeColor.Error);
        }
        finally
        {
            // The finally runs after the overwrite branch has set the dialog flag, so this single
            // render both removes the loader and shows the dialog.
            IsBusy = false;
            StateHasChanged();
        }
    }

    private async Task ConfirmOverwriteAsync()
    {
        // The dialog is hidden before the export so it does not stay open during the second
        // attempt.
        IsOverwriteDialogVisible = false;
        await ExportToWordAsync(overwrite: true).ConfigureAwait(true);
    }

    private async Task ToggleTableOfContentsAsync()
    {
        // Each settings handler mutates the shared settings object, persists it and renders. The
        // explicit StateHasChanged matters when the call comes from a JavaScript shortcut, where
        // Blazor does not re-render on its own.
        Settings.ShowTableOfContents = !Settings.ShowTableOfContents;
        await SettingsService.SaveAsync().ConfigureAwait(true);
        StateHasChanged();
    }

    private async Task ToggleThemeAsync()
    {
        Settings.Theme = IsDarkTheme ? LightTheme : DarkTheme;
        await SettingsService.SaveAsync().ConfigureAwait(true);
        StateHasChanged();
    }

    private async Task FontSizeChangedAsync(int value)
    {
        // No clamping happens here; the 10 to 32 range comes only from the numeric text box in the
        // settings dialog.
        Settings.FontSizePx = value;
        await SettingsService.SaveAsync().ConfigureAwait(true);
        StateHasChanged();
    }

    private async Task OpenMaximizedChangedAsync(bool value)
    {
        // The value is only saved and is not applied to the current window; the settings dialog
        // notes that it takes effect on the next start.
        Settings.OpenMaximized = value;
        await SettingsService.SaveAsync().ConfigureAwait(true);
        StateHasChanged();
    }

    private async Task WatchChangedAsync(bool value)
    {
        Settings.WatchFileChanges = value;
        await SettingsService.SaveAsync().ConfigureAwait(true);
        // Switching on starts watching only when a document is open; otherwise the next LoadAsync
        // starts it. Switching off stops any watcher at once.
        if (value && _document is not null)
        {
            StartWatching(_document.FilePath);
        }
        else if (!value)
        {
            StopWatching();
        }

        StateHasChanged();
    }

    // ----- Keyboard shortcuts (JS interop) -----------------------------------

    private async Task RegisterShortcutsAsync()
    {
        try
        {
            // The ??= keeps a single reference across calls, so the browser and Dispose deal with
            // the same object.
            _selfReference ??= DotNetObjectReference.Create(this);
            // A failure is only logged. The viewer stays usable without shortcuts, and the self
            // test reports them as not registered.
            await JSRuntime.InvokeVoidAsync("torlaRex.registerShortcuts", _selfReference).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Registering the keyboard shortcuts failed.");
        }
    }

    /// <summary>
    /// Schedules a browser repaint when the host window just became visible again.
    /// </summary>
    /// <param name="sender">The <see cref="DocumentSession"/> that raised the event.</param>
    /// <param name="e">The empty event arguments.</param>
    private void OnRepaintRequested(object? sender, EventArgs e)
    {
        // InvokeAsync moves the interop call onto the renderer's context, whichever thread raised
        // the event. The returned task is discarded, so errors have to be caught inside the
        // lambda.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("torlaRex.forceRepaint").ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Repainting the document after a window change failed.");
            }
        });
    }

    /// <summary>
    /// Called from JavaScript when the user presses Ctrl+X.
    /// </summary>
    /// <returns>A task that completes when the export is done.</returns>
    [JSInvokable]
    public async Task ExportToWordShortcutAsync()
    {
        // Skips the shortcut when nothing is loaded or while a load or export is running, which
        // keeps the shortcut from starting a second export on top of the first.
        if (HasDocument && !IsBusy)
        {
            await ExportToWordAsync(overwrite: false).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Called from JavaScript when the user presses Ctrl+I.
    /// </summary>
    /// <returns>A task that completes when the setting is saved.</returns>
    [JSInvokable]
    public async Task ToggleTableOfContentsShortcutAsync()
    {
        // Follows the toolbar button, which is disabled when the document has no headings.
        if (HasHeadings)
        {
            await ToggleTableOfContentsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Called from JavaScript when the user presses F1.
    /// </summary>
    /// <returns>A task that completes when the shortcuts have been rendered.</returns>
    [JSInvokable]
    public Task ShowShortcutsAsync()
    {
        // A method called from JavaScript does not trigger a render by itself, hence the explicit
        // StateHasChanged. The toolbar button calls ShowShortcuts directly and gets its render
        // from the event callback.
        ShowShortcuts();
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void ShowShortcuts()
    {
        IsAboutDialogVisible = true;
    }

    // ----- File association / shell ------------------------------------------

    private void RevealInExplorer()
    {
        if (_document is not null)
        {
            // Does nothing without a document, just as the toolbar button is disabled then.
            ShellService.RevealInExplorer(_document.FilePath);
        }
    }

    private void OpenSettings()
    {
        // Recomputed each time the dialog opens, because the association can be changed outside
        // the viewer, for example in Windows settings.
        RefreshAssociationStatus();
        IsSettingsDialogVisible = true;
    }

    private void RegisterAssociation()
    {
        try
        {
            // Register reports whether the viewer is now the default handler. False leads to a
            // warning that points the user to Windows settings instead of a success message.
            var isDefault = FileAssociationService.Register();
            RefreshAssociationStatus();
            if (isDefault)
            {
                ShowNotification(
                    "JALDANIX MD Reader opent voortaan .md-bestanden.",
                    ThemeConstants.Notification.ThemeColor.Success);
            }
            else
            {
                ShowNotification(
                    "Geregistreerd. Windows houdt nog een ander standaardprogramma vast — kies JALDANIX MD Reader in Windows-instellingen.",
                    ThemeConstants.Notification.ThemeColor.Warning);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Registering the markdown association failed.");
            ShowNotification($"Registreren mislukt: {ex.Message}", ThemeConstants.Notification.ThemeColor.Error);
        }
    }

    private void OpenWindowsSettings()
    {
        ShellService.OpenDefaultAppsSettings();
    }

    /// <summary>
    /// Checks three states in order: the viewer being the default handler, then an explicit user
    /// choice of another program, and otherwise not registered.
    /// </summary>
    private void RefreshAssociationStatus()
    {
        if (FileAssociationService.IsDefaultMarkdownHandler())
        {
            AssociationStatus = "JALDANIX MD Reader is het standaardprogramma voor .md-bestanden.";
        }
        else if (FileAssociationService.HasExplicitUserChoice())
        {
            AssociationStatus = "Windows opent .md-bestanden met een ander programma.";
        }
        else
        {
            AssociationStatus = "Nog niet geregistreerd als standaardprogramma.";
        }
    }

    private void ShowNotification(string text, string themeColor)
    {
        // Each notification closes itself after 5000 ms and can also be closed by the user.
        NotificationReference?.Show(new NotificationModel
        {
            Text = text,
            ThemeColor = themeColor,
            CloseAfter = 5000,
            Closable = true,
        });
    }

    /// <summary>
    /// Watches only the one file, by using its name as the filter in its own directory, and reacts
    /// to changes in size or last-write time.
    /// </summary>
    private void StartWatching(string filePath)
    {
        // Stopping first keeps at most one watcher and timer alive, and leaves none when watching
        // is off or the path has no directory part.
        StopWatching();
        if (!Settings.WatchFileChanges)
        {
            return;
        }

        try
        {
            var filter = Path.GetFileName(filePath);
            var directory = Path.GetDirectoryName(filePath);
            // A path without a directory part gets no watcher; the load itself is unaffected.
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            // AutoReset false makes the timer fire once per Start. For example, an editor saving
            // in three writes within 100 ms restarts the timer three times, and the reload happens
            // once, 400 ms after the last write.
            _reloadDebounce = new System.Timers.Timer(400) { AutoReset = false };
            _reloadDebounce.Elapsed += async (_, _) =>
            {
                // Elapsed fires on a thread-pool thread, so the reload is passed through
                // InvokeAsync onto the renderer.
                await InvokeAsync(() => ReloadAsync()).ConfigureAwait(false);
            };

            // EnableRaisingEvents is set last in the initializer, after the path, filter and
            // NotifyFilter, so events flow as soon as the object exists.
            _watcher = new FileSystemWatcher(directory, filter)
            {
                NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            _watcher.Changed += (_, _) =>
            {
                // Stop followed by Start restarts the 400 ms countdown from zero. With the lock
                // and the null-conditional calls, an event that races StopWatching either restarts
                // the live timer or does nothing.
                lock (_watchLock)
                {
                    _reloadDebounce?.Stop();
                    _reloadDebounce?.Start();
                }
            };
        }
        catch (Exception ex)
        {
            // A watcher that cannot be created only logs a warning; the document stays loaded,
            // without automatic reload.
            Logger.LogWarning(ex, "Watching '{FilePath}' for changes failed.", filePath);
        }
    }

    private void StopWatching()
    {
        // The watcher is disposed first to stop new events. A Changed callback already running is
        // covered by the lock, and after the lock it finds the timer field null.
        _watcher?.Dispose();
        _watcher = null;
        lock (_watchLock)
        {
            _reloadDebounce?.Dispose();
            _reloadDebounce = null;
        }
    }

    /// <summary>
    /// Produces a single line that starts with FAIL or OK and hands it to the session's self-test
    /// result.
    /// </summary>
    private async Task ReportSelfTestResultAsync()
    {
        string outcome;
        if (_document is null)
        {
            outcome = "FAIL: no document was loaded.";
        }
        else if (string.IsNullOrWhiteSpace(_document.Html))
        {
            outcome = "FAIL: the document rendered to empty HTML.";
        }
        else
        {
            // These selectors match class names emitted by the render methods below, so renaming a
            // class in BuildBody or BuildAboutContent changes what these counts find.
            var telerikButtons = await CountElementsAsync(".k-button").ConfigureAwait(true);
            var tocLinks = await CountElementsAsync(".mdr-toc__link").ConfigureAwait(true);
            var markdownTables = await CountElementsAsync(".mdr-markdown table").ConfigureAwait(true);
            // With the table of contents hidden the DOM holds no links, so zero is expected;
            // otherwise one link per heading is expected.
            var expectedTocLinks = ShowTableOfContents ? _document.Headings.Count : 0;
            var shortcutsRegistered = await InvokeProbeAsync<bool>("torlaRex.areShortcutsRegistered")
                .ConfigureAwait(true);
            var scrollOutcome = await ProbeScrollShortcutsAsync().ConfigureAwait(true);
            var exportKeyHandled = await ProbeHandledAsync("x", withControl: true).ConfigureAwait(true);
            var dialogWorks = await ProbeShortcutsDialogAsync().ConfigureAwait(true);
            var toggleWorks = await ProbeTableOfContentsShortcutAsync().ConfigureAwait(true);
            var pagingOutcome = await ProbeInstantPagingAsync().ConfigureAwait(true);
            var repaintWorks = await ProbeRepaintAsync().ConfigureAwait(true);

            // The verdicts are checked in this fixed order, and the first failure becomes the
            // outcome. Five is the minimum accepted count; the toolbar alone adds eight
            // TelerikButton components.
            if (telerikButtons < 5)
            {
                outcome = $"FAIL: only {telerikButtons} Telerik buttons rendered in the DOM.";
            }
            else if (tocLinks != expectedTocLinks)
            {
                outcome = $"FAIL: {tocLinks} table-of-contents links, expected {expectedTocLinks}.";
            }
            else if (!shortcutsRegistered)
            {
                outcome = "FAIL: the keyboard shortcuts were not registered in the browser.";
            }
            else if (!scrollOutcome.StartsWith("OK", StringComparison.Ordinal))
            {
                outcome = $"FAIL: {scrollOutcome}";
            }
            else if (!exportKeyHandled)
            {
                outcome = "FAIL: Ctrl+X is not recognised as the Word export shortcut.";
            }
            else if (!dialogWorks)
            {
                outcome = $"FAIL: F1 did not render the information dialog with {Shortcuts.Length} shortcuts.";
            }
            else if (!toggleWorks)
            {
                outcome = "FAIL: Ctrl+I did not toggle the table of contents.";
            }
            else if (!pagingOutcome.StartsWith("OK", StringComparison.Ordinal))
            {
                outcome = $"FAIL: {pagingOutcome}";
            }
            else if (!repaintWorks)
            {
                outcome = "FAIL: a repaint request from the host window never reached the browser.";
            }
            else
            {
                outcome = $"OK: rendered {_document.Html.Length} HTML characters, " +
                          $"{_document.Headings.Count} headings, {markdownTables} table(s) and " +
                          $"{telerikButtons} Telerik buttons from '{_document.FileName}'; " +
                          $"shortcuts {scrollOutcome}, Ctrl+X is recognised, F1 shows {Shortcuts.Length} shortcuts, " +
                          $"Ctrl+I toggles the table of contents, paging {pagingOutcome} and a host repaint request reaches the browser.";
            }
        }

        // Completing the session's result is what releases whoever waits on the self test.
        Session.SelfTestResult.TrySetResult(outcome);
    }

    /// <summary>
    /// Drives the document with the cursor keys and checks that it reacts.
    /// </summary>
    /// <returns>
    /// "OK" followed by the probed scroll positions, or a description of the first check that failed.
    /// </returns>
    private async Task<string> ProbeScrollShortcutsAsync()
    {
        // A document that fits on one screen cannot scroll, so the probe passes without pressing
        // keys; the caller checks only the OK prefix.
        var scrollable = await InvokeProbeAsync<bool>("torlaRex.isContentScrollable").ConfigureAwait(true);
        if (!scrollable)
        {
            return "OK (the document fits on one screen, so scrolling was not exercised)";
        }

        // Starting at the top makes each comparison below relative to a known position.
        await InvokeVoidProbeAsync("torlaRex.resetScroll").ConfigureAwait(true);
        // Each press returns the scroll position afterwards, or -1 when the call fails. A passing
        // run could read: down 40, up 0, PageDown 620, PageUp 0, Ctrl+PageDown 4800, Ctrl+PageUp
        // 0.
        var afterArrowDown = await PressKeyAsync("ArrowDown").ConfigureAwait(true);
        var afterArrowUp = await PressKeyAsync("ArrowUp").ConfigureAwait(true);
        var afterPageDown = await PressKeyAsync("PageDown").ConfigureAwait(true);
        var afterPageUp = await PressKeyAsync("PageUp").ConfigureAwait(true);
        var afterEnd = await PressKeyAsync("PageDown", withControl: true).ConfigureAwait(true);
        var afterHome = await PressKeyAsync("PageUp", withControl: true).ConfigureAwait(true);

        // Each check compares a position with the one before it, so the first key that did not
        // move the right way names the failure.
        if (afterArrowDown <= 0)
        {
            return "the down arrow did not scroll the document.";
        }

        if (afterArrowUp >= afterArrowDown)
        {
            return $"the up arrow stayed at {afterArrowUp:0} instead of scrolling back.";
        }

        if (afterPageDown <= afterArrowUp)
        {
            return $"PageDown stayed at {afterPageDown:0} instead of scrolling a screen down.";
        }

        if (afterPageUp >= afterPageDown)
        {
            return $"PageUp stayed at {afterPageUp:0} instead of scrolling a screen up.";
        }

        if (afterEnd <= afterPageDown)
        {
            return $"Ctrl+PageDown stopped at {afterEnd:0} instead of the end of the document.";
        }

        // Ctrl+PageUp has to end at the top, and any positive position fails.
        return afterHome > 0
            ? $"Ctrl+PageUp stopped at {afterHome:0} instead of the top of the document."
            : $"OK (arrows {afterArrowDown:0}/{afterArrowUp:0} px, paging {afterPageDown:0}/{afterPageUp:0} px, " +
              $"ends {afterEnd:0}/{afterHome:0} px)";
    }

    /// <summary>
    /// Checks that Page Down arrives at the new position before forcing a repaint.
    /// </summary>
    /// <returns>
    /// <c>OK</c>, <c>OK (…)</c> when there is nothing to scroll, or a description of what went wrong.
    /// </returns>
    private async Task<string> ProbeInstantPagingAsync()
    {
        var scrollable = await InvokeProbeAsync<bool>("torlaRex.isContentScrollable").ConfigureAwait(true);
        if (!scrollable)
        {
            return "OK (the document fits on one screen, so paging was not exercised)";
        }

        // The browser probe reports whether Page Down reaches its target without animation. The
        // scroll is reset afterwards so the rest of the self test starts from the top.
        var instantPaging = await InvokeProbeAsync<bool>("torlaRex.probeInstantPageDown").ConfigureAwait(true);
        await InvokeVoidProbeAsync("torlaRex.resetScroll").ConfigureAwait(true);

        return instantPaging
            ? "OK (Page Down arrives instantly)"
            : "Page Down animates instead of arriving at once; the view can be handed to WPF half painted.";
    }

    /// <summary>
    /// Checks that a repaint requested from the C# side lets the browser draw again.
    /// </summary>
    /// <returns>Whether a browser paint took place within five seconds.</returns>
    /// <remarks>
    /// Raises the same event the host window raises when it becomes visible again, so the whole
    /// path ends up in the browser.
    /// </remarks>
    private async Task<bool> ProbeRepaintAsync()
    {
        var before = await InvokeProbeAsync<int>("torlaRex.repaintCount").ConfigureAwait(true);
        Session.RequestRepaint();

        var repainted = false;
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // Polls every 50 ms for up to five seconds until the browser's repaint counter rises above
        // the value read before the request.
        while (!repainted && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50).ConfigureAwait(true);
            repainted = await InvokeProbeAsync<int>("torlaRex.repaintCount").ConfigureAwait(true) > before;
        }

        return repainted;
    }

    /// <summary>
    /// Checks that pressing F1 shows the information dialog, and that it can be closed again.
    /// </summary>
    /// <returns>Whether the dialog appeared with one row per shortcut and disappeared again.</returns>
    private async Task<bool> ProbeShortcutsDialogAsync()
    {
        // F1 is sent through the browser key helper, so this exercises the JavaScript handler and
        // the ShowShortcutsAsync callback. It then waits for one row per Shortcuts entry.
        await PressKeyAsync("F1").ConfigureAwait(true);
        var opened = await WaitForElementCountAsync(".mdr-shortcuts__row", Shortcuts.Length).ConfigureAwait(true);

        // The dialog is closed directly rather than by key, then checked by waiting for zero rows,
        // which leaves the UI as it was before the probe.
        IsAboutDialogVisible = false;
        StateHasChanged();
        var closed = await WaitForElementCountAsync(".mdr-shortcuts__row", 0).ConfigureAwait(true);

        return opened && closed;
    }

    /// <summary>
    /// Checks that pressing Ctrl+I shows and then hides the table of contents.
    /// </summary>
    /// <returns>Whether both toggles took effect in the DOM.</returns>
    private async Task<bool> ProbeTableOfContentsShortcutAsync()
    {
        if (!HasHeadings)
        {
            // Nothing to toggle on a document without headings.
            return true;
        }

        // Captured before the presses, because the first press flips the setting and
        // ShowTableOfContents with it.
        var headingCount = _document!.Headings.Count;
        var wasVisible = ShowTableOfContents;

        await PressKeyAsync("i", withControl: true).ConfigureAwait(true);
        // The expected counts follow the starting state. Visible with 5 headings gives 0 links and
        // then 5; hidden gives 5 and then 0. The second press restores and saves the original
        // setting.
        var afterFirst = await WaitForElementCountAsync(
            ".mdr-toc__link",
            wasVisible ? 0 : headingCount).ConfigureAwait(true);

        await PressKeyAsync("i", withControl: true).ConfigureAwait(true);
        var afterSecond = await WaitForElementCountAsync(
            ".mdr-toc__link",
            wasVisible ? headingCount : 0).ConfigureAwait(true);

        return afterFirst && afterSecond;
    }

    /// <summary>
    /// Polls the DOM until an element count is reached or five seconds have passed.
    /// </summary>
    /// <param name="selector">The selector to count.</param>
    /// <param name="expected">The expected number of matching elements.</param>
    /// <returns>Whether the expected count was reached within five seconds.</returns>
    private async Task<bool> WaitForElementCountAsync(string selector, int expected)
    {
        var reached = false;
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!reached && DateTime.UtcNow < deadline)
        {
            // Waits before the first count so the render from the previous step can reach the DOM.
            // The count has to equal the expected value exactly.
            await Task.Delay(50).ConfigureAwait(true);
            reached = await CountElementsAsync(selector).ConfigureAwait(true) == expected;
        }

        return reached;
    }

    /// <summary>
    /// Invokes the test-only key helper and returns the scroll position it read from the body.
    /// </summary>
    /// <param name="key">The key to send.</param>
    /// <param name="withControl">Whether to send it with the control key held.</param>
    /// <returns>The body scroll position afterwards, or -1 when the interop call failed.</returns>
    private async Task<double> PressKeyAsync(string key, bool withControl = false)
    {
        // -1 marks a failed call. It lies below any real scroll position, so the downward scroll
        // checks fail on it.
        var scrollTop = -1d;
        try
        {
            scrollTop = await JSRuntime.InvokeAsync<double>("torlaRex.pressKey", key, withControl).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Pressing '{Key}' from the self test failed.", key);
        }

        return scrollTop;
    }

    /// <summary>
    /// Asks the browser whether a key would be handled, without scrolling.
    /// </summary>
    /// <param name="key">The key to check.</param>
    /// <param name="withControl">Whether the control key is held.</param>
    /// <returns>Whether the browser would handle the key.</returns>
    private async Task<bool> ProbeHandledAsync(string key, bool withControl)
    {
        // False on failure, so an interop error reads as the key not being handled.
        var handled = false;
        try
        {
            handled = await JSRuntime.InvokeAsync<bool>("torlaRex.probeHandled", key, withControl).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Probing '{Key}' from the self test failed.", key);
        }

        return handled;
    }

    /// <summary>
    /// Calls a parameterless JavaScript function and returns its result.
    /// </summary>
    /// <typeparam name="TResult">The expected result type.</typeparam>
    /// <param name="identifier">The name of the JavaScript function, for example torlaRex.probe.</param>
    /// <returns>The result, or the default value when the call fails.</returns>
    private async Task<TResult?> InvokeProbeAsync<TResult>(string identifier)
    {
        // Returns default(TResult) on failure: false for bool and 0 for int.
        TResult? result = default;
        try
        {
            result = await JSRuntime.InvokeAsync<TResult>(identifier).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Calling '{Identifier}' failed.", identifier);
        }

        return result;
    }

    /// <summary>
    /// Calls a parameterless JavaScript function that returns nothing.
    /// </summary>
    /// <param name="identifier">The name of the JavaScript function, for example torlaRex.resetScroll.</param>
    /// <returns>A task that completes when the call returns.</returns>
    private async Task InvokeVoidProbeAsync(string identifier)
    {
        // Errors are logged and swallowed, so a failing browser function cannot abort the self
        // test.
        try
        {
            await JSRuntime.InvokeVoidAsync(identifier).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Calling '{Identifier}' failed.", identifier);
        }
    }

    private async Task<int> CountElementsAsync(string selector)
    {
        // Zero on failure, the same value as no match.
        var count = 0;
        try
        {
            count = await JSRuntime.InvokeAsync<int>("torlaRex.countElements", selector).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Counting DOM elements for '{Selector}' failed.", selector);
        }

        return count;
    }

    private static string FormatSize(long bytes)
    {
        // Uses binary units. For example, 1023 gives "1023 B", 1536 gives "1.5 KB" (one optional
        // decimal) and 5,242,880 gives "5 MB" (up to two decimals). The decimal separator follows
        // the current culture, and negative sizes fall into the bytes branch.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
            _ => $"{bytes / (1024d * 1024d):0.##} MB",
        };
    }

    public void Dispose()
    {
        // Unsubscribing stops the session from calling into this component once it is gone.
        // StopWatching ends pending reloads, and disposing the reference stops browser calls from
        // reaching the component.
        Session.RepaintRequested -= OnRepaintRequested;
        StopWatching();
        _selfReference?.Dispose();
        _selfReference = null;
    }

    // ----- Rendering ---------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants so Blazor's diff can match frames between
        // renders. Each helper opens a region, which gives it its own numbering from zero.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootCssClass);
        BuildToolbar(builder, 2);
        BuildBody(builder, 3);
        BuildStatusBar(builder, 4);
        builder.CloseElement();

        // The notification host is rendered next to the themed root div, not inside it.
        builder.OpenComponent<TelerikNotification>(5);
        builder.AddComponentParameter(6, "HorizontalPosition", NotificationHorizontalPosition.Right);
        builder.AddComponentParameter(7, "VerticalPosition", NotificationVerticalPosition.Bottom);
        builder.AddComponentReferenceCapture(8, reference => NotificationReference = (TelerikNotification)reference);
        builder.CloseComponent();

        // The dialogs are rendered on every pass and shown or hidden only through Visible. Their
        // VisibleChanged callbacks keep the flags in step when a dialog's own close button is
        // used.
        AddDialog(
            builder,
            9,
            "Word-bestand bestaat al",
            IsOverwriteDialogVisible,
            visible => IsOverwriteDialogVisible = visible,
            content =>
            {
                content.OpenElement(0, "p");
                content.AddContent(1, OverwritePrompt);
                content.CloseElement();
            },
            buttons =>
            {
                // Cancel only hides the dialog and leaves the existing Word file alone; the other
                // button goes through ConfirmOverwriteAsync.
                AddButton(buttons, 0, "Annuleren",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => IsOverwriteDialogVisible = false));
                AddButton(buttons, 1, "Overschrijven",
                    EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmOverwriteAsync),
                    themeColor: "primary");
            });

        AddDialog(
            builder,
            10,
            "Instellingen",
            IsSettingsDialogVisible,
            visible => IsSettingsDialogVisible = visible,
            BuildSettingsContent,
            buttons => AddButton(buttons, 0, "Sluiten",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => IsSettingsDialogVisible = false),
                themeColor: "primary"),
            width: "520px");

        AddDialog(
            builder,
            11,
            "Sneltoetsen en informatie",
            IsAboutDialogVisible,
            visible => IsAboutDialogVisible = visible,
            BuildAboutContent,
            buttons => AddButton(buttons, 0, "Sluiten",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => IsAboutDialogVisible = false),
                themeColor: "primary"),
            width: "480px");
    }

    /// <summary>
    /// Renders the toolbar with the document actions.
    /// </summary>
    private void BuildToolbar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "mdr-toolbar");

        AddButton(builder, 2, "Openen",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenFileAsync),
            icon: SvgIcon.FolderOpen, fillMode: "flat", title: "Open een markdown-bestand");
        // Buttons that need a document or headings are disabled through HasDocument and
        // HasHeadings, close to the conditions the shortcut handlers check.
        AddButton(builder, 3, "Herladen",
            EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync),
            icon: SvgIcon.ArrowRotateCw, fillMode: "flat", enabled: HasDocument,
            title: "Herlaad het bestand van schijf");

        builder.AddMarkupContent(4, "<span class=\"mdr-toolbar__separator\"></span>");

        // Passes overwrite false so that the first attempt can raise the overwrite dialog.
        AddButton(builder, 5, "Export naar Word",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportToWordAsync(false)),
            icon: SvgIcon.FileWord, themeColor: "primary", enabled: HasDocument,
            title: "Maak een Word-document met dezelfde inhoud in dezelfde map");

        builder.AddMarkupContent(6, "<span class=\"mdr-toolbar__separator\"></span>");

        AddButton(builder, 7, "Inhoud",
            EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTableOfContentsAsync),
            icon: SvgIcon.ListUnordered, fillMode: "flat", enabled: HasHeadings,
            title: "Toon of verberg de inhoudsopgave");
        AddButton(builder, 8, ThemeButtonText,
            EventCallback.Factory.Create<MouseEventArgs>(this, ToggleThemeAsync),
            icon: SvgIcon.BrightnessContrast, fillMode: "flat",
            title: "Wissel tussen licht en donker lezen");
        AddButton(builder, 9, "Map",
            EventCallback.Factory.Create<MouseEventArgs>(this, RevealInExplorer),
            icon: SvgIcon.Folder, fillMode: "flat", enabled: HasDocument,
            title: "Toon het bestand in de Verkenner");

        builder.AddMarkupContent(10, "<span class=\"mdr-toolbar__spacer\"></span>");

        AddButton(builder, 11, "Instellingen",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings),
            icon: SvgIcon.Gear, fillMode: "flat", title: "Instellingen");
        // A null text gives an icon-only button, and the title carries its label.
        AddButton(builder, 12, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, ShowShortcuts),
            icon: SvgIcon.InfoCircle, fillMode: "flat", title: "Sneltoetsen en informatie (F1)");

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the table of contents and the document, the welcome page or the busy indicator.
    /// </summary>
    private void BuildBody(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mdr-body");

        // The loop reuses sequence numbers 7 to 12 for every heading, which Blazor allows inside a
        // loop. Without keys, the items are matched by position between renders.
        if (ShowTableOfContents)
        {
            builder.OpenElement(2, "nav");
            builder.AddAttribute(3, "class", "mdr-toc");
            builder.AddMarkupContent(4, "<div class=\"mdr-toc__title\">Inhoudsopgave</div>");
            builder.OpenElement(5, "ul");
            builder.AddAttribute(6, "class", "mdr-toc__list");
            foreach (var heading in Headings)
            {
                builder.OpenElement(7, "li");
                builder.AddAttribute(8, "class", $"mdr-toc__item mdr-toc__item--level{heading.Level}");
                builder.OpenElement(9, "a");
                builder.AddAttribute(10, "class", "mdr-toc__link");
                // Each link targets the heading's Id as a fragment, so it only lands when the
                // rendered HTML carries a matching id attribute.
                builder.AddAttribute(11, "href", $"#{heading.Id}");
                builder.AddContent(12, heading.Text);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(13, "main");
        builder.AddAttribute(14, "class", "mdr-content");
        builder.AddAttribute(15, "style", ContentStyle);
        // tabindex 0 lets the content element take keyboard focus.
        builder.AddAttribute(16, "tabindex", "0");

        // Busy takes precedence over the other states, so a reload replaces the document with the
        // loader until it finishes. With no document, the welcome page is shown.
        if (IsBusy)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "mdr-placeholder");
            builder.OpenComponent<TelerikLoader>(19);
            builder.AddComponentParameter(20, "Size", "lg");
            builder.CloseComponent();
            builder.AddMarkupContent(21, "<p class=\"mdr-placeholder__text\">Bezig…</p>");
            builder.CloseElement();
        }
        else if (!HasDocument)
        {
            BuildWelcome(builder, 22);
        }
        else
        {
            builder.OpenElement(23, "article");
            builder.AddAttribute(24, "class", "mdr-markdown");
            // The cast to MarkupString inserts the service's HTML as raw markup instead of
            // encoding it as text.
            builder.AddContent(25, (MarkupString)DocumentHtml);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the welcome page with the open button and the recently opened files.
    /// </summary>
    private void BuildWelcome(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mdr-welcome");
        builder.AddMarkupContent(2, "<h1 class=\"mdr-welcome__title\">JALDANIX MD Reader</h1>");
        builder.AddMarkupContent(3,
            "<p class=\"mdr-welcome__lead\">\n" +
            "                        Open een markdown-bestand, of start de reader vanaf de opdrachtregel:\n" +
            "                        <code>torlarex pad\\naar\\bestand.md</code></p>");
        AddButton(builder, 4, "Bestand openen…",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenFileAsync),
            icon: SvgIcon.FolderOpen, themeColor: "primary");

        // The recent-files section renders only when the list has entries.
        if (RecentFiles.Count > 0)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "mdr-welcome__recent");
            builder.AddMarkupContent(7, "<div class=\"mdr-welcome__recent-title\">Recent geopend</div>");
            builder.OpenElement(8, "ul");
            builder.AddAttribute(9, "class", "mdr-welcome__recent-list");
            foreach (var recentFile in RecentFiles)
            {
                builder.OpenElement(10, "li");
                // Each lambda captures its own recentFile, because foreach declares a new variable
                // per iteration, so a click loads the path shown on that button.
                AddButton(builder, 11, recentFile,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(recentFile)),
                    fillMode: "link");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the status bar with the path and the document statistics.
    /// </summary>
    private void BuildStatusBar(RenderTreeBuilder builder, int sequence)
    {
        // StatusPath falls back to a fixed text when nothing is open, and StatusMeta is empty
        // then.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "mdr-status");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "mdr-status__path");
        builder.AddContent(4, StatusPath);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "mdr-status__meta");
        builder.AddContent(7, StatusMeta);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the contents of the settings dialog.
    /// </summary>
    private void BuildSettingsContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mdr-settings");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mdr-settings__row");
        builder.AddMarkupContent(4, "<label class=\"mdr-settings__label\" for=\"mdr-font-size\">Tekstgrootte (px)</label>");
        builder.OpenComponent<TelerikNumericTextBox<int>>(5);
        builder.AddComponentParameter(6, "Id", "mdr-font-size");
        // Min, Max and Step are the only bounds on the font size; FontSizeChangedAsync stores
        // whatever value arrives.
        builder.AddComponentParameter(7, "Min", 10);
        builder.AddComponentParameter(8, "Max", 32);
        builder.AddComponentParameter(9, "Step", 1);
        builder.AddComponentParameter(10, "Width", "120px");
        // Value is read from the settings on each render, and ValueChanged saves at once, so each
        // accepted change is persisted.
        builder.AddComponentParameter(11, "Value", FontSizePx);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<int>(this, FontSizeChangedAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "mdr-settings__row");
        builder.AddMarkupContent(15, "<label class=\"mdr-settings__label\" for=\"mdr-watch\">Automatisch herladen bij wijziging</label>");
        // AddSwitch binds the current setting to a handler that saves it; this handler also starts
        // or stops the watcher.
        AddSwitch(builder, 16, "mdr-watch", WatchFileChanges, WatchChangedAsync);
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mdr-settings__row");
        builder.AddMarkupContent(19,
            "<div class=\"mdr-settings__labels\"><label class=\"mdr-settings__label\" for=\"mdr-open-maximized\">Altijd gemaximaliseerd openen</label>" +
            "<div class=\"mdr-settings__value\">Gaat in zodra de reader opnieuw start.</div></div>");
        AddSwitch(builder, 20, "mdr-open-maximized", OpenMaximized, OpenMaximizedChangedAsync);
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "mdr-settings__row mdr-settings__row--stacked");
        builder.AddMarkupContent(23, "<div class=\"mdr-settings__label\">Standaardprogramma voor .md-bestanden</div>");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "mdr-settings__value");
        // The text computed by RefreshAssociationStatus; it changes after registering and each
        // time the dialog opens.
        builder.AddContent(26, AssociationStatus);
        builder.CloseElement();
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "mdr-settings__actions");
        AddButton(builder, 29, "Registreren",
            EventCallback.Factory.Create<MouseEventArgs>(this, RegisterAssociation),
            icon: SvgIcon.Check);
        AddButton(builder, 30, "Windows-instellingen openen…",
            EventCallback.Factory.Create<MouseEventArgs>(this, OpenWindowsSettings),
            fillMode: "flat");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "mdr-settings__row mdr-settings__row--stacked");
        builder.AddMarkupContent(33, "<div class=\"mdr-settings__label\">Versie</div>");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "mdr-settings__value");
        builder.AddContent(36, VersionText);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the contents of the information dialog with the shortcuts list.
    /// </summary>
    private void BuildAboutContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mdr-about");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mdr-about__header");
        builder.AddMarkupContent(4, "<div class=\"mdr-about__name\">JALDANIX MD Reader</div>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mdr-about__version");
        builder.AddContent(7, $"Versie {VersionText}");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(8, "<div class=\"mdr-about__section\">Sneltoetsen</div>");
        builder.OpenElement(9, "table");
        builder.AddAttribute(10, "class", "mdr-shortcuts");
        builder.OpenElement(11, "tbody");
        // One row per Shortcuts entry, carrying the class the F1 probe counts, so adding an entry
        // also changes the row count the self test expects.
        foreach (var shortcut in Shortcuts)
        {
            builder.OpenElement(12, "tr");
            builder.AddAttribute(13, "class", "mdr-shortcuts__row");
            builder.OpenElement(14, "th");
            builder.AddAttribute(15, "class", "mdr-shortcuts__keys");
            builder.AddAttribute(16, "scope", "row");
            builder.AddContent(17, shortcut.Keys);
            builder.CloseElement();
            builder.OpenElement(18, "td");
            builder.AddAttribute(19, "class", "mdr-shortcuts__description");
            builder.AddContent(20, shortcut.Description);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21,
            "<div class=\"mdr-about__footer\"><div class=\"mdr-about__owner\">JALDANIX Curaçao 2026</div>" +
            "<div class=\"mdr-about__license\">Dit is free software: gratis te gebruiken, te kopiëren en door te geven.</div></div>");

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a Telerik button.
    /// </summary>
    private static void AddButton(
        RenderTreeBuilder builder,
        int sequence,
        string? text,
        EventCallback<MouseEventArgs> onClick,
        object? icon = null,
        string? fillMode = null,
        string? themeColor = null,
        bool enabled = true,
        string? title = null)
    {
        // Optional parameters are only passed when non-null, so the Telerik defaults apply
        // otherwise. Each parameter keeps its own fixed sequence number whether or not it is
        // emitted, while Enabled and OnClick are passed on every call.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikButton>(0);
        if (icon is not null)
        {
            builder.AddComponentParameter(1, "Icon", icon);
        }

        if (fillMode is not null)
        {
            builder.AddComponentParameter(2, "FillMode", fillMode);
        }

        if (themeColor is not null)
        {
            builder.AddComponentParameter(3, "ThemeColor", themeColor);
        }

        builder.AddComponentParameter(4, "Enabled", enabled);
        if (title is not null)
        {
            builder.AddComponentParameter(5, "Title", title);
        }

        builder.AddComponentParameter(6, "OnClick", onClick);
        if (text is not null)
        {
            // The text is wrapped in a RenderFragment because the button takes its label as
            // ChildContent.
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a Telerik switch bound to a setting.
    /// </summary>
    private void AddSwitch(RenderTreeBuilder builder, int sequence, string id, bool value, Func<bool, Task> valueChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikSwitch<bool>>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Value", value);
        // Creating the callback with this as receiver makes Blazor re-render this component after
        // the handler finishes.
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<bool>(this, valueChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a Telerik dialog with a close button.
    /// </summary>
    private void AddDialog(
        RenderTreeBuilder builder,
        int sequence,
        string title,
        bool visible,
        Action<bool> visibleChanged,
        RenderFragment content,
        RenderFragment buttons,
        string? width = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikDialog>(0);
        builder.AddComponentParameter(1, "Visible", visible);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "ShowCloseButton", true);
        if (width is not null)
        {
            builder.AddComponentParameter(4, "Width", width);
        }

        // The Action<bool> is wrapped in an EventCallback with this as receiver, so closing a
        // dialog with its close button updates the flag and re-renders the viewer.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visibleChanged));
        builder.AddComponentParameter(6, "DialogContent", content);
        builder.AddComponentParameter(7, "DialogButtons", buttons);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
