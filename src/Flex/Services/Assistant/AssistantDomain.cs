using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace Flex.Services.Assistant
{
    /// <summary>
    /// A state mutation the assistant is allowed to make, held until the user
    /// confirms it. Mirrors the Anthropic tool-use shape: the model PROPOSES a
    /// tool call; nothing executes until a confirmation step gates it.
    /// </summary>
    public sealed record AssistantPendingAction(
        string Id,
        string ToolName,
        string InputJson,
        string Description,
        string UserId,
        int OrganizationId,
        DateTime CreatedUtc,
        string? ConversationId = null);

    /// <summary>
    /// Holds proposed mutations between the propose and confirm calls.
    ///
    /// Scoping (multi-user + org-scoped): a pending action is
    /// only ever released to the SAME user in the SAME organization that
    /// created it — the store never leaks another user's proposal. Entries
    /// expire after <see cref="Ttl"/> so an unconfirmed proposal can't linger.
    ///
    /// In-memory on purpose: it's single-use, short-lived, and the
    /// confirmation always happens in the same interactive session.
    /// </summary>
    public sealed class InMemoryAssistantPendingActionStore : IAssistantPendingActionStore
    {
        /// <summary>
        /// An action created at 12:00 can still be taken at exactly 12:10; at 12:10:01 it has
        /// expired.
        /// </summary>
        public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(10);

        private readonly ConcurrentDictionary<string, AssistantPendingAction> _pending = new();
        private readonly Func<DateTime> _now;

        public InMemoryAssistantPendingActionStore(Func<DateTime>? now = null)
        {
            // The default clock is UtcNow, so CreatedUtc must be stamped in UTC or the age checks
            // are skewed.
            _now = now ?? (() => DateTime.UtcNow);
        }

        public void Stash(AssistantPendingAction action)
        {
            // Pruning runs only here, so expired entries stay in memory until the next Stash or a
            // Take of that id.
            Prune();
            // A second Stash with the same Id silently replaces the earlier proposal.
            _pending[action.Id] = action;
        }

        /// <summary>
        /// Retrieve and remove a pending action. Returns null when the id is
        /// unknown, expired, or doesn't match the caller's user/org — which is
        /// the security property: id knowledge alone is not authorization.
        /// </summary>
        public AssistantPendingAction? Take(string id, string userId, int organizationId)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!_pending.TryGetValue(id, out var a)) return null;

            // Scope check BEFORE removal so a foreign-user probe can't burn
            // someone else's proposal by guessing its id.
            if (!StringComparer.Ordinal.Equals(a.UserId, userId)
                || a.OrganizationId != organizationId)
            {
                return null;
            }

            // This removes the entry only if it still equals the record read above, by record
            // value equality. If a Stash replaced it in between, the new proposal is left in
            // place.
            if (!_pending.TryRemove(new KeyValuePair<string, AssistantPendingAction>(id, a)))
            {
                return null; // raced with another confirm — single-use
            }

            // Expiry is checked after removal, so an expired entry is consumed here even though
            // null is returned.
            if (_now() - a.CreatedUtc > Ttl)
            {
                return null; // expired — already removed, caller treats as gone
            }

            return a;
        }

        /// <summary>Look at a pending action without consuming it. Same scope + TTL checks as Take.</summary>
        public AssistantPendingAction? Peek(string id, string userId, int organizationId)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (!_pending.TryGetValue(id, out var a)) return null;

            // Unlike Take, an expired entry is not removed here.
            if (_now() - a.CreatedUtc > Ttl) return null;

            return StringComparer.Ordinal.Equals(a.UserId, userId) && a.OrganizationId == organizationId
                ? a
                : null;
        }

        private void Prune()
        {
            var cutoff = _now() - Ttl;
            // ConcurrentDictionary allows removal while enumerating. Entries added concurrently
            // may or may not be seen.
            foreach (var kv in _pending)
            {
                // This is the same boundary as the age > Ttl test in Take and Peek, so an entry
                // exactly Ttl old survives.
                if (kv.Value.CreatedUtc < cutoff)
                {
                    _pending.TryRemove(kv.Key, out _);
                }
            }
        }
    }

    /// <summary>
    /// One block of an assistant message's content, or a tool result. Modeled
    /// on the Anthropic content-block shape. 'type' is "text", "tool_use",
    /// or "tool_result".
    /// </summary>
    public sealed record AssistantContentBlock
    {
        public required string Type { get; init; }
        public string? Text { get; init; }
        public string? ToolUseId { get; init; }
        public string? ToolName { get; init; }
        /// <summary>
        /// This is null on every block except "tool_use".
        /// </summary>
        public JsonElement? ToolInput { get; init; }
        public string? ToolResult { get; init; }
        /// <summary>
        /// This is meaningful only on "tool_result" blocks and stays false elsewhere.
        /// </summary>
        public bool IsError { get; init; }

        public static AssistantContentBlock TextBlock(string text) =>
            new() { Type = "text", Text = text };

        public static AssistantContentBlock ToolUseBlock(string id, string name, JsonElement input) =>
            new() { Type = "tool_use", ToolUseId = id, ToolName = name, ToolInput = input };

        public static AssistantContentBlock ToolResultBlock(string toolUseId, string content, bool isError = false) =>
            new()
            {
                Type = "tool_result",
                ToolUseId = toolUseId,
                ToolResult = content,
                IsError = isError
            };
    }

    /// <summary>
    /// One turn in a conversation. role is "user" or "assistant"; tool
    /// results are carried as a "tool_result" block on a "user" message,
    /// matching Anthropic's convention.
    /// </summary>
    public sealed record AssistantMessage(string Role, IReadOnlyList<AssistantContentBlock> Content)
    {
        public static AssistantMessage UserText(string text) =>
            new("user", new[] { AssistantContentBlock.TextBlock(text) });
    }

    /// <summary>A tool the model may call: name, usage hint, and a JSON-Schema input contract.</summary>
    public sealed record AssistantToolDefinition(string Name, string Description, JsonElement InputSchema);

    /// <summary>A model-proposed tool invocation awaiting execution (or, for state-changing tools, confirmation).</summary>
    public sealed record AssistantToolCall(string Id, string Name, JsonElement Input);

    /// <summary>Token usage for one model round-trip.</summary>
    public sealed record AssistantUsage(
        long InputTokens,
        long OutputTokens,
        long CacheReadTokens = 0,
        long CacheWriteTokens = 0);
}
