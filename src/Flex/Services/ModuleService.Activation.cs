using Flex.Data;
using Flex.Models;
using Flex.Modules;
using Flex.Services.Billing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Implementation of the module-activation service. See <see cref="IModuleService"/> for the
/// interface contract.
/// </summary>
public class ModuleService : IModuleService
{
    private const string CacheKeyPrefix = "Flex.ActiveModules.";

    private readonly ApplicationDbContext _context;
    private readonly IModuleBillingProvider _billing;
    private readonly IModuleCache _cache;
    private readonly ILogger<ModuleService> _logger;

    public ModuleService(
        ApplicationDbContext context,
        IModuleBillingProvider billing,
        IModuleCache cache,
        ILogger<ModuleService> logger)
    {
        _context = context;
        _billing = billing;
        _cache = cache;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<bool> IsActiveAsync(int organizationId, string moduleKey, CancellationToken ct = default)
    {
        FlexModule? module = ModuleCatalog.FindModule(moduleKey);
        if (module is null)
        {
            // An unknown key reports inactive rather than throwing.
            return false;
        }

        // Core modules are always on.
        if (!module.IsOptional)
        {
            return true;
        }

        // The set is served from the cache when present, so a recent change is seen only after
        // InvalidateCache has run.
        IReadOnlySet<string> active = await GetActiveModuleKeysAsync(organizationId, ct);
        return active.Contains(module.Key);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlySet<string>> GetActiveModuleKeysAsync(int organizationId, CancellationToken ct = default)
    {
        // For organization 42 the key is "Flex.ActiveModules.42". InvalidateCache must build the
        // same string for the entry to be removed.
        string cacheKey = CacheKeyPrefix + organizationId;

        if (_cache.TryGet(cacheKey, out IReadOnlySet<string>? cached))
        {
            // This assumes that only non-null sets are ever stored under this prefix, which holds
            // for every Set call in this class.
            return cached!;
        }

        // Read the activation rows through the normal organization query filter.
        var fromDb = (await _context.OrganizationModules
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId)
            .ToListAsync(ct))
            .Where(m => m.IsActive)
            .Select(m => m.ModuleKey);

        // The set ignores case, so "Crm" and "crm" match. That includes Contains calls made
        // through the returned IReadOnlySet.
        var set = new HashSet<string>(fromDb, StringComparer.OrdinalIgnoreCase);

        // Core modules are always active, regardless of whether a row exists.
        foreach (FlexModule core in ModuleCatalog.Modules.Where(m => !m.IsOptional))
        {
            // Core keys are added even with no row, so callers such as the dependency checks see
            // core modules as active.
            set.Add(core.Key);
        }

        _cache.Set(cacheKey, set);
        return set;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ModuleStatusView>> GetMarketplaceAsync(int organizationId, CancellationToken ct = default)
    {
        // The industry is null when the organization has no settings row. IsRecommendedFor
        // receives that null as it is.
        string? industry = await _context.OrganizationSettings
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .Select(s => s.Industry)
            .FirstOrDefaultAsync(ct);

        var activations = await _context.OrganizationModules
            .AsNoTracking()
            .Where(m => m.OrganizationId == organizationId)
            .ToListAsync(ct);

        return ModuleCatalog.Modules
            .Select(module =>
            {
                // This lookup ignores case, to match the rule used by the active-module set.
                OrganizationModule? activation = activations.FirstOrDefault(a =>
                    string.Equals(a.ModuleKey, module.Key, StringComparison.OrdinalIgnoreCase));

                // Core modules are always active; optional ones are active only when a live ('Active')
                // activation exists — including a trial, but not 'Inactive'.
                bool isActive = !module.IsOptional || (activation?.IsActive ?? false);
                bool matchesIndustry = module.IsRecommendedFor(industry);
                return new ModuleStatusView(module, activation, isActive, matchesIndustry);
            })
            .ToList();
    }

    /// <inheritdoc/>
    public async Task<(bool Succeeded, string? Error)> ActivateAsync(
        int organizationId, string moduleKey, string? userName, CancellationToken ct = default)
    {
        FlexModule? module = ModuleCatalog.FindModule(moduleKey);
        if (module is null)
        {
            return (false, $"Unknown module '{moduleKey}'.");
        }

        // Core modules are bundled with the subscription — there is nothing to "turn on".
        if (!module.IsOptional)
        {
            return (true, null);
        }

        // Coming-soon modules are visible on the marketplace but cannot be switched on until their
        // engine is built. Refusing here keeps an early/manual activation from creating a live
        // billing mandate for a feature that isn't shipped yet.
        if (module.IsComingSoon)
        {
            return (false, $"'{module.Name}' isn't available yet — it's coming soon.");
        }

        // Dependency checks first, so we never create a billing mandate for an invalid activation.
        IReadOnlySet<string> active = await GetActiveModuleKeysAsync(organizationId, ct);
        foreach (string dependencyKey in module.DependsOn)
        {
            if (!active.Contains(dependencyKey))
            {
                // If the dependency is not in the catalog, its raw key is shown instead of a name.
                string dependencyName = ModuleCatalog.FindModule(dependencyKey)?.Name ?? dependencyKey;
                return (false, $"'{module.Name}' requires the '{dependencyName}' module to be active first.");
            }
        }

        Organization? organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == organizationId, ct);
        if (organization is null)
        {
            return (false, "Organization not found.");
        }

        // A row may exist even for an inactive module (we keep the audit trail on deactivation), so
        // look it up regardless of state — bypassing the soft-delete filter so a previously-deleted
        // row can also be reused.
        OrganizationModule? existing = await _context.OrganizationModules
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.ModuleKey == module.Key, ct);

        // A row found here may be soft-deleted or inactive, so only a live, non-deleted row counts
        // as already on. Any other row is reused below rather than adding a duplicate for the same
        // organization and key.
        if (existing is not null && existing.IsActive && !existing.IsDeleted)
        {
            // Already on — idempotent success.
            return (true, null);
        }

        // Billing is charged only after every validation has passed. The database is written only
        // after billing succeeds, so a declined charge leaves no activation row.
        ModuleBillingResult billing = await _billing.ActivateAsync(organization, module, userName, ct);
        if (!billing.Succeeded)
        {
            _logger.LogWarning(
                "Module activation declined by billing provider {Provider} for org {OrgId}, module {Module}: {Error}",
                _billing.ProviderKey, organizationId, module.Key, billing.Error);
            return (false, billing.Error ?? "Billing provider declined the activation.");
        }

        DateTime now = DateTime.UtcNow;
        if (existing is null)
        {
            // A fresh SyncId is assigned only when the row is first created. A reused row keeps
            // its original SyncId and CreatedDate.
            existing = new OrganizationModule
            {
                OrganizationId = organizationId,
                ModuleKey = module.Key,
                SyncId = Guid.NewGuid(),
                CreatedDate = now
            };
            _context.OrganizationModules.Add(existing);
        }

        // The status comes from the billing result rather than being hard-coded to Active, so a
        // provider can return a trial or other live state.
        existing.Status = billing.Status;
        existing.ActivatedUtc = now;
        existing.ActivatedBy = userName;
        existing.DeactivatedUtc = null;
        existing.DeactivatedBy = null;
        existing.BillingProvider = _billing.ProviderKey;
        existing.BillingReference = billing.BillingReference;
        // The price is copied from the catalog at activation time. Later catalog price changes do
        // not alter this row until it is activated again.
        existing.MonthlyPrice = module.MonthlyPrice;
        existing.NextBillingUtc = billing.NextBillingUtc;
        // This is needed because the lookup bypassed the query filters. Without it, a reused
        // soft-deleted row would stay hidden from the filtered reads in GetActiveModuleKeysAsync
        // and DeactivateAsync.
        existing.IsDeleted = false;
        existing.ModifiedDate = now;

        await _context.SaveChangesAsync(ct);
        // The cache is cleared only after the save succeeds. A failed save therefore leaves the
        // old cached set, which still matches the database.
        InvalidateCache(organizationId);

        _logger.LogInformation(
            "Module {Module} activated for org {OrgId} by {User} via {Provider} (status {Status})",
            module.Key, organizationId, userName ?? "system", _billing.ProviderKey, billing.Status);

        return (true, null);
    }

