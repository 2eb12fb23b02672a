// Stand-in for the WPF window and its BlazorWebView (WPF and WebView2 don't run here): registers what
// App.BuildServiceProvider registers and serves the same Viewer to a browser on a loopback address.
// Usage: --urls=http://127.0.0.1:PORT [file.md] [--selftest]
using TorlaRex.BrowserHost;
using TorlaRex.Core;
using TorlaRex.Core.Logging;
using TorlaRex.Core.Services;
using TorlaRex.Services;

bool selfTest = args.Contains("--selftest", StringComparer.OrdinalIgnoreCase);
DocumentSession session = new DocumentSession
{
    InitialFilePath = args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal)),
    IsSelfTest = selfTest,
};

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddProvider(new FileLoggerProvider(AppPaths.LogDirectory, LogLevel.Information));
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddTelerikBlazor();
builder.Services.AddSingleton<IMarkdownService, MarkdownService>();
builder.Services.AddSingleton<IWordExportService, WordExportService>();
builder.Services.AddSingleton<IFileAssociationService, NoFileAssociationService>();
builder.Services.AddSingleton<ISettingsService, SettingsService>();
builder.Services.AddSingleton<IRecentFilesService, RecentFilesService>();
builder.Services.AddSingleton<IShellService, ConsoleShellService>();
builder.Services.AddSingleton(session);

WebApplication app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();

if (!selfTest)
{
    await app.RunAsync();
    return 0;
}

// As App.RunSelfTest: wait up to 90 seconds for the Viewer's verdict.
await app.StartAsync();
Task<string> resultTask = session.SelfTestResult.Task;
string result = await Task.WhenAny(resultTask, Task.Delay(TimeSpan.FromSeconds(90))) == resultTask
    ? await resultTask
    : "TIMEOUT: the viewer did not report a rendered document within 90 seconds.";
Console.WriteLine(result);
await app.StopAsync();
return result.StartsWith("OK", StringComparison.Ordinal) ? 0 : 1;
