/*
 * Holds the reorder API shapes. LowStockItemDto and ReorderPointDto are positional records used
 * for replies. SetReorderPointApiRequest is a mutable body whose fields are all nullable, so a
 * client may leave any of them out.
 */
namespace Flex.ViewModels.Api.V1.Reorder;

/// <summary>One low-stock line of <c>GET /api/v1/items/low-stock</c>.</summary>
public sealed record LowStockItemDto(
    int ItemId,
    string ItemName,
    string? Description,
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

/// <summary>One reorder point; <c>LocationId</c> null is the item-level point.</summary>
public sealed record ReorderPointDto(
    int ReorderPointId,
    int ItemId,
    int? LocationId,
    string? LocationName,
    int MinimumStock,
    int? ReorderQuantity,
    bool IsActive,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>Body of <c>PUT /api/v1/items/{id}/reorder-points</c>.</summary>
public sealed class SetReorderPointApiRequest
{
    /// <summary>
    /// Null addresses the item-level point, as ReorderPointDto describes.
    /// </summary>
    public int? LocationId { get; set; }
    /// <summary>
    /// Nullable, so an omitted minimum can be told apart from 0.
    /// </summary>
    public int? MinimumStock { get; set; }
    public int? ReorderQuantity { get; set; }
    public bool? IsActive { get; set; }
}
