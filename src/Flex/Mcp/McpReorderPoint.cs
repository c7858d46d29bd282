namespace Flex.Mcp;

/// <summary>
/// A stock reorder-point threshold - the minimum on-hand quantity of an item (optionally for one
/// storage location) below which replenishment should be raised.
/// <paramref name="LocationId"/> is null when the threshold applies across all the items locations.
/// </summary>
public sealed record McpReorderPoint(
    int Id,
    int ItemId,
    int? LocationId,
    string LocationName,
    int MinimumStock,
    int? ReorderQuantity,
    bool IsActive,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>Result of an McpReorderPoint create/update.</summary>
public sealed record McpReorderPointWrite(
    bool Created,
    string Message,
    McpReorderPoint ReorderPoint);
