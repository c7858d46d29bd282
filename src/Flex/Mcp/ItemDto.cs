/*
 * Immutable records carry inventory item details and per-location stock counts; being records,
 * they compare by value.
 */
namespace Flex.Mcp;

/// <summary>
/// The three vendor parameters default to null, so callers may omit them when constructing an item.
/// </summary>
public sealed record McpItem(
    int Id,
    string Name,
    string? Description,
    int? CategoryId,
    string? CategoryName,
    decimal? UnitPrice,
    decimal? Cost,
    decimal OnHand,
    bool IsMiscItem,
    bool IsParentTemplate,
    bool SellByUnits,
    string UnitName,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    int? PreferredVendorId = null,
    string? PreferredVendorName = null,
    string? VendorPartNumber = null);

public sealed record McpItemLocationStock(
    int LocationId,
    string LocationName,
    int OnHand);
