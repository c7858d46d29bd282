namespace Flex.Mcp;

/// <summary>A single wholesale price tier attached to an item.</summary>
public sealed record McpItemPriceTier(int MinQuantity, decimal UnitPrice);
