using System;
using System.Collections.Generic;

namespace TorlaRex.Core.Models
{
    /// <summary>
    /// A Markdown file as the viewer shows it.
    /// </summary>
    public sealed class MarkdownDocumentModel
    {
        /// <summary>
        /// Gets the full path of the file.
        /// </summary>
        public string FilePath { get; init; } = string.Empty;

        /// <summary>
        /// Gets the file name with its extension.
        /// </summary>
        public string FileName { get; init; } = string.Empty;

        /// <summary>
        /// Gets the rendered HTML.
        /// </summary>
        public string Html { get; init; } = string.Empty;

        /// <summary>
        /// Gets the headings in document order.
        /// </summary>
        public List<MarkdownHeadingModel> Headings { get; init; } = new List<MarkdownHeadingModel>();

        /// <summary>
        /// Gets the number of words in the text.
        /// </summary>
        public int WordCount { get; init; }

        /// <summary>
        /// Gets the size of the file in bytes.
        /// </summary>
        public long SizeInBytes { get; init; }

        /// <summary>
        /// Gets the time the file was last written, in UTC.
        /// </summary>
        public DateTime LastModifiedUtc { get; init; }
    }
}
