namespace Flex.Mcp;

/// <summary>
/// Read models for MCP tool responses. Designed for AI consumption:
/// clear property names, no internal IDs beyond what's needed for
/// subsequent calls, no Flex-specific jargon.
/// </summary>

/// <summary>
/// MinQuantity is the lowest quantity at which this UnitPrice applies.
/// </summary>
public sealed record McpItemPriceTier(
    int MinQuantity,
    decimal UnitPrice);

/// <summary>
/// Nothing here limits an item to one primary barcode.
/// </summary>
public sealed record McpItemBarcode(
    string Value,
    string Type,
    bool IsPrimary);

/// <summary>
/// Full item view. TotalOnHand is a separate value, not computed from StockByLocation, so the two
/// are only as consistent as whatever fills them.
/// </summary>
public sealed record McpItemDetail(
    McpItem Item,
    IReadOnlyDictionary<string, string?> Properties,
    IReadOnlyList<McpItemPriceTier> PriceTiers,
    IReadOnlyList<McpItemBarcode> Barcodes,
    decimal TotalOnHand,
    IReadOnlyList<McpItemLocationStock> StockByLocation,
    int? ParentTemplateId);
