/*
 * Works out stock for sales order lines against the order's source locations, resolved through
 * GetSourceLocationsAsync and, for availability, widened with GetLocationHierarchyAsync.
 * CalculateRequiredTransfersAsync walks every line of an order and skips lines already covered at
 * a source location. GetAvailableQuantityAsync counts the stock that is present and not in transit
 * for one line.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class SalesOrderTransferService : ISalesOrderTransferService
{
    public async Task<List<(int ItemId, int FromLocationId, int ToLocationId)>> CalculateRequiredTransfersAsync(int salesOrderId)
    {
        // The order and its source locations are eagerly loaded so that GetSourceLocationsAsync
        // receives a populated SalesOrder for each line.
        var orderItems = await _context.SalesOrderItems
            .Include(soi => soi.SalesOrder)
                .ThenInclude(so => so.SourceLocations)
                    .ThenInclude(sl => sl.Location)
            .Where(soi => soi.SalesOrderId == salesOrderId)
            .ToListAsync();

        var requiredTransfers = new List<(int ItemId, int FromLocationId, int ToLocationId)>();

        foreach (var orderItem in orderItems)
        {
            var salesOrder = orderItem.SalesOrder;
            // Source locations are resolved again for every line, even though all lines share the
            // same order.
            var sourceLocations = await GetSourceLocationsAsync(salesOrder);

            // A line whose order has no source locations can't be checked, so it is passed over.
            if (!sourceLocations.Any())
                continue;

            // Check if item is already available at any source location
            var availableItem = await _context.Items
                .Where(i => i.Id == orderItem.ItemId && !i.IsDeleted)
                .FirstOrDefaultAsync();

            // If it's a specific item, check if it's already at a source location
            if (availableItem != null)
            {
                // Item is already at source location, no transfer needed
                if (availableItem.LocationId.HasValue && 
                    sourceLocations.Any(sl => sl.Id == availableItem.LocationId))
                {
                    continue; // No transfer needed
                }
            }
            else if (orderItem.ItemTemplateId.HasValue)
            {
                // Check if any items of the template are already at source locations
                var sourceLocationIds = sourceLocations.Select(sl => sl.Id).ToList();
                // A null LocationId becomes 0, so unlocated items match only if a source location
                // has id 0. Items inside bundles are left out of this count.
                var templateItems = await _context.Items
                    .Where(i => i.TemplateId == orderItem.ItemTemplateId && 
                           sourceLocationIds.Contains(i.LocationId ?? 0) && 
                           !i.IsDeleted && 
                           i.BundleId == null)
                    .CountAsync();

                // For example, with 3 ordered, a count of 2 falls through and a count of 3 skips
                // the line.
                if (templateItems >= orderItem.QuantityOrdered)
                {
                    continue; // Sufficient items already at source location
                }
            }
        }

        return requiredTransfers;
    }

    public async Task<decimal> GetAvailableQuantityAsync(int salesOrderItemId)
    {
        var orderItem = await _context.SalesOrderItems
            .Include(soi => soi.SalesOrder)
                .ThenInclude(so => so.SourceLocations)
                    .ThenInclude(sl => sl.Location)
            .FirstOrDefaultAsync(soi => soi.Id == salesOrderItemId);

        // An unknown order line reports zero rather than throwing.
        if (orderItem == null)
            return 0;

        var sourceLocations = await GetSourceLocationsAsync(orderItem.SalesOrder);
        if (!sourceLocations.Any())
            return 0;

        // Get all child location IDs for hierarchy support
        var locationsToCheck = new List<int>();
        // Each source location is expanded into its hierarchy and the ids are appended.
        // Overlapping hierarchies can repeat ids, which doesn't change the Contains checks below.
        foreach (var sourceLocation in sourceLocations)
        {
            var childLocationIds = await GetLocationHierarchyAsync(sourceLocation.Id);
            locationsToCheck.AddRange(childLocationIds);
        }

        decimal availableQuantity = 0;

        // Check specific item availability
        if (orderItem.ItemId.HasValue)
        {
            // An item that is deleted or has an active transfer is excluded, so moving stock
            // reports 0.
            var item = await _context.Items
                .Where(i => i.Id == orderItem.ItemId.Value && 
                       !i.IsDeleted && 
                       i.ActiveTransferId == null) // Not in transit
                .FirstOrDefaultAsync();

            // A null location becomes 0, which matches only if a location with id 0 is in the
            // hierarchy.
            if (item != null && 
                locationsToCheck.Contains(item.LocationId ?? 0))
            {
                availableQuantity = 1; // Individual items have quantity 1
            }
        }
        // Check template-based availability
        else if (orderItem.ItemTemplateId.HasValue)
        {
            var availableCount = await _context.Items
                .Where(i => i.TemplateId == orderItem.ItemTemplateId && 
                       locationsToCheck.Contains(i.LocationId ?? 0) && 
                       !i.IsDeleted && 
                       i.BundleId == null && // Individual items only
                       i.ActiveTransferId == null) // Not in transit
                .CountAsync();

            availableQuantity = availableCount;

            // Bundled items are counted separately and then added, so the total covers all items
            // present and not in transit. For example, 4 loose plus 2 bundled gives 6.
            var bundledCount = await _context.Items
                .Where(i => i.TemplateId == orderItem.ItemTemplateId && 
                       locationsToCheck.Contains(i.LocationId ?? 0) && 
                       !i.IsDeleted && 
                       i.BundleId != null && // Items in bundles
                       i.ActiveTransferId == null) // Not in transit
                .CountAsync();

            availableQuantity += bundledCount;
        }

        return availableQuantity;
    }
}
