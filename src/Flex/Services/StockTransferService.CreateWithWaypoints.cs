/*
 * Builds and saves a draft stock transfer, with optional ordered waypoints, from a dynamically
 * typed request and a list of item ids. Items are loaded from the database and given a per-item
 * destination from the request's item lines, falling back to the transfer's own destination. Items
 * that share a template, source location, destination and waypoint are merged into one transfer
 * line; items without a template each get their own line. The transfer is saved once so waypoints
 * receive database ids, then each line's waypoint reference, which until then holds a waypoint
 * order number, is rewritten to the real waypoint id and saved again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services
{
    // StockTransferService handles stock transfers and transfer line operations
    public sealed partial class StockTransferService : IStockTransferService
    {
        // CreateTransferWithWaypointsAsync creates a new multi-waypoint stock transfer with grouped items
        public async Task<LocationTransferLog> CreateTransferWithWaypointsAsync(
            dynamic vm,
            int organizationId,
            ApplicationUser user,
            (bool, List<int>, Dictionary<int, int>) items)
        {
            // First pass: Create transfer and waypoints, get items
            var transfer = new LocationTransferLog
            {
                SourceLocationId = vm.SourceLocationId != 0 ? vm.SourceLocationId : null,
                DestinationLocationId = vm.DestinationLocationId != 0 ? vm.DestinationLocationId : null,
                Notes = vm.Notes,
                OrganizationId = organizationId,
                InitiatedById = user.Id,
                TransferDate = DateTime.UtcNow,
                Status = TransferStatus.Draft,
                JobId = vm.JobId,
                IsJobTransfer = ((int?)vm.JobId).HasValue,
                SalesOrderId = vm.SalesOrderId,
                IsSalesOrderTransfer = ((int?)vm.SalesOrderId).HasValue,
                HasWaypoints = ((IEnumerable<StockTransferWaypointRequest>)vm.Waypoints).Any(),
                TransferItems = new List<LocationTransferItem>(),
                Waypoints = new List<TransferWaypoint>()
            };

            // Create waypoints first so we can map them
            if (((IEnumerable<StockTransferWaypointRequest>)vm.Waypoints).Any())
            {
                // Only requests with a positive LocationId become waypoints, added in ascending
                // WaypointOrder; HasWaypoints above is set from the unfiltered request list.
                foreach (var waypointReq in ((IEnumerable<StockTransferWaypointRequest>)vm.Waypoints).Where(w => w.LocationId > 0).OrderBy(w => w.WaypointOrder))
                {
                    transfer.Waypoints.Add(new TransferWaypoint
                    {
                        LocationId = waypointReq.LocationId,
                        WaypointOrder = waypointReq.WaypointOrder,
                        EstimatedArrivalTime = waypointReq.EstimatedArrivalTime,
                        Notes = waypointReq.Notes,
                        Status = WaypointStatus.Pending
                    });
                }
            }

            // Only the id list in the tuple is read; ids with no matching row in Items simply
            // produce no transfer line.
            var itemIds = items.Item2;

            // Query items
            var itemsData = await _context.Items
                .Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.TemplateId, i.LocationId })
                .ToListAsync();

            // The log lines in this method record the grouping decisions and do not affect what is
            // saved.
            _logger.LogInformation($"=== CREATETRANSFERWITHWAYPOINTS GROUPING DEBUG ===");
            _logger.LogInformation($"Total items to transfer: {itemsData.Count}");

            // Build per-item destination lookup from ViewModel
            var customDestinations = ((IEnumerable<StockTransferCreateLine>)vm.Items).Any()
                ? ((IEnumerable<StockTransferCreateLine>)vm.Items)
                    .Where(vi => vi.ItemId > 0)
                    .GroupBy(vi => vi.ItemId)
                    .ToDictionary(g => g.Key, g => (g.First().DestinationLocationId, g.First().DestinationWaypointId))
                : new Dictionary<int, (int DestinationLocationId, int? DestinationWaypointId)>();

            // Group items by ItemTemplateId + LocationId + DestinationLocationId + DestinationWaypointId
            // Items must share all four to be grouped into one transfer line
            var itemsWithSerials = itemsData.Select(i => new
            {
                i.Id,
                i.TemplateId,
                i.LocationId,
                DestinationLocationId = customDestinations.TryGetValue(i.Id, out var custom) ? custom.DestinationLocationId : transfer.DestinationLocationId ?? 0,
                DestinationWaypointId = customDestinations.TryGetValue(i.Id, out var custom2) ? custom2.DestinationWaypointId : (int?)null
            }).ToList();
            
            // The two partitions cover every loaded item exactly once, since each either has a
            // TemplateId or does not.
            var itemsWithTemplate = itemsWithSerials.Where(i => i.TemplateId.HasValue).ToList();
            var itemsWithoutTemplate = itemsWithSerials.Where(i => !i.TemplateId.HasValue).ToList();
            
            _logger.LogInformation($"Items with template: {itemsWithTemplate.Count}, Items without template: {itemsWithoutTemplate.Count}");
            
            // Group items with same ItemTemplateId + LocationId + DestinationLocationId + DestinationWaypointId
            var groupedItems = itemsWithTemplate
                .GroupBy(i => new { i.TemplateId, i.LocationId, i.DestinationLocationId, i.DestinationWaypointId })
                .ToList();
            _logger.LogInformation($"Groups created: {groupedItems.Count}");
            
            // Non-null is guaranteed because groupedItems is built only from items whose
            // TemplateId has a value; a template missing from ItemTemplates later yields a null
            // sync id.
            var groupTemplateIds = groupedItems.Select(g => g.Key.TemplateId!.Value).Distinct().ToList();
            var syncIdLookup = await _context.ItemTemplates
                .Where(t => groupTemplateIds.Contains(t.Id))
                .ToDictionaryAsync(t => t.Id, t => t.SyncId);

            foreach (var group in groupedItems)
            {
                // The first id in the group stands in as the line's ItemId, while Quantity and
                // GroupedItemIds carry the whole group; for example, ids 12, 15 and 19 give
                // Quantity 3 and "12,15,19".
                var itemIdsInGroup = group.Select(i => i.Id).ToList();

                // Per-item destination on the transfer item itself
                var itemDestLocationId = group.Key.DestinationLocationId > 0 && group.Key.DestinationLocationId != transfer.DestinationLocationId
                    ? (int?)group.Key.DestinationLocationId
                    : null;
                // At this point the value is the waypoint order number from the request, not a
                // database id; an order of 0 or less is dropped to null here.
                var itemDestWaypointId = group.Key.DestinationWaypointId > 0
                    ? (int?)group.Key.DestinationWaypointId
                    : null;

                _logger.LogInformation($"  Group: TemplateId={group.Key.TemplateId}, LocationId={group.Key.LocationId}, Count={itemIdsInGroup.Count}");
                _logger.LogInformation($"    Item IDs: {string.Join(",", itemIdsInGroup)}");

                // A destination equal to the transfer's own destination is stored as null, so only
                // overrides are kept; with a transfer destination of 5, an item bound for 5 stores
                // null and one bound for 7 stores 7.
                transfer.TransferItems.Add(new LocationTransferItem
                {
                    ItemId = itemIdsInGroup.First(),
                    ItemTemplateId = group.Key.TemplateId,
                    ItemTemplateSyncId = syncIdLookup.TryGetValue(group.Key.TemplateId!.Value, out var kvp) ? kvp : null,
                    Quantity = itemIdsInGroup.Count,
                    GroupedItemIds = string.Join(",", itemIdsInGroup),
                    DestinationLocationId = itemDestLocationId,
                    DestinationWaypointId = itemDestWaypointId
                });
            }
            
            // Add items WITHOUT template individually (can't group items without template metadata)
            foreach (var item in itemsWithoutTemplate)
            {
                // Per-item destination on the transfer item itself
                var itemDestLocationId = item.DestinationLocationId > 0 && item.DestinationLocationId != transfer.DestinationLocationId
                    ? (int?)item.DestinationLocationId
                    : null;
                // Same order-number convention as the grouped lines; the value is translated to a
                // waypoint id after the first save.
                var itemDestWaypointId = item.DestinationWaypointId > 0
                    ? (int?)item.DestinationWaypointId
                    : null;

                _logger.LogInformation($"  Adding ungrouped item: Id={item.Id} (no template)");
                transfer.TransferItems.Add(new LocationTransferItem
                {
                    ItemId = item.Id,
                    Quantity = 1,
                    GroupedItemIds = null,  // No grouping for items without template
                    DestinationLocationId = itemDestLocationId,
                    DestinationWaypointId = itemDestWaypointId
                });
            }
            
            // This first save assigns ids to the transfer, its waypoints and its lines; the
            // waypoint ids are needed before line references can be rewritten.
            _context.Add(transfer);
            await _context.SaveChangesAsync();
            
            // Second pass: Update TransferWaypointId references after waypoints are saved
            if (transfer.Waypoints.Any())
            {
                // Maps order number to saved waypoint id, e.g. order 2 to id 41; ToDictionary
                // throws if two waypoints share the same WaypointOrder.
                var waypointIdMapping = transfer.Waypoints.ToDictionary(w => w.WaypointOrder, w => w.Id);
                
                foreach (var transferItem in transfer.TransferItems.Where(t => t.DestinationWaypointId.HasValue))
                {
                    // A line whose order number matches no created waypoint, for instance one
                    // whose request had LocationId 0, is cleared to null and so has no
                    // intermediate stop.
                    if (waypointIdMapping.TryGetValue(transferItem.DestinationWaypointId!.Value, out var waypointId))
                    {
                        transferItem.DestinationWaypointId = waypointId;
                    }
                    else
                    {
                        // If waypoint not found by order, set to null (route ends at final destination)
                        transferItem.DestinationWaypointId = null;
                    }
                }
                
                await _context.SaveChangesAsync();
            }
            
            // The returned entity carries the ids assigned by the saves and the remapped waypoint
            // references.
            return transfer;
        }
    }
}
