using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Sets up and tears down sub-unit (Units child) configuration on a parent item template.
    /// </summary>
    public interface ISubUnitConfigService
    {
        /// <summary>Create or update a sub-unit configuration on a parent ItemTemplate: set/adjust its pack quantity
        /// (positive whole number, ≤ CrossBowStatic.SubUnits.MaxPackQuantity) and enable a Units child (decimal ERP);
        /// creates the child ItemTemplate (Units status, same org, org-prefixed SKU) if absent; seeds per-location
        /// child ItemStock from the parent's stock at allocation time. SO-line backfill is bundled here. Idempotent —
        /// never creates a duplicate child or false-fails an applied change (save-failure path).</summary>
        Task<SubUnitConfigResult> SaveSubUnitAsync(SaveSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Disable sub-unit support after the inventory-emptied safety guard. Stock moves to "Dispose"
        /// community-fund pool (attributed decrements, never queue-visible); a "Return" remainder is refused unless
        /// forceReturn is explicitly set after the typed confirmation (push URL gated upstream).</summary>
        Task<SubUnitConfigResult> DisableSubUnitAsync(DisableSubUnitRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
