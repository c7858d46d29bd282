/*
 * Immutable records used by the MCP tools: one batch stock operation that serves either an Adjust
 * or a Move, the batch result pairing a message with its list of changes, and flat location and
 * labor-rate shapes.
 */
using System.ComponentModel;

namespace Flex.Mcp;

/// <summary>
/// The property: target puts each Description on the generated property, not the constructor
/// parameter; fields for the other action stay null.
/// </summary>
public sealed record McpStockBatchOperation(
    [property: Description("'Adjust' (add/remove units at locationId) or 'Move' (from fromLocationId to toLocationId).")] string Action,
    [property: Description("Item id from list_items.")] int ItemId,
    [property: Description("Adjust only: whole units to add (positive) or remove (negative); never zero.")] int? Delta = null,
    [property: Description("Adjust only: stock location id; omit for 'No Location'.")] int? LocationId = null,
    [property: Description("Move only: source location id (required for a move).")] int? FromLocationId = null,
    [property: Description("Move only: destination location id; omit for 'No Location'.")] int? ToLocationId = null,
    [property: Description("Move only: whole units to move.")] int? Quantity = null,
    [property: Description("Optional reason recorded in each affected unit's change history.")] string Reason = null);

public sealed record McpStockBatchResult(string Message, IReadOnlyList<McpStockChange> Results);

public sealed record McpLocation(
    int Id, string Name, string Address, int? ParentLocationId, string LocationType,
    bool IsJobSite, bool IsTransportVehicle, bool IsSystemLocation, string Status, int? JobId);

/// <summary>
/// MemberRate defaults to null, so callers may omit it.
/// </summary>
public sealed record McpLaborRate(int Id, string Name, string Description, decimal HourlyRate, string RateType, bool IsActive, DateTime CreatedAt, DateTime? UpdatedAt, decimal? MemberRate = null);
