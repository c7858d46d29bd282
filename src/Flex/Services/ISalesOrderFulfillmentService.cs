using Flex.Models;
using Flex.ViewModels.SalesOrders;

namespace Flex.Services;

/// <summary>
/// Pick, ship, deliver, cancel and return actions for sales orders. Every call takes the
/// organization id and the acting user explicitly.
/// </summary>
public interface ISalesOrderFulfillmentService
{
    /// <summary>
    /// The transfer id is nullable, and the pick lines are passed as a read-only list.
    /// </summary>
    Task<SalesOrderFulfillmentResult> PickAsync(int salesOrderId, int? transferId, IReadOnlyList<SalesOrderPickLine> lines, int organizationId, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// auditSuffix is optional on most steps here, but PickAsync and ShipAsync take none.
    /// </summary>
    Task<SalesOrderFulfillmentResult> CompletePickingAsync(int? salesOrderId, int? transferId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);

    Task<SalesOrderFulfillmentResult> ShipAsync(ShipSalesOrderTransferRequest request, int organizationId, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Unlike ShipAsync, which takes a request object, this needs only ids, and the sales order id
    /// is required.
    /// </summary>
    Task<SalesOrderFulfillmentResult> ShipWithoutTrackingAsync(int salesOrderId, int? transferId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
    /// <summary>
    /// Both the order id and the transfer id are nullable, as in CompletePickingAsync.
    /// </summary>
    Task<SalesOrderFulfillmentResult> DeliverAsync(int? salesOrderId, int? transferId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
    /// <summary>
    /// Cancellation always requires a reason string.
    /// </summary>
    Task<SalesOrderFulfillmentResult> CancelAsync(int salesOrderId, string reason, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);

    /// <summary>Set how many units of one line have been picked so far. Quantity handled in the transfer's base unit.</summary>
    Task<SalesOrderLinePickResult> SetLinePickedQuantityAsync(int? salesOrderId, int salesOrderItemId, decimal quantityPicked, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Scan a barcode/UPC at pick time to match one still-unpicked line — supplier-code then primary-UPC match, falling back to a sold case-of-1 when the scan may be the full-case UPC.</summary>
    Task<SalesOrderLinePickResult> ScanBarcodeAsync(int salesOrderId, string barcode, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Pull one more unit for a line: a sold case-of-1 whose single unit scans as its CASE (package pickType="Case", unit sub-scan) splits that case unit into one unit of single quantity (→1, parent→N−1, the second reservation move against the original line.Quantity — bead 5-A); otherwise increments toward line.Quantity, grabs the next still-unpicked partially-picked line for the same item when the one the operator scanned is already full (bead 9), and only surfaces DockScanResult.AtCapacityScope when the item has nothing left to pull (pickType="AtCapacity","order").</summary>
    Task<SalesOrderLinePickResult> PickLineUnitAsync(int salesOrderId, int salesOrderItemId, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Zero-scan bulk complete ("Pick All"): pull the remaining quantity of every line, splitting case units the same way a single pull does. Creates the fulfillment transfer loudly first only if the order has none yet (Draft/Confirmed) via the existing assign flow — no silent second path.</summary>
    Task<SalesOrderLinePickResult> PickAllLinesAsync(int salesOrderId, int organizationId, ApplicationUser actor, CancellationToken ct = default);
    Task<SalesOrderFulfillmentResult> CreateTransferAsync(int salesOrderId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
    Task<SalesOrderReturnResult> ReturnItemsAsync(int salesOrderId, ReturnItemsRequest request, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
    Task<SalesOrderReturnResult> ReturnAllItemsAsync(int salesOrderId, ReturnAllRequest request, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
    /// <summary>
    /// Starts from the transfer, so the sales order id is optional. overrideLocationId is also
    /// optional.
    /// </summary>
    Task<SalesOrderReturnResult> QuickReturnTransferAsync(int? salesOrderId, int transferId, string reason, int? overrideLocationId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
    /// <summary>
    /// Read-only, so it takes no actor, only the organization scope.
    /// </summary>
    Task<ReturnModalData> GetReturnableItemsAsync(int salesOrderId, int organizationId, CancellationToken ct = default);
}
