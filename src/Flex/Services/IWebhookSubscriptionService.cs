/*
 * Declares webhook subscription operations scoped by organisation id (list, get, create, delete)
 * and the outcomes a creation can report.
 */
using Flex.Models;

namespace Flex.Services;

public interface IWebhookSubscriptionService
{
    Task<IReadOnlyList<WebhookSubscription>> ListAsync(int organizationId, CancellationToken ct = default);
    Task<WebhookSubscription?> GetAsync(int organizationId, int id, CancellationToken ct = default);
    Task<WebhookSubscriptionResult> CreateAsync(int organizationId, string url, IEnumerable<string> events, string? createdByUserId, CancellationToken ct = default);
    Task<bool> DeleteAsync(int organizationId, int id, CancellationToken ct = default);
}

/// <summary>
/// Success comes first, so it is the enum's default value of zero.
/// </summary>
public enum WebhookSubscriptionOutcome
{
    Success,
    InvalidUrl,
    NoEvents,
    UnknownEvents,
    NotFound
}
