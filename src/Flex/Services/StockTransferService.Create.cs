using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// The steps <see cref="StockTransferService.CreateTransferAsync"/> runs: request checks, item checks
/// against the stock, the write, then the approval notice.
/// </summary>
public sealed partial class StockTransferService : IStockTransferService
{
    /// <summary>Checks the request itself; every failure is added to <paramref name="errors"/>.</summary>
    private bool ValidateCreate(int organizationId, StockTransferCreateRequest request,
        List<KeyValuePair<string, string>> errors, ApplicationUser user)
    {
        var valid = true;
        if (request.SourceLocationId < 0 || request.DestinationLocationId < 0)
        {
            errors.Add(new(string.Empty, "Invalid location IDs"));
            valid = false;
        }
        if (request.SourceLocationId > 0 && request.SourceLocationId == request.DestinationLocationId)
        {
            errors.Add(new(nameof(request.DestinationLocationId), "Source and destination cannot be the same"));
            valid = false;
        }
        if (!request.Items.Any(i => i.ItemId > 0) && !request.SelectedItemIds.Any())
        {
            errors.Add(new(nameof(request.Items), "At least one item must be selected"));
            valid = false;
        }
        return valid;
    }

    private void OnCreateValidationFailed(StockTransferCreateRequest request, List<KeyValuePair<string, string>> errors)
    {
        foreach (var group in errors.GroupBy(e => e.Key))
        {
            _logger.LogWarning("Transfer {Source} -> {Destination} refused - {Key}: {Messages}",
                request.SourceLocationId, request.DestinationLocationId, group.Key, string.Join(", ", group.Select(e => e.Value)));
        }
    }

    /// <summary>
    /// Resolves the items to move (lines first, then the selected ids, with parents/children on
    /// request) and checks them against the locations and other open transfers. Item3 holds the
    /// requested quantity per item.
    /// </summary>
    private async Task<(bool, List<int>, Dictionary<int, int>)> ValidateAgainstRequestAsync(int organizationId,
        StockTransferCreateRequest request, List<KeyValuePair<string, string>> errors, ApplicationUser user)
    {
        var quantities = request.Items.Where(i => i.ItemId > 0)
            .GroupBy(i => i.ItemId).ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));
        foreach (var id in request.SelectedItemIds.Where(id => id > 0))
        {
            quantities.TryAdd(id, 1);
        }

        var itemIds = quantities.Keys.ToList();
        if (request.IncludeParent || request.IncludeChildren)
        {
            var related = await _validation.GetItemsWithRelated(itemIds, request.IncludeParent, request.IncludeChildren);
            foreach (var item in related.Where(i => !quantities.ContainsKey(i.Id)))
            {
                quantities[item.Id] = 1;
            }
            itemIds = quantities.Keys.ToList();
        }

        var owned = await _context.Items.CountAsync(i => itemIds.Contains(i.Id) && i.OrganizationId == organizationId);
        if (owned != itemIds.Count)
        {
            errors.Add(new(nameof(request.Items), "One or more items were not found"));
            return (false, itemIds, quantities);
        }

        var valid = await _validation.ValidateTransfer(request.SourceLocationId, request.DestinationLocationId,
            itemIds, organizationId, (key, message) => errors.Add(new(key, message)));
        return (valid, itemIds, quantities);
    }

    /// <summary>
    /// Writes the transfer with its waypoints and grouped lines, then puts it in Pending and records
    /// an approval request when its value needs one.
    /// </summary>
    private async Task<LocationTransferLog> PersistAndNotifyAsync(int organizationId, StockTransferCreateRequest request,
        (bool, List<int>, Dictionary<int, int>) pickedItems, ApplicationUser user)
    {
        var transfer = await CreateTransferWithWaypointsAsync(request, organizationId, user, pickedItems);
        transfer.Status = TransferStatus.Pending;
        if (await _approvalService.RequiresApproval(transfer))
        {
            await _approvalService.RecordApprovalRequestAsync(transfer, user.Id);
        }
        return transfer;
    }

    /// <summary>
    /// Runs once the transfer is saved: mails the approvers when the transfer awaits approval. A job
    /// transfer whose job is already completed is reported, since its stock is used on arrival.
    /// </summary>
    private async Task<(bool ShortageAlreadyCompleted, bool ApprovalRequested)> DispatchPostCreateNotificationsAsync(
        LocationTransferLog transfer)
    {
        var approvalRequested = await _context.TransferApprovals.AnyAsync(a => a.LocationTransferLogId == transfer.Id);
        if (approvalRequested)
        {
            try
            {
                await _approvalService.NotifyApprovalRequestedAsync(transfer, transfer.InitiatedById);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Transfer {TransferId} awaits approval, but notifying the managers failed", transfer.Id);
            }
        }

        var jobCompleted = transfer.JobId.HasValue
            && await _context.Jobs.AnyAsync(j => j.Id == transfer.JobId && j.Status == JobStatus.Completed);
        return (jobCompleted, approvalRequested);
    }

    /// <summary>
    /// Points the lines of a skipped stop at the target <see cref="SkipTargetRefusalAsync"/> accepted
    /// and notes the skip on each line. Nothing is saved here.
    /// </summary>
    private Task RedirectItemsToDestination(IEnumerable<LocationTransferItem> lines, int destinationId,
        string destinationType, LocationTransferLog transfer, TransferWaypoint skipped)
    {
        foreach (var line in lines)
        {
            line.DestinationWaypointId = destinationType == "waypoint" ? destinationId : null;
            line.DestinationLocationId = destinationType switch
            {
                "location" => destinationId,
                "destination" => transfer.DestinationLocationId,
                _ => null
            };
            var note = $"Redirected from skipped waypoint {skipped.WaypointOrder} to {destinationType} {destinationId}";
            line.Notes = string.IsNullOrEmpty(line.Notes) ? note : $"{line.Notes}\n{note}";
        }
        return Task.CompletedTask;
    }
}
