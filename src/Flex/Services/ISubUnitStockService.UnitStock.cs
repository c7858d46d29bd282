using Flex.Models;
using System.Threading.Tasks;

namespace Flex.Services
{
    /// <summary>
    /// Central sub-unit engine: the single source of truth for reading child
    /// (Units) on-hand, drawing physical child stock for counter sales, and returning
    /// consumed child stock. Every call sits INSIDE the caller's open SERIALIZABLE
    /// transaction on CurrentTransactionForUpdateAsync — the service never opens its own
    /// transaction, SaveChangesAsync only (expand-store-check-insert atomicity, write-gap
    /// normalization, ledger amendment).
    /// </summary>
    public interface ISubUnitStockService
    {
        /// <summary>Structural sub-unit metadata for a child (Units) template; null when it is not a sub-unit child.</summary>
        Task<SubUnitInfo?> GetInfoForChildAsync(int childTemplateId);

        /// <summary>Structural sub-unit metadata for a parent with the sub-unit gate enabled (org + ModularCompanion); null otherwise.</summary>
        Task<SubUnitInfo?> GetInfoForParentAsync(int parentTemplateId);

        /// <summary>Batch variant keyed by child template id (only sub-unit children are returned).</summary>
        Task<Dictionary<int, SubUnitInfo>> GetInfoForChildrenAsync(IEnumerable<int> templateIds);

        /// <summary>Batch variant keyed by parent template id (only sub-unit parents are returned).</summary>
        Task<Dictionary<int, SubUnitInfo>> GetInfoForParentsAsync(IEnumerable<int> templateIds);

        /// <summary>Child (Units) template ids in an organization — the single source for Units-template queue/dispatch/report filters.</summary>
        Task<HashSet<int>> GetChildTemplateIdsAsync(int organizationId);

        /// <summary>Whole units available to sell: Sum(child in-stock) / PackQuantity per child template for single-child parents,
        /// rounded to integer units. INPUT-ONLY fractional child stock can exist transiently after unit-size INCREASES.</summary>
        Task<int> GetAvailableUnitsAsync(int childTemplateId, IEnumerable<int>? locationIds = null);

        /// <summary>Null-safe on-hand map for parents (PO-creation shortfall, PO-receive captions).
        /// PRODUCT DECISION: fractional child stock COUNTS — a half bottle is half a PO unit.</summary>
        Task<Dictionary<int, decimal>> GetParentOnHandAsync(IEnumerable<int> parentTemplateIds, IEnumerable<int>? locationIds = null);

        /// <summary>Atomically reserve <paramref name="units"/> whole consumption units: ceil(units × pack) stock rows,
        /// preferred-location order then the selling user's Location. Resetting a decremented child to 0n consumes
        /// the reset amount, flags every row ResetByUser, and stamps ConsumptionNote WITH the consuming user's untruncated name so the UI
        /// can tell the user THEIR value exists (one-cycle banner, never durable). A targeted amendment precisely reverses
        /// ALL ledger rows carrying THIS transfer's AmendmentNote (the effective queueable drop = posted − reset − un-re-grown), and re-sale
        /// stock exposure creates a reconciliation alert (states re-arrived-after-reset / re-regrown). Returns Success=false with a
        /// user-facing error message when the child family cannot be reserved atomically (counter surfaces the existing quantity dialog).</summary>
        Task<SubUnitDrawResult> DrawUnitsAsync(int childTemplateId, int units, IEnumerable<int>? preferredLocationIds, string? consumptionNote);

        /// <summary>Return consumed physical child stock to a TrackedByChild transfer line whose family can absorb it
        /// (InTransitOwed/RequestedFromVendorOwed cycle). Null-safe: when the returned stock cannot be located (e.g. the
        /// original row was soft-deleted), a NEW structural stock row is created and flagged for reconciliation.</summary>
        Task<int> ReturnUnitsAsync(LocationTransferItem line, int units);

        /// <summary>Fulfilment hook: settle the parent's TrackedByChild/structural declarations into physical
        /// Drawn/Returned at the destination(s), including lines whose draw was deferred while vendor-stocked,
        /// and apply the one-level demand cascade for any line whose draw still cannot be served
        /// from sibling stock. Called inside the caller's open transaction.</summary>
        Task<int> FulfillSubUnitLinesAsync(LocationTransferLog transfer, string? consumptionNote);

        /// <summary>Canonical child name "{ParentName} ({UnitName})" for child auto-create / re-point (plural UnitName as-is).</summary>
        string DefaultChildName(string parentName, string unitName);
    }
}
