using Flex.Models;
using Flex.Services;

namespace Flex.ViewModels.SalesOrders;

// ----- Header edit -----

// Request payload for editing a sales order's header.
public sealed class UpdateSalesOrderHeaderRequest
{
    // Null = unchanged; supplied = new order number.
    public string? OrderNumber { get; set; }

    // Null = unchanged; an empty/whitespace string CLEARS the ref; a supplied
    // value REPLACES.
    public string? CustomerPONumber { get; set; }

    // Null = unchanged; an empty/whitespace string CLEARS the standing
    // override; a supplied value REPLACES.
    public string? PaymentTerms { get; set; }

    // Tri-state: false = unchanged; true + null = cleared; true + value = set.
    // A request-level flag rather than inferring from null.
    public bool SetRequestedDeliveryDate { get; set; }

    /// <summary>
    /// Read only when SetRequestedDeliveryDate is true. If the flag is false, a date set here is
    /// ignored.
    /// </summary>
    public DateTime? RequestedDeliveryDate { get; set; }

    // Internal notes. Null = unchanged.
    public string? Notes { get; set; }

    // Tax rate, 0-100 scale matching OrganizationSettings.DefaultTaxRate.
    // Null = unchanged; 0 is a LEGAL explicit value (tax-exempt customers).
    public decimal? TaxRate { get; set; }

    /// <summary>
    /// Null means unchanged. 0 is a legal explicit value.
    /// </summary>
    public decimal? ShippingCost { get; set; }

    /// <summary>
    /// An empty string counts as a change because it clears the field. A TaxRate of 0 counts too. A
    /// RequestedDeliveryDate without SetRequestedDeliveryDate does not count.
    /// </summary>
    public bool HasChanges =>
        OrderNumber is not null
        || CustomerPONumber is not null
        || PaymentTerms is not null
        || SetRequestedDeliveryDate
        || Notes is not null
        || TaxRate.HasValue
        || ShippingCost.HasValue;
}

// The payment-terms choices offered on a sales-order header.
public static class SalesOrderHeaderRules
{
    /// <summary>
    /// These are exact strings.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedPaymentTerms = new[]
    {
        "Due on Receipt",
        "Net 15",
        "Net 30",
        "Net 45",
        "Net 60",
        "COD",
        "Prepaid"
    };
}

// ----- Line edit -----

// Request payload for patching non-quantity line fields. Quantity is
// intentionally NOT editable here.
public sealed class UpdateSalesOrderLineRequest
{
    public decimal? UnitPrice { get; set; }

    // Edits the cost of THIS line only.
    public decimal? UnitCost { get; set; }

    // Mirrors the inventory adjust-modal suffix convention so the audit trail
    // reads consistently with quantity adjustments.
    public string? AuditSuffix { get; set; }
}

// -------- Line pick result --------

public sealed class SalesOrderLinePickResult
{
    public SalesOrderFulfillmentOutcome Outcome { get; init; }

    public bool Succeeded => Outcome == SalesOrderFulfillmentOutcome.Success;

    public string? Message { get; init; }

    public int? SalesOrderId { get; init; }

    public int? SalesOrderItemId { get; init; }

    public string? ItemName { get; init; }

    public decimal QuantityPicked { get; init; }

    public decimal QuantityOrdered { get; init; }

    public bool OrderComplete { get; init; }

    /// <summary>
    /// Among the factories shown, only Fail can set this, through its optional flag.
    /// </summary>
    public bool AlreadyFullyPicked { get; init; }

    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<SalesOrderTransferLineCount> Transfers { get; init; } = new();

    public int LinesUpdated { get; init; }

    public decimal UnitsAdded { get; init; }

    public List<(string Field, string Message)> ValidationErrors { get; init; } = new();

