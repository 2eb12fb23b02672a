// Stand-in for the WPF FileAssociationService: this machine has no Windows registry, so nothing is registered here.
using TorlaRex.Core.Services;

namespace TorlaRex.BrowserHost;

/// <summary>
/// Answers that the reader is registered for nothing, and refuses to register.
/// </summary>
public sealed class NoFileAssociationService : IFileAssociationService
{
    /// <inheritdoc />
    public bool Register() => throw new PlatformNotSupportedException("Deze machine heeft geen Windows-register voor bestandskoppelingen.");

    /// <inheritdoc />
    public void Unregister()
    {
    }

    /// <inheritdoc />
    public bool IsDefaultMarkdownHandler() => false;

    /// <inheritdoc />
    public bool HasExplicitUserChoice() => false;
}