    /// <inheritdoc/>
    public async Task<(bool Succeeded, string? Error)> DeactivateAsync(
        int organizationId, string moduleKey, string? userName, CancellationToken ct = default)
    {
        FlexModule? module = ModuleCatalog.FindModule(moduleKey);
        if (module is null)
        {
            return (false, $"Unknown module '{moduleKey}'.");
        }

        if (!module.IsOptional)
        {
            return (false, $"'{module.Name}' is included with your subscription and cannot be turned off.");
        }

        // Block removing a module that is still depended upon by another active module.
        List<FlexModule> dependents = ModuleCatalog.Modules
            .Where(m => m.DependsOn.Contains(module.Key, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // The active set is loaded only when some catalog module lists this one as a dependency.
        // Most deactivations skip that read.
        if (dependents.Count > 0)
        {
            IReadOnlySet<string> active = await GetActiveModuleKeysAsync(organizationId, ct);
            List<string> activeDependents = dependents.Where(d => active.Contains(d.Key)).Select(d => d.Name).ToList();
            if (activeDependents.Count > 0)
            {
                return (false, $"Turn off {string.Join(", ", activeDependents)} first — they depend on '{module.Name}'.");
            }
        }

        // Unlike ActivateAsync, this read goes through the query filters. A soft-deleted row is
        // not found and is treated as already off.
        OrganizationModule? existing = await _context.OrganizationModules
            .FirstOrDefaultAsync(m => m.OrganizationId == organizationId && m.ModuleKey == module.Key, ct);

        // IsActive covers any live status, including a trial, so trials are also cancelled through
        // billing.
        if (existing is null || !existing.IsActive)
        {
            // Already off — idempotent success.
            return (true, null);
        }

        // If billing fails, the row is left untouched and stays active.
        ModuleBillingResult billing = await _billing.DeactivateAsync(existing, userName, ct);
        if (!billing.Succeeded)
        {
            return (false, billing.Error ?? "Billing provider could not cancel the module.");
        }

        DateTime now = DateTime.UtcNow;
        // The row is kept and marked Inactive instead of being removed, so the audit trail
        // survives and a later activation reuses the row.
        existing.Status = ModuleActivationStatus.Inactive;
        existing.DeactivatedUtc = now;
        existing.DeactivatedBy = userName;
        // Clearing the next billing date keeps a deactivated row from appearing due for another
        // charge.
        existing.NextBillingUtc = null;
        existing.ModifiedDate = now;

        await _context.SaveChangesAsync(ct);
        InvalidateCache(organizationId);

        _logger.LogInformation(
            "Module {Module} deactivated for org {OrgId} by {User}",
            module.Key, organizationId, userName ?? "system");

        return (true, null);
    }

    /// <inheritdoc/>
    public async Task ApplyIndustryDefaultsAsync(
        int organizationId, string industryKey, string? userName, CancellationToken ct = default)
    {
        FlexIndustry? industry = ModuleCatalog.FindIndustry(industryKey);
        if (industry is null)
        {
            return;
        }

        // Modules are activated in declared order, so DefaultModules must list dependencies
        // before dependants for the dependency checks in ActivateAsync to pass.
        foreach (string moduleKey in industry.DefaultModules)
        {
            (bool succeeded, string? error) = await ActivateAsync(organizationId, moduleKey, userName, ct);
            // A failure is logged and the loop goes on. Any later default that depends on the
            // failed one will then fail its own dependency check.
            if (!succeeded)
            {
                _logger.LogWarning(
                    "Industry default module {Module} not activated for org {OrgId}: {Error}",
                    moduleKey, organizationId, error);
            }
        }
    }

    /// <summary>Removes the cached active-module set for an organization, forcing a re-read.</summary>
    private void InvalidateCache(int organizationId)
    {
        _cache.Remove(CacheKeyPrefix + organizationId);
    }
}
