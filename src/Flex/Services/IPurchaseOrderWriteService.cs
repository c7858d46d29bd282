using Flex.Models;
using Flex.ViewModels.PurchaseOrders;

namespace Flex.Services;

/// <summary>
/// Create + edit half of the purchase-order write service (mirror of
/// <see cref="ISalesOrderService"/>) — permission-free, auditable
/// "creator or supervisor" model. Stock is NOT touched here: lines only
/// reserve via the pipeline statuses before the separate
/// <see cref="IPurchaseOrderService.ReceiveAsync"/> action RECEIVES them.
/// </summary>
public interface IPurchaseOrderWriteService
{
    /// <summary>Create an ordered PO with its lines.</summary>
    Task<PurchaseOrderWriteResult> CreateAsync(CreatePurchaseOrderRequest request, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Add line(s) to an order that is still before its first receipt
    /// (<c>hasReceipts</c> guard). Re-quoting a line already on the order
    /// merges into it (sums quantity, last line/location wins) to satisfy the
    /// live-leg uniqueness constraint.
    /// </summary>
    Task<PurchaseOrderWriteResult> AddLineAsync(int purchaseOrderId, AddPurchaseOrderLineRequest line, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Apply a lifecycle step (Approve/Cancel/Close) through the pure
    /// transition table, with the attachment-toggle cascade.
    /// </summary>
    Task<PurchaseOrderWriteResult> ApplyStepAsync(int purchaseOrderId, PurchaseOrderStep step, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>
    /// Generate an order number from org settings: VENDOR-YYYYMMDD-###
    /// (3-digit zero-padded daily sequence). A null/invalid order date is
    /// treated as today (reference "now").
    /// </summary>
    Task<string> GenerateOrderNumberAsync(int organizationId, string? vendorName, DateTime? orderDate, CancellationToken ct = default);
}
