namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Registers the reader as the program that opens Markdown files.
    /// </summary>
    public interface IFileAssociationService
    {
        bool Register();

        void Unregister();

        bool IsDefaultMarkdownHandler();

        bool HasExplicitUserChoice();
    }
}
