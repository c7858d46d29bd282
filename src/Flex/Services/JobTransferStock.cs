using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Statuses in which a stock-out is staged — stock already deducted from the source location but
/// not yet landed at the destination.
/// </summary>
internal static class JobTransferStock
{
    /// <summary>
    /// The array is public and mutable. Changing its contents changes both IsMoving and
    /// MovingQuantityFor.
    /// </summary>
    public static readonly TransferStatus[] MovingTransferStatuses =
    {
        TransferStatus.InTransit,
        TransferStatus.AtWaypoint,
        TransferStatus.InTransitToWaypoint,
        TransferStatus.InTransitToDestination
    };

    /// <summary>
    /// A status that is not in the array, including an open one such as a pending state, counts as
    /// not moving.
    /// </summary>
    public static bool IsMoving(TransferStatus status) => MovingTransferStatuses.Contains(status);

    /// <summary>
    /// True when a transfer is still open: anything but Cancelled, Failed or Completed.
    /// </summary>
    public static bool IsOpen(TransferStatus status) =>
        status is not (TransferStatus.Cancelled or TransferStatus.Failed or TransferStatus.Completed);

    /// <summary>
    /// Units of a job item currently staged in an in-flight transfer. A returned line no longer
    /// holds stock, so those are skipped.
    /// </summary>
    public static int MovingQuantityFor(Job job, int jobItemId) =>
        (job.Transfers ?? Enumerable.Empty<LocationTransferLog>())
        .Where(t => IsMoving(t.Status))
        .SelectMany(t => t.TransferItems ?? Enumerable.Empty<LocationTransferItem>())
        .Where(ti => ti.JobItemId == jobItemId && ti.Status != TransferItemStatus.Returned)
        .Sum(ti => ti.Quantity);
}
