/*
 * Completes an in-transit transfer, first marking any named lines as failed. All input is checked
 * against a snapshot of the transfer's line statuses before anything is written. Each chosen line
 * is then marked failed through the stock-transfer service. Only after all of those succeed is the
 * transfer set to Completed. The first unsuccessful step's result is returned through FromStep,
 * which ends the call without completing the transfer.
 */
using Flex.Models;
using Flex.ViewModels.Jobs;

using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public sealed partial class TransferWorkflowService : ITransferWorkflowService
    {
        public async Task<TransferWorkflowResult> CompleteAsync(
            int transferId,
            int organizationId,
            ApplicationUser? actor,
            IReadOnlyList<TransferFailedLine>? failedLines,
            CancellationToken ct)
        {
            var (state, failure) = await LoadStandaloneTransferAsync(transferId, organizationId, false, ct);
            if (failure is not null) return failure;

            if (!StockTransferLines.InTransitStatuses.Contains(state.Status))
            {
                return TransferWorkflowResult.Fail(
                    TransferWorkflowOutcome.Rejected,
                    $"Only an in-transit transfer can be completed; this transfer is {state.Status}. Start it first.",
                    transferId);
            }

            // A null list is treated as empty, so the transfer completes with no lines failed.
            failedLines ??= Array.Empty<TransferFailedLine>();

            // Every named line must belong to this transfer, carry a reason, and
            // still be in transit. Anything already Failed is skipped, not
            // marked twice — offering it again is noise, not a fault.
            var lines = await _db.LocationTransferItems
                .Where(ti => ti.LocationTransferLogId == transferId)
                .Select(ti => new { ti.Id, ti.Status })
                .ToDictionaryAsync(ti => ti.Id, ti => ti.Status, ct);

            var toFail = new List<TransferFailedLine>();
            // Validation stops at the first bad entry and reports its index in the field path,
            // such as failedLines[2].lineId, before any line is written.
            for (var i = 0; i < failedLines.Count; i++)
            {
                var line = failedLines[i];
                if (line is null || !lines.TryGetValue(line.LineId, out var status))
                {
                    return TransferWorkflowResult.Invalid(
                        $"failedLines[{i}].lineId",
                        $"Line {line?.LineId} is not on this transfer.",
                        transferId);
                }

                if (string.IsNullOrWhiteSpace(line.Reason))
                {
                    return TransferWorkflowResult.Invalid(
                        $"failedLines[{i}].reason",
                        "A reason is required for each failed line.",
                        transferId);
                }

                // This skip comes after the reason check, so an already Failed line that is
                // offered again still needs a reason.
                if (status == TransferItemStatus.Failed) continue;

                // A repeated line id keeps its first entry; later copies are dropped without
                // checking their status.
                if (toFail.Any(f => f.LineId == line.LineId))
                    continue;

                if (status != TransferItemStatus.InTransit)
                {
                    return TransferWorkflowResult.Fail(
                        TransferWorkflowOutcome.Rejected,
                        $"Line {line.LineId} is {status}; only an in-transit line can be marked failed.",
                        transferId);
                }

                toFail.Add(line);
            }

            foreach (var line in toFail)
            {
                var result = await _stockTransfers.MarkLineFailedAsync(
                    line.LineId, organizationId, line.Reason!.Trim(), actor);
                if (!result.Succeeded) return FromStep(result, transferId);
            }

            var complete = await _stockTransfers.UpdateStatusAsync(
                transferId, organizationId, TransferStatus.Completed, actor);
            if (!complete.Succeeded) return FromStep(complete, transferId);

            // This count comes from the snapshot taken before marking, and toFail holds only lines
            // that were in transit, so nothing is counted twice: 1 already failed plus 2 marked
            // now gives 3.
            var alreadyFailed = lines.Count(l => l.Value == TransferItemStatus.Failed);
            var failedNow = alreadyFailed + toFail.Count;

            return TransferWorkflowResult.Ok(
                transferId,
                failedNow == 0
                    ? "Transfer completed."
                    : $"Transfer completed. {failedNow} failed line(s) stayed where they were.");
        }
    }
}
