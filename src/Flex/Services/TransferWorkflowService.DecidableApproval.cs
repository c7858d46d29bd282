/*
 * Decides whether a transfer's approval can be acted on now, returning whether the transfer
 * exists, the pending approval's id when it is decidable, and otherwise a reason.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <inheritdoc />
public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    /// <inheritdoc />
    public async Task<(bool Found, int? PendingApprovalId, string? Reason)> GetDecidableApprovalAsync(int transferId, int organizationId, CancellationToken ct = default)
    {
        // Matching on organization as well as id makes another organization's transfer read as not
        // found.
        var transfer = await _db.LocationTransferLogs
            .Where(t => t.Id == transferId && t.OrganizationId == organizationId)
            .Select(t => new { t.Status })
            .FirstOrDefaultAsync(ct);
        if (transfer is null)
            return (false, null, TransferNotFoundMessage);

        // No ordering is applied, so this takes whichever approval row comes first.
        var approval = await _db.TransferApprovals
            .Where(a => a.LocationTransferLogId == transferId)
            .Select(a => new { a.Id, a.Status })
            .FirstOrDefaultAsync(ct);
        if (approval is null || approval.Status != ApprovalStatus.Pending)
            return (true, null, NoPendingApprovalMessage);

        // Success carries an empty reason, not null.
        return DecidableTransferStatuses.Contains(transfer.Status)
            ? (true, approval.Id, string.Empty)
            : (true, null, $"This transfer is {transfer.Status}; its approval can no longer be decided.");
    }
}
