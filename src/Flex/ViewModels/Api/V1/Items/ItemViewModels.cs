namespace Flex.ViewModels.Api.V1.Items;

/// <summary>
/// List/get representation for a catalog item. Includes current on-hand stock total aggregated across locations.
/// </summary>
public sealed record ItemSummary(
    int Id,
    Guid SyncId,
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
    string? UnitName,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// Per-location stock breakdown for a single item.
/// </summary>
public sealed record LocationStock(int LocationId, string LocationName, int Quantity);

/// <summary>
/// Stock summary for a single item: total on-hand plus per-location breakdown.
/// </summary>
public sealed record StockSummary(decimal OnHand, IReadOnlyList<LocationStock> ByLocation);

/// <summary>
/// One quantity price tier for an item: the unit price given with a minimum quantity. Nothing here
/// orders tiers or prevents two tiers sharing the same MinQuantity; that is left to whatever builds
/// the list.
/// </summary>
public sealed record ItemPriceTier(int MinQuantity, decimal UnitPrice);

/// <summary>
/// Barcode entry attached to an item.
/// </summary>
public sealed record ItemBarcodeDto(string Value, string? Type, bool IsPrimary);
