using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Keeps the recently opened files, newest first, in recent-files.json in the data folder.
    /// </summary>
    public sealed class RecentFilesService : IRecentFilesService
    {
        /// <summary>
        /// Entries beyond this count are cut on every add.
        /// </summary>
        private const int MaximumCount = 10;

        private readonly string _filePath;
        private readonly List<string> _files;

        /// <summary>
        /// Initializes a new instance of the <see cref="RecentFilesService" /> class on the reader's data folder.
        /// </summary>
        public RecentFilesService()
            : this(AppPaths.DataDirectory)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RecentFilesService" /> class.
        /// </summary>
        /// <param name="directory">The folder that holds the list.</param>
        public RecentFilesService(string directory)
        {
            _filePath = Path.Combine(directory, "recent-files.json");
            // Read once; later changes to the file by other processes are not seen.
            _files = JsonStore.Load<List<string>>(_filePath);
        }

        /// <inheritdoc />
        public IReadOnlyList<string> GetRecentFiles() => _files.ToArray();

        /// <inheritdoc />
        public Task AddAsync(string filePath)
        {
            // Compared case-insensitively, so one path in two casings is kept once, with the
            // newest casing.
            _files.RemoveAll(file => string.Equals(file, filePath, StringComparison.OrdinalIgnoreCase));
            _files.Insert(0, filePath);
            if (_files.Count > MaximumCount)
            {
                _files.RemoveRange(MaximumCount, _files.Count - MaximumCount);
            }

            // The list changes in memory before the write; if the write fails, the two differ
            // until the next add.
            return JsonStore.SaveAsync(_filePath, _files);
        }
    }
}
