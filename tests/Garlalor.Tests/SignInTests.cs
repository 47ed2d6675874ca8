/*
 * Runs the device-code sign-in through the bridge's login and loginPoll actions. It checks that
 * the stored session is picked up by a new bridge and removed by logout. Other tests call
 * GarlalorSession and TokenStore directly: refreshing an expired token, a logout that lands while
 * a refresh is in progress, and reading a stored file that is damaged or does not hold a session.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Garlalor.App.Bridge;
using Garlalor.Core.Auth;
using Garlalor.Core.Localization;
using Garlalor.Stubs;
using static Garlalor.Tests.TestSupport;

namespace Garlalor.Tests;

/// <summary>Device-code sign-in against the stand-in hub, and the stored session's rules.</summary>
public class SignInTests
{
    [Fact]
    public async Task SignInPollsUntilApprovedAndSurvivesARestartUntilLogout()
    {
        await using var server = await StubServer.StartAsync();
        using var _ = Against(server);
        var bridge = new CleaningBridge();
        // Logging out first starts the test from no stored session, whatever an earlier test left.
        await Result(bridge, new { id = 1, action = "logout" });
        Assert.Equal("anonymous", (await Result(bridge, new { id = 2, action = "session" })).GetProperty("state").GetString());

        var login = await Result(bridge, new { id = 3, action = "login" });
        // The user code is two groups of four capital letters joined by a dash.
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", login.GetProperty("code").GetString());
        Assert.StartsWith("data:image/png;base64,", login.GetProperty("qr").GetString());
        Assert.True(login.GetProperty("interval").GetInt32() >= 1);
        Assert.Equal("pending", (await Result(bridge, new { id = 4, action = "loginPoll" })).GetProperty("state").GetString());

        using (var browser = new HttpClient())
        {
            // The test acts as the browser and opens the approval page with the code minus its
            // dash, for example ABCD-EFGH becomes ABCDEFGH.
            var page = await browser.GetAsync(login.GetProperty("url").GetString() + "?code=" + login.GetProperty("code").GetString()!.Replace("-", ""));
            page.EnsureSuccessStatusCode();
        }
        Assert.Equal("authenticated", (await Result(bridge, new { id = 5, action = "loginPoll" })).GetProperty("state").GetString());

        // A new bridge is the program started again: the session comes from the stored file.
        var session = await Result(new CleaningBridge(), new { id = 6, action = "session" });
        Assert.Equal("authenticated", session.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(session.GetProperty("name").GetString()));
        Assert.Contains("@", session.GetProperty("email").GetString());

        Assert.Equal("anonymous", (await Result(bridge, new { id = 7, action = "logout" })).GetProperty("state").GetString());
        // After logout a fresh bridge also finds nothing stored.
        Assert.Equal("anonymous", (await Result(new CleaningBridge(), new { id = 8, action = "session" })).GetProperty("state").GetString());
    }

    [Fact]
    public async Task PollStaysPendingWhileTheHubIsUnreachableAndEndsWhenItRefusesTheCode()
    {
        // This is a plain using-free declaration because the server is disposed partway through
        // the test.
        var server = await StubServer.StartAsync();
        // The port is kept so the server can restart at the same address.
        var port = new Uri(server.Url).Port;
        using var _ = Against(server);
        var bridge = new CleaningBridge();
        await Result(bridge, new { id = 1, action = "login" });
        await server.DisposeAsync();
        // With the hub unreachable the poll stays pending instead of failing.
        Assert.Equal("pending", (await Result(bridge, new { id = 2, action = "loginPoll" })).GetProperty("state").GetString());

        // A hub that does not know the device code any more refuses it for good.
        await using var restarted = await StubServer.StartAsync(port);
        var refused = await Ask(bridge, new { id = 3, action = "loginPoll" });
        Assert.Equal("error", refused.GetProperty("kind").GetString());
        Assert.Equal(Strings.Get("login.expired"), refused.GetProperty("message").GetString());
    }

    [Fact]
    public async Task AnExpiredTokenIsRefreshedKeepingTheProfileAndARefusedRefreshSignsOut()
    {
        await using var server = await StubServer.StartAsync();
        using var _ = Against(server);
        var bridge = new CleaningBridge();
        await SignInAsync(bridge);
        var store = new TokenStore();
        var before = store.Get()!;
        // Moving expiry ten seconds into the past forces a refresh on the next relay call.
        before.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10;
        store.Put(before);

        await Result(bridge, new { id = 1, action = "get_entitlement" });
        var after = store.Get()!;
        Assert.NotEqual(before.AccessToken, after.AccessToken);
        Assert.False(after.IsExpired);
        // The refreshed session keeps the name and email from before.
        Assert.Equal((before.Name, before.Email), (after.Name, after.Email));

        after.ExpiresAt = 0;
        // The server never issued this refresh token, so the refresh is refused and the bridge
        // reports relay.signed_out.
        after.RefreshToken = "not-issued";
        store.Put(after);
        var refused = await Ask(bridge, new { id = 2, action = "get_entitlement" });
        Assert.Equal(Strings.Get("relay.signed_out"), refused.GetProperty("message").GetString());
        await Result(bridge, new { id = 3, action = "logout" });
    }

    [Fact]
    public async Task ALogoutWhileARefreshWaitsForItsTurnStaysSignedOut()
    {
        var store = new TokenStore(Path.Combine(TempFolder(), "session.dat"));
        store.Put(new StoredSession { AccessToken = "old", RefreshToken = "r", ExpiresAt = 0 });
        var (inFirstRefresh, releaseIt, refreshes) = (new TaskCompletionSource(), new TaskCompletionSource(), 0);
        var session = new GarlalorSession(store, new PrivedorAccounts(new HttpClient(new Handler(new(_ =>
        {
            // The first refresh blocks until released and then fails. Any later refresh would
            // succeed with a new token.
            if (Interlocked.Increment(ref refreshes) > 1)
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"access_token\":\"new\",\"refresh_token\":\"r2\"}") };
            inFirstRefresh.SetResult();
            releaseIt.Task.Wait();
            throw new HttpRequestException("no network");
        })))));

        // The first call runs on the thread pool so it can block inside the handler without
        // stalling the test.
        var first = Task.Run(() => session.AccessTokenAsync());
        await inFirstRefresh.Task;
        var second = session.AccessTokenAsync();
        // The second call waits behind the first refresh, and the logout happens while both are
        // pending.
        session.Logout();
        releaseIt.SetResult();
        await first;
        // The second caller ends SignedOut and nothing is stored, so the pending refresh does not
        // undo the logout.
        Assert.Equal(TokenState.SignedOut, (await second).State);
        Assert.Null(store.Get());
    }

    [Fact]
    public void TheStoredSessionIsReadBackLockedWhenUndecryptableAndForgottenWhenNotASession()
    {
        var path = Path.Combine(TempFolder(), "session.dat");
        var session = new GarlalorSession(new TokenStore(path));
        // A second TokenStore on the same path writes the file that the session then reads. The
        // expiry is far in the future.
        new TokenStore(path).Put(new StoredSession { AccessToken = "a", RefreshToken = "r", ExpiresAt = long.MaxValue / 2, Name = "Ada", Email = "ada@example.com" });
        Assert.Equal(new SessionStatus("authenticated", "Ada", "ada@example.com"), session.Status());

        var bytes = File.ReadAllBytes(path);
        // Flipping the last byte makes decryption fail: the status is Locked and the file is kept.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Equal(SessionStatus.Locked, session.Status());
        Assert.True(File.Exists(path));

        // These bytes decrypt but do not parse as a session, so the status is Anonymous and the
        // file is deleted.
        File.WriteAllBytes(path, ProtectedData.Protect("not a session"u8.ToArray(), Encoding.UTF8.GetBytes("Garlalor.TokenStore.v2"), DataProtectionScope.CurrentUser));
        Assert.Equal(SessionStatus.Anonymous, session.Status());
        Assert.False(File.Exists(path));
    }
}
