using System.Text.Json;

namespace Flex.Services.Assistant;

/// <summary>
/// A provider-neutral completion request.
/// </summary>
public sealed record AssistantCompletionRequest
{
    public string? System { get; init; }
    public required IReadOnlyList<AssistantMessage> Messages { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate without a check.
    /// </summary>
    public IReadOnlyList<AssistantToolDefinition> Tools { get; init; } = Array.Empty<AssistantToolDefinition>();

    /// <summary>Caller signalled the request is complex — prefer the stronger model.</summary>
    public bool PreferEscalation { get; init; }
    public int MaxTokens { get; init; } = 1024;
}

public sealed record AssistantCompletion
{
    /// <summary>"end_turn" | "tool_use" | "max_tokens".</summary>
    public required string StopReason { get; init; }
    public string Text { get; init; } = string.Empty;
    public IReadOnlyList<AssistantToolCall> ToolCalls { get; init; } = Array.Empty<AssistantToolCall>();
    public required string Model { get; init; }
    public required AssistantUsage Usage { get; init; }
}

/// <summary>
/// Everything a tool may touch. Strictly tenant-scoped — the org id always comes
/// from the authenticated user, never from model-supplied arguments.
/// </summary>
public sealed class AssistantToolContext
{
    public required Flex.Models.ApplicationUser Actor { get; init; }
    public required Flex.Data.ApplicationDbContext Db { get; init; }
    /// <summary>
    /// Takes a permission name such as "ViewCustomers" and is checked by each tool before any
    /// query.
    /// </summary>
    public required Func<string, bool> HasPermission { get; init; }
    /// <summary>
    /// Derived from Actor, so it cannot drift from the user the context was built for.
    /// </summary>
    public int OrganizationId => Actor.OrganizationId;
}

/// <summary>
/// What a write tool would do. The message is the confirmation prompt shown to
/// the user, or the reason the action cannot proceed.
/// </summary>
public sealed record AssistantWritePreview(
    bool CanProceed, string Message, JsonElement? ResolvedInput = null)
{
    /// <summary>
    /// Both factories leave ResolvedInput null, so build the record directly to carry a resolved
    /// input.
    /// </summary>
    public static AssistantWritePreview Confirm(string message) => new(true, message);
    public static AssistantWritePreview Cannot(string reason) => new(false, reason);
}
