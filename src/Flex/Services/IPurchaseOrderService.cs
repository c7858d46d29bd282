using Flex.Models;
using Flex.ViewModels.PurchaseOrders;

namespace Flex.Services;

/// <summary>
/// Receive half of purchase-order fulfilment (the order-level action on the
/// dedicated PO screens). Each posted leg goes through the single
/// <see cref="IInventoryService"/> write path so stock, serials and the audit
/// trail share the receipt semantics of every other inflow.
/// </summary>
public interface IPurchaseOrderService
{
    /// <summary>
    /// Post receipts against a purchase order. Only LIVE legs (not cancelled,
    /// distinct item, remaining &gt; 0) may be targeted; non-live legs are
    /// skipped by the single-leg semantics. Missing line-location assignments
    /// fail validation up front (nameable via <paramref name="defaultLocationId"/>).
    /// </summary>
    Task<PurchaseOrderReceiveResult> ReceiveAsync(
        int purchaseOrderId,
        ReceivePurchaseOrderRequest request,
        ApplicationUser actor,
        CancellationToken ct = default);
}
