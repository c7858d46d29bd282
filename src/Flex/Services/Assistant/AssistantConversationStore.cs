using System.Collections.Concurrent;

namespace Flex.Services.Assistant;

/// <summary>One conversation's persisted state.</summary>
public sealed class AssistantConversation
{
    /// <summary>Stable conversation id (a server-held GUID; never a row id, never a device secret).</summary>
    public required string Id { get; init; }

    /// <summary>The owning Flex user id.</summary>
    public required string UserId { get; init; }

    /// <summary>The org the conversation was ASKED in — checked again on every lookup.</summary>
    public required int OrganizationId { get; init; }

    /// <summary>Full message history.</summary>
    public List<AssistantMessage> Messages { get; init; } = new();

    /// <summary>The pending id a prior turn left open, remembered here instead of being re-derived
    /// from the transcript.</summary>
    public string? OpenPendingId { get; set; }

    public DateTime LastUsedUtc { get; set; }

    internal AssistantConversation Copy() => new()
    {
        Id = Id,
        UserId = UserId,
        OrganizationId = OrganizationId,
        Messages = new List<AssistantMessage>(Messages),
        OpenPendingId = OpenPendingId,
        LastUsedUtc = LastUsedUtc,
    };
}

/// <summary>
/// Single-instance conversation store with an idle TTL and per-user / global caps, so the store
/// cannot grow without bound.
/// </summary>
/// <remarks>
/// A server restart, or a change of which API instance serves a given user, forgets the
/// conversation; a fresh session is the cheap, safe answer.
/// </remarks>
public sealed class InMemoryAssistantConversationStore : IAssistantConversationStore
{
    /// <summary>Conversations idle longer than this are forgotten — "no cross-session persistence".</summary>
    public static readonly TimeSpan IdleTtl = TimeSpan.FromMinutes(60);

    public const int MaxConversationsPerUser = 5;
    public const int MaxConversationsTotal = 5000;

    private readonly ConcurrentDictionary<string, AssistantConversation> _conversations = new();
    private readonly Func<DateTime> _now;

    public InMemoryAssistantConversationStore(Func<DateTime>? now = null)
    {
        _now = now ?? (() => DateTime.UtcNow);
    }

    public AssistantConversation? Get(string id, string userId, int organizationId)
    {
        if (string.IsNullOrEmpty(id) || !_conversations.TryGetValue(id, out var conversation)) return null;
        // Expiry is checked before ownership, so an expired entry is removed no matter who asks
        // for it.
        if (_now() - conversation.LastUsedUtc > IdleTtl)
        {
            _conversations.TryRemove(id, out _);
            return null;
        }
        // Ownership is (user, org) — never the id alone. A miss is indistinguishable from
        // an unknown id, so there is no cross-tenant existence oracle.
        if (!string.Equals(conversation.UserId, userId, StringComparison.Ordinal)
            || conversation.OrganizationId != organizationId)
        {
            return null;
        }
        // A copy with its own message list is returned, so changes the caller makes reach the
        // store only through Save.
        return conversation.Copy();
    }

    public AssistantConversation Start(string userId, int organizationId)
    {
        var conversation = new AssistantConversation
        {
            Id = Guid.NewGuid().ToString("N"),
            UserId = userId,
            OrganizationId = organizationId,
            LastUsedUtc = _now(),
        };
        Save(conversation);
        return conversation.Copy();
    }

    public void Save(AssistantConversation conversation)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        var stored = conversation.Copy();
        // Only Save refreshes LastUsedUtc, and whatever the caller set is overwritten. Get does
        // not extend a conversation's idle time.
        stored.LastUsedUtc = _now();
        _conversations[stored.Id] = stored;
        Prune(stored);
    }

    private void Prune(AssistantConversation justSaved)
    {
        var cutoff = _now() - IdleTtl;
        // ConcurrentDictionary allows removal while it is being enumerated, so expired entries are
        // dropped in this same pass. Because every Save sweeps, expiry does not depend on Get ever
        // being called for an id.
        foreach (var entry in _conversations)
        {
            if (entry.Value.LastUsedUtc < cutoff) _conversations.TryRemove(entry.Key, out _);
        }

        var perUser = _conversations.Values
            .Where(c => c.OrganizationId == justSaved.OrganizationId && string.Equals(c.UserId, justSaved.UserId, StringComparison.Ordinal))
            .OrderByDescending(c => c.LastUsedUtc)
            .ToList();
        // The per-user cap counts each (user, org) pair separately. It keeps the conversation just
        // saved plus the 4 most recently used others, which is MaxConversationsPerUser − 1, so a
        // 6th start evicts the oldest.
        foreach (var stale in perUser.Where(c => c.Id != justSaved.Id).Skip(MaxConversationsPerUser - 1))
            _conversations.TryRemove(stale.Id, out _);

        var overflow = _conversations.Count - MaxConversationsTotal;
        if (overflow > 0)
        {
            // The global cap evicts least-recently-used entries first and never the one just
            // saved. ToList takes a snapshot before anything is removed.
            foreach (var victim in _conversations.Values.Where(c => c.Id != justSaved.Id).OrderBy(c => c.LastUsedUtc).Take(overflow).ToList())
                _conversations.TryRemove(victim.Id, out _);
        }
    }

    internal int Count => _conversations.Count;
}
