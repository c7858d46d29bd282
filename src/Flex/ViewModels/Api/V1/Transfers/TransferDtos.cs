/*
 * Holds the transfer API shapes. TransferSummaryDto serves list rows, and TransferDetailDto
 * inherits it and adds the lines and waypoint stops. The remaining classes are request bodies for
 * creating, completing, rejecting, picking, editing, scanning, skipping a waypoint and redirecting
 * a line. Destination kinds use TransferRedirectKind and are sent by name.
 */
using System.Text.Json.Serialization;
using Flex.ViewModels.Jobs;

namespace Flex.ViewModels.Api.V1.Transfers;

/// <summary>A transfer in the list; <see cref="TransferDetailDto"/> adds its lines and stops.</summary>
public class TransferSummaryDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Status { get; set; } = "";
    public string? Notes { get; set; }
    public int? JobId { get; set; }
    public string? JobNumber { get; set; }
    public int? SalesOrderId { get; set; }
    public bool IsJobTransfer { get; set; }
    public bool IsSalesOrderTransfer { get; set; }
    public int? SourceLocationId { get; set; }
    public string? SourceLocationName { get; set; }
    public int? DestinationLocationId { get; set; }
    public string? DestinationLocationName { get; set; }
    public bool RequiresApproval { get; set; }
    public string? ApprovalStatus { get; set; }
    public int LineCount { get; set; }
    public DateTime TransferDate { get; set; }
    public string? InitiatedById { get; set; }
    public string? CompletedById { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Inherits every summary field, so the list and detail replies share field names.
/// </summary>
public sealed class TransferDetailDto : TransferSummaryDto
{
    public string? RejectionReason { get; set; }
    public List<TransferLineDto> Lines { get; set; } = new();
    public int? CurrentWaypointId { get; set; }
    public List<TransferWaypointDto> Waypoints { get; set; } = new();
}

public sealed class TransferLineDto
{
    public int Id { get; set; }
    /// <summary>The line's item template.</summary>
    public int? ItemId { get; set; }
    public string? ItemName { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// QuantityPicked and QuantityDelivered are nullable, unlike QuantityReturned, so a reply can
    /// leave them unset instead of reporting 0.
    /// </summary>
    public int? QuantityPicked { get; set; }
    public int? QuantityDelivered { get; set; }
    public int QuantityReturned { get; set; }
    public string Status { get; set; } = "";
    public int? JobItemId { get; set; }
    public int? DestinationLocationId { get; set; }
    public int? DestinationWaypointId { get; set; }
    public string? Notes { get; set; }
}

public sealed class TransferWaypointDto
{
    public int Id { get; set; }
    /// <summary>
    /// The waypoint's position within the transfer's route.
    /// </summary>
    public int Order { get; set; }
    public int LocationId { get; set; }
    public string? LocationName { get; set; }
    public string Status { get; set; } = "";
    public DateTime? EstimatedArrivalTime { get; set; }
    public DateTime? ActualArrivalTime { get; set; }
    public DateTime? DepartureTime { get; set; }
    public string? Notes { get; set; }
}

public sealed class CreateTransferRequest
{
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Nullable, so a body without lines binds to null rather than to an empty list.
    /// </summary>
    public List<CreateTransferLineRequest>? Lines { get; set; }
}

/// <summary>One line: an item template and how many units of it to move.</summary>
public sealed class CreateTransferLineRequest
{
    public int ItemId { get; set; }
    public int Quantity { get; set; }
}

public sealed class CompleteTransferRequest
{
    /// <summary>
    /// Each entry names a line by LineId together with its failure Reason.
    /// </summary>
    public List<FailedTransferLineRequest>? FailedLines { get; set; }
}

public sealed class FailedTransferLineRequest
{
    public int LineId { get; set; }
    /// <summary>
    /// Defaults to an empty string when omitted.
    /// </summary>
    public string Reason { get; set; } = "";
}

public sealed class RejectTransferRequest
{
    public string? Reason { get; set; }
}

public sealed class TransferLinePickRequest
{
    /// <summary>
    /// Nullable, so an omitted quantity can be told apart from 0.
    /// </summary>
    public int? Quantity { get; set; }
}

public sealed class UpdateTransferLineRequest
{
    /// <summary>
    /// A plain int, so an omitted quantity binds to 0.
    /// </summary>
    public int Quantity { get; set; }
}

public sealed class ScanTransferBarcodeRequest
{
    public string Barcode { get; set; } = "";
    public int? LocationId { get; set; }
}

public sealed class SkipTransferWaypointRequest
{
    /// <summary>
    /// Read by enum name; it stays null when omitted.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TransferRedirectKind? DestinationType { get; set; }
    /// <summary>
    /// Pairs with DestinationType to name the new destination.
    /// </summary>
    public int? DestinationId { get; set; }
}

public sealed class RedirectTransferLineRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TransferRedirectKind? DestinationType { get; set; }
    public int? DestinationId { get; set; }
    /// <summary>
    /// Optional; it stays null when omitted.
    /// </summary>
    public string? Reason { get; set; }
}
