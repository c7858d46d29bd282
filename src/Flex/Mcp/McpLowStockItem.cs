/*
 * Immutable record pairing an item's reorder point at an optional location with stock levels, a
 * suggested order quantity and optional vendor details.
 */
namespace Flex.Mcp;

public sealed record McpLowStockItem(
    int ItemId,
    string ItemName,
    string Description,
    int ReorderPointId,
    int? LocationId,
    string? LocationName,
    int OnHand,
    int MinimumStock,
    int? ReorderQuantity,
    int SuggestedOrderQuantity,
    decimal? Cost,
    int? VendorId,
    string? VendorName,
    bool IsPreferredVendor,
    string? VendorPartNumber);
