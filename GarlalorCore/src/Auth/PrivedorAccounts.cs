/*
 * HTTP client for the account hub at GarlalorOptions.HubUrl. It returns sessions to the caller and
 * never stores them. BeginAsync starts a device-code login. PollAsync and RefreshAsync both post a
 * form through TokenAsync, which turns OAuth error codes into pending or failed exceptions and
 * turns success into a StoredSession with an absolute expiry. PollAsync then tries to add the
 * user's name and email from ProfileAsync.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Garlalor.Core.Localization;

namespace Garlalor.Core.Auth;

/// <summary>アカウントサーバーと話すクライアント。トークンは返すだけでストアには置かない</summary>
public sealed class PrivedorAccounts
{
    private readonly HttpClient _http;

    public PrivedorAccounts(HttpClient? http = null)
    {
        // The default client gives up after 20 seconds. The timeout surfaces as
        // TaskCanceledException, which callers treat like a network failure.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    // ---- デバイスコードのフロー ----

    /// <summary>認証 URL とコードを受け取る。URL を PC のブラウザで開きコードを入力してもらう</summary>
    public async Task<PendingLogin> BeginAsync(CancellationToken cancellationToken = default)
    {
        var payload = new Dictionary<string, string>
        {
            ["client_id"] = GarlalorOptions.OAuthClientId,
            ["scope"] = "",
        };
        var response = await _http.PostAsync(Url("/oauth/device/code"),
            new FormUrlEncodedContent(payload), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Any non-success status fails with its numeric code, and the body's error field is not
        // read here.
        if (!response.IsSuccessStatusCode)
            throw new AuthorizationFailedException(Strings.Get("login.start_failed_http", (int)response.StatusCode));

        // A body of JSON null deserializes to null and is reported as a bad response. A malformed
        // body throws JsonException instead.
        return JsonSerializer.Deserialize<PendingLogin>(body)
               ?? throw new AuthorizationFailedException(Strings.Get("login.bad_response"));
    }

    /// <summary>ユーザーがブラウザで同意し終わるまでは <see cref="AuthorizationPendingException"/> を投げる。
    /// <c>slow_down</c> は <see cref="AuthorizationPendingException.SlowDown"/> で呼び出し先へ知らせる</summary>
    public async Task<StoredSession> PollAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        // Uses the device_code grant type URN defined by RFC 8628.
        var session = await TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            ["device_code"] = deviceCode,
            ["client_id"] = GarlalorOptions.OAuthClientId,
        }, cancellationToken);

        // 表示名は添えられるだけ貼る。失敗してもログイン自体は成立する
        try
        {
            (session.Name, session.Email) = await ProfileAsync(session.AccessToken, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
        }
        return session;
    }

    /// <summary>サーバーが断ったとき（失効した refresh 等）は <see cref="AuthorizationFailedException"/>、
    /// 通信の失敗は <see cref="HttpRequestException"/> になる</summary>
    public Task<StoredSession> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        return TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = GarlalorOptions.OAuthClientId,
            ["scope"] = "",
        }, cancellationToken);
    }

    /// <summary>
    /// Shared by polling and refresh, so a refresh rejection also maps through the OAuth error
    /// switch below.
    /// </summary>
    private async Task<StoredSession> TokenAsync(Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        var response = await _http.PostAsync(Url("/oauth/token"), new FormUrlEncodedContent(form), cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The body is parsed before the status is checked, so a response whose body is not JSON
        // raises JsonException from here.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (!response.IsSuccessStatusCode)
        {
            // A missing or null "error" falls to the default case, which shows the unknown-error
            // text.
            var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
            // authorization_pending と slow_down は進行中の通知。ブラウザでの拒否と期限切れは終端状態とみなす
            switch (error)
            {
                case "authorization_pending":
                    throw new AuthorizationPendingException(false);
                case "slow_down":
                    throw new AuthorizationPendingException(true);
                case "access_denied":
                    throw new AuthorizationFailedException(Strings.Get("login.denied"));
                case "expired_token":
                    throw new AuthorizationFailedException(Strings.Get("login.expired"));
                default:
                    throw new AuthorizationFailedException(Strings.Get("login.failed_with", error ?? Strings.Get("login.unknown_error")));
            }
        }

        return new StoredSession
        {
            AccessToken = root.GetProperty("access_token").GetString() ?? "",
            RefreshToken = root.TryGetProperty("refresh_token", out var r) ? r.GetString() : null,
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (root.TryGetProperty("expires_in", out var ex) ? ex.GetInt64() : 3600L),
        };
    }

    // ---- UI に名前を出すための読み出し ----

    /// <summary>失敗したときは <see cref="HttpRequestException"/>、本文が読めないときは <see cref="JsonException"/>。
    /// 呼び出し元（<see cref="PollAsync"/>）は取得に失敗しても認証自体を成功扱いにし、
    /// 名前だけ <c>null</c> のまま保存する。</summary>
    public async Task<(string? Name, string? Email)> ProfileAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url("/account/api/userinfo"));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        var response = await _http.SendAsync(request, cancellationToken);
        // A non-2xx status throws HttpRequestException, and PollAsync catches it.
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        return (
            data.TryGetProperty("name", out var n) ? n.GetString() : null,
            data.TryGetProperty("email", out var em) ? em.GetString() : null);
    }

    /// <summary>
    /// Trailing slashes are trimmed from HubUrl, so a hub URL ending in "/" does not produce a
    /// double slash.
    /// </summary>
    private static string Url(string path) => GarlalorOptions.HubUrl.TrimEnd('/') + path;
}
