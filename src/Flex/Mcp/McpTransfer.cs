/*
 * Two immutable records hold a transfer's summary fields and one of its lines, compared by value
 * as records are.
 */
using System;

namespace Flex.Mcp;

/// <summary>
/// LineCount is a plain stored number and is not computed from any line records.
/// </summary>
public sealed record McpTransferSummary(
    int Id,
    string Status,
    string? Notes,
    int? JobId,
    string? JobNumber,
    int? SalesOrderId,
    bool IsJobTransfer,
    bool IsSalesOrderTransfer,
    int? SourceLocationId,
    string? SourceLocationName,
    int? DestinationLocationId,
    string? DestinationLocationName,
    bool RequiresApproval,
    string? ApprovalStatus,
    int LineCount,
    DateTime TransferDate,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

/// <summary>
/// The two trailing destination ids default to null, so callers can leave them out.
/// </summary>
public sealed record McpTransferLine(
    int Id,
    int? ItemId,
    string? ItemName,
    int Quantity,
    int? QuantityPicked,
    int? QuantityDelivered,
    string? Status,
    int? JobItemId,
    string? Notes,
    int? DestinationLocationId = null,
    int? DestinationWaypointId = null);
