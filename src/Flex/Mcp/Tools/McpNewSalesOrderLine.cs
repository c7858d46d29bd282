using System.ComponentModel;

namespace Flex.Mcp.Tools;

/// <summary>
/// One line of a new sales order. itemId is a catalog item (list_items);
/// quantity is ordered, whole units; unitPrice is the per-unit sell price in
/// the organization's currency. unitCost defaults to 0 (unknown).
/// </summary>
public sealed record McpNewSalesOrderLine(
    [property: Description("Catalog item id (see list_items).")]
    int ItemId,
    [property: Description("Quantity ordered, whole units, at least 1.")]
    int Quantity,
    [property: Description("Unit price in the organization's currency, 0 or more. " +
                           "Line total = quantity x unitPrice.")]
    decimal UnitPrice,
    [property: Description("Optional unit cost in the organization's currency, 0 or more; " +
                           "omitted = 0 (unknown).")]
    decimal? UnitCost = null,
    [property: Description("Optional line notes.")]
    string? Notes = null);