    /// <summary>
    /// Leaves the ids, quantities and counts at their defaults.
    /// </summary>
    public static SalesOrderLinePickResult Fail(
        SalesOrderFulfillmentOutcome outcome,
        string message,
        bool alreadyFullyPicked = false)
    {
        return new SalesOrderLinePickResult
        {
            Outcome = outcome,
            Message = message,
            AlreadyFullyPicked = alreadyFullyPicked
        };
    }

    /// <summary>
    /// The same message is used both as Message and as the single field error.
    /// </summary>
    public static SalesOrderLinePickResult Invalid(string field, string message)
    {
        return new SalesOrderLinePickResult
        {
            Outcome = SalesOrderFulfillmentOutcome.ValidationFailed,
            Message = message,
            ValidationErrors = new List<(string, string)> { (field, message) }
        };
    }
}

// One affiliated transfer and the count of sales-order lines it carries.
public sealed class SalesOrderTransferLineCount
{
    public int TransferId { get; init; }

    public int ItemCount { get; init; }
}

// -------- Line return result --------

public sealed class SalesOrderReturnResult
{
    public SalesOrderFulfillmentOutcome Outcome { get; init; }

    public bool Succeeded => Outcome == SalesOrderFulfillmentOutcome.Success;

    /// <summary>
    /// Reads through Return, which starts as a new ReturnResult rather than null.
    /// </summary>
    public string Message => Return.Message;

    public ReturnResult Return { get; init; } = new();

    public List<(string Field, string Message)> ValidationErrors { get; init; } = new();
}

// ----- Ship -----

// Result of shipping (or updating) an order's affiliated transfer.
public sealed class SalesOrderFulfillmentResult
{
    public SalesOrderFulfillmentOutcome Outcome { get; init; }

    public bool Succeeded => Outcome == SalesOrderFulfillmentOutcome.Success;

    // Human-readable message for the page's alert.
    public string Message { get; init; } = "";

    public int? SalesOrderId { get; init; }

    public int? TransferId { get; init; }

    public string? NewStatus { get; init; }

    // True when the ship call updated an existing transfer's metadata instead
    // of completing a pending one. Lets the controller pick message wording.
    public bool WasUpdate { get; init; }

    // Units actually moved into the transfer; zero on a metadata-only update.
    public int UnitsPicked { get; init; }

    public int ItemsReturned { get; init; }

    public int TransfersCancelled { get; init; }

    public List<(string Field, string Message)> ValidationErrors { get; init; } = new();

    /// <summary>
    /// The ids are optional, so a failure can still point at the order or transfer it concerns.
    /// </summary>
    public static SalesOrderFulfillmentResult Fail(
        SalesOrderFulfillmentOutcome outcome,
        string message,
        int? salesOrderId = null,
        int? transferId = null)
    {
        return new SalesOrderFulfillmentResult
        {
            Outcome = outcome,
            Message = message,
            SalesOrderId = salesOrderId,
            TransferId = transferId
        };
    }

    /// <summary>
    /// Leaves SalesOrderId and TransferId null.
    /// </summary>
    public static SalesOrderFulfillmentResult Invalid(string field, string message)
    {
        return new SalesOrderFulfillmentResult
        {
            Outcome = SalesOrderFulfillmentOutcome.ValidationFailed,
            Message = message,
            ValidationErrors = new List<(string, string)> { (field, message) }
        };
    }
}

public sealed class ShipSalesOrderTransferRequest
{
    public int SalesOrderId { get; set; }

    // If set, must match the order's affiliated transfer Id.
    public int? TransferId { get; set; }

    // Metadata
    public string? Carrier { get; set; }

    public string? TrackingNumber { get; set; }

    public string? ShippingMethod { get; set; }

    public DateTime? ShipDate { get; set; }

    public DateTime? EstimatedDeliveryDate { get; set; }

    public decimal? Weight { get; set; }

    public string? Notes { get; set; }

    // Optional free-text suffix used in audit notes.
    public string? AuditSuffix { get; set; }
}
