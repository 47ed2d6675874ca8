/*
 * Persists the login state for the current Windows user. StoredSession carries the tokens and
 * expiry and derives the expiry flags from the current UTC time. TokenStore serializes the session
 * to JSON, encrypts it with DPAPI in CurrentUser scope using fixed entropy, and writes it through
 * a temporary file. Get reverses these steps and reports decryption failures as
 * TokenProtectionUnavailableException. It deletes the file only when the decrypted content is not
 * valid JSON.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garlalor.Core.Localization;
using Garlalor.Core.Support;

namespace Garlalor.Core.Auth;

/// <summary>保存されたログイン状態（認証サーバーから受け取ったトークンとプロフィール）</summary>
public sealed class StoredSession
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }
    /// <summary>失効予定時刻（UTC の Unix 秒）</summary>
    [JsonPropertyName("expires_at")]
    public long ExpiresAt { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("email")]
    public string? Email { get; set; }

    /// <summary>
    /// The session counts as expired at the exact second ExpiresAt is reached, not just after it.
    /// </summary>
    public bool IsExpired => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAt;
    /// <summary>期限の 5 分前から「要更新」とみなす（<see cref="GarlalorSession.AccessTokenAsync"/> の直列更新を促すため）</summary>
    public bool NeedsRefresh => DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= ExpiresAt - 300;
    /// <summary>
    /// An empty string counts the same as no refresh token.
    /// </summary>
    public bool CanRefresh => !string.IsNullOrEmpty(RefreshToken);
}

/// <summary>アカウントのアクセストークン／リフレッシュトークンを現在のユーザー向けに暗号化して保存する</summary>
public sealed class TokenStore
{
    /// <summary>
    /// The same entropy is needed to decrypt. Changing it makes existing files fail in Get with
    /// TokenProtectionUnavailableException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Garlalor.TokenStore.v2");
    private readonly string _path;

    public TokenStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    /// <summary>ディレクトリは <see cref="GarlalorPaths"/> に委譲し、命名規則を 1 か所にする</summary>
    public static string DefaultPath => Path.Combine(GarlalorPaths.DataRoot, "session.dat");

    public void Put(StoredSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            var cipher = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            // Writes to a temporary file and then moves it over the target, so a write that fails
            // partway leaves the previous file in place.
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, cipher);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (CryptographicException ex)
        {
            // Only encryption failures are translated. IO errors from writing or moving propagate
            // unchanged.
            throw new TokenProtectionUnavailableException(Strings.Get("token.encrypt_failed"), ex);
        }
    }

    /// <returns>未保存／読めないとき <c>null</c>。壊れたファイルはそのまま消す</returns>
    public StoredSession? Get()
    {
        if (!File.Exists(_path)) return null;

        byte[] cipher;
        try { cipher = File.ReadAllBytes(_path); }
        catch (IOException) { return null; }

        byte[] bytes;
        try
        {
            bytes = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException ex)
        {
            // A file that cannot be decrypted is kept, and callers map this exception to a Locked
            // state.
            throw new TokenProtectionUnavailableException(Strings.Get("token.decrypt_failed"), ex);
        }

        try { return JsonSerializer.Deserialize<StoredSession>(bytes); }
        catch (JsonException) { Forget(); return null; }
    }

    /// <summary>ファイルが無くても成功扱い。保存済みトークンを破棄する（ログアウト）</summary>
    public void Forget()
    {
        // IO errors during deletion are ignored, so logging out still continues.
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (IOException) { }
    }
}

/// <summary>トークンを暗号化・復号できず扱えないことを知らせる</summary>
/// <param name="message">人間が読む説明。<see cref="Exception.Message"/> に入る</param>
/// <param name="inner">原因の例外（Windows 側で復号できないとき等）</param>
public sealed class TokenProtectionUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);
