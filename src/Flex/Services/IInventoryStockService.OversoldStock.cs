using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Org-level inventory/stock policy and the "oversold" computation.
    ///
    /// Oversold = sum over ObjectLocation quantities (the PHYSICAL stock) minus the
    /// quantity EXPECTED by active job/sales-order fulfillment, computed from the
    /// stored JSON snapshots on any non-terminal job/sales order (the same mechanism
    /// the item/template delete protection uses). Counted per item TEMPLATE and joined
    /// onto the grouped item list, so it is independent of pagination / active filters.
    ///
    /// Callers should pass only the template ids present on the CURRENT page/group so
    /// the snapshot scan is fast.
    /// </summary>
    public interface IInventoryStockService
    {
        /// <summary>
        /// True when this organization allows negative inventory at instruction
        /// execution (the org "Allow negative inventory" preference). Flipping it
        /// makes oversold pills and the issue-time deferral come back on.
        /// </summary>
        Task<bool> AllowsNegativeInventoryAsync(int organizationId);

        /// <summary>
        /// For the given item template ids (page/group scope), returns how many units
        /// are OVERSOLD per template: max(0, physicalIssued - expected). Templates that
        /// are not oversold are omitted.
        /// </summary>
        Task<Dictionary<int, int>> GetOversoldByTemplateAsync(int organizationId, IEnumerable<int> templateIds);

        /// <summary>
        /// For the given item template ids, returns each template's item values keyed
        /// by property NAME (exactly like an order-snapshot row's PropertyValues).
        /// Callers parse the filter armor (e.g. TotalBTUs) from this map so the
        /// matching-order scan can run server-side in one pass (see the
        /// no-per-row-EF-round-trip note in ProductsController._GetOversoldData).
        /// Not scoped by org: it resolves pages already loaded under an org-filtered
        /// query, same contract as GetOversoldByTemplateAsync (cross-org ids simply
        /// resolve through the template's own OrganizationId).
        /// </summary>
        Task<Dictionary<int, Dictionary<string, string>>> GetTemplatePropertyMapsAsync(IEnumerable<int> templateIds);
    }
}
