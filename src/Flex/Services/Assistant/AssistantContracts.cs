using System.Text.Json;

namespace Flex.Services.Assistant;

/// <summary>
/// A model back end: one <see cref="CompleteAsync"/> call is one model round-trip
/// (<see cref="ClaudeAssistantProvider"/> in production, <c>SandboxAssistantProvider</c> locally).
/// </summary>
public interface IAssistantProvider
{
    Task<AssistantCompletion> CompleteAsync(AssistantCompletionRequest request, CancellationToken ct = default);
}

/// <summary>
/// A tool the model may call. Read tools answer at once; each checks the permission it needs
/// through <see cref="AssistantToolContext.HasPermission"/> before any query.
/// </summary>
public interface IAssistantTool
{
    string Name { get; }
    string Description { get; }
    /// <summary>True for an <see cref="IAssistantWriteTool"/>: it runs only after the user confirms.</summary>
    bool IsWrite { get; }
    JsonElement InputSchema { get; }
    Task<string> ExecuteAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default);
}

/// <summary>
/// A state-changing tool. <see cref="DescribeAsync"/> builds the preview the user approves or
/// declines; <see cref="IAssistantTool.ExecuteAsync"/> runs only after approval.
/// </summary>
public interface IAssistantWriteTool : IAssistantTool
{
    Task<AssistantWritePreview> DescribeAsync(JsonElement input, AssistantToolContext context, CancellationToken ct = default);
}

/// <summary>Conversations, looked up by id and owner (user and organization).</summary>
public interface IAssistantConversationStore
{
    AssistantConversation? Get(string id, string userId, int organizationId);
    AssistantConversation Start(string userId, int organizationId);
    void Save(AssistantConversation conversation);
}

/// <summary>Drafted changes held between the propose and confirm calls.</summary>
public interface IAssistantPendingActionStore
{
    void Stash(AssistantPendingAction action);
    AssistantPendingAction? Take(string id, string userId, int organizationId);
    AssistantPendingAction? Peek(string id, string userId, int organizationId);
}

/// <summary>
/// What one question spent across its model calls, reported to the balance service once per turn
/// under <see cref="TurnId"/>.
/// </summary>
public sealed class AssistantTurnUsage
{
    public Guid TurnId { get; } = Guid.NewGuid();
    public long InputTokens { get; private set; }
    public long OutputTokens { get; private set; }
    public decimal CostUsd { get; private set; }
    public bool HasUsage => InputTokens > 0 || OutputTokens > 0 || CostUsd > 0m;

    /// <summary>Adds one provider call, priced by its model's rate card.</summary>
    public void Add(string model, AssistantUsage usage)
    {
        InputTokens += usage.InputTokens;
        OutputTokens += usage.OutputTokens;
        CostUsd += AssistantCostRules.CostUsd(usage.InputTokens, usage.OutputTokens,
            AssistantCostRules.ResolvePricing(model), usage.CacheReadTokens, usage.CacheWriteTokens);
    }
}

/// <summary>The answer to one question or confirmation, before it is shaped for the client.</summary>
public sealed record AssistantAnswer(
    string Text,
    string? ConversationId,
    AssistantPendingWrite? Pending = null,
    decimal? CostUsd = null,
    bool? Truncated = null);
