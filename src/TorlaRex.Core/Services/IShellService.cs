namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Provides the host window and operating system interactions of the viewer.
    /// </summary>
    public interface IShellService
    {
        /// <summary>
        /// A null result must be handled; the initial folder may be null too.
        /// </summary>
        string? PickMarkdownFile(string? initialDirectory);

        void SetWindowTitle(string title);

        void RevealInExplorer(string filePath);

        void OpenWithDefaultApplication(string filePath);

        void OpenDefaultAppsSettings();

        void Exit();
    }
}
