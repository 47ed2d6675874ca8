/*
 * Combines the encrypted TokenStore with the PrivedorAccounts client to give one session object.
 * Status reads only the store and makes no network call. AccessTokenAsync hands out the stored
 * token and refreshes it under a lock once it is within 5 minutes of expiry, choosing a fallback
 * state by error type. Login follows the device-code flow: BeginLoginAsync keeps the pending
 * login, then the caller calls PollAsync every PollIntervalSeconds until it returns true or
 * throws. Logout forgets both the token and the pending login.
 */
using System.Net.Http;

namespace Garlalor.Core.Auth;

/// <summary>ログイン状態の確認、デバイスコードでのログイン、アクセストークンの取り出しをまとめる</summary>
public sealed class GarlalorSession
{
    private readonly TokenStore _store;
    private readonly PrivedorAccounts _accounts;
    /// <summary>
    /// Single-permit lock, so only one refresh request runs at a time across callers.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private PendingLogin? _pending;
    /// <summary>
    /// Seconds between polls. It starts at 5, is replaced by the server's interval when a login
    /// begins, and grows on slow_down.
    /// </summary>
    private int _interval;

    /// <summary>省略時は既定の <see cref="TokenStore"/> と <see cref="PrivedorAccounts"/> を使う</summary>
    public GarlalorSession(TokenStore? store = null, PrivedorAccounts? accounts = null)
    {
        _store = store ?? new TokenStore();
        _accounts = accounts ?? new PrivedorAccounts();
        _interval = 5;
    }

    /// <summary>起動直後の表示用。状態を壊さない</summary>
    public SessionStatus Status()
    {
        StoredSession? s;
        try { s = _store.Get(); }
        catch (TokenProtectionUnavailableException) { return SessionStatus.Locked; }

        if (s is null) return SessionStatus.Anonymous;
        // A session that is expired but refreshable still counts as authenticated here, because no
        // refresh is attempted.
        if (s.IsExpired && !s.CanRefresh) return SessionStatus.Anonymous;

        return SessionStatus.Authenticated(s);
    }

    // ---- アクセストークン取り出し ----

    public async Task<AccessToken> AccessTokenAsync(CancellationToken cancellationToken = default)
    {
        StoredSession? session;
        try { session = _store.Get(); }
        catch (TokenProtectionUnavailableException) { return new AccessToken(TokenState.Locked, null); }

        if (session is null) return new AccessToken(TokenState.SignedOut, null);
        // With more than 5 minutes left, the token is returned without taking the lock.
        if (!session.NeedsRefresh)
            return new AccessToken(TokenState.Ready, session.AccessToken);

        // Without a refresh token, the old token is still handed out until it actually expires.
        if (!session.CanRefresh)
            return session.IsExpired
                ? new AccessToken(TokenState.SignedOut, null)
                : new AccessToken(TokenState.Ready, session.AccessToken);

        // The wait sits outside the try block. If it is cancelled, the finally block never
        // releases a permit that was never taken.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // 待っている間に別スレッドが取り替えていることがある
            var current = _store.Get();
            // ログアウトされていたら古いリフレッシュトークンで取り直さない
            if (current is null) return new AccessToken(TokenState.SignedOut, null);
            if (!current.NeedsRefresh)
                return new AccessToken(TokenState.Ready, current.AccessToken);

            // The refresh token used here comes from the session read before the lock was taken.
            var refreshed = await _accounts.RefreshAsync(session.RefreshToken!, cancellationToken);
            // プロフィールはトークンと別
            refreshed.Name = session.Name;
            refreshed.Email = session.Email;
            // Keeps the previous refresh token when the token response carries none.
            refreshed.RefreshToken ??= session.RefreshToken; // サーバー側が返さない場合に備える
            _store.Put(refreshed);
            return new AccessToken(TokenState.Ready, refreshed.AccessToken);
        }
        catch (AuthorizationFailedException)
        {
            return new AccessToken(TokenState.SignedOut, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Also covers HttpClient timeouts and caller cancellation during the refresh. Example:
            // with 2 minutes left and no network, the old token comes back Ready, and once it has
            // expired the state is Offline.
            return session.IsExpired
                ? new AccessToken(TokenState.Offline, null)
                : new AccessToken(TokenState.Ready, session.AccessToken);
        }
        catch (TokenProtectionUnavailableException)
        {
            // Raised by the store's Get or Put inside the lock.
            return new AccessToken(TokenState.Locked, null);
        }
        finally { _refreshLock.Release(); }
    }

