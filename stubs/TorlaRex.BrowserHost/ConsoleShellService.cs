// Stand-in for the WPF ShellService: this machine has no window, dialogs or Explorer, so the host's console does their part.
using TorlaRex.Core.Services;

namespace TorlaRex.BrowserHost;

/// <summary>
/// Implements shell interactions on the host's console.
/// </summary>
public sealed class ConsoleShellService : IShellService
{
    private readonly IHostApplicationLifetime _lifetime;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConsoleShellService" /> class.
    /// </summary>
    /// <param name="lifetime">The host's lifetime, stopped by <see cref="Exit" />.</param>
    public ConsoleShellService(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

    /// <inheritdoc />
    public string? PickMarkdownFile(string? initialDirectory)
    {
        Console.Write("Pad van het markdown-bestand (" + (initialDirectory ?? Environment.CurrentDirectory) + "), leeg om te annuleren: ");
        string? answer = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(answer) ? null : Path.GetFullPath(answer, initialDirectory ?? Environment.CurrentDirectory);
    }

    /// <inheritdoc />
    public void SetWindowTitle(string title) => Console.WriteLine("Venstertitel: " + title);

    /// <inheritdoc />
    public void RevealInExplorer(string filePath) => Console.WriteLine("Map: " + Path.GetDirectoryName(Path.GetFullPath(filePath)));

    /// <inheritdoc />
    public void OpenWithDefaultApplication(string filePath) =>
        Console.WriteLine("Deze machine heeft geen standaardprogramma om '" + filePath + "' mee te openen.");

    /// <inheritdoc />
    public void OpenDefaultAppsSettings() => Console.WriteLine("Deze machine heeft geen Windows-instellingen voor standaardprogramma's.");

    /// <inheritdoc />
    public void Exit() => _lifetime.StopApplication();
}
