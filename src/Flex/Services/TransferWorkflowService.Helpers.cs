using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    /// <summary>
    /// Statuses a job's items are due for pulling <b>out</b> of its warehouse with.
    /// </summary>
    public static readonly IReadOnlyList<JobStatus> TransferableJobStatuses = new[]
    {
        JobStatus.Estimated,
        JobStatus.Scheduled,
        JobStatus.InProgress,
    };

    /// <summary>
    /// Statuses a standalone transfer can be decided from: awaiting approval
    /// (<see cref="TransferStatus.Pending"/>) or still open (<see cref="TransferStatus.Draft"/>).
    /// </summary>
    private static readonly TransferStatus[] DecidableTransferStatuses =
    {
        TransferStatus.Pending,
        TransferStatus.Draft,
    };

    /// <summary>The gated state of a standalone transfer.</summary>
    private sealed record StandaloneState(TransferStatus Status, bool HasApproval);

    // ---- waypoint + in-transit gating ----------------------------------------

    /// <summary>
    /// Resolves a waypoint of a standalone transfer, allowed only while the transfer is in transit.
    /// Either the waypoint or the failure result is set.
    /// </summary>
    private async Task<(TransferWaypoint? Waypoint, TransferWorkflowResult? Error)> InTransitWaypointGateAsync(
        int transferId, int waypointId, int organizationId, CancellationToken ct)
    {
        (StandaloneState? state, TransferWorkflowResult? error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: false, ct);
        if (error != null)
        {
            return (null, error);
        }

        // The gate returned no error, so state is set here. Any status outside the in-transit set
        // is rejected and named in the message.
        if (!StockTransferLines.InTransitStatuses.Contains(state!.Status))
        {
            return (null, TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                $"Waypoints are worked while the transfer is in transit; this transfer is {state.Status}.", transferId));
        }

        // Matching on the transfer id as well means a waypoint id belonging to another transfer
        // reports WaypointNotFound. The row is read untracked, so edits to it are not saved.
        TransferWaypoint? waypoint = await _db.TransferWaypoints
            .AsNoTracking()
            .FirstOrDefaultAsync(w => w.Id == waypointId && w.LocationTransferLogId == transferId, ct);
        if (waypoint == null)
        {
            return (null, TransferWorkflowResult.Fail(TransferWorkflowOutcome.WaypointNotFound, WaypointNotFoundMessage, transferId));
        }

        return (waypoint, null);
    }

    // ---- step results -> workflow results ------------------------------------

    /// <summary>Maps a line step's outcome onto the workflow result.</summary>
    private static TransferWorkflowResult FromLineStep(StockTransferActionOutcome outcome, string message, int transferId)
        => outcome switch
        {
            StockTransferActionOutcome.NotFound
                => TransferWorkflowResult.Fail(TransferWorkflowOutcome.LineNotFound, LineNotFoundMessage, transferId),
            StockTransferActionOutcome.AccessDenied
                => TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound, TransferNotFoundMessage, null),
            _ => TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, message, transferId),
        };

    /// <summary>Maps a transfer step's result onto the workflow result.</summary>
    private static TransferWorkflowResult FromStep(StockTransferActionResult step, int transferId)
        => step.Outcome switch
        {
            StockTransferActionOutcome.Success
                => TransferWorkflowResult.Ok(transferId, step.Message),
            StockTransferActionOutcome.NotFound or StockTransferActionOutcome.AccessDenied
                => TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound, TransferNotFoundMessage, null),
            _ => TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, step.Message, transferId),
        };

    // ---- decisions -----------------------------------------------------------

    /// <summary>
    /// Cancels a standalone transfer. Only a Draft or Pending transfer can be cancelled; one awaiting
    /// approval must be rejected instead.
    /// </summary>
    private async Task<TransferWorkflowResult> CancelStandaloneAsync(
        int transferId, int organizationId, ApplicationUser actor, CancellationToken ct)
    {
        (StandaloneState? state, TransferWorkflowResult? error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: false, ct);
        if (error != null)
        {
            return error;
        }

        // Check this before the general status rule below. A Pending transfer with an approval
        // would otherwise pass it and be cancelled rather than rejected.
        if (state!.Status == TransferStatus.Pending && state.HasApproval)
        {
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                "This transfer is awaiting approval; reject it instead of cancelling it.", transferId);
        }

        // Only Draft and Pending may be cancelled. Every other status is refused with its name in
        // the message.
        if (state.Status != TransferStatus.Draft && state.Status != TransferStatus.Pending)
        {
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                $"Only a Draft or Pending transfer can be cancelled; this transfer is {state.Status}.", transferId);
        }

        // Any failed step goes through FromStep. NotFound and AccessDenied both come back as
        // TransferNotFound with no transfer id.
        StockTransferActionResult step = await _stockTransfers.UpdateStatusAsync(transferId, organizationId, TransferStatus.Cancelled, actor);
        return step.Succeeded
            ? TransferWorkflowResult.Ok(transferId, "Transfer cancelled.")
            : FromStep(step, transferId);
    }

    /// <summary>
    /// Notifies the managers of a transfer created awaiting approval. A failure is logged, never
    /// surfaced: the transfer itself is already committed.
    /// </summary>
    private async Task NotifyApprovalAfterCommitAsync(LocationTransferLog transfer, ApplicationUser actor)
    {
        try
        {
            await _approvals.NotifyApprovalRequestedAsync(transfer, actor.Id);
        }
        catch (Exception ex)
        {
            // The failure is logged and not rethrown, so the caller still gets a successful
            // create.
            _logger.LogError(ex, "Transfer {TransferId} was created awaiting approval, but notifying the managers failed", transfer.Id);
        }
    }

    /// <summary>
    /// Runs a transfer action; any failure other than cancellation is logged and answered as a
    /// save-failed result.
    /// </summary>
    private async Task<TransferWorkflowResult> GuardedAsync(int transferId, string verb, Func<Task<TransferWorkflowResult>> action)
    {
        try
        {
            return await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a save failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error {Verb} transfer {TransferId}", verb, transferId);
            // The verb is spliced into the message, e.g. "cancelling" gives "An error occurred
            // while cancelling the transfer."
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.SaveFailed,
                "An error occurred while " + verb + " the transfer.", transferId);
        }
    }

    /// <summary>Maps a validation key onto the request's field name.</summary>
    private static string ToFieldName(string key)
        => key switch
        {
            "SourceLocationId" => "sourceLocationId",
            "DestinationLocationId" => "destinationLocationId",
            _ => "lines",
        };

    // ---- job history ---------------------------------------------------------

    /// <summary>
    /// Writes a general note to the job's history. The transfer is already saved, so a failure is
    /// logged and the unsaved history entries are dropped from the context.
    /// </summary>
    private async Task TryWriteHistoryAsync(int jobId, string description, ApplicationUser actor, int transferId)
    {
        try
        {
            // A user with no email is recorded with an empty string.
            _jobWorkflow.AddJobUpdateEntry(jobId, JobUpdateType.GeneralNote, description,
                actor.Email ?? string.Empty, DisplayName(actor), null, null);
            // The caller's token is not passed because the transfer is already saved, so the
            // history write is not abandoned on cancellation.
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfer {TransferId} was saved but its job-history entry for job {JobId} was not.", transferId, jobId);
            // Materialise the tracker entries first so that detaching them does not change the
            // collection being enumerated. Every added JobUpdate is detached, not only this one,
            // so a later save on the same context does not retry the failed note.
            foreach (var entry in _db.ChangeTracker.Entries<JobUpdate>().Where(e => e.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
            }
        }
    }

    private static string WithNote(string text, string? note)
    {
        if (!string.IsNullOrWhiteSpace(note))
        {
            // The note is trimmed and appended in brackets, e.g. text "Moved" with note " late "
            // gives "Moved (late)". A null or whitespace note leaves the text unchanged.
            return text + " (" + note.Trim() + ")";
        }

        return text;
    }

    /// <summary>
    /// Null names concatenate as empty. Trim drops the separating space when either name is
    /// missing, and yields an empty string when both are.
    /// </summary>
    private static string DisplayName(ApplicationUser user)
        => (user.FirstName + " " + user.LastName).Trim();
}
