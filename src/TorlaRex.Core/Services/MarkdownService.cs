/*
 * Reads a Markdown file, parses it once with a shared Markdig pipeline that adds pipe tables and
 * GitHub-style heading ids, and builds the viewer's model from that one parse tree: rendered HTML,
 * a heading list for the table of contents, a word count, and the file's size and write time.
 * GetPlainText flattens a heading's inline content into text. The same Pipeline is used by the
 * Word export, so both see the same syntax.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using TorlaRex.Core.Models;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Renders Markdown files to HTML with Markdig.
    /// </summary>
    public sealed class MarkdownService : IMarkdownService
    {
        /// <summary>
        /// Gets the pipeline shared by the viewer and the Word export: tables and heading ids.
        /// </summary>
        internal static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseAutoIdentifiers(AutoIdentifierOptions.GitHub)
            .Build();

        /// <inheritdoc />
        public async Task<MarkdownDocumentModel> LoadAsync(string filePath)
        {
            FileInfo file = new FileInfo(filePath);
            string markdown = await File.ReadAllTextAsync(file.FullName).ConfigureAwait(false);
            // Rendering Html from this same parsed document makes the ids read through
            // GetAttributes below match the id attributes written into the HTML, so
            // table-of-contents links land on their headings.
            MarkdownDocument document = Markdown.Parse(markdown, Pipeline);

            // WordCount splits the plain-text rendering on whitespace (a null separator array) and
            // keeps only tokens with at least one letter or digit; for example "Hello - world 42"
            // gives four tokens, drops "-", and counts 3.
            return new MarkdownDocumentModel
            {
                FilePath = file.FullName,
                FileName = file.Name,
                Html = document.ToHtml(Pipeline),
                Headings = document.Descendants<HeadingBlock>()
                    .Select(heading => new MarkdownHeadingModel
                    {
                        Level = heading.Level,
                        Id = heading.GetAttributes().Id ?? string.Empty,
                        Text = GetPlainText(heading.Inline),
                    })
                    .ToList(),
                WordCount = Markdown.ToPlainText(markdown, Pipeline)
                    .Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries)
                    .Count(word => word.Any(char.IsLetterOrDigit)),
                SizeInBytes = file.Length,
                LastModifiedUtc = file.LastWriteTimeUtc,
            };
        }

        /// <summary>
        /// Gets the text of inline content without its formatting.
        /// </summary>
        /// <param name="inline">The inline content.</param>
        /// <returns>The plain text.</returns>
        private static string GetPlainText(ContainerInline? inline)
        {
            // A heading with no inline content yields an empty string. Descendants walks nested
            // inlines too, so text inside emphasis or links is kept while their markup adds
            // nothing; "Intro to *fast* `code`" becomes "Intro to fast code".
            IEnumerable<string> parts = inline is null
                ? Enumerable.Empty<string>()
                : inline.Descendants().Select(child => child switch
                {
                    LiteralInline literal => literal.Content.ToString(),
                    CodeInline code => code.Content,
                    LineBreakInline => " ",
                    _ => string.Empty,
                });
            return string.Concat(parts);
        }
    }
}
