
/*
 * Groups an item summary with its properties, price tiers, barcodes, stock and optional parent.
 */
namespace Flex.ViewModels.Api.V1.Items;

public sealed record ItemDetail(
    ItemSummary Item,
    IReadOnlyDictionary<string, string> Properties,
    IReadOnlyList<ItemPriceTier> PriceTiers,
    IReadOnlyList<ItemBarcodeDto> Barcodes,
    StockSummary Stock,
    int? ParentItemId);
