/*
 * Tracks which catalog modules an organization has switched on and changes that state in step with
 * a billing provider. Reads go through GetActiveModuleKeysAsync, which builds a case-insensitive
 * set of active keys per organization, adds core modules and caches it. IsActiveAsync and the
 * dependency checks of both commands reuse that set. ActivateAsync and DeactivateAsync check the
 * request against ModuleCatalog, ask the billing provider, write the OrganizationModule row and
 * drop the cached set. When a notifier is registered and the module has a price, they then record
 * the change with it. ApplyIndustryDefaultsAsync runs ActivateAsync once for each default module
 * of an industry.
 */
using Flex.Data;
using Flex.Models;
using Flex.Modules;
using Flex.Services.Billing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class ModuleService : IModuleService
{
    private readonly ApplicationDbContext _context;
    private readonly IModuleBillingProvider _billing;
    /// <summary>
    /// Holds one active-key set per organization under CacheKeyPrefix plus the id; each command
    /// that writes a row removes that entry after saving, so the next read rebuilds it.
    /// </summary>
    private readonly IModuleCache _cache;
    private readonly ILogger<ModuleService> _logger;
    /// <summary>
    /// Optional: when null, both commands skip the notification step, so no rollback on activation
    /// and no paid-term carry-over on deactivation ever happens.
    /// </summary>
    private readonly IModuleBillingNotifier? _notifier;

    public ModuleService(
        ApplicationDbContext context,
        IModuleBillingProvider billing,
        IModuleCache cache,
        ILogger<ModuleService> logger,
        IModuleBillingNotifier? notifier = null)
    {
        _context = context;
        _billing = billing;
        _cache = cache;
        _logger = logger;
        _notifier = notifier;
    }

    /// <summary>
    /// Unknown keys give false and core modules give true without touching cache or database; only
    /// optional modules are looked up in the active set.
    /// </summary>
    public async Task<bool> IsActiveAsync(int organizationId, string moduleKey, CancellationToken ct = default)
    {
        var module = ModuleCatalog.FindModule(moduleKey);
        if (module is null)
            return false;

        if (!module.IsOptional)
            return true;

        var active = await GetActiveModuleKeysAsync(organizationId, ct);
        return active.Contains(module.Key);
    }

    // ---------------- Queries ----------------

    private const string CacheKeyPrefix = "Flex.ActiveModules.";

    public async Task<IReadOnlySet<string>> GetActiveModuleKeysAsync(int organizationId, CancellationToken ct = default)
    {
        var cacheKey = CacheKeyPrefix + organizationId;
        if (_cache.TryGet(cacheKey, out var cached))
            return cached;

        // A row counts as active while Status is Active and DeactivatedUtc is unset or still in
        // the future; a module switched off with a paid term (Active, DeactivatedUtc =
        // paid-through date) therefore stays usable until that instant and then drops out with no
        // further write.
        var now = DateTime.UtcNow;
        var active = new HashSet<string>(
            await _context.OrganizationModules.AsNoTracking()
                .Where(m => m.OrganizationId == organizationId
                         && m.Status == ModuleActivationStatus.Active
                         && (m.DeactivatedUtc == null || m.DeactivatedUtc > now))
                .Select(m => m.ModuleKey)
                .ToListAsync(ct),
            StringComparer.OrdinalIgnoreCase);

        // Core modules have no switch in the database; they are always on.
        foreach (var module in ModuleCatalog.Modules.Where(m => !m.IsOptional))
            active.Add(module.Key);

        _cache.Set(cacheKey, active);
        return active;
    }

    /// <summary>
    /// Returns one entry per catalog module in catalog order; the soft-delete filter stays on here,
    /// so cancelled-and-deleted rows count as no row.
    /// </summary>
    public async Task<IReadOnlyList<ModuleStatusView>> GetMarketplaceAsync(int organizationId, CancellationToken ct = default)
    {
        var industry = await _context.OrganizationSettings.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .Select(s => s.Industry)
            .FirstOrDefaultAsync(ct);

        var activations = await _context.OrganizationModules.AsNoTracking()
            .Where(m => m.OrganizationId == organizationId)
            .ToListAsync(ct);

        return ModuleCatalog.Modules
            .Select(module =>
            {
                var activation = activations.FirstOrDefault(a =>
                    string.Equals(a.ModuleKey, module.Key, StringComparison.OrdinalIgnoreCase));
                // Uses the row's own IsActive rather than the time test in
                // GetActiveModuleKeysAsync; a missing row means inactive for optional modules.
                var isActive = !module.IsOptional || (activation?.IsActive ?? false);
                return new ModuleStatusView(module, activation, isActive, module.IsRecommendedFor(industry));
            })
            .ToList();
    }

    // ---------------- Commands ----------------

    /// Error surfaced when billing can't be notified while turning a module on.
    /// We stay fail-closed: the activation is rolled back locally because billing
    /// would never know to cancel it later.
    public const string BillingUnreachableMessage =
        "We couldn't reach billing to start this module, so it wasn't turned on. Please try again in a moment.";

    /// <summary>
    /// Steps run as: catalog checks, dependency check, organization lookup, billing provider, save,
    /// notifier. Billing is asked before any write, so a decline leaves nothing to undo.
    /// </summary>
    public async Task<(bool Success, string? Error)> ActivateAsync(
        int organizationId, string moduleKey, string? userName, CancellationToken ct = default)
    {
        var module = ModuleCatalog.FindModule(moduleKey);
        if (module is null)
            return (false, $"Unknown module '{moduleKey}'.");

        if (!module.IsOptional)
            return (true, null); // core modules are always active

        // Defence in depth: the service is the only place that guarantees a
        // not-yet-available placeholder can't be switched on, whatever the caller.
        if (module.IsComingSoon)
            return (false, $"'{module.Name}' isn't available yet — it's coming soon.");

        // Check dependencies before touching anything.
        var active = await GetActiveModuleKeysAsync(organizationId, ct);
        // Dependencies are tested against the active set, which already contains every core
        // module, so a dependency on a core module always passes.
        foreach (var dependencyKey in module.DependsOn)
        {
            if (!active.Contains(dependencyKey))
                return (false, $"'{module.Name}' requires the '{ModuleCatalog.FindModule(dependencyKey)?.Name ?? dependencyKey}' module to be active first.");
        }

        var organization = await _context.Organizations.FirstOrDefaultAsync(o => o.Id == organizationId, ct);
        if (organization is null)
            return (false, "Organization not found.");

        // A soft-deleted row (module bought once, then cancelled) would block a
        // reinsert under the (OrganizationId, ModuleKey) unique index, so search
        // past the global soft-delete query filter.
        var existing = await _context.OrganizationModules.IgnoreQueryFilters()
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.ModuleKey == module.Key, ct);
        // Only a row that is on and not ending short-circuits. An ending row carries on, so it is
        // billed and switched on again, and endsAt keeps its old end for a rollback.
        if (existing is not null && existing.IsActive && !existing.IsEnding)
            return (true, null);

        // A module that is on until its paid term ends keeps that end, so a
        // rollback below can restore it.
        var endsAt = (existing?.IsEnding ?? false) ? existing!.DeactivatedUtc : null;

        var billingResult = await _billing.ActivateAsync(organization, module, userName, ct);
        if (!billingResult.Succeeded)
        {
            _logger.LogWarning("Module activation declined by billing provider {Provider} for org {OrgId}, module {Module}: {Error}",
                _billing.ProviderKey, organizationId, module.Key, billingResult.Error);
            return (false, billingResult.Error ?? "Billing provider declined the activation.");
        }

        var now = DateTime.UtcNow;
        // A new row gets a fresh SyncId; an existing row, even a soft-deleted one, is reused and
        // undeleted below.
        if (existing is null)
        {
            existing = new OrganizationModule
            {
                OrganizationId = organizationId,
                ModuleKey = module.Key,
                SyncId = Guid.NewGuid(),
                CreatedDate = now
            };
            _context.OrganizationModules.Add(existing);
        }

        // Status comes from the billing result, so the module only shows as active if billing
        // returned Active.
        existing.Status = billingResult.Status;
        existing.ActivatedUtc = now;
        existing.ActivatedBy = userName;
        existing.DeactivatedUtc = null;
        existing.DeactivatedBy = null;
        existing.BillingProvider = _billing.ProviderKey;
        existing.BillingReference = billingResult.BillingReference;
        // The catalog price is copied onto the row; DeactivateAsync later checks this stored
        // price, not the catalog's.
        existing.MonthlyPrice = module.MonthlyPrice;
        existing.NextBillingUtc = billingResult.NextBillingUtc;
        existing.IsDeleted = false;
        existing.ModifiedDate = now;

        // The cache is dropped only after the save, so the next read rebuilds from the written
        // row.
        await _context.SaveChangesAsync(ct);
        InvalidateCache(organizationId);

        // Record the activation with billing. If that fails, the module is put
        // back the way it was, since it could never be cancelled later.
        if (_notifier is not null && module.MonthlyPrice > 0)
        {
            // CancellationToken.None keeps a cancelled request from abandoning the notice, and
            // with it the rollback, after the row is already saved.
            var notice = await _notifier.ModuleChangedAsync(organizationId, module.Key, active: true, userName, CancellationToken.None);
            if (!notice.Recorded)
            {
                // Rollback example: a row that was ending goes back to Active with its old end
                // date; a new or previously inactive row becomes Inactive as of now. ActivatedUtc,
                // BillingReference and NextBillingUtc keep the values written above.
                existing.Status = endsAt.HasValue ? ModuleActivationStatus.Active : ModuleActivationStatus.Inactive;
                existing.DeactivatedUtc = endsAt ?? DateTime.UtcNow;
                existing.DeactivatedBy = "billing-unreachable";
                existing.ModifiedDate = DateTime.UtcNow;
                await _context.SaveChangesAsync(CancellationToken.None);
                InvalidateCache(organizationId);
                // Sends a matching switch-off notice; its result is not checked.
                await _notifier.ModuleChangedAsync(organizationId, module.Key, active: false, userName, CancellationToken.None);

                _logger.LogWarning("Module {Module} activation for org {OrgId} rolled back: billing could not be notified",
                    module.Key, organizationId);
                return (false, BillingUnreachableMessage);
            }
        }

        _logger.LogInformation("Module {Module} activated for org {OrgId} by {User} via {Provider} (status {Status})",
            module.Key, organizationId, userName ?? "system", _billing.ProviderKey, billingResult.Status);
        return (true, null);
    }

    /// <summary>
    /// Core modules are refused; the active set is only loaded when some catalog module lists this
    /// one as a dependency.
    /// </summary>
    public async Task<(bool Success, string? Error)> DeactivateAsync(
        int organizationId, string moduleKey, string? userName, CancellationToken ct = default)
    {
        var module = ModuleCatalog.FindModule(moduleKey);
        if (module is null)
            return (false, $"Unknown module '{moduleKey}'.");

        if (!module.IsOptional)
            return (false, $"'{module.Name}' is included with your subscription and cannot be turned off.");

        // Refuse while an active module depends on this one.
        var dependents = ModuleCatalog.Modules.Where(m =>
            m.DependsOn.Contains(module.Key, StringComparer.OrdinalIgnoreCase)).ToList();
        if (dependents.Count > 0)
        {
            var active = await GetActiveModuleKeysAsync(organizationId, ct);
            var activeDependents = dependents.Where(d => active.Contains(d.Key)).Select(d => d.Name).ToList();
            if (activeDependents.Count > 0)
                return (false, $"Turn off {string.Join(", ", activeDependents)} first — they depend on '{module.Name}'.");
        }

        // Unlike ActivateAsync, this query keeps the soft-delete filter, so a soft-deleted row is
        // treated as already off.
        var existing = await _context.OrganizationModules
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.ModuleKey == module.Key, ct);
        if (existing is null || !existing.IsActive)
            return (true, null); // already off

        // Read before the row changes: a module already running out its paid term is turned off at
        // once, with no second notice and no new paid-term extension.
        var wasEnding = existing.IsEnding;

        var billingResult = await _billing.DeactivateAsync(existing, userName, ct);
        // A billing failure returns before any write, leaving the row as it was.
        if (!billingResult.Succeeded)
            return (false, billingResult.Error ?? "Billing provider could not cancel the module.");

        // This same `now` is written to DeactivatedUtc and used after the reload to recognise this
        // exact write.
        var now = DateTime.UtcNow;
        existing.Status = ModuleActivationStatus.Inactive;
        existing.DeactivatedUtc = now;
        existing.DeactivatedBy = userName;
        existing.NextBillingUtc = null;
        existing.ModifiedDate = now;
        await _context.SaveChangesAsync(ct);
        InvalidateCache(organizationId);

        // Tell billing about the switch-off. When billing reports the module as
        // paid through a later date, access runs on until that date.
        if (_notifier is not null && existing.MonthlyPrice > 0 && !wasEnding)
        {
            var notice = await _notifier.ModuleChangedAsync(organizationId, module.Key, active: false, userName, CancellationToken.None);
            if (!notice.Recorded)
            {
                _logger.LogWarning("Module {Module} deactivated for org {OrgId} but billing could not be notified; the nightly sweep will reconcile",
                    module.Key, organizationId);
            }
            else if (notice.PaidThroughUtc is { } paidThrough && paidThrough > DateTime.UtcNow)
            {
                // Only restore the row if nothing else changed it since the
                // switch-off above.
                await _context.Entry(existing).ReloadAsync(CancellationToken.None);
                // The restore goes ahead only if the row is still this switch-off: Inactive, not
                // deleted, and DeactivatedUtc within 1 ms of `now`. If another request switched it
                // back on meanwhile, DeactivatedUtc differs and the row is left alone.
                if (existing.Status == ModuleActivationStatus.Inactive
                    && !existing.IsDeleted
                    && existing.DeactivatedUtc is { } markedOff
                    && Math.Abs((markedOff - now).TotalMilliseconds) < 1)
                {
                    // Example: paidThrough is the end of the current term, so the row reads Active
                    // until then and GetActiveModuleKeysAsync stops counting it after that moment.
                    existing.Status = ModuleActivationStatus.Active;
                    existing.DeactivatedUtc = paidThrough;
                    existing.ModifiedDate = DateTime.UtcNow;
                    await _context.SaveChangesAsync(CancellationToken.None);
                }
                // Runs whether or not the restore happened, since the reload may have picked up
                // other changes.
                InvalidateCache(organizationId);
                if (existing.IsEnding)
                {
                    _logger.LogInformation("Module {Module} turned off for org {OrgId} by {User}; runs on its paid term until {End:u}",
                        module.Key, organizationId, userName ?? "system", existing.DeactivatedUtc);
                }

                // Returns early so the plain deactivation log below is written only when no paid
                // term carries on.
                return (true, null);
            }
        }

        _logger.LogInformation("Module {Module} deactivated for org {OrgId} by {User}", module.Key, organizationId, userName ?? "system");
        return (true, null);
    }

    /// <summary>
    /// Must build the same key as GetActiveModuleKeysAsync, or stale sets would survive writes.
    /// </summary>
    private void InvalidateCache(int organizationId) => _cache.Remove(CacheKeyPrefix + organizationId);

    /// <summary>
    /// An unknown industry does nothing. Each default is activated on its own and failures are only
    /// logged. Since every success drops the cached set, earlier defaults satisfy dependency checks
    /// of later ones, so the order of DefaultModules matters.
    /// </summary>
    public async Task ApplyIndustryDefaultsAsync(int organizationId, string industryKey, string? userName, CancellationToken ct = default)
    {
        var industry = ModuleCatalog.FindIndustry(industryKey);
        if (industry is null)
            return;

        foreach (var moduleKey in industry.DefaultModules)
        {
            var (success, error) = await ActivateAsync(organizationId, moduleKey, userName, ct);
            if (!success)
                _logger.LogWarning("Industry default module {Module} not activated for org {OrgId}: {Error}", moduleKey, organizationId, error);
        }
    }
}
