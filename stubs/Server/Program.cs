/*
 * Reads flag and value pairs, starts StubServer with them and serves until SIGINT or SIGTERM; bad
 * arguments exit with code 2.
 */
using System.Runtime.InteropServices;

namespace Garlalor.Stubs;

/// <summary>Runs <see cref="StubServer"/> as a process until Ctrl+C:
/// <c>--port N [--release PATH --version X.Y.Z [--minimum X.Y.Z]]</c>.</summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string[] names = ["--port", "--release", "--version", "--minimum"];
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        if (args.Length % 2 != 0 || args.Where((a, i) => i % 2 == 0).Any(a => !names.Contains(a))
            || !int.TryParse(Arg("--port") ?? "0", out var port))
        {
            Console.Error.WriteLine("usage: --port N [--release PATH --version X.Y.Z [--minimum X.Y.Z]]");
            return 2;
        }
        await using var server = await StubServer.StartAsync(port, Arg("--release"), Arg("--version"), Arg("--minimum"));
        var stopped = new TaskCompletionSource();
        void Stop(PosixSignalContext context) { context.Cancel = true; stopped.TrySetResult(); }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        Console.WriteLine($"Garlalor stub server on {server.Url} (Ctrl+C to stop)");
        await stopped.Task;
        return 0;
    }
}
