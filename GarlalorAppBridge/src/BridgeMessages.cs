using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garlalor.App.Bridge;

/// <summary>One action the embedded web interface asks for: <c>{"id":1,"action":"scan","drive":"C:"}</c>.</summary>
public sealed class BridgeRequest
{
    public int Id { get; set; }
    public string Action { get; set; } = "";
    public string? Plan { get; set; }
    public string? Drive { get; set; }
    public string[]? Ids { get; set; }
    public string? Message { get; set; }
    public string? Locale { get; set; }
    public string? ItemId { get; set; }
    public string? Url { get; set; }
    public string? Path { get; set; }
    public string? Sha256 { get; set; }
    public string? Version { get; set; }
}

/// <summary>
/// A frame back to the window: <c>progress</c> while an action runs, then exactly one <c>result</c>
/// or <c>error</c> carrying the request's id.
/// </summary>
public sealed class BridgeResponse
{
    public int Id { get; set; }
    public string Kind { get; set; } = "result";
    public string? Message { get; set; }
    public object? Data { get; set; }

    /// <summary>The wire form shared by the window and the console host: camelCase, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
