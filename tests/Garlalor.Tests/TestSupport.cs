using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garlalor.App.Bridge;
using Garlalor.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlalor.Tests;

/// <summary>
/// The tests change process-wide state (environment, the data root, the session file), so they run one
/// at a time, in a home folder of their own that nothing outside this run shares.
/// </summary>
internal static class TestSupport
{
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Directory.CreateTempSubdirectory("garlalor-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("GARLALOR_QUARANTINE_PATH", Path.Combine(home, "quarantine"));
    }

    /// <summary>Sets environment variables for one test and puts the old values back.</summary>
    internal sealed class Env : IDisposable
    {
        private readonly Dictionary<string, string?> _old = new();

        public Env(params (string Name, string? Value)[] values)
        {
            foreach (var (name, value) in values) Set(name, value);
        }

        /// <summary>Sets one more variable; its value from before the first set comes back on Dispose.</summary>
        public void Set(string name, string? value)
        {
            _old.TryAdd(name, Environment.GetEnvironmentVariable(name));
            Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var (name, value) in _old) Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>The hub and the relay pointed at a stand-in server; no browser handler on PATH.</summary>
    internal static Env Against(StubServer server) => new(
        ("GARLALOR_HUB_URL", server.Url), ("GARLALOR_RELAY_URL", server.Url),
        ("PATH", Directory.CreateTempSubdirectory("garlalor-path-").FullName));

    /// <summary>
    /// Sends one request as the window does (JSON in) and gives the final frame and the progress frames
    /// as the window receives them (JSON out).
    /// </summary>
    internal static async Task<(JsonElement Final, List<JsonElement> Progress)> Send(CleaningBridge bridge, object request)
    {
        var parsed = JsonSerializer.Deserialize<BridgeRequest>(JsonSerializer.Serialize(request, BridgeResponse.Json), BridgeResponse.Json)!;
        var progress = new List<JsonElement>();
        var final = await bridge.HandleAsync(parsed, frame => { lock (progress) progress.Add(Wire(frame)); });
        return (Wire(final), progress);
    }

    internal static async Task<JsonElement> Ask(CleaningBridge bridge, object request) => (await Send(bridge, request)).Final;

    /// <summary>The data of a result frame; fails the test on any other kind.</summary>
    internal static async Task<JsonElement> Result(CleaningBridge bridge, object request)
    {
        var frame = await Ask(bridge, request);
        Assert.True(frame.GetProperty("kind").GetString() == "result", frame.ToString());
        return frame.GetProperty("data");
    }

    internal static JsonElement Wire(BridgeResponse response) =>
        JsonDocument.Parse(JsonSerializer.Serialize(response, BridgeResponse.Json)).RootElement.Clone();

    /// <summary>Signs in through the stand-in the way a user does: login, open the link, poll.</summary>
    internal static async Task SignInAsync(CleaningBridge bridge)
    {
        var login = await Result(bridge, new { id = 1, action = "login" });
        using var browser = new HttpClient();
        (await browser.GetAsync(login.GetProperty("url").GetString() + "?code=" + login.GetProperty("code").GetString()!.Replace("-", ""))).EnsureSuccessStatusCode();
        var poll = await Result(bridge, new { id = 2, action = "loginPoll" });
        Assert.Equal("authenticated", poll.GetProperty("state").GetString());
    }

    /// <summary>Answers each HTTP request with what the test's function gives.</summary>
    internal sealed class Handler(StrongBox<Func<HttpRequestMessage, HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer.Value!(request));
    }

    internal static string TempFolder() => Directory.CreateTempSubdirectory("garlalor-test-").FullName;
}
