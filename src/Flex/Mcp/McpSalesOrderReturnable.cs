/*
 * Immutable records describing what can be returned on a sales order: each transfer holds its unit
 * items and untracked lines, and the order adds a flag plus candidate return locations.
 */
namespace Flex.Mcp;

/// <summary>
/// Untracked lines carry a quantity and unit price instead of individual units, and ItemId may be
/// null.
/// </summary>
public sealed record McpReturnableUntrackedLine(
    int TransferItemId,
    int? ItemId,
    string Name,
    int AvailableQuantity,
    decimal UnitPrice);

public sealed record McpReturnableTransfer(
    int TransferId,
    int? SourceLocationId,
    string? SourceLocationName,
    bool SourceLocationDeleted,
    string DestinationLocationName,
    DateTime TransferDate,
    IReadOnlyList<McpReturnableUnit> Items,
    IReadOnlyList<McpReturnableUntrackedLine> UntrackedLines);

public sealed record McpReturnLocation(
    int LocationId,
    string Name,
    string? Path);

public sealed record McpSalesOrderReturnable(
    int SalesOrderId,
    IReadOnlyList<McpReturnableTransfer> Transfers,
    bool NeedsReturnLocation,
    IReadOnlyList<McpReturnLocation> ReturnLocations);
