/*
 * Helpers for the transfers controller that check a multi-item transfer request and then move a
 * newly created transfer on. Validation expands the requested items, checks them against the
 * organization's data and stops at the first failed check, recording the reason in ModelState. The
 * remaining checks are delegated to the validation service, which writes into the same ModelState.
 * Finalization either hands a job-linked transfer to auto-completion or marks it pending and
 * requests approval when needed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// Moves a new transfer on: straight through for an active job, otherwise pending with approval requested when required.
        /// </summary>
        private async Task FinalizeNewTransfer(LocationTransferLog transfer, ApplicationUser user)
        {
            // Only a transfer whose job exists and is in progress skips the pending path; a
            // missing job or any other status falls through.
            if (transfer.JobId.HasValue)
            {
                var job = await _context.Jobs.FindAsync(transfer.JobId.Value);
                if (job != null && job.Status == JobStatus.InProgress)
                {
                    // Returning here means this method neither sets Pending nor calls
                    // SaveChangesAsync for this transfer.
                    await AutoCompleteTransferIfJobAsync(transfer, user);
                    return;
                }
            }

            transfer.Status = TransferStatus.Pending;

            if (await _approvalService.RequiresApproval(transfer))
            {
                await _approvalService.RequestApproval(transfer, user.Id);
            }

            // One save covers both outcomes, whether or not approval was requested.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Validates multi-item transfer request and returns whether it is valid, the item ids and their quantities.
        /// </summary>
        private async Task<(bool, List<int>, Dictionary<int, int>)> ValidateMultiItemTransfer(MultiItemTransferViewModel vm, int orgId)
        {
            // Rows with an ItemId of zero or less count as empty and are dropped, and repeated
            // items collapse to one id.
            var itemIds = vm.Items.Where(i => i.ItemId > 0).Select(i => i.ItemId).Distinct().ToList();

            // Expand to include related parent/child items
            var itemQuantities = vm.Items.Where(i => i.ItemId > 0)
                .GroupBy(i => i.ItemId)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));
            // For example, two rows for item 5 with quantities 2 and 3 give itemQuantities[5] = 5.
            if ((vm.IncludeParent || vm.IncludeChildren) && itemIds.Any())
            {
                var relatedItems = await _validationService.GetItemsWithRelated(itemIds, vm.IncludeParent, vm.IncludeChildren);
                // The filter skips items the user already listed, so they keep their summed
                // quantity instead of being reset.
                foreach (var item in relatedItems.Where(i => !itemIds.Contains(i.Id)))
                {
                    itemIds.Add(item.Id);
                    itemQuantities[item.Id] = 1; // Related items default to quantity 1
                }
            }

            // Items already in transit
            var itemsInTransit = await _context.Items
                .Where(i => itemIds.Contains(i.Id) && i.ActiveTransferId != null)
                .Select(i => i.Name)
                .ToListAsync();
            // This check runs after expansion, so a related item that is in transit also rejects
            // the whole request.
            if (itemsInTransit.Any())
            {
                ModelState.AddModelError("Items", 
                    $"Items already in transit: {string.Join(", ", itemsInTransit)}");
                return (false, itemIds, itemQuantities);
            }

            // Job not found
            if (vm.JobId.HasValue && !await _context.Jobs
                .AnyAsync(j => j.Id == vm.JobId.Value && j.OrganizationId == orgId))
            {
                // A job from another organization gets the same error as a job that does not
                // exist.
                ModelState.AddModelError("JobId", "Job not found");
                return (false, itemIds, itemQuantities);
            }

            // Sales order not found
            if (vm.SalesOrderId.HasValue && !await _context.SalesOrders
                .AnyAsync(so => so.Id == vm.SalesOrderId.Value && so.OrganizationId == orgId))
            {
                ModelState.AddModelError("SalesOrderId", "Sales order not found");
                return (false, itemIds, itemQuantities);
            }

            // Location validation
            var requestedLocationIds = (vm.Waypoints ?? new List<TransferWaypointViewModel>())
                .Where(w => w.LocationId > 0)
                .Select(w => w.LocationId)
                .Concat(vm.Items.Where(i => i.DestinationLocationId > 0).Select(i => i.DestinationLocationId))
                .Distinct()
                .ToList();

            // Ids are distinct, so the count compares cleanly: requesting locations 3 and 7 when
            // only 3 belongs to the organization gives 1 against 2 and fails.
            if (requestedLocationIds.Any())
            {
                var foundCount = await _context.Locations
                    .CountAsync(l => requestedLocationIds.Contains(l.Id) &&
                                     l.OrganizationId == orgId);
                if (foundCount != requestedLocationIds.Count)
                {
                    ModelState.AddModelError("Waypoints", "One or more locations not found");
                    return (false, itemIds, itemQuantities);
                }
            }

            // Run validation using the validation service
            await _validationService.ValidateTransfer(
                vm.SourceLocationId,
                vm.DestinationLocationId,
                itemIds,
                orgId,
                ModelState);

            // The service reports problems only through ModelState, so IsValid decides the result;
            // ids and quantities are returned even when the request is invalid.
            return (ModelState.IsValid, itemIds, itemQuantities);
        }
    }
}
