// Stand-in for the two outside services Garlalor talks to, for local runs and tests:
//  - the account server (sign-in hub, GARLALOR_HUB_URL): device-code sign-in, token refresh, user info;
//  - the Garlalor relay (GARLALOR_RELAY_URL): billing, the AI model's chat front, release info and downloads.
// All state is in memory. The account starts unpaid; only an in-process MarkPaid() call changes that.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garlalor.Stubs;

/// <summary>An in-memory account server and relay listening on 127.0.0.1.</summary>
public sealed class StubServer : IAsyncDisposable
{
    private const int TokenLifetime = 3600, LoginLifetime = 900;
    private static readonly Regex Folder = new(
        @"""(?<p>[A-Za-z]:[\\/][^""]*|/[^""]+)""|(?<![\w/])(?<p>[A-Za-z]:[\\/][^\s""'<>|?*]*)|(?<!\S)(?<p>/[^\s""'<>|?*]+)");

    private sealed record Login(string UserCode, DateTimeOffset Expires) { public volatile bool Approved; }
    private sealed record Release(string Name, byte[] Bytes, string Version, string? Minimum, string Sha256);
    private sealed record Subscription(string Plan, DateTimeOffset Until);

    private readonly ConcurrentDictionary<string, Login> _logins = new(); // by device code
    private readonly ConcurrentDictionary<string, DateTimeOffset> _accessTokens = new();
    private readonly ConcurrentDictionary<string, byte> _refreshTokens = new();
    private readonly Release? _release;
    private volatile Subscription? _subscription;
    private WebApplication _app = null!;

    private StubServer(Release? release) => _release = release;

    /// <summary>Base address of the running server, e.g. <c>http://127.0.0.1:5080</c>.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Starts on 127.0.0.1 (port 0: any free port), publishing the release file, its version and
    /// the optional minimum version through <c>/api/version</c>.</summary>
    public static async Task<StubServer> StartAsync(int port = 0, string? releaseFile = null,
        string? releaseVersion = null, string? minimumVersion = null)
    {
        if ((releaseFile is null) != (releaseVersion is null) || (minimumVersion is not null && releaseFile is null))
            throw new ArgumentException("A release needs both a file and a version; a minimum needs a release.");
        var bytes = releaseFile is null ? null : await File.ReadAllBytesAsync(releaseFile);
        var release = bytes is null ? null : new Release(Path.GetFileName(releaseFile!), bytes, releaseVersion!,
            minimumVersion, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        var server = new StubServer(release);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>(); // Ctrl+C belongs to the hosting process
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        server._app = builder.Build();
        server.MapHub();
        server.MapRelay();
        await server._app.StartAsync();
        server.Url = server._app.Urls.First().TrimEnd('/');
        return server;
    }

    /// <summary>Makes the account a paying one. Nothing reachable over HTTP does this.</summary>
    public void MarkPaid() => _subscription = new("Garlalor Pro", DateTimeOffset.UtcNow.AddMonths(1));

    /// <summary>Stops the server and frees its port.</summary>
    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ---- account server ----

    private void MapHub()
    {
        // Unlike an RFC 8628 device authorization endpoint, which requires client_id, this one
        // reads no request body, so any caller gets a code.
        _app.MapPost("/oauth/device/code", () =>
        {
            string deviceCode = NewToken(), userCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8);
            _logins[deviceCode] = new(userCode, DateTimeOffset.UtcNow.AddSeconds(LoginLifetime));
            return Results.Json(new
            {
                device_code = deviceCode, user_code = userCode, verification_uri = Url + "/activate",
                verification_uri_complete = Url + "/activate?code=" + userCode, interval = 2, expires_in = LoginLifetime,
            });
        });
        _app.MapGet("/activate", (string? code) => code is null
            ? Page("<form method=post><label>Code <input name=code autofocus></label> <button>Approve</button></form>")
            : Activate(code));
        _app.MapPost("/activate", async (HttpRequest req) =>
            Activate(req.HasFormContentType ? (await req.ReadFormAsync())["code"].ToString() : ""));
        _app.MapPost("/oauth/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : FormCollection.Empty;
            var grant = form["grant_type"].ToString();
            if (grant == "refresh_token")
                return _refreshTokens.TryRemove(form["refresh_token"].ToString(), out _) ? IssueTokens() : OAuthError("invalid_grant");
            if (grant != "urn:ietf:params:oauth:grant-type:device_code") return OAuthError("unsupported_grant_type");
            var code = form["device_code"].ToString();
            if (!_logins.TryGetValue(code, out var login) || login.Expires < DateTimeOffset.UtcNow) return OAuthError("expired_token");
            // This stub never answers slow_down or access_denied, which RFC 8628 defines; a poll
            // faster than the advertised 2-second interval is served like any other.
            if (!login.Approved) return OAuthError("authorization_pending");
            return _logins.TryRemove(code, out _) ? IssueTokens() : OAuthError("expired_token"); // a code is spent once
        });
        // Every valid token gets the same fixed name and email.
        _app.MapGet("/account/api/userinfo", (HttpRequest req) => Authorized(req)
            ? Results.Json(new { name = "Demo User", email = "demo@example.com" })
            : Results.Unauthorized());
    }

    private IResult Activate(string code)
    {
        code = new string(code.Where(char.IsAsciiLetter).ToArray()).ToUpperInvariant();
        var login = _logins.Values.FirstOrDefault(l => l.UserCode == code && l.Expires > DateTimeOffset.UtcNow);
        if (login is null) return Page($"<p>Unknown or expired code {WebUtility.HtmlEncode(code)}. <a href=/activate>Try again</a></p>", 404);
        login.Approved = true;
        return Page($"<p>Code {code} approved. You can return to Garlalor.</p>");
    }

    private IResult IssueTokens()
    {
        string access = NewToken(), refresh = NewToken();
        _accessTokens[access] = DateTimeOffset.UtcNow.AddSeconds(TokenLifetime);
        _refreshTokens[refresh] = 0;
        return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = TokenLifetime });
    }

    private bool Authorized(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && _accessTokens.TryGetValue(header[7..].Trim(), out var expires) && expires > DateTimeOffset.UtcNow;
    }

    // ---- relay ----

    private void MapRelay()
    {
        _app.MapGet("/api/version", () => _release is not { } r
            ? Results.Json(new { latest = (string?)null })
            : Results.Json(new
            {
                latest = r.Version, url = "http://updates.privedor.com/downloads/" + Uri.EscapeDataString(r.Name),
                minimum = r.Minimum, sha256 = r.Sha256,
            }));
        _app.MapGet("/downloads/{name}", (string name) => _release is { } r && r.Name == name
            ? Results.Bytes(r.Bytes, "application/octet-stream") : Results.NotFound());

        var api = _app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            Authorized(ctx.HttpContext.Request) ? await next(ctx) : Message(401, "Please sign in again."));
        api.MapGet("/entitlement", () =>
        {
            var s = _subscription;
            return Results.Json(new { active = s is not null, plan = s?.Plan, until = s?.Until });
        });
        api.MapPost("/subscribe", async (HttpRequest req) =>
        {
            var interval = Str((await ReadJson(req))?["interval"]);
            return interval is "month" or "year"
                ? Results.Json(new { url = $"https://checkout.stripe.com/c/pay/cs_test_{NewToken()}?interval={interval}" })
                : Message(400, "interval must be month or year.");
        });
        api.MapPost("/portal", () => Results.Json(new { url = $"https://billing.stripe.com/p/session/test_{NewToken()}" }));
        api.MapPost("/chat", async (HttpRequest req) => _subscription is null
            ? Message(402, "The assistant needs an active Garlalor subscription.")
            : Chat((await ReadJson(req))?["messages"] as JsonArray));
    }

    /// <summary>Plays the model: picks the next tool call, or answers from the last tool result.</summary>
    private static IResult Chat(JsonArray? messages)
    {
        if (messages is not { Count: > 0 } || messages[^1] is not JsonObject last) return Message(400, "No messages.");
        var content = Str(last["content"]) ?? "";
        switch (Str(last["role"]))
        {
            case "user":
                var folder = Folder.Match(content);
                return folder.Success
                    ? Call("list_directory", new() { ["path"] = folder.Groups["p"].Value.TrimEnd('.', ',', ';', ':', '!', '?', ')') })
                    : Call("scan_known_locations", new());
            case "tool":
                var id = Str(last["tool_call_id"]);
                var call = (messages.LastOrDefault(m => Str(m?["role"]) == "assistant")?["tool_calls"] as JsonArray ?? [])
                    .FirstOrDefault(c => Str(c?["id"]) == id)?["function"];
                if (call is null) return Message(400, "The tool result answers no known call.");
                var result = Parse(content);
                if (result?["error"] is { } error) return Text($"That did not work: {Str(error)}");
                return Str(call["name"]) switch
                {
                    "list_directory" => Propose(result, Parse(Str(call["arguments"]))),
                    "scan_known_locations" => Text(DescribeScan(result)),
                    "propose_cleanup" => Text(DescribeProposal(result)),
                    var name => Text($"{name} is done."),
                };
            default:
                return Message(400, "The last message must come from the user or a tool.");
        }
    }

    private static IResult Propose(JsonNode? listing, JsonNode? arguments)
    {
        // Listed paths have the account folder redacted; put back the folder that was asked for.
        string shown = Str(listing?["path"]) ?? "", asked = Str(arguments?["path"]) ?? shown;
        var top = (listing?["entries"] as JsonArray ?? [])
            .Select(e => (Path: Str(e?["path"]) ?? "", Bytes: Long(e?["bytes"])))
            .Where(e => e.Path != "" && e.Bytes > 0).OrderByDescending(e => e.Bytes).Take(3).ToList();
        if (top.Count == 0) return Text($"Nothing in {asked} takes up any space.");
        return Call("propose_cleanup", new()
        {
            ["items"] = new JsonArray(top.Select(e => (JsonNode)new JsonObject
            {
                ["path"] = e.Path.StartsWith(shown, StringComparison.Ordinal) ? asked + e.Path[shown.Length..] : e.Path,
                ["reason"] = $"{Leaf(e.Path)} takes up {Size(e.Bytes)}, one of the largest entries here.",
            }).ToArray()),
            ["summary"] = $"The {top.Count} largest entries in {asked}, {Size(top.Sum(e => e.Bytes))} together.",
        });
    }

    private static string DescribeScan(JsonNode? scan)
    {
        var found = Long(scan?["totalFound"]);
        var bytes = (scan?["categories"] as JsonArray ?? []).Sum(c => Long(c?["bytes"]));
        return found == 0 ? "I found nothing to clean up in the usual places."
            : $"I found {found} items you can clean up, {Size(bytes)} in total.";
    }

    private static string DescribeProposal(JsonNode? outcome)
    {
        long accepted = Long(outcome?["accepted"]), rejected = (outcome?["rejected"] as JsonArray)?.Count ?? 0;
        return $"I proposed {accepted + rejected} items: {accepted} accepted and waiting for your approval, {rejected} rejected.";
    }

    private static IResult Call(string name, JsonObject arguments) => Results.Json(new JsonObject
    {
        ["text"] = "",
        ["tool_calls"] = new JsonArray(new JsonObject { ["id"] = "call_" + NewToken()[..24], ["name"] = name, ["arguments"] = arguments }),
    });

    private static IResult Text(string text) => Results.Json(new { text });
    private static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);
    private static IResult OAuthError(string error) => Results.Json(new { error }, statusCode: 400);
    private static IResult Page(string body, int status = 200) => Results.Content(
        $"<!doctype html><meta charset=utf-8><title>Garlalor sign-in</title><h1>Garlalor sign-in</h1>{body}", "text/html; charset=utf-8", statusCode: status);

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    private static async Task<JsonNode?> ReadJson(HttpRequest req) => Parse(await new StreamReader(req.Body).ReadToEndAsync());

    private static JsonNode? Parse(string? json)
    {
        try { return json is null ? null : JsonNode.Parse(json); }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static long Long(JsonNode? node) => node is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0;
    private static string Leaf(string path) => Path.GetFileName(path.Replace('\\', '/').TrimEnd('/'));

    private static string Size(long bytes)
    {
        var unit = (int)Math.Min(4, long.Log2(Math.Max(bytes, 1)) / 10);
        return unit == 0 ? $"{bytes} bytes"
            : (bytes / Math.Pow(1024, unit)).ToString("0.#", CultureInfo.InvariantCulture) + " " + " KMGT"[unit] + "B";
    }

    /// <summary>
    /// ASP.NET Core's default ConsoleLifetime stops the host on Ctrl+C or SIGTERM; this one waits
    /// for nothing and stops nothing, so the app runs until DisposeAsync.
    /// </summary>
    private sealed class QuietLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
