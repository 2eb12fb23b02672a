using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Keeps the list of recently opened files.
    /// </summary>
    public interface IRecentFilesService
    {
        /// <summary>
        /// In RecentFilesService: newest first, at most ten, as a copy.
        /// </summary>
        IReadOnlyList<string> GetRecentFiles();

        Task AddAsync(string filePath);
    }
}
