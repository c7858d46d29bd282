namespace Flex.Mcp;

/// <summary>Everything an agent needs to understand one item.</summary>
/// <param name="TotalOnHand">Sum of on-hand stock across every location.</param>
/// <param name="ParentTemplateId">
/// When the item has variants, the template whose settings they follow; otherwise null.
/// </param>
public sealed record McpItemDetail(
    McpItem Item,
    IReadOnlyDictionary<string, string?> Properties,
    IReadOnlyList<McpItemPriceTier> PriceTiers,
    IReadOnlyList<McpItemBarcode> Barcodes,
    decimal TotalOnHand,
    IReadOnlyList<McpItemLocationStock> StockByLocation,
    int? ParentTemplateId);
