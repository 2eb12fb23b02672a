/*
 * Exercises the Core services directly on real files. xUnit builds a new instance for each test,
 * so each test gets a fresh temporary folder from the field initializer, and Dispose deletes it
 * afterwards. The markdown tests write the sample to one fixed file in that folder and check the
 * HTML, the statistics or the .docx produced from it. The settings and recent-files tests build a
 * second service on the same folder to see what was persisted. The Word helpers reduce a body to
 * "Style:text" strings so the assertions can compare plain arrays.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using TorlaRex.Core.Logging;
using TorlaRex.Core.Models;
using TorlaRex.Core.Services;

namespace TorlaRex.Tests;

/// <summary>
/// The jobs of the TorlaRex.Core services, each in a temporary folder of its own.
/// </summary>
public sealed class CoreServicesTests : IDisposable
{
    /// <summary>
    /// This is internal so ViewerTests can reuse it. It has two headings (the second with
    /// emphasis), inline bold and code, a two-column table and a two-item list.
    /// </summary>
    internal const string SampleMarkdown =
        "# Titel\n\nEen **vet** woord en `code`.\n\n## Tabel van *waarden*\n\n| Naam | Waarde |\n|---|---|\n| Alfa | 1 |\n\n- punt een\n- punt twee\n";

    private readonly string _folder = Directory.CreateTempSubdirectory("torlarex-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Always writes voorbeeld.md, so a second call replaces the first file's text, and the export
    /// test relies on that.
    /// </summary>
    private string WriteMarkdown(string text)
    {
        string path = Path.Combine(_folder, "voorbeeld.md");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task LoadAsync_RendersHeadingIdsTableAndStatistics()
    {
        string path = WriteMarkdown(SampleMarkdown);

        MarkdownDocumentModel document = await new MarkdownService().LoadAsync(path);

        // Ids are lowercased and hyphenated from the heading text with the emphasis markers
        // removed, as with "Tabel van *waarden*" giving "tabel-van-waarden".
        Assert.Equal(["1 titel Titel", "2 tabel-van-waarden Tabel van waarden"], document.Headings.Select(h => $"{h.Level} {h.Id} {h.Text}"));
        Assert.Contains("<h2 id=\"tabel-van-waarden\">", document.Html);
        Assert.Contains("<td>Alfa</td>", document.Html);
        // Counts words without markup, including table cells: Titel 1, Een vet woord en code 5,
        // Tabel van waarden 3, Naam Waarde 2, Alfa 1 2, and the two list items 4, which gives 17.
        Assert.Equal(17, document.WordCount);
        // SizeInBytes must equal the file's length on disk.
        Assert.Equal(("voorbeeld.md", new FileInfo(path).Length), (document.FileName, document.SizeInBytes));
    }

    [Fact]
    public async Task LoadAsync_MissingFile_Throws()
    {
        // A missing file surfaces as FileNotFoundException rather than as an empty model.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new MarkdownService().LoadAsync(Path.Combine(_folder, "weg.md")));
    }

    [Fact]
    public async Task ExportAsync_WritesDocxBesideTheFile_AndOverwritesOnlyWhenAsked()
    {
        string path = WriteMarkdown(SampleMarkdown);
        WordExportService export = new WordExportService();

        // The first export succeeds without overwrite because no .docx exists yet, and the output
        // goes beside the source with the same base name.
        string wordPath = await export.ExportAsync(path, overwrite: false);

        Assert.Equal(Path.Combine(_folder, "voorbeeld.docx"), wordPath);
        // Inline formatting is flattened into each paragraph's text, and bullet items become
        // Normal paragraphs prefixed with "• ". The table's paragraphs are absent because Describe
        // reads only the body's direct children.
        Assert.Equal(["Heading1:Titel", "Normal:Een vet woord en code.", "Heading2:Tabel van waarden", "Normal:• punt een", "Normal:• punt twee"], ReadParagraphs(wordPath));
        Assert.Equal(["Naam", "Waarde", "Alfa", "1"], ReadTableCells(wordPath));

        WriteMarkdown("# Nieuw\n");
        // With overwrite false, an existing .docx gives an IOException naming it, and the old
        // content stays, as the next assertion checks.
        IOException refusal = await Assert.ThrowsAsync<IOException>(() => export.ExportAsync(path, overwrite: false));
        Assert.Contains("voorbeeld.docx", refusal.Message);
        Assert.Equal("Heading1:Titel", ReadParagraphs(wordPath)[0]);

        await export.ExportAsync(path, overwrite: true);
        // With overwrite true, the whole document is replaced, not appended to.
        Assert.Equal(["Heading1:Nieuw"], ReadParagraphs(wordPath));
    }

    [Fact]
    public void ConvertToDocx_KeepsEmphasisCodeQuotesAndNumberedLists()
    {
        // ConvertToDocx returns the package as bytes without touching disk, so it is opened
        // read-only from memory.
        byte[] docx = new WordExportService().ConvertToDocx("Een **vet** en *schuin* `kort`.\n\n> citaat\n\n3. drie\n4. vier\n\n```\nregel 1\nregel 2\n```\n");
        using WordprocessingDocument word = WordprocessingDocument.Open(new MemoryStream(docx), false);
        Body body = word.MainDocumentPart!.Document!.Body!;

        Run[] runs = body.Elements<Paragraph>().First().Elements<Run>().ToArray();
        // Single requires each formatted word to land in exactly one run of the first paragraph.
        Assert.NotNull(runs.Single(r => r.InnerText == "vet").RunProperties!.Bold);
        Assert.NotNull(runs.Single(r => r.InnerText == "schuin").RunProperties!.Italic);
        Assert.Equal("Consolas", runs.Single(r => r.InnerText == "kort").RunProperties!.RunFonts!.Ascii!.Value);
        // Skip(1) drops the paragraph checked above. Ordered items keep their source numbers 3 and
        // 4 as literal text, and a fenced block yields one Code paragraph per line.
        Assert.Equal(["Quote:citaat", "Normal:3. drie", "Normal:4. vier", "Code:regel 1", "Code:regel 2"], Describe(body).Skip(1));
        // The styles part defines Heading1 even though this input has no heading.
        Assert.Contains(word.MainDocumentPart.StyleDefinitionsPart!.Styles!.Elements<Style>(), s => s.StyleId == "Heading1");
    }

    [Fact]
    public void Settings_AreKeptForTheNextStart()
    {
        SettingsService first = new SettingsService(_folder);
        // A folder with no saved settings yields these defaults as true.
        Assert.True(first.Current.ShowTableOfContents && first.Current.WatchFileChanges);
        first.Current.Theme = "Dark";
        first.Current.FontSizePx = 20;
        first.Save();

        // A new instance on the same folder reads back what Save wrote.
        UserSettingsModel reread = new SettingsService(_folder).Current;

        Assert.Equal(("Dark", 20), (reread.Theme, reread.FontSizePx));
    }

    [Fact]
    public async Task RecentFiles_NewestFirstWithoutDuplicatesAndKeptShort()
    {
        RecentFilesService recent = new RecentFilesService(_folder);
        for (int i = 0; i < 12; i++)
        {
            // The paths need not exist.
            await recent.AddAsync($@"C:\docs\{i}.md");
        }

        // After twelve adds only 11 down to 2 remain. Re-adding 5 with a different case removes
        // the old entry and puts the new spelling first, so the list is 5.MD, 11, 10, 9, 8, 7, 6,
        // 4, 3, 2.
        await recent.AddAsync(@"C:\DOCS\5.MD");

        // Reading through a new instance shows the list was persisted and not just held in memory.
        IReadOnlyList<string> files = new RecentFilesService(_folder).GetRecentFiles();
        Assert.Equal(10, files.Count);
        Assert.Equal([@"C:\DOCS\5.MD", @"C:\docs\11.md", @"C:\docs\10.md"], files.Take(3));
        Assert.Single(files, f => f.EndsWith("5.md", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void FileLogger_AppendsLinesAtOrAboveTheMinimumLevel()
    {
        string logFolder = Path.Combine(_folder, "Logs");
        using FileLoggerProvider provider = new FileLoggerProvider(logFolder, LogLevel.Information);
        ILogger logger = provider.CreateLogger("Proef");

        // Debug is below the Information minimum, so this line must not be written.
        logger.LogDebug("niet bewaard");
        logger.LogError(new InvalidOperationException("kapot"), "Openen van {File} mislukt.", "a.md");

        string log = File.ReadAllText(Directory.GetFiles(logFolder).Single());
        // The template is rendered with its argument after the level and category, and the
        // exception's type and message follow.
        Assert.Contains("[Error] Proef: Openen van a.md mislukt.", log);
        Assert.Contains("InvalidOperationException: kapot", log);
        Assert.DoesNotContain("niet bewaard", log);
    }

    private static string[] ReadParagraphs(string wordPath)
    {
        using WordprocessingDocument word = WordprocessingDocument.Open(wordPath, false);
        // Empty unstyled paragraphs are dropped so the expectations list only the ones with text.
        return Describe(word.MainDocumentPart!.Document!.Body!).Where(p => p != "Normal:").ToArray();
    }

    private static string[] ReadTableCells(string wordPath)
    {
        using WordprocessingDocument word = WordprocessingDocument.Open(wordPath, false);
        // Descendants reaches the paragraphs inside table cells, which Describe's direct-children
        // walk skips.
        return word.MainDocumentPart!.Document!.Body!.Descendants<TableCell>().Select(c => c.InnerText).ToArray();
    }

    /// <summary>
    /// A paragraph with no style id is reported as Normal.
    /// </summary>
    private static IEnumerable<string> Describe(Body body) => body.Elements<Paragraph>()
        .Select(p => (p.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal") + ":" + p.InnerText);
}
