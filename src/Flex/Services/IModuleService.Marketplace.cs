using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Flex.Services
{
    /// <summary>
    /// Per-organization module state. Every module gating read — the nav, the
    /// dashboard, a CanX bundle — flows through this. Resolution order:
    /// OrganizationModule row state, then IndustryDefaults seed for 'needs_choice' rows, then
    /// 'retired' if the industry default is false, else optional. The per-org row always wins over
    /// any default; rows are seeded at org creation and on every industry change.
    /// </summary>
    public partial interface IModuleService
    {
        /// <summary>Live state: active/activated = true; inactive/not_in_use or no row = false; retired = false.</summary>
        Task<bool> IsActiveAsync(int organizationId, string moduleKey, CancellationToken ct = default);

        /// <summary>All module keys currently active for the org — one query, drives nav/dashboard in one pass.</summary>
        Task<IReadOnlySet<string>> GetActiveModuleKeysAsync(int organizationId, CancellationToken ct = default);

        /// <summary>
        /// Every KNOWN module row + marketplace facts + the caller's permission flags, no activity side effects.
        /// A known row the organization has never configured (legacy / seed miss) is synthesized from
        /// <see cref="ModuleRegistry.Known"/> so every module always appears in the marketplace; a stale key
        /// with no current definition is suppressed.
        /// </summary>
        Task<IReadOnlyList<ModuleStatusView>> GetMarketplaceAsync(int organizationId, CancellationToken ct = default);

        /// <summary>Activate: Scale/Library gated on the active tier; Estimates/Job Jacket by the same.</summary>
        Task<(bool Success, string? Error)> ActivateAsync(int organizationId, string moduleKey, string userName, CancellationToken ct = default);

        /// <summary>
        /// Deactivate: checks the one-row dependency map lives in <see cref="ModuleDependencies"/>.
        /// Soft — disables controls, hides nav, pauses jobs/counter; never deletes the module's records.
        /// </summary>
        Task<(bool Success, string? Error)> DeactivateAsync(int organizationId, string moduleKey, string userName, CancellationToken ct = default);

        /// <summary>
        /// Apply (or re-apply) an industry's defaults: raw-SQL UPDATE on needs_choice rows only.
        /// Activated and chosen rows are never touched.
        /// </summary>
        Task ApplyIndustryDefaultsAsync(int organizationId, string industryKey, string userName, CancellationToken ct = default);
    }
}
