using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Flex.Services.Billing;

/// <summary>Resolves an organization's live billing posture with a short cache so the per-request gate is cheap.</summary>
public class OrgBillingStatusService : IOrgBillingStatusService
{
    private readonly ApplicationDbContext _context;
    private readonly IMemoryCache _cache;

    public OrgBillingStatusService(ApplicationDbContext context, IMemoryCache cache)
    {
        _context = context;
        _cache = cache;
    }

    public async Task<OrgBillingSnapshot> GetAsync(int organizationId, CancellationToken ct = default)
    {
        // Non-positive ids skip the cache and database and get the fallback snapshot directly.
        if (organizationId <= 0) return Unknown;

        // A missing org is cached too, so a newly created org can read as the fallback for up to
        // 30 seconds unless Evict is called.
        return await _cache.GetOrCreateAsync(Key(organizationId), async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheTtl;
            return await _context.Organizations.AsNoTracking().Where(o => o.Id == organizationId)
                .Select(o => new OrgBillingSnapshot(o.BillingStatus, o.TrialEndsUtc, o.PastDueSinceUtc, o.IncludedSeats))
                .FirstOrDefaultAsync(ct) ?? Unknown;
        });
    }

    /// <summary>Drops the cached posture for an org after a billing event changes it.</summary>
    public void Evict(int organizationId) => _cache.Remove(Key(organizationId));

    private static string Key(int orgId) => "org-billing:" + orgId;

    /// <summary>How long a resolved posture stays cached.</summary>
    public static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Fallback used for invalid ids and for ids with no organization row; it reads as Comped with
    /// 3 seats, and that result is cached for the TTL like a real one.
    /// </summary>
    private static readonly OrgBillingSnapshot Unknown = new(OrganizationBillingStatus.Comped, null, null, 3);
}
