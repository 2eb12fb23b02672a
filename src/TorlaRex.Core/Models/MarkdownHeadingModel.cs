namespace TorlaRex.Core.Models
{
    /// <summary>
    /// One heading of a Markdown document, for the table of contents.
    /// </summary>
    public sealed class MarkdownHeadingModel
    {
        /// <summary>
        /// Gets the heading level, 1 to 6.
        /// </summary>
        public int Level { get; init; }

        /// <summary>
        /// Gets the id of the heading element in the rendered HTML.
        /// </summary>
        public string Id { get; init; } = string.Empty;

        /// <summary>
        /// Gets the plain text of the heading.
        /// </summary>
        public string Text { get; init; } = string.Empty;
    }
}
