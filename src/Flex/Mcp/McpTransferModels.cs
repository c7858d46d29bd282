/*
 * Immutable records that carry transfer data: route waypoints, a transfer's details, and an
 * operation result that pairs a transfer id with a message.
 */
using System;
using System.Collections.Generic;

namespace Flex.Mcp;

public sealed record McpTransferWaypoint(
    int Id,
    int Order,
    int LocationId,
    string LocationName,
    string Status,
    DateTime? EstimatedArrivalTime,
    DateTime? ActualArrivalTime,
    DateTime? DepartureTime,
    string? Notes);

/// <summary>
/// The waypoint fields default to null, so callers may leave them out.
/// </summary>
public sealed record McpTransferDetail(
    McpTransferSummary Transfer,
    string? RejectionReason,
    IReadOnlyList<McpTransferLine> Lines,
    int? CurrentWaypointId = null,
    IReadOnlyList<McpTransferWaypoint>? Waypoints = null);

public sealed record McpTransferOperationResult(
    int TransferId,
    string Message);
