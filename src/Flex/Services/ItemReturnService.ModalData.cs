/*
 * Builds the data for a return dialog from a list of completed transfers. For each transfer line
 * it prices a refund from the linked job item or sales order item. It then lists the delivered
 * items still recorded for that line, and adds a quantity-based entry for lines that carry no item
 * ids. Template property maps for every delivered item are loaded once up front, so each item's
 * uniqueness fingerprint is worked out in memory. Results go into per-transfer groups and into
 * flat lists that feed the cross-transfer grouping, and return locations are loaded only when a
 * listed transfer's source location is gone.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Models;

namespace Flex.Services;

public partial class ItemReturnService : IItemReturnService
{
    /// <summary>
    /// The transfers' navigation properties (TransferItems, locations, ItemTemplate) are read as
    /// passed and not queried here. The organization id is added to every query because most of
    /// them use IgnoreQueryFilters.
    /// </summary>
    public async Task<ReturnModalData> GetReturnModalDataAsync(int entityId, int organizationId, string entityType, List<LocationTransferLog> completedTransfers)
    {
        var modalData = new ReturnModalData
        {
            EntityId = entityId,
            EntityType = entityType
        };

        var returnableItems = new List<ReturnableItem>();
        var untrackedLines = new List<ReturnableUntrackedLine>();
        // Stays 1 unless the entity is a Job found in this organization, so other entity types and
        // missing jobs get no job-level scaling.
        var jobDiscountFactor = 1m;

        if (entityType == "Job")
        {
            // Fetch the parent Job's discount factor for the per-line refund
            // price preview.
            var job = await _context.Jobs
                .FirstOrDefaultAsync(j => j.Id == entityId && j.OrganizationId == organizationId);
            if (job != null) jobDiscountFactor = job.JobDiscountFactor;
        }

        // Every delivered Item id across all transfers, used to load the
        // template property maps in one query.
        var allDeliveredItemIds = completedTransfers
            .SelectMany(t => t.TransferItems)
            .SelectMany(GetItemIdsFromTransferItem)
            .Distinct()
            .ToList();

        // Skips the database round trip when no transfer line carries item ids, and passes on an
        // empty list of template ids instead.
        var templateIdsFromDeliveredItems = allDeliveredItemIds.Count == 0
            ? new List<int>()
            : await _context.Items.IgnoreQueryFilters()
                .Where(i => allDeliveredItemIds.Contains(i.Id) &&
                            i.TemplateId != null && i.OrganizationId == organizationId)
                .Select(i => i.TemplateId!.Value)
                .Distinct()
                .ToListAsync();

        // Keyed by template id and looked up per item inside the loop below, so items cost no
        // further template queries.
        var templatePropertyMaps = await _inventoryStockService.GetTemplatePropertyMapsAsync(templateIdsFromDeliveredItems);

        foreach (var transfer in completedTransfers)
        {
            var returnableTransfer = new ReturnableTransfer
            {
                TransferId = transfer.Id,
                SourceLocationName = transfer.SourceLocation?.Name ?? "Unknown",
                DestinationLocationName = transfer.DestinationLocation?.Name ?? "Unknown",
                SourceLocationId = transfer.SourceLocationId,
                SourceLocationDeleted = transfer.SourceLocation?.IsDeleted ?? transfer.SourceLocationId == null,
                TransferDate = transfer.TransferDate,
                CompletedDate = transfer.UpdatedAt
            };

            foreach (var transferItem in transfer.TransferItems)
            {
                // Item IDs on this transfer line — either from ItemId or GroupedItemIds
                var itemIds = GetItemIdsFromTransferItem(transferItem);

                // For job lines the refund unit price takes the job's
                // discount factor into account.
                var unitPrice = 0m;
                var discountPercent = 0m;
                if (transferItem.JobItemId.HasValue)
                {
                    // One query per job-linked line, matched only when the job belongs to this
                    // organization; a miss leaves the unit price at zero.
                    var jobItem = await _context.JobItems
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(ji =>
                            ji.Id == transferItem.JobItemId.Value &&
                            ji.Job.OrganizationId == organizationId);
                    if (jobItem != null)
                    {
                        unitPrice = await ComputeLaborRefundAmountAsync(jobItem, jobDiscountFactor);
                    }
                }
                else if (transferItem.SalesOrderItemId.HasValue)
                {
                    var soi = await _context.SalesOrderItems
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(soi =>
                            soi.Id == transferItem.SalesOrderItemId.Value &&
                            soi.SalesOrder.OrganizationId == organizationId);
                    if (soi != null)
                    {
                        // Prefers the per-unit share of the line total, e.g. a LineTotal of 100
                        // over 4 ordered gives 25. With zero ordered it falls back to the unit
                        // price less its percentage discount, e.g. 40 at 25 percent gives 30.
                        unitPrice = soi.QuantityOrdered > 0
                            ? soi.LineTotal / soi.QuantityOrdered
                            : soi.UnitPrice * (1m - soi.DiscountPercent / 100m);
                    }
                }

                // Look up the delivered items still out on this line: consumed (deleted) units, and
                // live ones where the destination does not consume stock; a returned line has none
                var items = transferItem.Status == TransferItemStatus.Returned ? new List<Item>() : await _context.Items
                    .IgnoreQueryFilters()
                    .Include(i => i.Properties)
                    .Where(i => itemIds.Contains(i.Id) && i.OrganizationId == organizationId)
                    .ToListAsync();

                // Only items of this organization are listed. Returned units are trimmed from the
                // line's grouped ids, or the whole line is marked returned.
                foreach (var item in items)
                {
                    // Items without a template, or whose template has no entry in the loaded maps,
                    // get a null map.
                    var propertyMap = item.TemplateId.HasValue
                        ? templatePropertyMaps.GetValueOrDefault(item.TemplateId.Value)
                        : null;
                    var fingerprint = BuildItemFingerprint(item, propertyMap);
                    // An item counts as unique when its fingerprint is non-empty. The same object
                    // goes into both the transfer and the flat list, so later changes show in
                    // both.
                    var returnableItem = new ReturnableItem
                    {
                        ItemId = item.Id,
                        ItemName = item.Name,
                        Description = item.Description,
                        TransferItemId = transferItem.Id,
                        TransferId = transfer.Id,
                        TemplateId = item.TemplateId,
                        IsUnique = !string.IsNullOrEmpty(fingerprint),
                        UniqueProperties = fingerprint,
                        UnitPrice = unitPrice,
                        DiscountPercent = discountPercent,
                    };
                    returnableTransfer.Items.Add(returnableItem);
                    returnableItems.Add(returnableItem);
                }

                // Handle any misc / untracked lines (no Item IDs)
                if (transferItem.ItemId == null && string.IsNullOrEmpty(transferItem.GroupedItemIds))
                {
                    // Delivered minus returned, with a null delivery read as 0 and a negative
                    // result clamped to 0. For example, 5 delivered and 2 returned leave 3, while
                    // an over-returned line leaves 0 and is skipped.
                    var remaining = Math.Max(0, (transferItem.QuantityDelivered ?? 0) - transferItem.QuantityReturned);
                    if (remaining > 0)
                    {
                        var untracked = new ReturnableUntrackedLine
                        {
                            TransferItemId = transferItem.Id,
                            TransferId = transfer.Id,
                            ItemName = transferItem.ItemTemplate?.Name ?? "Misc / untracked item",
                            TemplateId = transferItem.ItemTemplateId,
                            AvailableQuantity = remaining,
                            UnitPrice = unitPrice,
                            DiscountPercent = discountPercent,
                        };
                        returnableTransfer.UntrackedLines.Add(untracked);
                        untrackedLines.Add(untracked);
                    }
                }
            }

            // Tracked items count one each and untracked lines add their quantities, e.g. 3 items
            // plus lines of 2 and 4 give 9.
            returnableTransfer.TotalItemCount = returnableTransfer.Items.Count +
                returnableTransfer.UntrackedLines.Sum(u => u.AvailableQuantity);

            // Transfers with nothing left to return are left out of the dialog, though the full
            // transfer list still goes to the grouping step.
            if (returnableTransfer.Items.Any() || returnableTransfer.UntrackedLines.Any())
            {
                modalData.Transfers.Add(returnableTransfer);
            }

            // Only tracked items raise the flag; a deleted source with only untracked lines does
            // not.
            if (returnableTransfer.SourceLocationDeleted && returnableTransfer.Items.Any())
            {
                modalData.HasDeletedSourceLocations = true;
            }
        }

        // Build cross-transfer aggregated item groups.
        modalData.AggregatedItems = BuildAggregatedItemGroups(returnableItems, untrackedLines, completedTransfers);

        // Populate return locations when any transfer has a deleted source location
        if (modalData.HasDeletedSourceLocations)
        {
            // When the flag is not set, ReturnLocations keeps whatever default ReturnModalData
            // gives it.
            modalData.ReturnLocations = await GetReturnLocationOptionsAsync(organizationId);
        }

        return modalData;
    }
}
