/*
 * Renders the Viewer with bUnit against the real Core services, with doubles only for the shell
 * and the file association. Each test has its own temporary folder holding voorbeeld.md, the
 * settings and the recent files. Tests set the session's initial file before rendering and click
 * buttons found by their label. They wait with WaitForAssertion because loading, exporting and
 * file watching finish asynchronously.
 */
using AngleSharp.Dom;
using Bunit;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.DependencyInjection;
using TorlaRex.Components;
using TorlaRex.Core.Services;
using TorlaRex.Services;

namespace TorlaRex.Tests;

/// <summary>
/// The Viewer with the real Core services, as the program registers them; only Windows's shell
/// and file association get doubles.
/// </summary>
public sealed class ViewerTests : BunitContext
{
    /// <summary>
    /// A new folder for each test instance, shared by the markdown, the exported .docx, the
    /// settings and the recent-files list.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("torlarex-viewer-").FullName;
    private readonly string _markdownPath;
    /// <summary>
    /// This one instance is registered, so a test can set InitialFilePath after construction and
    /// before Render.
    /// </summary>
    private readonly DocumentSession _session = new DocumentSession();

    public ViewerTests()
    {
        _markdownPath = Path.Combine(_folder, "voorbeeld.md");
        File.WriteAllText(_markdownPath, CoreServicesTests.SampleMarkdown);

        // The first export loads Open XML and the file watcher may be slow: one second is too short on CI.
        DefaultWaitTimeout = TimeSpan.FromSeconds(15);
        // In Loose mode, JS interop calls the test has not set up return default values instead of
        // throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLogging();
        Services.AddTelerikBlazor();
        Services.AddSingleton<IMarkdownService, MarkdownService>();
        Services.AddSingleton<IWordExportService, WordExportService>();
        Services.AddSingleton<IFileAssociationService, NoAssociation>();
        // Both services are built on the test folder, so a test can open a fresh SettingsService
        // there to see what the Viewer saved.
        Services.AddSingleton<ISettingsService>(new SettingsService(_folder));
        Services.AddSingleton<IRecentFilesService>(new RecentFilesService(_folder));
        Services.AddSingleton<IShellService, NoShell>();
        Services.AddSingleton(_session);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The folder is deleted only after the base class has disposed the rendered components and
        // services.
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void InitialFile_IsRenderedExportedReloadedAndItsContentsToggled()
    {
        _session.InitialFilePath = _markdownPath;
        IRenderedComponent<Viewer> viewer = Render<Viewer>();

        viewer.WaitForAssertion(() => Assert.Contains("<h1 id=\"titel\">Titel</h1>", viewer.Find("article.mdr-markdown").InnerHtml));
        // The contents links point at the heading ids the markdown service generates.
        Assert.Equal(["#titel", "#tabel-van-waarden"], viewer.FindAll(".mdr-toc__link").Select(link => link.GetAttribute("href")));
        Assert.StartsWith("17 woorden", viewer.Find(".mdr-status__meta").TextContent);

        string wordPath = Path.Combine(_folder, "voorbeeld.docx");
        Button(viewer, "Export naar Word").Click();
        viewer.WaitForAssertion(() => Assert.True(File.Exists(wordPath)));
        // Replacing the .docx with non-Word text makes the next export hit an existing file. The
        // final read then fails until the file has really been rewritten, so WaitForAssertion
        // keeps retrying.
        File.WriteAllText(wordPath, "oud");
        Button(viewer, "Export naar Word").Click();
        viewer.WaitForAssertion(() => Assert.Contains("Wil je het overschrijven?", viewer.Find(".k-dialog-content").TextContent));
        Button(viewer, "Overschrijven").Click();
        viewer.WaitForAssertion(() => Assert.Equal("Titel", ReadFirstParagraph(wordPath)));

        Button(viewer, "Inhoud").Click();
        viewer.WaitForAssertion(() => Assert.Empty(viewer.FindAll(".mdr-toc")));
        // Hiding the contents is saved at once, as a fresh SettingsService on the folder reads it
        // back as false.
        Assert.False(new SettingsService(_folder).Current.ShowTableOfContents);

        Button(viewer, "Donker").Click();
        viewer.WaitForAssertion(() => Assert.Contains("mdr-app--dark", viewer.Find(".mdr-app").ClassName));

        // No button is clicked: the change on disk alone must make the Viewer reload.
        File.WriteAllText(_markdownPath, "# Gewijzigd\n");
        viewer.WaitForAssertion(() => Assert.Contains("Gewijzigd", viewer.Find("article.mdr-markdown").TextContent));
    }

    [Fact]
    public async Task MissingInitialFile_ShowsTheErrorAndTheWelcomePageWithRecentFiles()
    {
        // This is added before rendering so the welcome page lists the file as a button labelled
        // with its full path.
        await Services.GetRequiredService<IRecentFilesService>().AddAsync(_markdownPath);
        _session.InitialFilePath = Path.Combine(_folder, "weg.md");
        IRenderedComponent<Viewer> viewer = Render<Viewer>();

        viewer.WaitForAssertion(() => Assert.Contains("Openen mislukt", viewer.Find(".k-notification-error").TextContent));
        Button(viewer, _markdownPath).Click();
        // Opening the recent file sets the window title through the shell, starting with the file
        // name, and NoShell records it.
        viewer.WaitForAssertion(() => Assert.Equal("voorbeeld.md — JALDANIX MD Reader", ((NoShell)Services.GetRequiredService<IShellService>()).Title));
        Assert.Contains("Titel", viewer.Find("article.mdr-markdown").TextContent);
    }

    /// <summary>
    /// Single throws when no button or more than one has this trimmed label, so labels used here
    /// must be unique.
    /// </summary>
    private static IElement Button(IRenderedComponent<Viewer> viewer, string text) =>
        viewer.FindAll("button.k-button").Single(button => button.TextContent.Trim() == text);

    private static string ReadFirstParagraph(string wordPath)
    {
        using WordprocessingDocument word = WordprocessingDocument.Open(wordPath, false);
        return word.MainDocumentPart!.Document!.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().First().InnerText;
    }

    /// <summary>
    /// The file picker always cancels by returning null, the title is recorded for assertions, and
    /// the other shell actions do nothing.
    /// </summary>
    private sealed class NoShell : IShellService
    {
        public string? Title { get; private set; }

        public string? PickMarkdownFile(string? initialDirectory) => null;

        public void SetWindowTitle(string title) => Title = title;

        public void RevealInExplorer(string filePath)
        {
        }

        public void OpenWithDefaultApplication(string filePath)
        {
        }

        public void OpenDefaultAppsSettings()
        {
        }

        public void Exit()
        {
        }
    }

    /// <summary>
    /// Register returns false here, whereas the browser host's NoFileAssociationService throws.
    /// </summary>
    private sealed class NoAssociation : IFileAssociationService
    {
        public bool Register() => false;

        public void Unregister()
        {
        }

        public bool IsDefaultMarkdownHandler() => false;

        public bool HasExplicitUserChoice() => false;
    }
}
