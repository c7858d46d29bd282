/*
 * Receiving a purchase order in one request: the caller sends option flags, optional notes and a
 * list of lines, each naming a line id, a quantity and an optional location. The reply is a
 * PurchaseOrderReceiveResult built through its static factories. On success it carries one
 * ReceivedLineOutcome per line, and each outcome computes its remaining count and message from its
 * own totals. On failure it is marked in one of three ways: a field error, a status conflict or a
 * missing order.
 */
using Flex.Models;

namespace Flex.ViewModels.PurchaseOrders;

// API-facing shapes for receiving a purchase order: plain settable classes the
// model binder can construct.
public sealed class ReceivePurchaseOrderRequest
{
    public bool ClampToRemaining { get; set; }

    public bool SkipUnknownLines { get; set; }

    public bool RecordReceivingSession { get; set; }

    // Free-text truck/driver/carrier details. Null or whitespace is valid.
    public string? Notes { get; set; }

    public List<ReceivePurchaseOrderLineRequest> Lines { get; set; } = new();
}

public sealed class ReceivePurchaseOrderLineRequest
{
    public int LineId { get; set; }

    public int Quantity { get; set; }

    public int? LocationId { get; set; }
}

public sealed class PurchaseOrderReceiveResult
{
    public bool Success { get; set; }

    public bool NotFound { get; set; }

    public bool StatusConflict { get; set; }

    public string? Error { get; set; }

    public string? ErrorField { get; set; }

    public int PurchaseOrderId { get; set; }

    public PurchaseOrderStatus Status { get; set; }

    public bool FullyReceived { get; set; }

    public List<ReceivedLineOutcome> Lines { get; set; } = new();

    /// <summary>
    /// Sets only the success data. ErrorField, Error, NotFound and StatusConflict keep their
    /// defaults.
    /// </summary>
    public static PurchaseOrderReceiveResult Ok(
        int purchaseOrderId, PurchaseOrderStatus status, bool fullyReceived,
        List<ReceivedLineOutcome> lines) => new()
        {
            Success = true, PurchaseOrderId = purchaseOrderId,
            Status = status, FullyReceived = fullyReceived, Lines = lines
        };

    /// <summary>
    /// Failure factories leave PurchaseOrderId at 0 and Lines empty, so callers must check Success
    /// before reading them.
    /// </summary>
    public static PurchaseOrderReceiveResult Fail(string field, string message) => new()
    {
        Success = false, ErrorField = field, Error = message
    };

    /// <summary>
    /// Always pins the error to the "status" field and embeds the current status in the text.
    /// </summary>
    public static PurchaseOrderReceiveResult WrongStatus(PurchaseOrderStatus status) => new()
    {
        Success = false, StatusConflict = true, ErrorField = "status",
        Error = $"Purchase order is {status}; only Delivered or PartialReceived orders can be received"
    };

    /// <summary>
    /// Unlike the other failures, this one sets no ErrorField.
    /// </summary>
    public static PurchaseOrderReceiveResult MissingRow() => new()
    {
        Success = false, NotFound = true, Error = "Purchase order not found"
    };
}

public sealed class ReceivedLineOutcome
{
    public int LineId { get; set; }

    public string ItemName { get; set; } = "";

    public int QuantityReceivedNow { get; set; }

    public int QuantityReceived { get; set; }

    public int QuantityOrdered { get; set; }

    /// <summary>
    /// Computed on every read. With 10 ordered and 7 received it gives 3; if more is received than
    /// ordered it goes negative.
    /// </summary>
    public int Remaining => QuantityOrdered - QuantityReceived;

    public List<int> CreatedItemIds { get; set; } = new();

    public List<int> CreatedBundleIds { get; set; } = new();

    /// <summary>
    /// For example, 2 received now, 7 in total and 10 ordered with the name Widget gives "Received
    /// 2x Widget. 3 remaining."
    /// </summary>
    public string Message => $"Received {QuantityReceivedNow}x {ItemName}. {Remaining} remaining.";
}
