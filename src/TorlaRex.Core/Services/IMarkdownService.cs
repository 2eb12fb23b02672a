using System.Threading.Tasks;
using TorlaRex.Core.Models;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Reads Markdown files and renders them for the viewer.
    /// </summary>
    public interface IMarkdownService
    {
        /// <summary>
        /// The returned task faults when the file cannot be read; nothing is caught.
        /// </summary>
        Task<MarkdownDocumentModel> LoadAsync(string filePath);
    }
}
