/*
 * Sends JSON requests to the relay under the signed-in user's bearer token and turns sign-in,
 * network and HTTP failures into RelayException. GetAsync and PostAsync both go through SendAsync,
 * which gets a token first, then builds and sends the request, then either deserializes the body
 * or raises an error built from it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Garlalor.Core.Auth;
using Garlalor.Core.Localization;

namespace Garlalor.Core.Support;

public sealed class RelayException(int status, string message) : Exception(message)
{
    /// <summary>
    /// Holds the HTTP status code, 401 when signed out, or 0 when no response was received.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// Talks to the Garlalor relay, authenticated with the signed-in user's
/// bearer token.
/// </summary>
public sealed class RelayClient(GarlalorSession session, HttpClient? http = null)
{
    /// <summary>
    /// A timeout on this client surfaces as TaskCanceledException, which SendAsync reports as
    /// status 0.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

    public Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, cancellationToken);

    public Task<T?> PostAsync<T>(string path, object payload, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Post, path, payload, cancellationToken);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? payload, CancellationToken cancellationToken)
    {
        var token = await session.AccessTokenAsync(cancellationToken);
        // Any token state other than Ready, or a missing value, stops the call before anything is
        // sent; only SignedOut maps to 401.
        if (token.State != TokenState.Ready || token.Value == null)
        {
            throw token.State == TokenState.SignedOut
                ? new RelayException(401, Strings.Get("relay.signed_out"))
                : new RelayException(0, Strings.Get("relay.unreachable"));
        }

        // TrimEnd avoids a doubled slash, since path is appended as it is and is expected to start
        // with "/".
        using var request = new HttpRequestMessage(method, GarlalorOptions.RelayUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // GetAsync passes null, so GET requests carry no body.
        if (payload != null)
        {
            request.Content = JsonContent.Create(payload, options: RelayJson.Options);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellationToken);
        }
        // A cancellation the caller asked for is passed on as it is; a timeout is a network failure.
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            throw new RelayException(0, Strings.Get("relay.unreachable"));
        }

        // The body is read before the status check so that an error response can supply its own
        // message.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = TryReadMessage(body) ?? Strings.Get("relay.no_answer", (int)response.StatusCode);
            throw new RelayException((int)response.StatusCode, message);
        }

        // An empty or whitespace body, such as a 204 reply, returns default(T) instead of failing
        // to parse.
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, RelayJson.Options);
    }

    /// <summary>
    /// Returns the string "message" property of a JSON error body, or null when the body isn't
    /// JSON, lacks the property or holds JSON null.
    /// </summary>
    private static string? TryReadMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body that is not an object, or a "message" that is not a string, throws
            // InvalidOperationException and falls back like a non-JSON body.
            return doc.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

public static class RelayJson
{
    /// <summary>
    /// Shared by request serialization and response parsing; case-insensitive matching only affects
    /// reading, so "Message" and "message" bind alike.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}
