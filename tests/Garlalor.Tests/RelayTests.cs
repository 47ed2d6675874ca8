/*
 * Drives the assistant chat, entitlement and billing actions through CleaningBridge requests
 * against a local StubServer, and tests RelayClient, ChatSession, StripeUrlValidator and
 * AiProposalApprover directly. Bridge tests sign in first and end with logout, because the
 * signed-in session is kept in a stored file that a later bridge reads back. Direct relay tests
 * use FakeRelay. Its StrongBox lets a test replace the HTTP answer between calls on the same
 * client. Engine gives each test a CleaningEngine whose quarantine lives in a new temp folder.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garlalor.App.Bridge;
using Garlalor.Core.Ai;
using Garlalor.Core.Auth;
using Garlalor.Core.Billing;
using Garlalor.Core.Cleaning;
using Garlalor.Core.Cleaning.Scanners;
using Garlalor.Core.Localization;
using Garlalor.Core.Support;
using Garlalor.Stubs;
using static Garlalor.Tests.TestSupport;

namespace Garlalor.Tests;

/// <summary>The assistant, entitlement and billing over the relay.</summary>
public class RelayTests
{
    [Fact]
    public async Task UnpaidAccountSeesNoEntitlementAndThePaywall()
    {
        await using var server = await StubServer.StartAsync();
        // The value from Against is released before the server, because using declarations dispose
        // in reverse order.
        using var _ = Against(server);
        var bridge = new CleaningBridge();
        await SignInAsync(bridge);

        // Without MarkPaid the signed-in account reports no active entitlement.
        Assert.False((await Result(bridge, new { id = 1, action = "get_entitlement" })).GetProperty("active").GetBoolean());

        // Ask is used here, rather than Result, because the frame's kind and message are what get
        // checked.
        var chat = await Ask(bridge, new { id = 2, action = "chat", message = "Diskimde yer aç" });
        Assert.Equal("error", chat.GetProperty("kind").GetString());
        Assert.Equal(Strings.Get("chat.needs_subscription"), chat.GetProperty("message").GetString());
        Assert.True(chat.GetProperty("data").GetProperty("paywall").GetBoolean());
        // The refused message still goes into the chat history, so the user's text shows after the
        // paywall.
        Assert.Equal("Diskimde yer aç", chat.GetProperty("data").GetProperty("history")[0].GetProperty("text").GetString());

        // A message of only whitespace counts as empty.
        var empty = await Ask(bridge, new { id = 3, action = "chat", message = " " });
        Assert.Equal(Strings.Get("chat.empty_message"), empty.GetProperty("message").GetString());
        // Logging out removes the stored session so it does not carry over into the next test.
        await Result(bridge, new { id = 4, action = "logout" });
    }

    [Fact]
    public async Task SubscribeAndPortalAnswerStripePages()
    {
        await using var server = await StubServer.StartAsync();
        using var _ = Against(server);
        var bridge = new CleaningBridge();
        await SignInAsync(bridge);
        foreach (var plan in new[] { "month", "year" })
        {
            var checkout = await Result(bridge, new { id = 1, action = "subscribe", plan });
            Assert.StartsWith("https://checkout.stripe.com/", checkout.GetProperty("url").GetString());
            // The checkout URL is only returned: the test expects opened to be false.
            Assert.False(checkout.GetProperty("opened").GetBoolean());
        }
        Assert.StartsWith("https://billing.stripe.com/", (await Result(bridge, new { id = 2, action = "open_portal" })).GetProperty("url").GetString());
        await Result(bridge, new { id = 3, action = "logout" });
    }

    [Fact]
    public async Task PaidAssistantProposesTheLargestEntriesWhichApproveMovesUntilCleared()
    {
        await using var server = await StubServer.StartAsync();
        using var _ = Against(server);
        var folder = TempFolder();
        // The sizes make the pick deterministic: 4000 > 3000 > 2000 are proposed and the 10-byte
        // d.txt is left out.
        foreach (var (name, size) in new[] { ("a.iso", 4000), ("b.zip", 3000), ("c.log", 2000), ("d.txt", 10) })
            File.WriteAllBytes(Path.Combine(folder, name), new byte[size]);
        var bridge = new CleaningBridge();
        await SignInAsync(bridge);
        // Marking the account paid after sign-in lets the chat get past the paywall.
        server.MarkPaid();

        var (answer, progress) = await Send(bridge, new { id = 1, action = "chat", message = "Şu klasörü temizle: " + folder });
        Assert.Equal("result", answer.GetProperty("kind").GetString());
        // A progress frame with chat.tool_list shows the assistant listed the folder before
        // proposing.
        Assert.Contains(progress, p => p.GetProperty("message").GetString() == Strings.Get("chat.tool_list"));
        var items = answer.GetProperty("data").GetProperty("proposal").GetProperty("items").EnumerateArray().ToList();
        // Proposal items come largest first.
        Assert.Equal(new[] { "a.iso", "b.zip", "c.log" }, items.Select(i => Path.GetFileName(i.GetProperty("path").GetString())));
        Assert.Equal("assistant", answer.GetProperty("data").GetProperty("history").EnumerateArray().Last().GetProperty("role").GetString());

        var ids = items.Select(i => i.GetProperty("id").GetString()).ToArray();
        var moved = await Result(bridge, new { id = 2, action = "chat_approve", ids });
        // The three proposed files are moved into quarantine, so only d.txt remains in the folder.
        Assert.Equal(3, moved.GetProperty("quarantined").GetInt32());
        Assert.Equal(new[] { "d.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));

        Assert.Empty((await Result(bridge, new { id = 3, action = "chat_clear" })).GetProperty("history").EnumerateArray());
        // chat_clear also forgets the proposal, so approving the same ids again gives 0
        // quarantined and 3 skipped.
        var stale = await Result(bridge, new { id = 4, action = "chat_approve", ids });
        Assert.Equal((0, 3), (stale.GetProperty("quarantined").GetInt32(), stale.GetProperty("skipped").GetInt32()));
        await Result(bridge, new { id = 5, action = "logout" });
    }

    [Fact]
    public async Task RelayStatusesMapToRelayExceptions()
    {
        var (relay, answer) = FakeRelay();
        // A JSON body's message becomes the exception message. A body that is not JSON falls back
        // to relay.no_answer formatted with the status, here 503.
        foreach (var (status, body, expected) in new[]
                 {
                     (401, "{\"message\":\"Oturum bitti\"}", "Oturum bitti"),
                     (402, "{\"message\":\"Abonelik gerekli\"}", "Abonelik gerekli"),
                     (503, "<html>down</html>", Strings.Get("relay.no_answer", 503)),
                 })
        {
            answer.Value = _ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
            var ex = await Assert.ThrowsAsync<RelayException>(() => relay.GetAsync<JsonElement>("/api/entitlement"));
            Assert.Equal((status, expected), (ex.Status, ex.Message));
        }

        // A transport failure maps to status 0 with relay.unreachable.
        answer.Value = _ => throw new HttpRequestException("connection refused");
        var unreachable = await Assert.ThrowsAsync<RelayException>(() => relay.GetAsync<JsonElement>("/api/entitlement"));
        Assert.Equal((0, Strings.Get("relay.unreachable")), (unreachable.Status, unreachable.Message));

        // An empty token store makes the call fail with status 401, the same as a server refusal.
        var signedOut = new RelayClient(new GarlalorSession(new TokenStore(Path.Combine(TempFolder(), "none.dat"))), new HttpClient());
        Assert.Equal(401, (await Assert.ThrowsAsync<RelayException>(() => signedOut.GetAsync<JsonElement>("/api/entitlement"))).Status);
    }

    [Fact]
    public async Task ChatGivesUpAfterFourToolRoundsAndTrimsHistoryAtAUserTurn()
    {
        var (relay, answer) = FakeRelay();
        var requests = 0;
        // Every reply asks for a tool that does not exist, so no round ever ends in plain text.
        answer.Value = _ =>
        {
            requests++;
            return Json("{\"text\":\"\",\"tool_calls\":[{\"id\":\"c1\",\"name\":\"no_such_tool\",\"arguments\":{}}]}");
        };
        var chat = new ChatSession(relay, new ToolRunner(Engine()));
        await chat.SendAsync("hello", "en", _ => { });
        // Four requests are made before the session stops and appends chat.gave_up.
        Assert.Equal(4, requests);
        Assert.Equal(Strings.Get("chat.gave_up"), chat.Visible[^1].Text);

        chat.Clear();
        answer.Value = _ => Json("{\"text\":\"ok\"}");
        // 16 exchanges make 32 entries, one user and one assistant each. The cap of 30 drops m0's
        // pair, so the list starts at the user turn m1.
        for (var i = 0; i < 16; i++) await chat.SendAsync("m" + i, "en", _ => { });
        Assert.Equal(30, chat.Visible.Count);
        Assert.Equal(("user", "m1"), (chat.Visible[0].Role, chat.Visible[0].Text));
    }

    [Fact]
    public void OnlyHttpsStripeHostsAreBillingPages()
    {
        Assert.True(StripeUrlValidator.IsStripeUrl("https://checkout.stripe.com/c/pay/cs_1"));
        Assert.True(StripeUrlValidator.IsStripeUrl("https://stripe.com/"));
        // Rejected cases: plain http, a host that only begins with stripe.com, a host that only
        // ends in stripe.com without a dot, a relative path and a script scheme.
        foreach (var url in new[] { "http://checkout.stripe.com/c", "https://stripe.com.evil.io/", "https://evilstripe.com/", "/c/pay", "javascript:alert(1)" })
            Assert.False(StripeUrlValidator.IsStripeUrl(url), url);
    }

    [Fact]
    public void ApproverMovesOnlyIdsTheAssistantWasShown()
    {
        var folder = TempFolder();
        var file = Path.Combine(folder, "old.bin");
        File.WriteAllBytes(file, new byte[100]);
        var cache = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
        File.WriteAllBytes(Path.Combine(cache, "c.bin"), new byte[10]);
        var engine = Engine();
        var tools = new ToolRunner(engine);
        // The proposal holds one file and one folder, each with a reason, as the assistant's tool
        // call would send it.
        tools.Run("propose_cleanup", JsonDocument.Parse(JsonSerializer.Serialize(new { summary = "s", items = new[] { file, cache }.Select(path => new { path, reason = "eski" }) })).RootElement);
        var ids = tools.Proposal!.Items.Select(i => i.Id);

        // The unknown id is skipped. The file and the folder count as 2 quarantined entries, and
        // old.bin plus the folder's c.bin count as 2 moved files.
        var outcome = new AiProposalApprover().Approve(ids.Prepend("ai:unknown").ToArray(), tools, engine);
        Assert.Equal((2, 2, 1), (outcome.Quarantined, outcome.MovedFiles, outcome.Skipped));
        Assert.False(File.Exists(file));
        // A proposed folder is emptied and kept, like the scan's folders.
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
    }

    /// <summary>
    /// Each call builds a quarantine under a new temp folder, so tests never share quarantined
    /// files.
    /// </summary>
    private static CleaningEngine Engine() => new(
        new KnownLocationScanner(new TargetCatalog()), new DownloadsScanner(), new DuplicateScanner(),
        new EmptyFolderScanner(), new DiskAnalyzer(), new Quarantine(Path.Combine(TempFolder(), "q"), 30, new Untouchable()));

    private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };

    /// <summary>A RelayClient with a valid stored token whose HTTP answers the test decides.</summary>
    private static (RelayClient Relay, StrongBox<Func<HttpRequestMessage, HttpResponseMessage>> Answer) FakeRelay()
    {
        var store = new TokenStore(Path.Combine(TempFolder(), "session.dat"));
        // Expiry is an hour ahead, so the token is not expired when the test's requests run.
        store.Put(new StoredSession { AccessToken = "t", RefreshToken = "r", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });
        // The box is shared with the handler, so assigning answer.Value changes what the following
        // requests get. Until then every request gets an empty JSON object.
        var answer = new StrongBox<Func<HttpRequestMessage, HttpResponseMessage>>(_ => Json("{}"));
        return (new RelayClient(new GarlalorSession(store), new HttpClient(new Handler(answer))), answer);
    }
}
