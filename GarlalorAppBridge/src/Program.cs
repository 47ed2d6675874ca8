using System.Text.Json;
using Garlalor.App.Bridge;
using Garlalor.Core.Diagnostics;

namespace Garlalor.App;

/// <summary>
/// The start where WPF does not run. It does the window's part and no more: one JSON
/// <see cref="BridgeRequest"/> per line on standard input, each progress, result or error frame as
/// one JSON line on standard output, the same JSON the window exchanges with its page.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        AppStartup.Begin("konsol");
        var bridge = new CleaningBridge();
        var gate = new object();
        var running = new List<Task>();

        void Send(BridgeResponse response)
        {
            var json = JsonSerializer.Serialize(response, BridgeResponse.Json);
            lock (gate)
            {
                Console.Out.WriteLine(json);
                Console.Out.Flush();
            }
        }

        // Like the window's messages, requests overlap: a long chat does not hold up a session check.
        while (await Console.In.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            BridgeRequest? request;
            try { request = JsonSerializer.Deserialize<BridgeRequest>(line, BridgeResponse.Json); }
            catch (JsonException ex)
            {
                GarlalorLog.Warn("konsol", "Okunamayan istek atlandı: " + ex.Message);
                continue;
            }
            if (request is not null) running.Add(Task.Run(async () => Send(await bridge.HandleAsync(request, Send))));
        }

        // The input has ended: every request already read still gets its answer.
        await Task.WhenAll(running);
    }
}
