using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;

namespace Flex.Models;

/// <summary>
/// Organization scoped "require two-factor authentication" policy: <c>RequireTwoFactor</c> on the
/// organization's canonical <see cref="OrganizationSettings"/> row, read through a short-lived cache.
/// </summary>
public class OrgTwoFactorPolicy : IOrgTwoFactorPolicy
{
    /// <summary>Thirty seconds: a toggle is enforced within that window.</summary>
    public static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The canonical settings row for an organization. Several rows CAN exist, so the policy uses a
    /// deterministic pick (the lowest Id).
    /// </summary>
    public static IQueryable<OrganizationSettings> CanonicalSettings(IQueryable<OrganizationSettings> settings, int organizationId)
        => settings.Where(s => s.OrganizationId == organizationId).OrderBy(s => s.Id);

    /// <summary>
    /// Writes the one organization policy to EVERY settings row of the organization, so no row is left
    /// with a different value. Changes are made on tracked rows and not saved here. Returns the rows
    /// changed so the caller can audit what was written.
    /// </summary>
    public static async Task<int> ApplyToEveryRowAsync(
        Flex.Data.ApplicationDbContext context, int organizationId, bool requireTwoFactor, string? updatedBy, CancellationToken ct = default)
    {
        // Tracked rows, not a blanket ExecuteUpdate: the caller saves and audits the loaded rows.
        List<OrganizationSettings> rows = await context.OrganizationSettings
            .Where(s => s.OrganizationId == organizationId)
            .ToListAsync(ct);

        // Only rows whose value differs are touched. Rows that already match keep their
        // UpdatedDate and UpdatedBy, and the result is zero when every row matches or none exist.
        int changed = 0;
        foreach (OrganizationSettings row in rows.Where(r => r.RequireTwoFactor != requireTwoFactor))
        {
            row.RequireTwoFactor = requireTwoFactor;
            // Each changed row is stamped in UTC with its own clock read.
            row.UpdatedDate = DateTime.UtcNow;
            row.UpdatedBy = updatedBy;
            changed++;
        }

        return changed;
    }

    /// <summary>
    /// Whether this host may toggle the flag: not when the two-factor server holds the policy.
    /// </summary>
    public static bool CanEditOnThisHost(IConfiguration configuration)
        => !TwoFactorServerClient.IsServerHeld(configuration);

    /// <summary>Human readable reason, reached only from a stale local toggle path.</summary>
    public const string EditOnWebMessage = "Two-factor sign-in for the organization is set in the Flex web app (Settings > Security): the sync server enforces it for every Flex app, so it cannot be changed from this installation.";

    private readonly ApplicationDbContext _context;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// This is decided once per instance, so a later configuration change does not affect an
    /// existing policy object.
    /// </summary>
    private readonly bool _serverHeld;

    /// <summary>
    /// Without configuration the instance is never server-held, so the local key-and-flag enrolment
    /// check always applies.
    /// </summary>
    public OrgTwoFactorPolicy(ApplicationDbContext context, IMemoryCache cache) : this(context, cache, null)
    {
    }

    public OrgTwoFactorPolicy(ApplicationDbContext context, IMemoryCache cache, IConfiguration? configuration)
    {
        _context = context;
        _cache = cache;
        _serverHeld = configuration is not null && TwoFactorServerClient.IsServerHeld(configuration);
    }

    /// <summary>
    /// Whether the organization requires two-factor sign-in, from the canonical organization settings
    /// row, cached for <see cref="CacheTtl"/>. A non-positive organization or one with no row is not required.
    /// </summary>
    public async Task<bool> IsRequiredAsync(int organizationId, CancellationToken ct = default)
    {
        // Ids at or below zero return before the cache and the database, so they create no cache
        // entry.
        if (organizationId <= 0)
        {
            return false;
        }

        // A missing row reads as false through FirstOrDefault, and that false is cached like any
        // other value until the entry expires or is evicted.
        return await _cache.GetOrCreateAsync(Key(organizationId), async entry =>
        {
            // Absolute rather than sliding expiry, so a flag read continuously still refreshes
            // within 30 seconds of a toggle.
            entry.AbsoluteExpirationRelativeToNow = CacheTtl;
            // Read the same deterministic row the canonical pick names, not an arbitrary first row.
            return await CanonicalSettings(_context.OrganizationSettings.AsNoTracking(), organizationId)
                .Select(s => s.RequireTwoFactor)
                .FirstOrDefaultAsync(ct);
        });
    }

    /// <summary>
    /// True when the org requires 2FA and the user has not enrolled. Locally, enrolment means 2FA is
    /// on AND an authenticator key is present, so a half-finished setup cannot pass the gate.
    /// </summary>
    public async Task<bool> MustEnrollAsync(ApplicationUser user, UserManager<ApplicationUser> userManager, CancellationToken ct = default)
    {
        if (!await IsRequiredAsync(user.OrganizationId, ct))
        {
            return false;
        }

        if (_serverHeld)
        {
            // Where the server holds 2FA, the user's TwoFactorEnabled flag alone marks enrolment.
            return !user.TwoFactorEnabled;
        }

        // Both the Identity flag and a non-empty authenticator key are required. A user who turned
        // 2FA on but has no key still must enroll.
        bool enrolled = await userManager.GetTwoFactorEnabledAsync(user)
            && !string.IsNullOrEmpty(await userManager.GetAuthenticatorKeyAsync(user));
        return !enrolled;
    }

    /// <summary>Drop the cached flag so a toggle is enforced immediately, not after the cache window.</summary>
    public void Evict(int organizationId) => _cache.Remove(Key(organizationId));

    /// <summary>
    /// Evict and IsRequiredAsync must build the same key, or an eviction misses the cached flag.
    /// </summary>
    private static string Key(int orgId) => "org-require-2fa:" + orgId.ToString();
}
