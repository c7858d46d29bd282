using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Flex.ViewModels;

namespace Flex.Controllers;

[Authorize(Policy = "ManageTransfers")]
public partial class LocationTransfersController : Controller
{
    private async Task<LocationTransferLog> CreateTransferWithWaypointsFromIds(
        (bool UsePostTransferLocation, List<int> ItemIds, Dictionary<int, int> ItemDestinations) items, MultiItemTransferViewModel vm, ApplicationUser user)
    {
        var transfer = new LocationTransferLog
        {
            SourceLocationId = vm.SourceLocationId != 0 ? vm.SourceLocationId : null,
            DestinationLocationId = vm.DestinationLocationId != 0 ? vm.DestinationLocationId : null,
            Notes = vm.Notes,
            OrganizationId = user.OrganizationId,
            InitiatedById = user.Id,
            TransferDate = DateTime.UtcNow,
            Status = TransferStatus.Pending,
            JobId = vm.JobId,
            IsJobTransfer = vm.JobId != null,
            SalesOrderId = vm.SalesOrderId,
            IsSalesOrderTransfer = vm.SalesOrderId != null,
            HasWaypoints = vm.Waypoints?.Any() ?? false,
            TransferItems = new List<LocationTransferItem>(),
            Waypoints = new List<TransferWaypoint>()
        };

        // Create waypoints if multi-leg
        if (vm.Waypoints?.Any() == true)
        {
            foreach (var waypointVm in vm.Waypoints.Where(w => w.LocationId > 0).OrderBy(w => w.WaypointOrder))
            {
                transfer.Waypoints.Add(new TransferWaypoint
                {
                    LocationId = waypointVm.LocationId,
                    WaypointOrder = waypointVm.WaypointOrder,
                    EstimatedArrivalTime = waypointVm.EstimatedArrivalTime,
                    Notes = waypointVm.Notes,
                    Status = WaypointStatus.Pending
                });
            }
        }

        // Load items for processing
        var itemsToTransfer = await _context.Items
            .Where(i => items.ItemIds.Contains(i.Id))
            .Select(i => new
            {
                i.Id,
                i.TemplateId,
                i.LocationId
            })
            .ToListAsync();

        // Group items by template AND destination to create grouped transfer items
        _logger.LogInformation("=== CREATETRANSFERWITHWAYPOINTS GROUPING DEBUG ===");
        _logger.LogInformation($"Total items to transfer: {itemsToTransfer.Count}");

        // Build a map from the transfer items (which have the actual destinations)
        // This is the source of truth for multi-destination transfers
        Dictionary<int, (int DestinationLocationId, int? DestinationWaypointId)> customDestinations;
        if (vm.Items != null && vm.Items.Any())
        {
            customDestinations = vm.Items
                .Where(vi => vi.ItemId > 0)
                .GroupBy(vi => vi.ItemId)
                .ToDictionary(
                    g => g.Key,
                    g => (g.First().DestinationLocationId, g.First().DestinationWaypointId)
                );
        }
        else
        {
            customDestinations = new Dictionary<int, (int, int?)>();
        }

        var itemsWithDestinations = itemsToTransfer.Select(i =>
        {
            int destinationLocationId;
            int? destinationWaypointId = null;

            if (items.UsePostTransferLocation)
            {
                // Determine routing based on what waypoint the item is heading to (where item location will be after transfer)
                var customDest = customDestinations.GetValueOrDefault(i.Id);
                if (customDest.DestinationWaypointId.HasValue)
                {
                    // Item is going to a waypoint - find its post-transfer location. The form names
                    // the stop by its order (the waypoints have no ids before the save below).
                    var waypoint = transfer.Waypoints.FirstOrDefault(w => w.WaypointOrder == customDest.DestinationWaypointId.Value);
                    if (waypoint != null)
                    {
                        destinationLocationId = waypoint.LocationId;
                        destinationWaypointId = customDest.DestinationWaypointId;
                    }
                    else
                    {
                        // Waypoint not found, assume final destination
                        destinationLocationId = customDest.DestinationLocationId > 0 ? customDest.DestinationLocationId : (vm.DestinationLocationId != 0 ? vm.DestinationLocationId : vm.SourceLocationId);
                        destinationWaypointId = null;
                    }
                }
                else
                {
                    // Item is going to a final destination
                    destinationLocationId = customDest.DestinationLocationId > 0 ? customDest.DestinationLocationId : (vm.DestinationLocationId != 0 ? vm.DestinationLocationId : vm.SourceLocationId);
                    destinationWaypointId = null;
                }
            }
            else
            {
                // Source Location Update: Use current location logic (where item location is now)
                if (i.LocationId.HasValue && i.LocationId.Value > 0)
                {
                    destinationLocationId = i.LocationId.Value;

                    // Check if item's location is a waypoint and if it's the final one
                    var waypoint = transfer.Waypoints.FirstOrDefault(w => w.LocationId == i.LocationId.Value);
                    if (waypoint != null)
                    {
                        var maxOrder = transfer.Waypoints.Max(w => w.WaypointOrder);
                        if (waypoint.WaypointOrder == maxOrder)
                        {
                            // This is the final waypoint, treat as final destination
                            destinationWaypointId = null;
                        }
                    }
                }
                else
                {
                    // Fallback: utilize destinations list or default destination
                    if (items.ItemDestinations != null && items.ItemDestinations.TryGetValue(i.Id, out int specificDestinationId))
                    {
                        destinationLocationId = specificDestinationId;
                    }
                    else
                    {
                        destinationLocationId = vm.DestinationLocationId != 0 ? vm.DestinationLocationId : vm.SourceLocationId;
                    }
                    destinationWaypointId = null;
                }
            }

            if (destinationLocationId == 0)
            {
                return new { i.Id, i.TemplateId, i.LocationId, DestinationLocationId = 0, DestinationWaypointId = (int?)null };
            }

            return new { i.Id, i.TemplateId, i.LocationId, DestinationLocationId = destinationLocationId, DestinationWaypointId = destinationWaypointId };
        }).ToList();

        // Create LocationTransferItems grouped by: template ID + source location + destination location + destination waypoint
        var itemsWithTemplate = itemsWithDestinations.Where(i => i.TemplateId.HasValue).ToList();
        var itemsWithoutTemplate = itemsWithDestinations.Where(i => !i.TemplateId.HasValue).ToList();

        _logger.LogInformation($"Items with template: {itemsWithTemplate.Count}, Items without template: {itemsWithoutTemplate.Count}");

        var grouped = itemsWithTemplate.GroupBy(i => new
        {
            i.TemplateId,
            i.LocationId,
            i.DestinationLocationId,
            i.DestinationWaypointId
        }).ToList();

        _logger.LogInformation($"Groups created: {grouped.Count}");

        // Get unique template IDs to fetch their SyncIds
        var groupTemplateIds = grouped.Select(g => g.Key.TemplateId!.Value).Distinct().ToList();

        // Fetch template SyncIds
        var groupTemplateSyncIdMap = await _context.ItemTemplates
            .Where(t => groupTemplateIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.SyncId);

        foreach (var group in grouped)
        {
            var groupIds = group.Select(i => i.Id).ToList();

            _logger.LogInformation($"  Group: TemplateId={group.Key.TemplateId}, LocationId={group.Key.LocationId}, Count={groupIds.Count}");
            _logger.LogInformation($"    Item IDs: {string.Join(",", groupIds)}");

            // Determine destination
            int? destinationLocationId = group.Key.DestinationLocationId > 0 && group.Key.DestinationLocationId != transfer.DestinationLocationId ? group.Key.DestinationLocationId : null;
            int? destinationWaypointId = group.Key.DestinationWaypointId > 0 ? group.Key.DestinationWaypointId : null;

            transfer.TransferItems.Add(new LocationTransferItem
            {
                ItemId = groupIds.First(),
                ItemTemplateId = group.Key.TemplateId,
                ItemTemplateSyncId = groupTemplateSyncIdMap.TryGetValue(group.Key.TemplateId!.Value, out var groupSyncId) ? groupSyncId : null,
                Quantity = groupIds.Count,
                GroupedItemIds = string.Join(",", groupIds),
                DestinationLocationId = destinationLocationId,
                DestinationWaypointId = destinationWaypointId
            });
        }

        // Add items without templates as individual transfer items
        foreach (var item in itemsWithoutTemplate)
        {
            _logger.LogInformation($"  Adding ungrouped item: Id={item.Id} (no template)");

            // Determine destination
            int? destinationLocationId = item.DestinationLocationId > 0 && item.DestinationLocationId != transfer.DestinationLocationId ? item.DestinationLocationId : null;
            int? destinationWaypointId = item.DestinationWaypointId > 0 ? item.DestinationWaypointId : null;

            transfer.TransferItems.Add(new LocationTransferItem
            {
                ItemId = item.Id,
                Quantity = 1,
                GroupedItemIds = null,
                DestinationLocationId = destinationLocationId,
                DestinationWaypointId = destinationWaypointId
            });
        }

        // The temporary waypoint indices are kept aside until the waypoints are saved, since the
        // database checks DestinationWaypointId against the saved waypoints.
        var waypointIndices = transfer.TransferItems.Where(t => t.DestinationWaypointId.HasValue).ToDictionary(t => t, t => t.DestinationWaypointId!.Value);
        foreach (var item in waypointIndices.Keys) item.DestinationWaypointId = null;

        _context.Add(transfer);
        await _context.SaveChangesAsync();

        // Fix WaypointToRouteId mappings now that waypoints have database IDs
        if (transfer.Waypoints.Any())
        {
            // The customDestinations from the form use temporary waypoint indices (1, 2, 3...)
            // These need to be mapped to actual database waypoint IDs
            var waypointIndexToId = transfer.Waypoints.ToDictionary(
                w => w.WaypointOrder,
                w => w.Id
            );

            // Update all transfer items to use correct database waypoint IDs
            foreach (var (item, waypointIndex) in waypointIndices)
            {
                if (waypointIndexToId.TryGetValue(waypointIndex, out var actualWaypointId))
                {
                    item.DestinationWaypointId = actualWaypointId;
                }
                else
                {
                    // Waypoint not found, treat as final destination
                    item.DestinationWaypointId = null;
                }
            }

            await _context.SaveChangesAsync();
        }

        return transfer;
    }
}
