using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Per-organization feature modules.
/// Cache mechanics live in <see cref="IModuleCache"/> / `MemoryModuleCache`.
///
/// It gates AUDIT, PAYMENTS and CHECKLISTS. Fresh organizations (with no Modules rows)
/// behave exactly as before via the compatibility default in
/// <see cref="ModuleKeys.IsImplicitlyInstalled"/>; matrix-management modules are not
/// toggleable any more.
/// </summary>
public interface IModuleService
{
    /// <summary>Is this feature module running for the organization?</summary>
    Task<bool> IsActiveAsync(int organizationId, string moduleKey, CancellationToken ct = default);

    /// <summary>The organization's active module keys, in catalog order. Cached.</summary>
    Task<IReadOnlySet<string>> GetActiveModuleKeysAsync(int organizationId, CancellationToken ct = default);

    /// <summary>The full marketplace for the organization — installed, core and coming-soon rows.</summary>
    Task<IReadOnlyList<ModuleStatusView>> GetMarketplaceAsync(int organizationId, CancellationToken ct = default);

    /// <summary>Live activation of an individually serviceable module. Returns (success, message).</summary>
    Task<(bool Success, string Message)> ActivateAsync(int organizationId, string moduleKey, string userName, CancellationToken ct = default);

    /// <summary>Live deactivation; the module's data is left in place. Returns (success, message).</summary>
    Task<(bool Success, string Message)> DeactivateAsync(int organizationId, string moduleKey, string userName, CancellationToken ct = default);

    /// <summary>Onboarding: switch the org to an industry's default module set.</summary>
    Task ApplyIndustryDefaultsAsync(int organizationId, string industryKey, string userName, CancellationToken ct = default);
}
