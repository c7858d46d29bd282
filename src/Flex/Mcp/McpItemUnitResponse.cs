namespace Flex.Mcp;

/// <summary>
/// MCP-trimmed property shape.
/// </summary>
public sealed record McpItemUnitProperty(
    int Id,
    string Name,
    string Value,
    string DataType,
    bool IsCalculated,
    bool IsCustomized,
    bool IsPricing);

/// <summary>
/// MCP-trimmed item unit. Lifecycle stamps and locationId/locationName preserved so an AI can tell
/// where a serial is right now and how old its data is.
/// </summary>
public sealed record McpItemUnit(
    int Id,
    string? Name,
    string Status,
    int? LocationId,
    string? LocationName,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    IReadOnlyList<McpItemUnitProperty> Properties);
