namespace Flex.Mcp;

/// <summary>One barcode coded to an item.</summary>
/// <param name="Value">The barcode value as scanned.</param>
/// <param name="Type">The barcode type name, or null when none was recorded.</param>
/// <param name="IsPrimary">Whether this is the item's primary barcode.</param>
public sealed record McpItemBarcode(string Value, string? Type, bool IsPrimary);
