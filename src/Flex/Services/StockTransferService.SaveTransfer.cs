/*
 * Saves a transfer request and validates the data for creating one, with both methods reading the
 * handler's shared state (`service`, `vm`, `user`, `organizationId` and the `errors` list filled
 * through `AddError`). `ValidateCreateAsync` gathers the requested item ids with summed quantities
 * and optionally adds related items. It then stops at the first failed check (items in transit,
 * job, sales order, locations) before handing off to the shared transfer validation.
 * `SaveTransfer` either returns `ReprovisionAsync`'s result for a completed job or marks the
 * transfer Pending, handles approval and saves.
 */
using Flex.Interfaces;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public sealed partial class StockTransferService : IStockTransferService
    {
        private sealed partial class TransferRequestHandler
        {
            /// <summary>
            /// The first tuple element comes only from `ReprovisionAsync`; the normal save path
            /// returns false for it and reports approval in the second element.
            /// </summary>
            public async Task<(bool saved, bool requiresApproval)> SaveTransfer(
                LocationTransferLog transfer
            )
            {
                // If the job id is set but `FindAsync` finds no job, `job?.Status` is null and the
                // normal save path runs.
                if (transfer.JobId is int jobId)
                {
                    var job = await service._context.Jobs.FindAsync(jobId);
                    if (job?.Status == JobStatus.Completed)
                        return (await ReprovisionAsync(transfer), false);
                }

                transfer.Status = TransferStatus.Pending;
                bool requiresApproval = false;

                if (await service._approvalService.RequiresApproval(transfer))
                {
                    // Inside an open transaction only the request is recorded and
                    // `approvalNotificationDeferred` is set for code that reads it later; without
                    // one, the full `RequestApproval` call runs.
                    if (service._context.Database.CurrentTransaction != null)
                    {
                        await service._approvalService.RecordApprovalRequestAsync(
                            transfer,
                            user.Id
                        );
                        approvalNotificationDeferred = true;
                    }
                    else
                    {
                        await service._approvalService.RequestApproval(
                            transfer,
                            user.Id
                        );
                    }

                    requiresApproval = true;
                }

                // This runs after the approval calls, so the Pending status and any changes they
                // made on the same context are saved together.
                await service._context.SaveChangesAsync();
                return (false, requiresApproval);
            }

            /// <summary>
            /// The ids and quantities are returned even on failure. `ok` is true only when the
            /// shared `errors` list is empty, so errors added before this call also make it false.
            /// </summary>
            public async Task<(
                bool ok,
                List<int> itemIds,
                Dictionary<int, int> quantities
            )> ValidateCreateAsync()
            {
                var orgId = organizationId;

                // Example: items (5,2), (5,3), (7,1), (0,4) give ids [5,7] and quantities {5:5,
                // 7:1}; id 0 is dropped from both.
                var itemIds = vm.Items
                    .Where(i => i.ItemId > 0)
                    .Select(i => i.ItemId)
                    .Distinct()
                    .ToList();
                var quantities = vm.Items
                    .Where(i => i.ItemId > 0)
                    .GroupBy(i => i.ItemId)
                    .ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));

                if ((vm.IncludeParent || vm.IncludeChildren) && itemIds.Any())
                {
                    var related = await service._validation.GetItemsWithRelated(
                        itemIds,
                        vm.IncludeParent,
                        vm.IncludeChildren
                    );
                    // Related items not already requested are added with quantity 1; requested ids
                    // keep their summed quantity.
                    foreach (var r in related.Where(r => !itemIds.Contains(r.Id)))
                    {
                        itemIds.Add(r.Id);
                        quantities[r.Id] = 1;
                    }
                }

                // One item with an active transfer rejects the whole request, and all such names
                // go into a single error.
                var inTransitItems = await service._context.Items
                    .Where(
                        i =>
                            itemIds.Contains(i.Id)
                            && i.ActiveTransferId != null
                    )
                    .Select(i => i.Name)
                    .ToListAsync();
                if (inTransitItems.Any())
                {
                    AddError(
                        "Items",
                        $"Items already in transit: {string.Join(", ", inTransitItems)}"
                    );
                    return (false, itemIds, quantities);
                }
                // The job must belong to the organization, so a job from another organization is
                // reported as not found.
                if (
                    vm.JobId is int job
                    && !await service._context.Jobs.AnyAsync(
                        j =>
                            j.Id == job
                            && j.OrganizationId == orgId
                    )
                )
                {
                    AddError("JobId", "Job not found");
                    return (false, itemIds, quantities);
                }
                if (
                    vm.SalesOrderId is int salesOrder
                    && !await service._context.SalesOrders.AnyAsync(
                        so =>
                            so.Id == salesOrder
                            && so.OrganizationId == orgId
                    )
                )
                {
                    AddError("SalesOrderId", "Sales order not found");
                    return (false, itemIds, quantities);
                }

                // Distinct ids make the count comparison valid. For example, waypoints [3,4] and
                // item destination [4] give [3,4]; if only 3 exists in the organization, the count
                // is 1, not 2, and validation fails.
                var requestedLocationIds = vm.Waypoints
                    .Where(w => w.LocationId > 0)
                    .Select(w => w.LocationId)
                    .Concat(
                        vm.Items
                            .Where(i => i.DestinationLocationId > 0)
                            .Select(i => i.DestinationLocationId)
                    )
                    .Distinct()
                    .ToList();
                if (requestedLocationIds.Any())
                {
                    var foundLocations = await service._context.Locations.CountAsync(l =>
                        requestedLocationIds.Contains(l.Id)
                        && l.OrganizationId == orgId
                    );
                    if (foundLocations != requestedLocationIds.Count)
                    {
                        AddError("Waypoints", "One or more locations not found");
                        return (false, itemIds, quantities);
                    }
                }

                // `ValidateTransfer` reports problems through `AddError` instead of a return
                // value, so its results are seen only through `errors`.
                await service._validation.ValidateTransfer(
                    vm.SourceLocationId,
                    vm.DestinationLocationId,
                    itemIds,
                    orgId,
                    AddError
                );

                return (errors.Count == 0, itemIds, quantities);
            }
        }
    }
}
