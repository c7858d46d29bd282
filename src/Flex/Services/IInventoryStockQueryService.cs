using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Read-side inventory queries — the cross-domain stock reads
    /// that <see cref="InventoryStockService"/> already shared (on-hand totals, oversold,
    /// per-location stock rows, location capacity rows). Consumers: the Locations domain
    /// (capacity), the jobs/sales-order details views (committed blocks), the transactions
    /// page (over-commit warning), and the Inventory domain's own viewmodels and bulk
    /// actions (count-sheet import). The Inventory viewmodels wrap this service via a
    /// Create/Where split so server and datatable paths share ONE predicate per metric.
    /// </summary>
    public interface IInventoryStockQueryService
    {
        /// <summary>
        /// org-wide on-hand totals for each template in the collection. Keys match the
        /// input collection ids so callers using TryGetValue over their item ids work
        /// unchanged; items with no inventory rows get 0.
        /// </summary>
        Task<Dictionary<int, decimal>> GetOnHandAsync(
            int organizationId, IReadOnlyCollection<int> templateIds, CancellationToken ct = default);

        /// <summary>
        /// Stock a template has pulled into jobs beyond what exists physically right now.
        /// </summary>
        Task<int> GetOversoldAsync(int organizationId, int templateId,
            CancellationToken ct = default);

        /// <summary>
        /// One template's balance per location (forbidden/deleted/scrapped footprints
        /// excluded, bin-name sort). <paramref name="includeValue"/> gates the unit-cost
        /// lookup so row values match the Inventory grid, which resolves costs only on the
        /// Cost page.
        /// </summary>
        Task<IReadOnlyList<LocationStockRow>> GetStockByLocationAsync(
            int organizationId, int templateId, bool includeValue,
            CancellationToken ct = default);

        /// <summary>
        /// All the org's stock-bearing rows honoring the same filter semantics as
        /// <see cref="ExpandWithDescendantsAsync"/>. Each row carries its raw `_BaseItemCount`
        /// contribution (0 for non-base-count items). Page-size-agnostic: true totals come
        /// out of summing pages you actually fetch.
        /// Filters:
        ///   locationIds — null/empty = no location filter (tool location-filter widget;
        ///     passing every location id means the same thing). Non-empty: expanded to
        ///     include recursive descendants (matching
        ///     <see cref="ExpandWithDescendantsAsync"/>) and matched as substring against the
        ///     org's location *bin location* display (`Name [Barcode]`).
        ///   nameWords   — tokenized AND-of-ORs (each word ILIKE %word% on the item name).
        ///   take        — per-page row budget.
        /// </summary>
        Task<LocationStockPage> GetStockAtLocationsAsync(
            int organizationId, IReadOnlyCollection<int> locationIds,
            IReadOnlyList<string> nameWords, int take, bool includeValue,
            CancellationToken ct = default);

        /// <summary>
        /// Expand a set of root location ids into themselves plus every descendant via
        /// `LocationHierarchies`. Org-scoped. Used by the inventory grid's tool
        /// location-filter widget; nameWords filter is the widget's word-AND clause.
        /// </summary>
        Task<List<int>> ExpandWithDescendantsAsync(int organizationId, IEnumerable<int> locationIds,
            CancellationToken ct = default);

        /// <summary>
        /// ItemTemplateId → Cost for templates in the collection. Used by the transfer
        /// service (and any create-time writers stamping `UnitCost`) to snapshot cost
        /// onto a new <see cref="Flex.Models.ItemQuantity"/> row without round-tripping
        /// through the full valuation aggregate. Org-scoped (defense-in-depth against
        /// caller-supplied cross-tenant ids).
        /// </summary>
        Task<Dictionary<int, decimal>> GetTemplateUnitCostsAsync(int organizationId,
            IReadOnlyCollection<int> templateIds, CancellationToken ct = default);
    }
}
