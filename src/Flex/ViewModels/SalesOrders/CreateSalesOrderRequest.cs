namespace Flex.ViewModels.SalesOrders;

// Request payload for creating a new sales order.
public sealed class CreateSalesOrderRequest
{
    /// <summary>
    /// Binds as 0 when omitted.
    /// </summary>
    public int CustomerId { get; set; }

    // Optional — the customer's PO number.
    public string? CustomerPONumber { get; set; }

    // Optional selection from the customer's addresses.
    public int? DeliveryAddressId { get; set; }

    // Optional explicit dates.
    public DateTime? OrderDate { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }

    // Optional per-order override of the customer's payment terms. Null defers.
    public string? PaymentTerms { get; set; }

    // The Create Sales Order dialog's tax-section checkbox: when true the
    // organization's default tax settings apply instead of the passed TaxRate.
    public bool UseFormDefaults { get; set; }

    /// <summary>
    /// Ignored when UseFormDefaults is true.
    /// </summary>
    public decimal TaxRate { get; set; }
    public string? Notes { get; set; }

    public string? AuditSuffix { get; set; }

    /// <summary>
    /// Starts as an empty list, never null.
    /// </summary>
    public List<CreateSalesOrderLineRequest> Lines { get; set; } = new();
}

// Request payload for creating a single line on a sales order. Each line is
// either Regular (ItemTemplateId set, UniqueItemIds empty) or Unique.
public sealed class CreateSalesOrderLineRequest
{
    // For Unique lines this is the parent template id; for Regular lines it's
    // the Item template id.
    public int ItemTemplateId { get; set; }

    /// <summary>
    /// Whole units only.
    /// </summary>
    public int Quantity { get; set; }

    public decimal UnitCost { get; set; }

    public decimal UnitPrice { get; set; }

    public string? Notes { get; set; }

    // Unique-line support: IsUnique flips the line from Regular to Unique.
    // UniqueItemIds is a comma-separated list of UniqueItem.Id values to allocate.
    public bool IsUnique { get; set; }

    /// <summary>
    /// Only meaningful when IsUnique is true. Regular lines leave it empty.
    /// </summary>
    public string? UniqueItemIds { get; set; }

    // Comma-separated list of preferred location ids.
    public string? PreferredLocationIds { get; set; }
}
