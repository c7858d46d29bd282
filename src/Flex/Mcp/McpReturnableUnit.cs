/*
 * Immutable record carrying a stock unit's identifiers, name, pricing and uniqueness flag, with
 * value equality.
 */
namespace Flex.Mcp;

public sealed record McpReturnableUnit(
    int StockUnitId,
    int? ItemId,
    string Name,
    int TransferItemId,
    decimal UnitPrice,
    decimal DiscountPercent,
    bool IsUnique);
