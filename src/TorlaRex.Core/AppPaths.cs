using System;
using System.Collections.Generic;
using System.IO;

namespace TorlaRex.Core
{
    /// <summary>
    /// Provides the file types and per-user folders of the reader.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Gets the extensions of the files the reader opens.
        /// </summary>
        public static IReadOnlyList<string> MarkdownExtensions { get; } = new[] { ".md", ".markdown" };

        /// <summary>
        /// Gets the reader's folder under the user's local application data.
        /// </summary>
        public static string DataDirectory { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorlaRex");

        /// <summary>
        /// Gets the folder that holds the log files.
        /// </summary>
        public static string LogDirectory { get; } = Path.Combine(DataDirectory, "Logs");
    }
}
