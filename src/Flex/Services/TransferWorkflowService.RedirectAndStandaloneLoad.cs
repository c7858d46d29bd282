/*
 * Resolves where a redirected transfer should go and loads a transfer's standalone state. Both
 * methods report problems by returning a TransferWorkflowResult failure instead of throwing.
 * ResolveDestinationRedirectAsync turns the redirect kind into a string tag plus an id, checking
 * waypoints against this transfer and locations against the organization.
 * LoadStandaloneTransferAsync reads only the status, the job and sales-order links and whether an
 * approval exists. It rejects transfers tied to a job or sales order and, with pendingOnly, those
 * not ready to start.
 */
using System.Linq;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// DB-backed implementation of <see cref="ITransferWorkflowService"/>.
/// </summary>
public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    // ─── Redirect target ────────────────────────────────────────────────────────

    public async Task<(string Kind, int Id, TransferWorkflowResult? Failure)> ResolveDestinationRedirectAsync(
        int organizationId, TransferRedirectTarget target, int transferId, TransferWaypoint? skipping,
        CancellationToken ct)
    {
        switch (target.Kind)
        {
            case TransferRedirectKind.Destination:
                // A plain destination needs no lookup, so the id is 0.
                return ("destination", 0, null);

            case TransferRedirectKind.Waypoint:
            {
                // "is not > 0" rejects both a null id and a zero or negative one.
                if (target.DestinationId is not > 0)
                    return ("", 0, TransferWorkflowResult.Invalid("destinationId",
                        "destinationId (a waypoint id) is required for a waypoint destination.", transferId));

                // Matching on LocationTransferLogId stops a waypoint from another transfer being
                // chosen.
                var w = await _db.TransferWaypoints.AsNoTracking().FirstOrDefaultAsync(
                    x => x.Id == target.DestinationId && x.LocationTransferLogId == transferId, ct);
                // When a waypoint is being skipped, the target must be a different and strictly
                // later pending waypoint. For example, skipping order 2 accepts order 3 but
                // rejects orders 1 and 2.
                if (w is null || w.Status != WaypointStatus.Pending
                    || (skipping is not null && (w.Id == skipping.Id || w.WaypointOrder <= skipping.WaypointOrder)))
                    return ("", 0, TransferWorkflowResult.Invalid("destinationId",
                        skipping is null
                            ? $"Waypoint {target.DestinationId} is not a Pending waypoint of this transfer."
                            : $"Waypoint {target.DestinationId} is not a later Pending waypoint of this transfer.",
                        transferId));
                return ("waypoint", w.Id, null);
            }

            case TransferRedirectKind.Location:
            {
                if (target.DestinationId is not > 0)
                    return ("", 0, TransferWorkflowResult.Invalid("destinationId",
                        "destinationId (a location id) is required for a location destination.", transferId));

                // Only an active location in the caller's organization qualifies.
                var exists = await _db.Locations.AnyAsync(
                    l => l.Id == target.DestinationId && l.OrganizationId == organizationId
                    && l.Status == LocationStatus.Active, ct);
                // DestinationId is known to be positive here, so .Value holds a value.
                return exists
                    ? ("location", target.DestinationId.Value, null)
                    : ("", 0, TransferWorkflowResult.Invalid("destinationId",
                        $"Location {target.DestinationId} does not exist or is not active.", transferId));
            }

            // Any other kind fails on destinationType rather than destinationId.
            default:
                return ("", 0, TransferWorkflowResult.Invalid("destinationType", "Unknown destination type.",
                    transferId));
        }
    }

    // ─── Standalone-transfer lookup ─────────────────────────────────────────────

    private async Task<(StandaloneState? State, TransferWorkflowResult? Failure)> LoadStandaloneTransferAsync(
        int transferId, int organizationId, bool pendingOnly, CancellationToken ct)
    {
        // Filtering on OrganizationId makes a transfer in another organization report
        // TransferNotFound, the same as a missing one.
        var row = await _db.LocationTransferLogs
            .Where(t => t.Id == transferId && t.OrganizationId == organizationId)
            .Select(t => new
            {
                t.Status, t.IsJobTransfer, t.JobId, t.IsSalesOrderTransfer, t.SalesOrderId,
                HasApproval = t.Approval != null
            })
            .FirstOrDefaultAsync(ct);

        if (row is null)
            return (null, TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound,
                TransferNotFoundMessage, null));
        // Either the flag or the foreign key alone marks a job or sales-order transfer.
        if (row.IsJobTransfer || row.JobId is not null || row.IsSalesOrderTransfer || row.SalesOrderId is not null)
            return (null, TransferWorkflowResult.Fail(TransferWorkflowOutcome.NotStandaloneTransfer,
                NotStandaloneTransferMessage, transferId));

        // The state is also returned with the pendingOnly failures, so callers still see the
        // status and approval.
        var state = new StandaloneState(row.Status, row.HasApproval);
        if (pendingOnly)
        {
            // This runs before the general status check, so a Pending transfer with an approval
            // gets the awaiting-approval message.
            if (row.Status == TransferStatus.Pending && row.HasApproval)
                return (state, TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                    AwaitingApprovalMessage, transferId));
            if (row.Status != TransferStatus.Pending)
                return (state, TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                    $"Only a Pending transfer can be picked or started; this transfer is {row.Status}.",
                    transferId));
        }
        return (state, null);
    }
}
