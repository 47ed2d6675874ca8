/*
 * Checks the console host and the bridge's non-cleaning actions: quitting, opening pages, logging
 * client errors, writing a support bundle and returning the log folder. The console test swaps the
 * process-wide Console.In and Console.Out and restores them in finally, so later tests keep the
 * real streams.
 */
using System.Text.Json;
using Garlalor.App.Bridge;
using Garlalor.Core.Diagnostics;
using static Garlalor.Tests.TestSupport;

namespace Garlalor.Tests;

/// <summary>The program's start and the actions the start issue carries.</summary>
public class StartTests
{
    [Fact]
    public async Task ConsoleHostAnswersEachInputLineWithItsIdAndEndsWithTheInput()
    {
        var (stdin, stdout) = (Console.In, Console.Out);
        var output = new StringWriter();
        // One known action and one unknown action, each on its own line.
        Console.SetIn(new StringReader("{\"id\":7,\"action\":\"app_info\"}\n{\"id\":8,\"action\":\"no_such_action\"}\n"));
        Console.SetOut(output);
        try { await Garlalor.App.Program.Main(); }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }

        // Answers are keyed by id, so their order is not asserted.
        var lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToDictionary(f => f.GetProperty("id").GetInt32());
        // There is one answer per input line, and Main returns once the input runs out.
        Assert.Equal(2, lines.Count);
        Assert.Equal("Garlalor", lines[7].GetProperty("data").GetProperty("product").GetString());
        Assert.Equal("error", lines[8].GetProperty("kind").GetString());
        Assert.Equal("Unknown request: no_such_action", lines[8].GetProperty("message").GetString());
    }

    [Fact]
    public async Task QuitAnswersQuitting()
    {
        var data = await Result(new CleaningBridge(), new { id = 1, action = "quit" });
        Assert.True(data.GetProperty("quitting").GetBoolean());
    }

    [Fact]
    public async Task OpenUrlOpensOnlyPrivedorPages()
    {
        // For the test's duration PATH points at an empty temp folder.
        using var _ = new Env(("PATH", TempFolder()));
        var bridge = new CleaningBridge();
        // Each of these is refused: other hosts, lookalike hosts, other schemes and a bare host
        // without a scheme.
        foreach (var url in new[] { "https://example.com/", "https://privedor.com.evil.io/", "https://evilprivedor.com/", "ftp://privedor.com/x", "file:///etc/passwd", "privedor.com" })
        {
            var frame = await Ask(bridge, new { id = 3, action = "open_url", url });
            Assert.Equal("error", frame.GetProperty("kind").GetString());
            Assert.Equal("Bu adres açılamıyor.", frame.GetProperty("message").GetString());
        }
        // No browser handler is set up here, so the page is accepted but not opened.
        var opened = await Result(bridge, new { id = 4, action = "open_url", url = "https://www.privedor.com/garlalor" });
        Assert.False(opened.GetProperty("opened").GetBoolean());
    }

    [Fact]
    public async Task ClientErrorLandsInTheLog()
    {
        // The GUID makes the entry unique, so it can be found in the shared log.
        var marker = "sayfa hatası " + Guid.NewGuid();
        var data = await Result(new CleaningBridge(), new { id = 1, action = "client_error", message = marker });
        Assert.True(data.GetProperty("logged").GetBoolean());
        Assert.Contains("[ui] " + marker, GarlalorLog.ReadAll());
    }

    [Fact]
    public async Task SupportBundleIsWrittenBesideTheLog()
    {
        var path = (await Result(new CleaningBridge(), new { id = 1, action = "create_support_bundle" })).GetProperty("path").GetString()!;
        // The bundle is written in the log's own directory.
        Assert.Equal(GarlalorLog.Directory, Path.GetDirectoryName(path));
        var text = File.ReadAllText(path);
        Assert.StartsWith("Garlalor destek paketi", text);
        Assert.Contains("Oturum     : ", text);
    }

    [Fact]
    public async Task OpenLogFolderReturnsTheLogFolder()
    {
        using var _ = new Env(("PATH", TempFolder()));
        var data = await Result(new CleaningBridge(), new { id = 1, action = "open_log_folder" });
        Assert.Equal(GarlalorLog.Directory, data.GetProperty("path").GetString());
    }
}
