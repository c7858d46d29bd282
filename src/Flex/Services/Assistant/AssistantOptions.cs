namespace Flex.Services.Assistant;

/// <summary>
/// Configuration for the conversational assistant — an Anthropic Messages <c>tool_use</c> loop.
/// Base URL, key, and models are deployment configuration (the api key is a secret).
/// </summary>
public sealed class AssistantOptions
{
    /// <summary>Anthropic API key. Leave unset to disable the assistant.</summary>
    public string AnthropicApiKey { get; set; } = string.Empty;

    /// <summary>Anthropic API base URL (trailing slashes are trimmed).</summary>
    public string AnthropicBaseUrl { get; set; } = "https://api.anthropic.com";

    /// <summary>The <c>anthropic-version</c> header value.</summary>
    public string AnthropicVersion { get; set; } = "2023-06-01";

    /// <summary>The cheap model that answers routine questions and drafts tool calls.</summary>
    public string DefaultModel { get; set; } = "claude-haiku-4-5-20251001";

    /// <summary>The stronger model used when a request prefers escalation.</summary>
    public string EscalationModel { get; set; } = "claude-sonnet-5";

    /// <summary>Default max output tokens per provider call.</summary>
    public int MaxTokens { get; set; } = 1024;

    /// <summary>True when a usable API key is configured.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(AnthropicApiKey);
}
