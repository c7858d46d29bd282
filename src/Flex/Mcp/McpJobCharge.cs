/*
 * Immutable value record for one job charge: its identity, price, both discount figures and
 * effective price.
 */
namespace Flex.Mcp;

public sealed record McpJobCharge(
    int Id,
    string Name,
    string Description,
    decimal Price,
    decimal DiscountPercent,
    decimal DiscountAmount,
    decimal EffectivePrice);
