/*
 * Writes and removes per-user registry entries under HKEY_CURRENT_USER\Software\Classes that map
 * .md and .markdown to a ProgId whose open command runs the current executable with the file path.
 * It also reads back which handler Windows uses for .md. After each change it calls SHChangeNotify
 * so the shell reloads associations. A UserChoice value takes precedence over the Classes default,
 * so Register reports whether the reader actually became the default, and HasExplicitUserChoice
 * tells when another program's choice stands. OpenWindowsDefaultAppsSettings opens the page where
 * the user can change it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TorlaRex.Core;
using TorlaRex.Core.Services;

namespace TorlaRex.Services;

/// <summary>
/// Registers the reader per user, under HKEY_CURRENT_USER, as the program that opens Markdown files.
/// </summary>
public sealed class FileAssociationService : IFileAssociationService
{
    /// <summary>
    /// This string names the class key and is the value written under each extension; Unregister
    /// and the default checks match it case-insensitively.
    /// </summary>
    private const string ProgId = "TorlaRex.Markdown";
    private const string ClassesKey = @"Software\Classes\";
    private const string MarkdownExtension = ".md";
    /// <summary>
    /// Only the .md UserChoice is read, so the default checks ignore .markdown.
    /// </summary>
    private const string UserChoiceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + MarkdownExtension + @"\UserChoice";
    private const int AssociationsChangedEvent = 0x08000000;

    private readonly ILogger<FileAssociationService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileAssociationService" /> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public FileAssociationService(ILogger<FileAssociationService> logger) => _logger = logger;

    /// <inheritdoc />
    public bool Register()
    {
        string executable = Environment.ProcessPath!;
        using (RegistryKey command = Registry.CurrentUser.CreateSubKey(ClassesKey + ProgId + @"\shell\open\command"))
        {
            // The executable and %1 are both quoted so that paths with spaces reach the reader as
            // one argument each.
            command.SetValue(string.Empty, "\"" + executable + "\" \"%1\"");
        }

        using (RegistryKey progId = Registry.CurrentUser.CreateSubKey(ClassesKey + ProgId))
        {
            progId.SetValue(string.Empty, "Markdown-document");
        }

        foreach (string extension in AppPaths.MarkdownExtensions)
        {
            using RegistryKey extensionKey = Registry.CurrentUser.CreateSubKey(ClassesKey + extension);
            // The extension's default value points at the ProgId, and an empty OpenWithProgids
            // entry of kind None also lists it among the programs offered for the file.
            extensionKey.SetValue(string.Empty, ProgId);
            using RegistryKey openWith = extensionKey.CreateSubKey("OpenWithProgids");
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        // Explorer is told after all keys are written, so it reads a complete registration.
        SHChangeNotify(AssociationsChangedEvent, 0, IntPtr.Zero, IntPtr.Zero);
        bool isDefault = IsDefaultMarkdownHandler();
        _logger.LogInformation("Registered '{Executable}' for markdown files; default handler: {IsDefault}.", executable, isDefault);
        // The result can be false right after registering when a UserChoice names another program.
        return isDefault;
    }

    /// <inheritdoc />
    public void Unregister()
    {
        foreach (string extension in AppPaths.MarkdownExtensions)
        {
            using RegistryKey? extensionKey = Registry.CurrentUser.OpenSubKey(ClassesKey + extension, writable: true);
            if (extensionKey is null)
            {
                continue;
            }

            // The default is cleared only while it still names this ProgId, which leaves another
            // program's association in place.
            if (string.Equals(extensionKey.GetValue(string.Empty) as string, ProgId, StringComparison.OrdinalIgnoreCase))
            {
                extensionKey.DeleteValue(string.Empty);
            }

            using RegistryKey? openWith = extensionKey.OpenSubKey("OpenWithProgids", writable: true);
            // A missing OpenWithProgids key or value is ignored.
            openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
        }

        // The whole ProgId tree is removed, and no error is raised when it is already absent.
        Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + ProgId, throwOnMissingSubKey: false);
        SHChangeNotify(AssociationsChangedEvent, 0, IntPtr.Zero, IntPtr.Zero);
        _logger.LogInformation("Removed the markdown file registration.");
    }

    /// <inheritdoc />
    public bool IsDefaultMarkdownHandler()
    {
        string? userChoice = ReadValue(UserChoiceKey, "ProgId");
        // UserChoice wins when present; only without it does the Classes default for .md decide.
        string? handler = userChoice ?? ReadValue(ClassesKey + MarkdownExtension, string.Empty);
        return string.Equals(handler, ProgId, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public bool HasExplicitUserChoice()
    {
        string? userChoice = ReadValue(UserChoiceKey, "ProgId");
        // Returns true only when the user chose some other program; no choice, or a choice of this
        // ProgId, gives false.
        return userChoice is not null && !string.Equals(userChoice, ProgId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens the Windows settings page for default apps.
    /// </summary>
    public static void OpenWindowsDefaultAppsSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });

    /// <summary>
    /// Reads a string value below HKEY_CURRENT_USER.
    /// </summary>
    /// <param name="keyPath">The key.</param>
    /// <param name="valueName">The value; empty for the key's default value.</param>
    /// <returns>The value, or null when the key or value is missing.</returns>
    private static string? ReadValue(string keyPath, string valueName)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath);
        // A value stored as something other than a string also reads as null.
        return key?.GetValue(valueName) as string;
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
