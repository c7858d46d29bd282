using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public sealed partial class TransferWorkflowService : ITransferWorkflowService
{
    /// <summary>
    /// Writes a standalone transfer under the caller's stock-claim lock: claims the units
    /// (<see cref="ClaimStandaloneUnitsAsync"/>), groups them per template and source into lines,
    /// holds them for the transfer and records an approval request when the value needs one. The
    /// approval emails are left to the caller, after the commit.
    /// </summary>
    private async Task<CreateStandaloneTransferResult> CreateStandaloneTransferAsync(
        int organizationId, StandaloneTransferRequest request, string actorId, Dictionary<int, string> templates,
        CancellationToken ct)
    {
        var (itemIds, claimError) = await ClaimStandaloneUnitsAsync(
            organizationId, request.SourceLocationId, request.Lines, templates, ct);
        // A claim failure returns Refused under the "Lines" key before any transaction is opened
        // or anything is written.
        if (claimError != null)
        {
            return new CreateStandaloneTransferResult(StandaloneTransferOutcome.Refused, null)
            {
                Errors = new[] { KeyValuePair.Create("Lines", claimError) },
            };
        }

        var units = await _db.Items
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync(ct);
        var templateSyncIds = await _db.ItemTemplates
            .Where(t => templates.Keys.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.SyncId, ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);
        var transfer = new LocationTransferLog
        {
            SourceLocationId = request.SourceLocationId,
            DestinationLocationId = request.DestinationLocationId,
            Notes = request.Notes,
            TransferDate = DateTime.UtcNow,
            Status = TransferStatus.Pending,
            OrganizationId = organizationId,
            InitiatedById = actorId,
        };
        // One line per template and source location. For example, units 11, 12 and 13 of template
        // 5 at location 2 give ItemId 11, Quantity 3 and GroupedItemIds "11,12,13". Every claimed
        // unit must have a TemplateId.
        foreach (var group in units.GroupBy(u => new { u.TemplateId, u.LocationId }))
        {
            var ids = group.Select(u => u.Id).ToList();
            transfer.TransferItems.Add(new LocationTransferItem
            {
                ItemId = ids[0],
                ItemTemplateId = group.Key.TemplateId,
                ItemTemplateSyncId = templateSyncIds.TryGetValue(group.Key.TemplateId!.Value, out var syncId) ? syncId : null,
                Quantity = ids.Count,
                GroupedItemIds = string.Join(",", ids),
                DestinationLocationId = request.DestinationLocationId,
                Status = TransferItemStatus.Pending,
            });
        }

        _db.LocationTransferLogs.Add(transfer);
        // This first save assigns transfer.Id and SyncId, which the units need. Both saves share
        // one transaction, so they commit together or not at all.
        await _db.SaveChangesAsync(ct);
        foreach (var unit in units)
        {
            unit.ActiveTransferId = transfer.Id;
            unit.ActiveTransferSyncId = transfer.SyncId;
        }

        // Checked after the save, once the transfer has an Id.
        var approvalRequested = await _approvals.RequiresApproval(transfer);
        if (approvalRequested)
        {
            await _approvals.RecordApprovalRequestAsync(transfer, actorId);
        }

        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // Emails are deferred whenever approval was requested; the caller sends them after this
        // commit.
        return new CreateStandaloneTransferResult(StandaloneTransferOutcome.Created, transfer)
        {
            ApprovalRequested = approvalRequested,
            ApprovalNotificationDeferred = approvalRequested,
            CommittedOwnTransaction = true,
        };
    }
}
