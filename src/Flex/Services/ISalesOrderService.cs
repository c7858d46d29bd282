using Flex.Models;
using Flex.ViewModels.SalesOrders;

namespace Flex.Services;

/// <summary>
/// Service interface for managing sales orders
/// </summary>
public interface ISalesOrderService
{
    /// <summary>
    /// Create a new sales order
    /// </summary>
    Task<SalesOrderWriteResult> CreateAsync(CreateSalesOrderRequest request, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Add items to an existing sales order
    /// </summary>
    Task<SalesOrderWriteResult> AddItemsAsync(int salesOrderId, IReadOnlyList<CreateSalesOrderLineRequest> lines, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Idempotently add lines directly to a sales order, matching the already-active
    /// (not soft-deleted) lines for this itemTemplate + sourceLocation + pickType +
    /// estimateId the same way the work order front end does, and merging rather than
    /// duplicating (bead 2: substitutes forbidden — new lines are added strictly as
    /// the requested source + itemTemplate row; merge sums quantity + calls
    /// SalesOrder.RecalculateTotals()). Distinct from AddItemsAsync, which always
    /// inserts duplicates and has no merge lookup.
    /// </summary>
    Task<SalesOrderWriteResult> AddLinesAsync(int salesOrderId, IReadOnlyList<CreateSalesOrderLineRequest> lines, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);

    /// <summary>
    /// Set the lifecycle status (Submitted / Confirmed / Cancelled), enforcing legal
    /// step order the same way TransferStateFactory does. Transitioning to Cancelled
    /// frees stock via SalesOrderTransferService.CreateTransferForSalesOrderAsync /
    /// UpdateFulfillmentStatusAsync.
    /// </summary>
    Task<SalesOrderWriteResult> SetStatusAsync(int salesOrderId, string newStatus, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);

    /// <summary>
    /// Confirmed → InProgress — the order has entered real fulfillment and stock is
    /// committed (pick/ship/deliver all require this status). The single
    /// order-level "begin fulfillment" action; surfaced to the transfer-status
    /// aggregate as "Staging" (service-local display vocabulary — keep the two
    /// vocabularies straight, see TransferStateFactory).
    /// </summary>
    Task<SalesOrderWriteResult> BeginFulfillmentAsync(int salesOrderId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);

    /// <summary>
    /// Edit an existing sales order's header. Any change to location/customer/vendor,
    /// `CreateFulfillmentTransfer`, or `PickUpFirst` tears down the existing pipeline
    /// transfer and rebuilds it against the new target/pick-up mode before applying the
    /// new header values to the order.
    /// </summary>
    Task<SalesOrderWriteResult> UpdateHeaderAsync(int salesOrderId, UpdateSalesOrderHeaderRequest request, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Edit one line's quantity/price/estimate, recalculating totals; does not touch
    /// inventory (the transfer self-syncs its row to this quantity). salesOrderId is
    /// optional — a line's parent context for an upgraded page, so there is no
    /// separate lookup; organization scoping still flows in via lineId.
    /// </summary>
    Task<SalesOrderWriteResult> UpdateLineAsync(int? salesOrderId, int lineId, UpdateSalesOrderLineRequest request, int organizationId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Remove one line, recalculating totals. A Cancelled/Delivered order's remaining
    /// lines own no stock (the transfer syncs a removed line's row to zero), so
    /// removal only produces an above/below paper-trail label when a removal in
    /// those terminal lifecycle phases drops the quantity back to/under the order's
    /// reserved level.
    /// </summary>
    Task<SalesOrderWriteResult> RemoveLineAsync(int? salesOrderId, int lineId, int organizationId, ApplicationUser actor, string? auditSuffix = null, CancellationToken ct = default);
}
