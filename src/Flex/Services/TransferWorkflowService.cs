using System.Linq.Expressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// The single orchestration point for the mobile app's standalone-transfer workflow — each method
/// here is the C#-callable equivalent of one transfer route on <c>JobsController</c>.
/// </summary>
/// <remarks>
/// This is deliberately NOT a route-for-route rewrite (that would re-key every line/waypoint
/// operation, which is out of scope). It is a thin facade: each method owns the HTTP-facing
/// concerns the MVC actions already owned — transfer lookup with a 404, typed-value validation,
/// the "only a Draft/Pending/Rejected…" status preconditions — and then DELEGATES the actual
/// workflow step to the service the MVC action also delegates to. Keeping one implementation
/// behind both surfaces is what keeps their behaviour identical.
///
/// Stateful like <see cref="JobWorkflowService"/>: transient per request, and callers must not
/// run two operations on the same instance concurrently — each multi-step method runs in its
/// own short-lived instance.
/// </remarks>
public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    public const string JobNotFoundMessage = "Job not found";

    public const string TransferNotFoundMessage = "Transfer not found";

    /// <summary>
    /// Used by CancelAsync for any transfer whose type is not job_to_job.
    /// </summary>
    public const string NotJobTransferMessage =
        "Sales-order transfers are cancelled in the app, from the sales order.";

    /// <summary>
    /// Job-site and sales-order transfers are picked, started and completed from their job or
    /// sales order, so the job-only endpoints refuse them.
    /// </summary>
    public const string NotStandaloneTransferMessage =
        "This is a job-site or sales-order transfer; it is picked, started and completed from its job or sales order, not here.";

    public const string AwaitingApprovalMessage =
        "This transfer is awaiting approval. Approve or reject it first.";

    /// <summary>Per-line cap — <c>JobsController.CreateTransfer</c>'s <c>maxQuantityPerLine</c>.</summary>
    public const int MaxLineQuantity = 1000;

    /// <summary>Per-transfer line cap — <c>JobsController.CreateTransfer</c>'s <c>maxLines</c>.</summary>
    public const int MaxLines = 100;

    public const string NoPendingApprovalMessage = "This transfer has no pending approval.";

    public const string ReasonRequiredMessage = "A reason is required to reject a transfer.";

    public const string CounterSalesModeMessage =
        "This organization is in counter-sales mode, which does not use job transfers: stock is taken when items are added to the job.";

    private readonly ApplicationDbContext _db;
    private readonly IJobTransferService _jobTransfers;
    private readonly ITransferApprovalService _approvals;
    private readonly IJobWorkflowService _jobWorkflow;
    private readonly IStockTransferService _stockTransfers;
    private readonly ILogger<TransferWorkflowService> _logger;

    public const string LineNotFoundMessage = "The transfer has no line with that id.";

    public const string WaypointNotFoundMessage = "The transfer has no waypoint with that id.";

    public const int MaxReasonLength = 500;

    public TransferWorkflowService(
        ApplicationDbContext db,
        IJobTransferService jobTransfers,
        ITransferApprovalService approvals,
        IJobWorkflowService jobWorkflow,
        IStockTransferService stockTransfers,
        ILogger<TransferWorkflowService> logger)
    {
        _db = db;
        _jobTransfers = jobTransfers;
        _approvals = approvals;
        _jobWorkflow = jobWorkflow;
        _stockTransfers = stockTransfers;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<TransferWorkflowResult> ApproveAsync(
        int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default)
    {
        try
        {
            // Exists false means no transfer in this organisation. Exists with a null id means the
            // transfer has no pending approval, and the accompanying reason becomes the message.
            var (exists, approvalId, reason) = await GetDecidableApprovalAsync(transferId, organizationId, ct);
            if (!exists)
            {
                return TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound, TransferNotFoundMessage);
            }

            if (approvalId == null)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.NoPendingApproval, reason, transferId);
            }

            // A conflict stops the approval before ApproveTransfer runs, and the conflict text is
            // returned to the caller as it stands.
            var conflict = await _approvals.ApprovalConflictAsync(approvalId.Value);
            if (conflict != null)
            {
                return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, conflict, transferId);
            }

            // False is reported as SaveFailed rather than an exception, since a concurrent approve
            // or reject of the same approval lands here.
            var success = await _approvals.ApproveTransfer(approvalId.Value, actor.Id);
            if (!success)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.SaveFailed,
                    "Unable to approve transfer. It may have already been processed.",
                    transferId);
            }

            return TransferWorkflowResult.Ok(transferId, "Transfer approved.");
        }
        catch (OperationCanceledException)
        {
            // Client/request cancellation is not a server fault; let it propagate so no 500 is logged.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the transfer id and answered with a generic
            // message, so exception text never reaches the app.
            _logger.LogError(ex, "Error approving transfer {TransferId}", transferId);
            return TransferWorkflowResult.Fail(
                TransferWorkflowOutcome.SaveFailed, "An error occurred while approving the transfer.", transferId);
        }
    }

    /// <inheritdoc/>
    public async Task<TransferWorkflowResult> RejectAsync(
        int transferId, int organizationId, ApplicationUser actor, string reason, CancellationToken ct = default)
    {
        try
        {
            var (exists, approvalId, pendingReason) = await GetDecidableApprovalAsync(transferId, organizationId, ct);
            if (!exists)
            {
                return TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound, TransferNotFoundMessage);
            }

            // The reason is checked after existence but before the pending-approval check. A
            // missing transfer answers not found even with a blank reason, and a blank reason
            // answers ValidationFailed even when nothing is pending.
            if (string.IsNullOrWhiteSpace(reason))
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.ValidationFailed, ReasonRequiredMessage, transferId);
            }

            if (approvalId == null)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.NoPendingApproval, pendingReason, transferId);
            }

            // The reason is stored trimmed, so "  wrong site " is saved as "wrong site".
            var success = await _approvals.RejectTransfer(approvalId.Value, actor.Id, reason.Trim());
            if (!success)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.SaveFailed,
                    "Unable to reject transfer. It may have already been processed.",
                    transferId);
            }

            return TransferWorkflowResult.Ok(transferId, "Transfer rejected.");
        }
        catch (OperationCanceledException)
        {
            // Client/request cancellation is not a server fault; let it propagate so no 500 is logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error rejecting transfer {TransferId}", transferId);
            return TransferWorkflowResult.Fail(
                TransferWorkflowOutcome.SaveFailed, "An error occurred while rejecting the transfer.", transferId);
        }
    }

    private async Task<TransferWorkflowResult> PendingLineGateAsync(
        int transferId, int lineId, int organizationId, CancellationToken ct)
    {
        // Line edits use the approved gate, so a transfer awaiting approval cannot have its lines
        // changed.
        var (_, error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: true, ct);
        if (error != null)
        {
            return error;
        }

        // The line is matched by transfer id alone; the organisation check comes from the gate
        // above, which already scoped the transfer.
        var belongs = await _db.LocationTransferItems.AnyAsync(
            ti => ti.Id == lineId && ti.LocationTransferLogId == transferId, ct);
        // Null means the transfer passed the gate and the line belongs to it; callers test for
        // null before continuing.
        return belongs
            ? null!
            : TransferWorkflowResult.Fail(TransferWorkflowOutcome.LineNotFound, LineNotFoundMessage, transferId);
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors <c>JobsController.MarkAllPicked</c>; the Completed/Cancelled gate lives inside the
    /// service (<see cref="IStockTransferService.PickAllAsync"/>).
    /// </remarks>
    public Task<TransferWorkflowResult> PickAllAsync(
        int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default) =>
        GuardedAsync(transferId, "picking", async () =>
        {
            var (_, error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: true, ct);
            if (error != null) { return error; }

            var result = await _stockTransfers.PickAllAsync(transferId, organizationId, actor);
            // Zero updated lines still succeeds, with a message saying every line was already
            // picked.
            return result.Succeeded
                ? TransferWorkflowResult.Ok(
                    transferId,
                    result.ItemsUpdated == 0
                        ? "Every line was already fully picked."
                        : $"Picked {result.ItemsUpdated} line(s), {result.TotalQuantityPicked} unit(s). The transfer can be started.")
                : TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, result.Message, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors <c>JobsController.ExecuteMarkInTransit</c>: picking coverage is enforced
    /// <em>inside</em> <see cref="IStockTransferService.MarkInTransitAsync"/>.
    /// </remarks>
    public Task<TransferWorkflowResult> StartAsync(
        int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default) =>
        GuardedAsync(transferId, "starting", async () =>
        {
            var (_, error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: true, ct);
            if (error != null) { return error; }

            var result = await _stockTransfers.MarkInTransitAsync(transferId, organizationId, actor);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, "Transfer is in transit.")
                : FromStep(result, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors <c>JobsController.FailTransfer</c>: an in-transit transfer becomes Failed, and the
    /// stock STAYS where it is — nothing is restored.
    /// </remarks>
    public Task<TransferWorkflowResult> FailAsync(
        int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default) =>
        GuardedAsync(transferId, "failing", async () =>
        {
            // Failing does not require approval; the in-transit status check below is the
            // precondition.
            var (state, error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: false, ct);
            if (error != null) { return error; }

            // State is non-null whenever the gate returned no error.
            if (!StockTransferLines.InTransitStatuses.Contains(state!.Status))
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected,
                    $"Only an in-transit transfer can be marked failed; this transfer is {state.Status}.", transferId);
            }

            var result = await _stockTransfers.UpdateStatusAsync(transferId, organizationId, TransferStatus.Failed, actor);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, "Transfer marked as failed. Its stock stays where it is.")
                : FromStep(result, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors <c>JobsController.SubmitTransfer</c>: Draft → Pending, or to the approval hold when
    /// <see cref="ITransferApprovalService.RequiresApproval"/> says the transfer needs sign-off.
    /// A transfer that is not a Draft answers Rejected.
    /// </remarks>
    public Task<TransferWorkflowResult> SubmitAsync(
        int transferId, int organizationId, ApplicationUser actor, CancellationToken ct = default) =>
        GuardedAsync(transferId, "submitting", async () =>
        {
            // Submitting does not require approval, since submitting is what may request it.
            var (state, error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: false, ct);
            if (error != null) { return error; }

            if (state!.Status != TransferStatus.Draft)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected,
                    $"Only a Draft transfer can be submitted; this transfer is {state.Status}.", transferId);
            }

            // An approval request is recorded only when none exists yet and the transfer needs
            // one; otherwise the transfer is submitted straight through.
            var transfer = await _db.LocationTransferLogs.FirstAsync(
                t => t.Id == transferId && t.OrganizationId == organizationId, ct);
            // A transfer that already has an approval never calls RequiresApproval and is
            // submitted straight through.
            if (!state.HasApproval && await _approvals.RequiresApproval(transfer))
            {
                // On this path the status is not set to Pending here; the transfer waits on the
                // approval request instead.
                await _approvals.RecordApprovalRequestAsync(transfer, actor.Id);
                await NotifyApprovalAfterCommitAsync(transfer, actor);
                return TransferWorkflowResult.Ok(
                    transferId, "Transfer submitted. Its value reached the approval threshold, so it is awaiting approval.");
            }

            var result = await _stockTransfers.UpdateStatusAsync(transferId, organizationId, TransferStatus.Pending, actor);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, "Transfer submitted. Pick its lines, then start it.")
                : FromStep(result, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors <c>ExecutePickLine</c>'s service steps. A non-positive <c>quantity</c> is
    /// answered as Invalid; an over-pick / satisfied line is the service's refusal.
    /// </remarks>
    public Task<TransferWorkflowResult> PickLineAsync(
        int transferId, int lineId, int? quantity, int organizationId, ApplicationUser actor,
        CancellationToken ct = default) =>
        GuardedAsync(transferId, "picking", async () =>
        {
            var lineError = await PendingLineGateAsync(transferId, lineId, organizationId, ct);
            if (lineError != null) { return lineError; }

            // Null (omitted) picks the rest of the line; an explicit value must be at least 1.
            if (quantity is < 1)
            {
                return TransferWorkflowResult.Invalid(
                    "quantity", "quantity must be at least 1 (omit it to pick the rest of the line).", transferId);
            }

            var result = await _stockTransfers.PickLineAsync(
                transferId, lineId, 0, 0, quantity, organizationId, actor);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, $"Line {lineId}: {result.QuantityPicked} of {result.QuantityNeeded} picked.")
                : FromLineStep(result.Outcome, result.Message, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors the job-page <c>UnpickTransferLine</c> exact-quantity branch: insufficient picked
    /// stock is refused and nothing moves. <c>quantity</c> omitted unpicks the line's entire
    /// remaining picked stock.
    /// </remarks>
    public Task<TransferWorkflowResult> UnpickLineAsync(
        int transferId, int lineId, int? quantity, int organizationId, ApplicationUser actor,
        CancellationToken ct = default) =>
        GuardedAsync(transferId, "unpicking", async () =>
        {
            var lineError = await PendingLineGateAsync(transferId, lineId, organizationId, ct);
            if (lineError != null) { return lineError; }

            // Null (omitted) clears the line's remaining picks; an explicit value must be at least 1.
            if (quantity != null && quantity < 1)
            {
                return TransferWorkflowResult.Invalid(
                    "quantity", "quantity must be at least 1 (omit it to clear the line's picks).", transferId);
            }

            var result = await _stockTransfers.UnpickLineAsync(
                transferId, lineId, 0, 0, quantity, organizationId, actor);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, $"Line {lineId}: {result.QuantityPicked} of {result.QuantityNeeded} picked.")
                : FromLineStep(result.Outcome, result.Message, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Sets the line quantity through <see cref="IStockTransferService.ReduceLineQuantityAsync"/>.
    /// </remarks>
    public Task<TransferWorkflowResult> SetLineQuantityAsync(
        int transferId, int lineId, int quantity, int organizationId, ApplicationUser actor,
        CancellationToken ct = default) =>
        GuardedAsync(transferId, "changing", async () =>
        {
            var lineError = await PendingLineGateAsync(transferId, lineId, organizationId, ct);
            if (lineError != null) { return lineError; }

            // Zero is refused, so a line can never be set to nothing here; the message points to
            // cancelling instead.
            if (quantity < 1)
            {
                return TransferWorkflowResult.Invalid(
                    "quantity", "quantity must be at least 1; cancel the transfer to drop everything.", transferId);
            }

            var result = await _stockTransfers.ReduceLineQuantityAsync(transferId, lineId, quantity, organizationId);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, result.Message)
                : FromLineStep(result.Outcome, result.Message, transferId);
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Mirrors <c>JobsController.ScanBarcode</c>. A barcode that matches nothing is Invalid; one
    /// that matches but picks nothing is Rejected.
    /// </remarks>
    public Task<TransferWorkflowResult> ScanAsync(
        int transferId, string barcode, int? locationId, int organizationId, ApplicationUser actor,
        CancellationToken ct = default) =>
        GuardedAsync(transferId, "scanning into", async () =>
        {
            var (_, error) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: true, ct);
            if (error != null) { return error; }

            if (string.IsNullOrWhiteSpace(barcode))
            {
                return TransferWorkflowResult.Invalid("barcode", "A barcode is required.", transferId);
            }

            // The trimmed barcode is both searched and echoed in the not-found message.
            var result = await _stockTransfers.ScanBarcodeAsync(
                transferId, barcode.Trim(), locationId, organizationId, actor);

            // Only NotFound counts as a bad barcode; every other non-success outcome means a
            // matched item that picked nothing.
            return result.Outcome switch
            {
                StockTransferActionOutcome.Success =>
                    TransferWorkflowResult.Ok(
                        transferId,
                        $"Scanned {result.ItemName}: line {result.TransferItemId} has {result.QuantityPicked} of {result.QuantityNeeded} picked."),
                StockTransferActionOutcome.NotFound =>
                    TransferWorkflowResult.Invalid(
                        "barcode", $"No item or item template has the barcode '{barcode.Trim()}'.", transferId),
                _ => TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected,
                    locationId is int scanLocation
                        ? $"'{result.ItemName}' is not on this transfer at location {scanLocation}, or its line is already fully picked."
                        : $"'{result.ItemName}' is not on this transfer, or its line is already fully picked.", transferId),
            };
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Arrive and depart move the waypoint's status; deliver records every item at an arrived
    /// stop.
    /// </remarks>
    public Task<TransferWorkflowResult> AdvanceWaypointAsync(
        int transferId, int waypointId, TransferWaypointStep step, int organizationId, ApplicationUser actor,
        CancellationToken ct = default) =>
        GuardedAsync(transferId, "updating", async () =>
        {
            var (waypoint, error) = await InTransitWaypointGateAsync(transferId, waypointId, organizationId, ct);
            if (error != null) { return error; }

            WaypointStatus newStatus;
            switch (step)
            {
                case TransferWaypointStep.Arrive:
                case TransferWaypointStep.Depart:
                    newStatus = step == TransferWaypointStep.Arrive ? WaypointStatus.Arrived : WaypointStatus.Departed;
                    // The transition is checked first so the refusal can name the required status.
                    // Arrive needs Pending and Depart needs Arrived, and Depart moves the waypoint
                    // to Departed.
                    if (!StockTransferService.ValidateWaypointStatusTransition(waypoint!.Status, newStatus))
                    {
                        return TransferWorkflowResult.Fail(
                            TransferWorkflowOutcome.Rejected,
                            step == TransferWaypointStep.Arrive
                                ? $"Only a Pending waypoint can be arrived at; this waypoint is {waypoint.Status}."
                                : $"Only an Arrived waypoint can be departed from; this waypoint is {waypoint.Status}.", transferId);
                    }

                    var result = await _stockTransfers.UpdateWaypointStatusAsync(transferId, waypointId, newStatus, organizationId, actor);
                    // A NotFound from the service answers as a missing transfer, without the
                    // transfer id.
                    return result.Outcome == StockTransferActionOutcome.Success
                        ? TransferWorkflowResult.Ok(transferId, result.Message)
                        : result.Outcome == StockTransferActionOutcome.NotFound
                            ? TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound, TransferNotFoundMessage)
                            : TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, result.Message, transferId);

                case TransferWaypointStep.Deliver:
                    // Delivery leaves the waypoint's status unchanged and needs it to be Arrived
                    // first.
                    if (waypoint!.Status != WaypointStatus.Arrived)
                    {
                        return TransferWorkflowResult.Fail(
                            TransferWorkflowOutcome.Rejected,
                            $"Deliveries are recorded at an Arrived waypoint; this waypoint is {waypoint.Status}. Arrive first.", transferId);
                    }

                    var delivered = await _stockTransfers.DeliverAllItemsAtStopAsync(transferId, waypointId, organizationId);
                    return delivered.Succeeded
                        ? TransferWorkflowResult.Ok(transferId, "Delivery recorded for every line at this waypoint.")
                        : FromStep(delivered, transferId);

                default:
                    return TransferWorkflowResult.Invalid("step", "Unknown waypoint step.", transferId);
            }
        });

    /// <inheritdoc/>
    /// <remarks>
    /// Drops a <em>pending</em> waypoint. The lines still assigned to it are re-routed to the
    /// redirect target; a skip with lines still bound and no <c>redirectTo</c> is Invalid
    /// (`destinationType`).
    /// </remarks>
    public Task<TransferWorkflowResult> SkipWaypointAsync(
        int transferId, int waypointId, TransferRedirectTarget? redirectTo, int organizationId, ApplicationUser actor,
        CancellationToken ct = default) =>
        GuardedAsync(transferId, "skipping a waypoint of", async () =>
        {
            var (waypoint, error) = await InTransitWaypointGateAsync(transferId, waypointId, organizationId, ct);
            if (error != null) { return error; }

            // Arrived waypoints are departed, not skipped, so only Pending ones get this far.
            if (waypoint!.Status != WaypointStatus.Pending)
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected,
                    $"Only a Pending waypoint can be skipped; this waypoint is {waypoint.Status}. Depart an Arrived waypoint instead.", transferId);
            }

            // The count covers every line bound to this waypoint; any count above zero requires a
            // redirect target.
            var itemsBound = await _db.LocationTransferItems.CountAsync(
                ti => ti.LocationTransferLogId == transferId && ti.DestinationWaypointId == waypointId, ct);

            // With no bound lines, the skip sends no destination at all.
            var requests = new StockTransferSkipRequest { AllToSame = false };
            if (itemsBound > 0)
            {
                if (redirectTo == null)
                {
                    return TransferWorkflowResult.Invalid(
                        "destinationType",
                        $"{itemsBound} line(s) are still to be dropped off at this waypoint; give a destination to redirect them to.", transferId);
                }

                var (redirectType, redirectId, targetError) = await ResolveDestinationRedirectAsync(
                    organizationId, redirectTo, transferId, waypoint, ct);
                if (targetError != null) { return targetError; }

                // Every bound line goes to the one resolved target.
                requests = new StockTransferSkipRequest
                {
                    AllToSame = true,
                    SingleDestinationId = redirectId,
                    SingleDestinationType = redirectType,
                };
            }

            var result = await _stockTransfers.SkipWaypointAsync(transferId, waypointId, requests, organizationId, actor);
            return result.Succeeded
                ? TransferWorkflowResult.Ok(transferId, result.Message)
                : FromStep(result, transferId);
        });

}
