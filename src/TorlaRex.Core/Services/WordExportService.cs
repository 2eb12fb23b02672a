/*
 * Converts Markdown text into a .docx package. ExportAsync chooses a target beside the source,
 * refuses to replace an existing file unless told to, and writes the bytes from ConvertToDocx.
 * ConvertToDocx parses with the viewer's pipeline, adds the style part from CreateStyles, and
 * walks the top-level blocks through AppendBlock. AppendBlock recurses into quotes and lists and
 * hands inline content to CreateParagraph and AppendInlines. Style and indent are passed down as
 * arguments, and so are bold and italic, so no state is shared between calls. Block kinds that
 * AppendBlock does not match produce no output.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using MarkdownTable = Markdig.Extensions.Tables.Table;
using MarkdownTableCell = Markdig.Extensions.Tables.TableCell;
using MarkdownTableRow = Markdig.Extensions.Tables.TableRow;

namespace TorlaRex.Core.Services
{
    /// <summary>
    /// Converts Markdown to Word documents with the Open XML SDK.
    /// </summary>
    public sealed class WordExportService : IWordExportService
    {
        /// <summary>
        /// Paragraphs refer to these ids, so they must equal the StyleId values defined in
        /// CreateStyles.
        /// </summary>
        private const string CodeStyleId = "Code";
        private const string QuoteStyleId = "Quote";
        private const string CodeFont = "Consolas";

        /// <inheritdoc />
        public string GetTargetPath(string markdownFilePath) => Path.ChangeExtension(Path.GetFullPath(markdownFilePath), ".docx");

        /// <inheritdoc />
        public async Task<string> ExportAsync(string markdownFilePath, bool overwrite, CancellationToken cancellationToken = default)
        {
            // Only the extension changes, so notes.md becomes notes.docx in the same folder; a
            // relative path is made absolute first.
            string targetPath = GetTargetPath(markdownFilePath);
            if (!overwrite && File.Exists(targetPath))
            {
                // With overwrite false, an existing target stops the export before the source is
                // read.
                throw new IOException($"Het Word-bestand '{Path.GetFileName(targetPath)}' bestaat al.");
            }

            string markdown = await File.ReadAllTextAsync(markdownFilePath, cancellationToken).ConfigureAwait(false);
            // ConvertToDocx runs in full before the write starts, so an exception during
            // conversion leaves any existing target untouched.
            await File.WriteAllBytesAsync(targetPath, ConvertToDocx(markdown), cancellationToken).ConfigureAwait(false);
            return targetPath;
        }

        /// <inheritdoc />
        public byte[] ConvertToDocx(string markdown)
        {
            // Parsing with the viewer's pipeline makes pipe tables arrive as table blocks, which
            // AppendBlock turns into Word tables.
            MarkdownDocument document = Markdown.Parse(markdown, MarkdownService.Pipeline);
            using MemoryStream stream = new MemoryStream();
            // Disposing the WordprocessingDocument saves the package into the stream, so this
            // inner block has to close before the bytes are taken.
            using (WordprocessingDocument word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = word.AddMainDocumentPart();
                mainPart.AddNewPart<StyleDefinitionsPart>().Styles = CreateStyles();
                Body body = new Body();
                foreach (Block block in document)
                {
                    // Top-level blocks start with no inherited style and no list indent.
                    AppendBlock(body, block, null, 0);
                }

                mainPart.Document = new Document(body);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Defines the paragraph styles the document uses: Normal, Heading1 to Heading6, Code and Quote.
        /// </summary>
        /// <returns>The style definitions.</returns>
        private static Styles CreateStyles()
        {
            // Font sizes are in half-points, as Open XML defines them, so "22" is 11 pt for
            // Normal. Heading sizes run from 18 pt for level 1 down to 11 pt for levels 5 and 6.
            Styles styles = new Styles(CreateStyle("Normal", "Normal", null, new StyleRunProperties(new FontSize { Val = "22" })));
            int[] headingSizes = { 36, 30, 26, 24, 22, 22 };
            for (int level = 1; level <= headingSizes.Length; level++)
            {
                // The outline level is zero-based, so Heading1 gets 0. Spacing is in twentieths of
                // a point, which puts 12 pt before and 6 pt after. KeepNext holds a heading on the
                // same page as the paragraph after it.
                Style heading = CreateStyle(
                    "Heading" + level,
                    "heading " + level,
                    new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = "240", After = "120" }, new OutlineLevel { Val = level - 1 }),
                    new StyleRunProperties(new Bold(), new FontSize { Val = headingSizes[level - 1].ToString() }));
                // Word continues with Normal when the user starts a new paragraph after a heading.
                heading.NextParagraphStyle = new NextParagraphStyle { Val = "Normal" };
                styles.Append(heading);
            }

            // Code lines get a light grey fill and zero spacing, so consecutive one-line
            // paragraphs read as one block; 20 half-points is 10 pt.
            styles.Append(CreateStyle(
                CodeStyleId,
                "Code",
                new StyleParagraphProperties(new Shading { Val = ShadingPatternValues.Clear, Fill = "F2F2F2" }, new SpacingBetweenLines { Before = "0", After = "0" }),
                new StyleRunProperties(new RunFonts { Ascii = CodeFont, HighAnsi = CodeFont }, new FontSize { Val = "20" })));
            // The left indent of 720 twips is half an inch; quoted text is italic and grey.
            styles.Append(CreateStyle(
                QuoteStyleId,
                "Quote",
                new StyleParagraphProperties(new Indentation { Left = "720" }),
                new StyleRunProperties(new Italic(), new Color { Val = "595959" })));
            return styles;
        }

        /// <summary>
        /// Creates one paragraph style based on Normal.
        /// </summary>
        private static Style CreateStyle(string id, string name, StyleParagraphProperties? paragraph, StyleRunProperties run)
        {
            Style style = new Style { Type = StyleValues.Paragraph, StyleId = id, StyleName = new StyleName { Val = name } };
            // Normal is the base and gets no BasedOn; every other style inherits from it and is
            // marked primary so Word shows it in its style gallery.
            if (id != "Normal")
            {
                style.BasedOn = new BasedOn { Val = "Normal" };
                style.PrimaryStyle = new PrimaryStyle();
            }

            // A null value leaves the style with no paragraph properties, which is the case for
            // Normal.
            style.StyleParagraphProperties = paragraph;
            style.StyleRunProperties = run;
            return style;
        }

        /// <summary>
        /// Appends the Word content of one Markdown block.
        /// </summary>
        /// <param name="body">The document body.</param>
        /// <param name="block">The block.</param>
        /// <param name="styleId">The paragraph style of the surrounding block, if any.</param>
        /// <param name="indentLevel">The list nesting level.</param>
        private static void AppendBlock(Body body, Block block, string? styleId, int indentLevel)
        {
            // A block that matches none of these cases adds nothing to the body.
            switch (block)
            {
                case HeadingBlock heading:
                    // Headings always use their own HeadingN style, even inside a quote, but they
                    // keep the list indent they were given.
                    body.Append(CreateParagraph(heading.Inline, "Heading" + heading.Level, indentLevel, null));
                    break;
                case ParagraphBlock paragraph:
                    // A paragraph takes its container's style: Quote inside a quote, or no style
                    // id at all at the top level.
                    body.Append(CreateParagraph(paragraph.Inline, styleId, indentLevel, null));
                    break;
                case CodeBlock code:
                    // Lines.Lines is the backing array and may be longer than Count, so Take keeps
                    // only the real lines. Each line becomes its own Code paragraph, and CreateRun
                    // keeps its spaces.
                    foreach (string line in code.Lines.Lines.Take(code.Lines.Count).Select(line => line.Slice.ToString()))
                    {
                        Paragraph codeLine = CreateParagraph(null, CodeStyleId, indentLevel, null);
                        codeLine.Append(CreateRun(line, false, false, false));
                        body.Append(codeLine);
                    }

                    break;
                case QuoteBlock quote:
                    // Children of a quote get the Quote style at the same indent; a nested quote
                    // passes Quote down again.
                    foreach (Block child in quote)
                    {
                        AppendBlock(body, child, QuoteStyleId, indentLevel);
                    }

                    break;
                case ListBlock list:
                    // OrderedStart is text, so a list written "3." starts at 3 and numbers 3, 4,
                    // 5. A bullet list, or any start that does not parse, falls back to 1.
                    int number = int.TryParse(list.OrderedStart, out int start) ? start : 1;
                    foreach (ListItemBlock item in list.OfType<ListItemBlock>())
                    {
                        // The postfix increment puts the current number in the marker and then
                        // advances it for the next item.
                        string marker = list.IsOrdered ? number++ + ". " : "• ";
                        foreach (Block child in item)
                        {
                            // Only the first child of an item can carry the marker, and only when
                            // it is a paragraph; the marker is cleared after the first child, so
                            // later paragraphs and nested lists get none.
                            if (marker.Length > 0 && child is ParagraphBlock first)
                            {
                                // The container's styleId is passed along, so a list inside a
                                // quote keeps the Quote style.
                                body.Append(CreateParagraph(first.Inline, styleId, indentLevel + 1, marker));
                            }
                            else
                            {
                                // Each nesting adds one level: items of a top-level list sit at 1,
                                // and the items of a list nested in them sit at 2.
                                AppendBlock(body, child, styleId, indentLevel + 1);
                            }

                            marker = string.Empty;
                        }
                    }

                    break;
                case MarkdownTable table:
                    // The empty paragraph after the table keeps it apart from the next block.
                    body.Append(CreateTable(table));
                    body.Append(new Paragraph());
                    break;
            }
        }

        /// <summary>
        /// Creates a paragraph from inline content.
        /// </summary>
        /// <param name="inline">The inline content, if any.</param>
        /// <param name="styleId">The paragraph style, if any.</param>
        /// <param name="indentLevel">The list nesting level.</param>
        /// <param name="marker">The list marker to put in front, if any.</param>
        /// <returns>The paragraph.</returns>
        private static Paragraph CreateParagraph(ContainerInline? inline, string? styleId, int indentLevel, string? marker)
        {
            // Style and indent are set here, and the marker and inline runs are appended after
            // them.
            ParagraphProperties properties = new ParagraphProperties();
            if (styleId is not null)
            {
                properties.ParagraphStyleId = new ParagraphStyleId { Val = styleId };
            }

            if (indentLevel > 0)
            {
                // Indents are in twips, 360 per level, with a hanging first line of 360. Level 1
                // gives left 360 with the marker line starting at 0; level 2 gives left 720 and
                // 360.
                properties.Indentation = new Indentation { Left = (indentLevel * 360).ToString(), Hanging = "360" };
            }

            Paragraph paragraph = new Paragraph(properties);
            if (marker is not null)
            {
                // The marker is a plain run ahead of the text, not Word numbering.
                paragraph.Append(CreateRun(marker, false, false, false));
            }

            // Each paragraph starts with plain text; emphasis switches formatting on below.
            AppendInlines(paragraph, inline, false, false);
            return paragraph;
        }

        /// <summary>
        /// Appends runs for inline content, carrying bold and italic down into nested emphasis and links.
        /// </summary>
        private static void AppendInlines(Paragraph paragraph, ContainerInline? container, bool bold, bool italic)
        {
            if (container is null)
            {
                // Code-line paragraphs pass no inline content and get their run from the caller.
                return;
            }

            foreach (Inline inline in container)
            {
                switch (inline)
                {
                    case LiteralInline literal:
                        paragraph.Append(CreateRun(literal.Content.ToString(), bold, italic, false));
                        break;
                    case CodeInline code:
                        paragraph.Append(CreateRun(code.Content, bold, italic, true));
                        break;
                    case HtmlEntityInline entity:
                        // Transcoded holds the decoded text of an entity such as &amp;, so the
                        // character is written, not the entity.
                        paragraph.Append(CreateRun(entity.Transcoded.ToString(), bold, italic, false));
                        break;
                    case AutolinkInline autolink:
                        // An autolink becomes its URL as plain text, with no hyperlink.
                        paragraph.Append(CreateRun(autolink.Url, bold, italic, false));
                        break;
                    case LineBreakInline lineBreak:
                        // A hard break becomes a Word line break inside the same paragraph; a soft
                        // break becomes a single space.
                        paragraph.Append(lineBreak.IsHard ? new Run(new Break()) : CreateRun(" ", bold, italic, false));
                        break;
                    case EmphasisInline emphasis:
                        // One delimiter gives italic, two give bold, and three give both, since 3
                        // is at least 2 and odd. Flags are OR-ed with the inherited ones, so
                        // italic inside bold stays bold.
                        AppendInlines(paragraph, emphasis, bold || emphasis.DelimiterCount >= 2, italic || emphasis.DelimiterCount % 2 == 1);
                        break;
                    case ContainerInline nested:
                        // Other containers, such as links, write their inner text with the
                        // inherited formatting and drop the target.
                        AppendInlines(paragraph, nested, bold, italic);
                        break;
                }
            }
        }

        /// <summary>
        /// Creates a run of text.
        /// </summary>
        private static Run CreateRun(string text, bool bold, bool italic, bool code)
        {
            RunProperties properties = new RunProperties();
            if (code)
            {
                // The code font is set only for the Ascii and HighAnsi ranges.
                properties.RunFonts = new RunFonts { Ascii = CodeFont, HighAnsi = CodeFont };
            }

            if (bold)
            {
                properties.Bold = new Bold();
            }

            if (italic)
            {
                properties.Italic = new Italic();
            }

            // Preserve keeps leading, trailing and repeated spaces, which code lines and the
            // single-space runs from soft breaks depend on.
            return new Run(properties, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        }

        /// <summary>
        /// Creates a bordered Word table; the header row is bold.
        /// </summary>
        private static Table CreateTable(MarkdownTable markdownTable)
        {
            // All six borders share one setting; Size is in eighths of a point, so 4 is a
            // half-point line.
            BorderType[] borders =
            {
                new TopBorder(), new LeftBorder(), new BottomBorder(), new RightBorder(), new InsideHorizontalBorder(), new InsideVerticalBorder(),
            };
            foreach (BorderType border in borders)
            {
                border.Val = BorderValues.Single;
                border.Size = 4;
            }

            int columnCount = markdownTable.ColumnDefinitions.Count;
            // A Pct width of 5000 is 100 percent in fiftieths of a percent. The grid shares 9000
            // twips evenly, so 3 columns get 3000 each.
            Table table = new Table(
                new TableProperties(new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" }, new TableBorders(borders)),
                new TableGrid(Enumerable.Range(0, columnCount).Select(_ => new GridColumn { Width = (9000 / columnCount).ToString() })));
            // Each Markdown cell becomes one Word cell holding one paragraph; if a cell has
            // several paragraph blocks, their runs go into that same paragraph.
            foreach (MarkdownTableRow markdownRow in markdownTable.OfType<MarkdownTableRow>())
            {
                TableRow row = new TableRow();
                foreach (MarkdownTableCell markdownCell in markdownRow.OfType<MarkdownTableCell>())
                {
                    Paragraph paragraph = new Paragraph();
                    foreach (ParagraphBlock block in markdownCell.OfType<ParagraphBlock>())
                    {
                        // Header-row text is passed down as bold, so it renders bold along with
                        // any emphasis inside it.
                        AppendInlines(paragraph, block.Inline, markdownRow.IsHeader, false);
                    }

                    row.Append(new TableCell(paragraph));
                }

                table.Append(row);
            }

            return table;
        }
    }
}
