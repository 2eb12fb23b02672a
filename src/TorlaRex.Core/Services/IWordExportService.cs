using System.Threading;
using System.Threading.Tasks;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Provides DOCX conversion capabilities for Markdown content.
    /// </summary>
    public interface IWordExportService
    {
        string GetTargetPath(string markdownFilePath);

        Task<string> ExportAsync(string markdownFilePath, bool overwrite, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes Markdown text rather than a file path, and returns the DOCX as bytes.
        /// </summary>
        byte[] ConvertToDocx(string markdown);
    }
}
