using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>Outcome of creating a subscription; mirrors the API field-error contract.</summary>
public sealed class WebhookSubscriptionResult
{
    public WebhookSubscriptionOutcome Outcome { get; init; }

    /// <summary>The new subscription, when <see cref="Outcome"/> is <see cref="WebhookSubscriptionOutcome.Success"/>.</summary>
    public WebhookSubscription? Subscription { get; init; }

    /// <summary>The signing key in plaintext. Returned once, at creation.</summary>
    public string? PlaintextSecret { get; init; }

    public string? Message { get; init; }
    public string? ErrorField { get; init; }

    public static WebhookSubscriptionResult Ok(WebhookSubscription sub, string secret) =>
        new() { Outcome = WebhookSubscriptionOutcome.Success, Subscription = sub, PlaintextSecret = secret };

    public static WebhookSubscriptionResult Invalid(WebhookSubscriptionOutcome outcome, string field, string message) =>
        new() { Outcome = outcome, ErrorField = field, Message = message };
}

/// <summary>
/// Manages the subscriptions an organization registers to receive webhook deliveries: validation, the
/// per-subscription signing secret, and listing. Organization id and creating user are passed in by the caller.
/// </summary>
public sealed class WebhookSubscriptionService : IWebhookSubscriptionService
{
    private readonly ApplicationDbContext _db;

    public WebhookSubscriptionService(ApplicationDbContext db) => _db = db;

    /// <summary>
    /// Deleted subscriptions are excluded, and the newest come first.
    /// </summary>
    public async Task<IReadOnlyList<WebhookSubscription>> ListAsync(int organizationId, CancellationToken ct = default) =>
        await _db.WebhookSubscriptions
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// The organization is part of the filter, so another organization's id returns null.
    /// </summary>
    public Task<WebhookSubscription?> GetAsync(int organizationId, int id, CancellationToken ct = default) =>
        _db.WebhookSubscriptions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == id && s.OrganizationId == organizationId && !s.IsDeleted, ct);

    /// <summary>
    /// Registers a subscription for a callback URL. The URL must pass the subscription URL check.
    /// <paramref name="events"/> must be non-empty and every entry a supported event. A signing secret is
    /// generated here and returned once in plaintext.
    /// </summary>
    public async Task<WebhookSubscriptionResult> CreateAsync(
        int organizationId,
        string url,
        IEnumerable<string> events,
        string createdByUserId,
        CancellationToken ct = default)
    {
        // Null events count as empty. Blanks are dropped, entries are trimmed, and duplicates are
        // removed case-sensitively: ["a", " a ", "A", ""] becomes ["a", "A"].
        var names = (events ?? Enumerable.Empty<string>())
            .Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()).Distinct(StringComparer.Ordinal).ToList();
        // The URL is checked first, and only the first failing field is reported.
        if (!WebhookSecurity.IsValidSubscriptionUrl(url?.Trim(), out var urlError))
            return WebhookSubscriptionResult.Invalid(WebhookSubscriptionOutcome.InvalidUrl, "url", urlError ?? "Enter a valid https URL.");
        if (names.Count == 0)
            return WebhookSubscriptionResult.Invalid(WebhookSubscriptionOutcome.NoEvents, "events", "Subscribe to at least one event.");
        var unknown = names.Where(e => !WebhookEvents.IsKnown(e)).ToList();
        // Every unknown name is listed in one message rather than only the first.
        if (unknown.Count > 0)
            return WebhookSubscriptionResult.Invalid(WebhookSubscriptionOutcome.UnknownEvents, "events", "Unknown event(s): " + string.Join(", ", unknown) + ".");

        var secret = GenerateSecret();
        var sub = new WebhookSubscription
        {
            OrganizationId = organizationId,
            Url = url!.Trim(),
            Events = names,
            Secret = secret,
            IsActive = true,
            ConsecutiveFailureCount = 0,
            CreatedByUserId = createdByUserId,
            CreatedAt = DateTime.UtcNow,
        };
        _db.WebhookSubscriptions.Add(sub);
        await _db.SaveChangesAsync(ct);
        return WebhookSubscriptionResult.Ok(sub, secret);
    }

    /// <summary>Marks the subscription deleted. Returns false if it does not exist for this organization.</summary>
    public async Task<bool> DeleteAsync(int organizationId, int id, CancellationToken ct = default)
    {
        // This query is tracked, so the changes below are saved. An already-deleted subscription
        // returns false, so deleting twice gives true then false.
        var sub = await _db.WebhookSubscriptions
            .FirstOrDefaultAsync(s => s.Id == id && s.OrganizationId == organizationId && !s.IsDeleted, ct);
        if (sub is null) return false;
        sub.IsDeleted = true;
        // A deleted subscription is also made inactive.
        sub.IsActive = false;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Generates a 256-bit signing key as unpadded URL-safe Base64 (no '=', '+' or '/').
    /// </summary>
    public static string GenerateSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes make 44 Base64 characters ending in one '='. After trimming, the secret is 43
        // characters.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