    // ---- ログイン ----

    public async Task<PendingLogin> BeginLoginAsync(CancellationToken cancellationToken = default)
    {
        _pending = await _accounts.BeginAsync(cancellationToken);
        // Clamped so that an interval of 0 or a negative interval from the server becomes 1
        // second.
        _interval = Math.Max(1, _pending.Interval);
        return _pending;
    }

    public PendingLogin? Pending => _pending;

    /// <returns>true ならログイン完了。まだ待ちなら false。期限切れ、却下なら <see cref="AuthorizationFailedException"/></returns>
    public async Task<bool> PollAsync(CancellationToken cancellationToken = default)
    {
        // With no login started, polling simply reports "not done yet".
        if (_pending is null) return false;
        try
        {
            var s = await _accounts.PollAsync(_pending.DeviceCode, cancellationToken);
            // The session is saved before the pending login is cleared. If saving throws, the
            // pending login stays. An AuthorizationFailedException also propagates and leaves it
            // set.
            _store.Put(s);
            _pending = null;
            return true;
        }
        catch (AuthorizationPendingException p)
        {
            // Each slow_down adds 5 seconds, so the interval goes 5, 10, 15 and so on. It is not
            // reduced afterwards.
            if (p.SlowDown) _interval += 5;
            return false;
        }
    }

    /// <summary>まだ返事がないときの次の待ち時間（秒）。slow_down を受けるたびに 5 秒延ばす</summary>
    public int PollIntervalSeconds => _interval;

    public void Logout()
    {
        _store.Forget();
        _pending = null;
    }
}

/// <summary>RFC 8628 の <c>authorization_pending</c> と <c>slow_down</c>。ユーザーがコードを入力するまで
/// <c>PrivedorAccounts.PollAsync</c> が毎回この例外を投げる。呼び出し側は <see cref="GarlalorSession.PollIntervalSeconds"/> 秒待ってから
/// <c>PollAsync</c> をもう一度呼ぶ</summary>
public sealed class AuthorizationPendingException(bool slowDown) : Exception(null)
{
    public bool SlowDown { get; } = slowDown;
}

/// <summary>ログインができない終端状態（拒否・期限切れなど）。メッセージは呼び出し先で表示する</summary>
public sealed class AuthorizationFailedException(string message) : Exception(message);

/// <summary>始めたログインの控え。RFC 8628 のポーリングに <c>DeviceCode</c> を渡す</summary>
public sealed class PendingLogin
{
    /// <summary>
    /// Property names match the device authorization response fields of RFC 8628. Absent fields
    /// keep the defaults of 5 seconds for the interval and 900 seconds for expiry.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("device_code")]
    public string DeviceCode { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("user_code")]
    public string UserCode { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("verification_uri")]
    public string VerificationUri { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("verification_uri_complete")]
    public string? VerificationUriComplete { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("interval")]
    public int Interval { get; set; } = 5;
    [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 900;

    /// <summary>ブラウザを開くときはこちら（コードが埋まっている）。これだけ渡せば手入力は要らない</summary>
    public string BestUri => !string.IsNullOrEmpty(VerificationUriComplete)
        ? VerificationUriComplete!
        : VerificationUri;

    /// <summary>8 文字なら 4-4 に割って表示する。表示だけの処理</summary>
    public string FormattedCode => UserCode.Length == 8
        ? $"{UserCode[..4]}-{UserCode[4..]}"
        : UserCode;
}
