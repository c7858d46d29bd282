/*
 * Defines the input for creating a purchase order with its lines, and the result envelope that
 * purchase order writes return. A create request carries header fields plus a list of line
 * requests, and each line names an item template, a bundle template or a new custom item. Results
 * report success with the order id and an optional line id, or a failure through flags plus an
 * error text.
 */
namespace Flex.ViewModels.PurchaseOrders;

/// <summary>Input for creating a purchase order, with optional lines.</summary>
public sealed class CreatePurchaseOrderRequest
{
    /// <summary>
    /// Set to null! only to quiet nullable warnings, so the property holds null until a caller
    /// assigns it.
    /// </summary>
    public string OrderNumber { get; set; } = null!;
    public string? ExternalOrderNumber { get; set; }
    public int? VendorId { get; set; }
    public string VendorName { get; set; } = null!;
    public string? VendorContactEmail { get; set; }
    public string? VendorContactPhone { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public decimal? TotalCost { get; set; }
    public string? Currency { get; set; }
    public int ReceivingLocationId { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a request built without lines can still be
    /// enumerated.
    /// </summary>
    public List<AddPurchaseOrderLineRequest> Lines { get; set; } = [];
}

/// <summary>
/// A PO line to add. Exactly one of <see cref="ItemTemplateId"/>,
/// <see cref="BundleTemplateId"/> or <see cref="CustomItem"/> must be given,
/// mirroring the SKU/blind/vendor-only duality.
/// </summary>
public sealed class AddPurchaseOrderLineRequest
{
    public int? ItemTemplateId { get; set; }
    public int? BundleTemplateId { get; set; }
    public NewPurchaseOrderCustomItem? CustomItem { get; set; }

    public string? Description { get; set; }
    public string? VendorPartNumber { get; set; }
    public int QuantityOrdered { get; set; }
    public decimal? UnitPrice { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Details for the blind custom / vendor-only shell an untracked line adopts.</summary>
public sealed class NewPurchaseOrderCustomItem
{
    public string Name { get; set; } = "";
    public int? CategoryId { get; set; }
    public string? Description { get; set; }
    public decimal? Cost { get; set; }
    public string? VendorPartNumber { get; set; }
}

/// <summary>Result envelope for PO write operations.</summary>
public sealed class PurchaseOrderWriteResult
{
    /// <summary>
    /// Invalid sets neither NotFound nor StatusConflict, so a validation failure is told apart by
    /// its non-null ErrorField.
    /// </summary>
    public bool Success { get; init; }
    public bool NotFound { get; init; }
    public bool StatusConflict { get; init; }
    public string? Error { get; init; }
    public string? ErrorField { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Only Ok assigns this, so it stays 0 on every failure result.
    /// </summary>
    public int PurchaseOrderId { get; init; }
    public int? LineId { get; init; }

    public static PurchaseOrderWriteResult Ok(int purchaseOrderId, string? message = null, int? lineId = null) =>
        new() { Success = true, PurchaseOrderId = purchaseOrderId, Message = message, LineId = lineId };

    public static PurchaseOrderWriteResult Invalid(string field, string message) =>
        new() { ErrorField = field, Error = message };

    public static PurchaseOrderWriteResult Conflict(string message) =>
        new() { StatusConflict = true, Error = message };

    /// <summary>
    /// Takes no argument because the not-found error text is fixed.
    /// </summary>
    public static PurchaseOrderWriteResult Missing() =>
        new() { NotFound = true, Error = "Purchase order not found" };
}
