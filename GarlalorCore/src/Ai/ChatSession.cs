/*
 * Holds a chat conversation as a list of JSON message objects and drives the tool-calling loop
 * against the relay. SendAsync appends the user message and posts the whole history to
 * "/api/chat". When the reply asks for tools, it records the request, runs each call through the
 * ToolRunner, appends the results and asks again, for up to MaxRounds rounds. Visible projects the
 * history into bubbles, and Trim keeps it bounded.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garlalor.Core.Localization;
using Garlalor.Core.Support;

namespace Garlalor.Core.Ai;

/// <summary>チャットに並ぶ吹き出し（.NET 側は UI フレームワーク非依存の値）</summary>
public sealed record ChatBubble(string Role, string Text);

/// <summary>1 回の対話。会話の持ち主はここ（＝この PC）</summary>
public sealed class ChatSession
{
    private readonly RelayClient _relay;
    private readonly ToolRunner _tools;
    /// <summary>
    /// If all 4 rounds return tool calls, the loop ends and a "gave up" message is added. The tool
    /// results from the last round are then never sent.
    /// </summary>
    private const int MaxRounds = 4; // ツール呼び出しの暴走止め
    /// <summary>
    /// Upper bound that Trim aims for. It can be exceeded when no user message lies past the cut
    /// point.
    /// </summary>
    private const int MaxHistory = 30;
    private readonly List<JsonObject> _messages = new();

    public ChatSession(RelayClient relay, ToolRunner tools)
    {
        _relay = relay;
        _tools = tools;
    }

    /// <summary>
    /// Hides tool messages and also assistant turns that carried only tool calls, because their
    /// content is empty or blank. A new list is built on each read.
    /// </summary>
    public IReadOnlyList<ChatBubble> Visible => _messages
        .Where(m => m["role"]?.GetValue<string>() is "user" or "assistant")
        .Select(m => new ChatBubble(m["role"]!.GetValue<string>(),
            m["content"]?.GetValue<string>() ?? ""))
        .Where(b => !string.IsNullOrWhiteSpace(b.Text))
        .ToList();

    public void Clear()
    {
        _messages.Clear();
        _tools.Reset();
    }

    /// <param name="onProgress">処理中の文言を渡して進捗 UI を更新するコールバック</param>
    public async Task SendAsync(string message, string locale, Action<string> onProgress,
        CancellationToken cancellationToken = default)
    {
        _messages.Add(new JsonObject { ["role"] = "user", ["content"] = message });

        for (int round = 0; round < MaxRounds; round++)
        {
            // The first round shows "thinking". Later rounds are follow-ups after tool calls, so
            // they show "searching".
            onProgress(Strings.Get(round == 0 ? "chat.thinking" : "chat.searching"));

            // Every round sends the full history together with the locale. The relay therefore
            // sees the earlier tool results.
            var reply = await _relay.PostAsync<JsonElement>("/api/chat",
                new { messages = _messages, locale }, cancellationToken);

            // A missing or null "text" becomes an empty string. A "tool_calls" value that is not
            // an array counts as no calls, which makes this the final answer.
            var text = reply.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
            var calls = reply.TryGetProperty("tool_calls", out var tc) && tc.ValueKind == JsonValueKind.Array
                ? tc.EnumerateArray().ToList()
                : new List<JsonElement>();

            if (calls.Count == 0)
            {
                _messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = text });
                Trim();
                return;
            }

            // 本文もツール呼び出しも、次のターンのために履歴へ積む
            _messages.Add(AssistantWithToolCalls(text, calls));

            foreach (var call in calls)
            {
                // GetProperty throws when a call has no "name". A missing "id" only yields an
                // empty string.
                var name = call.GetProperty("name").GetString() ?? "";
                var id = call.TryGetProperty("id", out var v) ? v.GetString() ?? "" : "";
                onProgress(Describe(name));

                // When there are no arguments, the runner receives a default JsonElement whose
                // ValueKind is Undefined.
                var arguments = call.TryGetProperty("arguments", out var a) ? a : default(JsonElement);
                var result = _tools.Run(name, arguments);
                _messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = id, ["content"] = result });
            }
        }

        _messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = Strings.Get("chat.gave_up") });
        Trim();
    }

    private static JsonObject AssistantWithToolCalls(string text, List<JsonElement> calls)
    {
        var toolCalls = new JsonArray();
        foreach (var call in calls)
        {
            // Arguments are stored as raw JSON text, for example {"path":"C:\\"} becomes that
            // exact string. The text "{}" is used when they are absent.
            var arguments = call.TryGetProperty("arguments", out var a) ? a.GetRawText() : "{}";
            toolCalls.Add(new JsonObject
            {
                ["id"] = call.TryGetProperty("id", out var id) ? id.GetString() : "",
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = call.GetProperty("name").GetString(),
                    ["arguments"] = arguments,
                },
            });
        }
        return new JsonObject { ["role"] = "assistant", ["content"] = text, ["tool_calls"] = toolCalls };
    }

    /// <summary>
    /// Maps a tool name to the progress text shown while it runs. Unknown names get a generic
    /// "working" message.
    /// </summary>
    private static string Describe(string tool) => tool switch
    {
        "scan_known_locations" => Strings.Get("chat.tool_scan"),
        "list_directory" => Strings.Get("chat.tool_list"),
        "largest_files" => Strings.Get("chat.tool_largest"),
        "inspect_file" => Strings.Get("chat.tool_inspect"),
        "propose_cleanup" => Strings.Get("chat.tool_propose"),
        _ => Strings.Get("chat.tool_working"),
    };

    /// <summary>ユーザー発言から始めて丸ごと落とす（会話の途中から始まらないように）</summary>
    private void Trim()
    {
        // Example: with 35 messages, the cut starts at index 5 and moves forward to the next user
        // message. If that message sits at 7, the first 7 entries are dropped. If no user message
        // follows, nothing is removed.
        if (_messages.Count <= MaxHistory) return;
        int cut = _messages.Count - MaxHistory;
        while (cut < _messages.Count && _messages[cut]["role"]?.GetValue<string>() != "user") cut++;
        if (cut >= _messages.Count) return;
        _messages.RemoveRange(0, cut);
    }
}
