/*
 * Sends one assistant turn to the Anthropic Messages API and turns the reply into an
 * AssistantCompletion. CompleteAsync picks the model and builds the JSON body through
 * BuildRequestBody and BuildContentBlock. It posts the body with the key and version headers.
 * Transport failures, non-success statuses and unparseable bodies become
 * AssistantProviderException. Parse then collects the text, tool calls and token usage. Apart from
 * the injected HttpClient, options and logger, the class keeps no state between calls.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Flex.Services.Assistant;

/// <summary>Thrown when the upstream provider fails; carries the status code for the client's ProblemDetails.</summary>
public sealed class AssistantProviderException : Exception
{
    /// <summary>
    /// statusCode stays null when no HTTP status exists, as for a missing key, an unreachable
    /// service or an unreadable body.
    /// </summary>
    public AssistantProviderException(string message, int? statusCode = null, Exception? inner = null)
        : base(message, inner)
    {
        StatusCode = statusCode;
    }

    /// <summary>
    /// Only a non-success upstream response sets this; every other failure thrown here leaves it
    /// null.
    /// </summary>
    public int? StatusCode { get; }
}

/// <summary>
/// Production <see cref="IAssistantProvider"/> backed by the Anthropic Messages API. One
/// <see cref="IAssistantProvider.CompleteAsync"/> call is one actual upstream request
/// (this provider does not loop or retry internally).
/// </summary>
public sealed class ClaudeAssistantProvider : IAssistantProvider
{
    private readonly HttpClient _http;
    private readonly AssistantOptions _options;
    private readonly ILogger<ClaudeAssistantProvider> _logger;

    public ClaudeAssistantProvider(HttpClient http, AssistantOptions options, ILogger<ClaudeAssistantProvider> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    public async Task<AssistantCompletion> CompleteAsync(AssistantCompletionRequest request, CancellationToken ct = default)
    {
        // Checked before any request is built, so an unset or blank key never reaches the network
        // and fails without a status code.
        if (!_options.IsConfigured)
            throw new AssistantProviderException("The AI assistant is not configured (no API key).");

        // The escalation decision belongs to the caller; this provider only honours the request's
        // preference and makes exactly one upstream call.
        var model = request.PreferEscalation ? _options.EscalationModel : _options.DefaultModel;
        var body = BuildRequestBody(model, request);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, CombineUrl(_options.AnthropicBaseUrl, "/v1/messages"))
        {
            Content = new StringContent(body!.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // TryAddWithoutValidation sets the key and version without header-format parsing; the key
        // travels as the x-api-key header.
        httpRequest.Headers.TryAddWithoutValidation("x-api-key", _options.AnthropicApiKey);
        httpRequest.Headers.TryAddWithoutValidation("anthropic-version", _options.AnthropicVersion);
        httpRequest.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage response;
        try
        {
            // The filter lets OperationCanceledException through unwrapped, so caller cancellation
            // stays cancellation. An HttpClient timeout surfaces as TaskCanceledException, a
            // subclass, so it also passes through unwrapped.
            response = await _http.SendAsync(httpRequest, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new AssistantProviderException("Could not reach the AI service.", null, ex);
        }

        // The body is read before the status check so a failed response can be logged; Truncate
        // keeps that log to 500 characters.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Anthropic request failed {Status}: {Body}", (int)response.StatusCode, Truncate(text));
            // The numeric status goes onto the exception so callers can report the upstream code.
            throw new AssistantProviderException($"The AI service returned {(int)response.StatusCode}.", (int)response.StatusCode);
        }

        return Parse(text);
    }

    /// <summary>
    /// max_tokens falls back to the options value when the request gives zero or less, so 0 becomes
    /// the default 1024. The system prompt is sent only when non-blank, and the tools array only
    /// when there is at least one tool. A tool without a schema gets {"type":"object"}.
    /// </summary>
    private JsonObject BuildRequestBody(string model, AssistantCompletionRequest request)
    {
        var messages = new JsonArray();
        foreach (var message in request.Messages)
        {
            var content = new JsonArray();
            foreach (var block in message.Content)
                content.Add(BuildContentBlock(block));
            messages.Add(new JsonObject { ["role"] = message.Role, ["content"] = content });
        }

        var body = new JsonObject
        {
            ["model"] = model,
            ["max_tokens"] = request.MaxTokens > 0 ? request.MaxTokens : _options.MaxTokens,
            ["messages"] = messages,
        };

        if (!string.IsNullOrWhiteSpace(request.System))
            body["system"] = request.System;

        if (request.Tools.Count > 0)
        {
            var tools = new JsonArray();
            foreach (var tool in request.Tools)
            {
                tools.Add(new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["input_schema"] = ToNode(tool.InputSchema) ?? new JsonObject { ["type"] = "object" },
                });
            }
            body["tools"] = tools;
        }
        return body;
    }

    /// <summary>
    /// Null text or tool-result strings become empty strings. A tool_use block with no input value
    /// sends an empty object.
    /// </summary>
    private static JsonObject BuildContentBlock(AssistantContentBlock block)
        => block.Type switch
        {
            "text" => new JsonObject
            {
                ["type"] = "text",
                ["text"] = block.Text ?? string.Empty,
            },
            "tool_use" => new JsonObject
            {
                ["type"] = "tool_use",
                ["id"] = block.ToolUseId,
                ["name"] = block.ToolName,
                ["input"] = (block.ToolInput.HasValue ? ToNode(block.ToolInput.Value) : null) ?? new JsonObject(),
            },
            "tool_result" => new JsonObject
            {
                ["type"] = "tool_result",
                ["tool_use_id"] = block.ToolUseId,
                ["content"] = block.ToolResult ?? string.Empty,
                ["is_error"] = block.IsError,
            },
            // Any other block type degrades to a text block rather than failing the whole request.
            _ => new JsonObject { ["type"] = "text", ["text"] = block.Text ?? string.Empty },
        };

    /// <summary>
    /// Malformed JSON throws with no status code. Missing model or stop_reason fields become empty
    /// strings. Text blocks are concatenated in response order, and block types other than text and
    /// tool_use are ignored.
    /// </summary>
    private static AssistantCompletion Parse(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new AssistantProviderException("The AI service returned an unreadable response.", null, ex);
        }

        using (document)
        {
            var root = document.RootElement;
            var model = root.TryGetProperty("model", out var modelEl) ? (modelEl.GetString() ?? string.Empty) : string.Empty;
            var stopReason = root.TryGetProperty("stop_reason", out var srEl) ? (srEl.GetString() ?? string.Empty) : string.Empty;

            var textBuilder = new StringBuilder();
            var toolCalls = new List<AssistantToolCall>();
            if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
            {
                foreach (var block in content.EnumerateArray())
                {
                    var type = block.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
                    if (type == "text" && block.TryGetProperty("text", out var textEl))
                    {
                        textBuilder.Append(textEl.GetString());
                    }
                    else if (type == "tool_use")
                    {
                        var id = block.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? string.Empty) : string.Empty;
                        var name = block.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? string.Empty) : string.Empty;
                        // Clone is required because the document is disposed when this using block
                        // ends; an uncloned element would be invalid afterwards. A missing input
                        // leaves an Undefined element, which ToNode maps to null.
                        var input = block.TryGetProperty("input", out var inputEl) ? inputEl.Clone() : default;
                        toolCalls.Add(new AssistantToolCall(id, name, input));
                    }
                }
            }

            // Each usage count is 0 when the usage object or field is missing, is not a number, or
            // does not fit in a long.
            var usage = new AssistantUsage(
                GetLong(root, "usage", "input_tokens"),
                GetLong(root, "usage", "output_tokens"),
                GetLong(root, "usage", "cache_read_input_tokens"),
                GetLong(root, "usage", "cache_creation_input_tokens"));

            return new AssistantCompletion
            {
                StopReason = stopReason,
                Text = textBuilder.ToString(),
                ToolCalls = toolCalls,
                Model = model,
                Usage = usage,
            };
        }
    }

    /// <summary>
    /// Reads root[obj][prop] as a long; any shape mismatch along the way yields 0 instead of
    /// throwing.
    /// </summary>
    private static long GetLong(JsonElement root, string obj, string prop)
    {
        if (root.TryGetProperty(obj, out var usage) && usage.ValueKind == JsonValueKind.Object &&
            usage.TryGetProperty(prop, out var value) && value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var number))
        {
            return number;
        }
        return 0;
    }

    /// <summary>
    /// Copies the element by re-parsing its raw JSON text. Undefined maps to null so callers can
    /// substitute a default object.
    /// </summary>
    private static JsonNode? ToNode(JsonElement element) =>
        element.ValueKind == JsonValueKind.Undefined ? null : JsonNode.Parse(element.GetRawText());

    private static string CombineUrl(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;

    /// <summary>
    /// Keeps at most the first 500 characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Truncate(string s) => s.Length > 500 ? s[..500] : s;
}
