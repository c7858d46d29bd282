/*
 * Cancels a transfer, and redirects a single line of a standalone transfer to a new destination.
 * CancelAsync reads the transfer's origin flags and routes on them: missing transfers fail,
 * sales-order transfers are refused, standalone transfers go to CancelStandaloneAsync, and job
 * transfers go to the job-transfer service and then to job history. RedirectLineAsync checks
 * transfer state, then line state, then input, then resolves the destination before handing the
 * move to the stock-transfer service.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    public async Task<TransferWorkflowResult> CancelAsync(
        int transferId, int organizationId, ApplicationUser actor, string? auditNote, CancellationToken ct)
    {
        try
        {
            // Resolve the origin before touching anything: a sales-order transfer must
            // not fall through to the standalone branch.
            var transfer = await _db.LocationTransferLogs
                .Where(t => t.Id == transferId && t.OrganizationId == organizationId)
                .Select(t => new { t.IsJobTransfer, t.JobId, t.IsSalesOrderTransfer, t.SalesOrderId })
                .FirstOrDefaultAsync(ct);

            // The lookup filters on organizationId too, so an id from another organization reads
            // as not found.
            if (transfer is null)
                return TransferWorkflowResult.Fail(TransferWorkflowOutcome.TransferNotFound, TransferNotFoundMessage, null);
            if (!transfer.IsJobTransfer)
            {
                // Either the flag or a non-null SalesOrderId is enough to refuse the cancel here.
                if (transfer.IsSalesOrderTransfer || transfer.SalesOrderId is not null)
                    return TransferWorkflowResult.Fail(TransferWorkflowOutcome.NotJobTransfer, NotJobTransferMessage, transferId);

                // Neither a job nor a sales-order transfer: cancel it as a standalone one.
                return await CancelStandaloneAsync(transferId, organizationId, actor, ct);
            }

            // The service's message is passed back on both success and rejection.
            var (ok, message) = await _jobTransfers.CancelJobTransferAsync(transferId, actor.Id);
            if (!ok)
                return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, message, transferId);

            // A job transfer without a JobId is still cancelled but gets no history entry.
            if (transfer.JobId is not null)
                await TryWriteHistoryAsync(transfer.JobId.Value, WithNote("Transfer cancelled", auditNote), actor, transferId);

            return TransferWorkflowResult.Ok(transferId, message);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation rather than as a
            // SaveFailed result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its details, and the caller gets only a generic
            // message.
            _logger.LogError(ex, "Error cancelling job transfer {TransferId}", transferId);
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.SaveFailed,
                "An error occurred while cancelling the transfer.", transferId);
        }
    }

    public async Task<TransferWorkflowResult> RedirectLineAsync(
        int transferId, int lineId, TransferRedirectTarget target, string? reason, int organizationId, ApplicationUser actor, CancellationToken ct)
    {
        // The standalone gate runs FIRST, before any validation, so a stale,
        // approval-blind client reads the state, never the resolution error.
        var (gate, notStarted) = await LoadStandaloneTransferAsync(transferId, organizationId, pendingOnly: false, ct);
        // A transfer that fails the standalone lookup returns that lookup's result unchanged.
        if (notStarted is not null) return notStarted;

        var isPending = gate.Status == TransferStatus.Pending;
        // A Pending transfer that carries an approval is refused until it is approved.
        if (isPending && gate.HasApproval)
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected, AwaitingApprovalMessage, transferId);

        // Pending passes, and so does any status in InTransitStatuses. Anything else is rejected
        // with the status named in the message.
        if (!isPending && !StockTransferLines.InTransitStatuses.Contains(gate.Status))
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                $"Only a Pending or in-transit transfer's lines can be redirected; this transfer is {gate.Status}.",
                transferId);

        // The line must belong to this transfer; otherwise the result is LineNotFound.
        var lineStatus = await _db.LocationTransferItems
            .Where(ti => ti.Id == lineId && ti.LocationTransferLogId == transferId)
            .Select(ti => new { ti.Status })
            .FirstOrDefaultAsync(ct);
        if (lineStatus is null)
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.LineNotFound, LineNotFoundMessage, transferId);
        if (lineStatus.Status is not (TransferItemStatus.Pending or TransferItemStatus.InTransit))
            return TransferWorkflowResult.Fail(TransferWorkflowOutcome.Rejected,
                $"Line {lineId} is {lineStatus.Status}; only a Pending or in-transit line can be redirected.",
                transferId);

        if (target is null)
            return TransferWorkflowResult.Invalid("destinationType", "A destination is required.", transferId);
        // A null reason passes, because null?.Length compared with the limit is false.
        if (reason?.Length > MaxReasonLength)
            return TransferWorkflowResult.Invalid("reason", $"reason must be at most {MaxReasonLength} characters.", transferId);

        var (destinationType, destinationId, failure) = await ResolveDestinationRedirectAsync(organizationId, target, transferId, skipping: null, ct);
        if (failure is not null) return failure;

        // itemId is passed as 0. A blank reason becomes null, and any other reason is trimmed, so
        // "  damaged " is sent as "damaged".
        var result = await _stockTransfers.RedirectLineAsync(
            transferId, lineId, itemId: 0, destinationType, destinationId,
            string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(), organizationId);

        // Failures from the line step are mapped to workflow outcomes by FromLineStep.
        return result.Succeeded
            ? TransferWorkflowResult.Ok(transferId, $"Line {lineId} redirected.")
            : FromLineStep(result.Outcome, result.Message, transferId);
    }
}
