/*
 * Serves the JSON endpoints that move items received on a purchase order from its receiving
 * location to that location or one of its descendants. GetDeliveredItems lists the order's live
 * items, and GetChildLocations builds the tree of allowed destinations by walking parent links.
 * RedistributeItems checks each requested move against that same tree, then writes new locations
 * and appends to each item's JSON move history inside one database transaction. Bundles move as
 * one unit, so the first item seen from a bundle moves every item in it. Each endpoint first
 * scopes its queries to the signed-in user's organization.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Flex.Models;
using Flex.ViewModels;
using Flex.Data;
using Flex.Services;
using Flex.Helpers;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers
{
    public partial class PurchaseOrdersController : Controller
    {
        // API Methods for Redistribution Feature
        [HttpGet]
        public async Task<IActionResult> GetDeliveredItems(int purchaseOrderId, int shipmentId)
        {
            // A request with no resolvable user stops here, before any query runs, so organization
            // scoping below can rely on user.OrganizationId.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Filtering on OrganizationId makes an order from another organization look the same
            // as a missing one (404).
            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Shipments)
                .Include(po => po.ReceivingLocation)
                .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId);

            if (purchaseOrder == null) return NotFound();

            // Check if we should process all delivered shipments or just one
            if (shipmentId == 0)
            {
                // Process all delivered shipments
                var deliveredShipments = purchaseOrder.Shipments.Where(s => s.Status == ShipmentStatus.Delivered);
                // With shipmentId 0 and no delivered shipment, an empty list is returned rather
                // than an error, so the client can still show the receiving location.
                if (!deliveredShipments.Any())
                {
                    return Json(new { items = new List<DeliveredItemViewModel>(), receivingLocationId = purchaseOrder.ReceivingLocationId });
                }
            }
            else
            {
                // Process specific shipment
                var shipment = await _context.PurchaseOrderShipments
                    .Include(s => s.PurchaseOrder)
                    .Include(s => s.Items)
                        .ThenInclude(i => i.ItemTemplate)
                    .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrderId == purchaseOrderId 
                        && s.PurchaseOrder.OrganizationId == user.OrganizationId);

                // A shipment that exists but is not yet Delivered also gets NotFound, so callers
                // cannot tell the two cases apart.
                if (shipment == null || shipment.Status != ShipmentStatus.Delivered)
                {
                    return NotFound();
                }
            }

            // Get all items from delivered shipments
            // These are the items that were created when the shipment was marked as delivered
            var deliveredItems = await _context.Items
                .Include(i => i.Location)
                .Include(i => i.Properties)
                .Include(i => i.Bundle)
                .Where(i => i.SourcePurchaseOrderId == purchaseOrderId && !i.IsDeleted)
                .ToListAsync();

            // Items with no location get id 0 and the name "Unknown". Properties become "name:
            // value" strings, for example PropertyName "Color" with value "Red" gives "Color:
            // Red".
            var items = deliveredItems.Select(item => new DeliveredItemViewModel
            {
                ItemId = item.Id,
                Name = item.Name,
                Description = item.Description,
                CurrentLocationId = item.LocationId ?? 0,
                CurrentLocationName = item.Location?.Name ?? "Unknown",
                AvailableQuantity = 1, // Each item record represents 1 item
                IsBundle = item.BundleId.HasValue,
                BundleId = item.BundleId,
                BundleName = item.Bundle?.Name,
                ItemTemplateId = item.TemplateId,
                Properties = item.Properties?.Select(p => $"{p.PropertyName}: {p.PropertyValue}").ToList() ?? new List<string>()
            }).ToList();

            return Json(new { items, receivingLocationId = purchaseOrder.ReceivingLocationId });
        }

        [HttpGet]
        public async Task<IActionResult> GetChildLocations(int locationId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The requested location must belong to the user's organization before its subtree is
            // read.
            var location = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == locationId && l.OrganizationId == user.OrganizationId);

            if (location == null) return NotFound();

            // Get all descendant locations
            var locations = await GetChildLocationsRecursive(locationId, user.OrganizationId);

            // Level here is the absolute depth from the tree root, so a child of a receiving
            // location that itself has a parent gets Level 2, while the receiving location is
            // forced to Level 0 below. Sorting by Path keeps each parent before its children,
            // because a parent's path is a prefix of theirs.
            var result = locations.Select(loc => new LocationHierarchyViewModel
            {
                Id = loc.Id,
                Name = loc.Name,
                Path = GetLocationPath(loc),
                Level = GetLocationLevel(loc),
                IsReceivingLocation = loc.Id == locationId
            }).OrderBy(l => l.Path).ToList();

            // Add the receiving location as the first option
            result.Insert(0, new LocationHierarchyViewModel
            {
                Id = location.Id,
                Name = location.Name,
                Path = GetLocationPath(location),
                Level = 0,
                IsReceivingLocation = true
            });

            return Json(result);
        }

        [HttpPost]
        public async Task<IActionResult> RedistributeItems([FromBody] RedistributeItemsViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Model validation runs after the user check, so an unauthenticated request gets 401
            // even when its body is invalid.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Verify the purchase order exists and belongs to the user's organization
            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Shipments)
                .FirstOrDefaultAsync(po => po.Id == model.PurchaseOrderId && po.OrganizationId == user.OrganizationId);

            if (purchaseOrder == null)
            {
                return NotFound("Purchase order not found");
            }

            // Verify the shipment exists (if specific shipment) or any delivered shipments (if all)
            if (model.ShipmentId != 0)
            {
                var shipment = purchaseOrder.Shipments.FirstOrDefault(s => s.Id == model.ShipmentId);
                // A ShipmentId that belongs to a different order is not among these shipments, so
                // it is rejected the same way as an undelivered one.
                if (shipment == null || shipment.Status != ShipmentStatus.Delivered)
                {
                    return BadRequest("Shipment must be delivered before items can be redistributed");
                }
            }
            else
            {
                // For All Items option, verify there's at least one delivered shipment
                var hasDeliveredShipments = purchaseOrder.Shipments.Any(s => s.Status == ShipmentStatus.Delivered);
                if (!hasDeliveredShipments)
                {
                    return BadRequest("No delivered shipments found for redistribution");
                }
            }

            // Get all valid child locations for the receiving location
            var receivingLocationId = purchaseOrder.ReceivingLocationId;
            // The valid destinations are the receiving location's whole subtree plus the location
            // itself. A destination anywhere else in the organization is refused.
            var validLocationIds = await GetChildLocationsRecursive(receivingLocationId, user.OrganizationId);
            validLocationIds.Add(await _context.Locations.FindAsync(receivingLocationId)); // Include the receiving location itself
            var validLocationIdSet = validLocationIds.Select(l => l.Id).ToHashSet();

            // Process the redistribution in a transaction
            using (var transaction = await _context.Database.BeginTransactionAsync())
            {
                // Moves are only staged in the change tracker until SaveChangesAsync, so any early
                // return inside this block writes nothing.
                try
                {
                    // Holds bundle ids already moved in this request. A second item from the same
                    // bundle is skipped instead of being moved again, possibly to a different
                    // destination.
                    var processedBundles = new HashSet<int>(); // Track processed bundles
                    _logger.LogInformation($"RedistributeItems called with {model.Items.Count} items");
                    foreach (var item in model.Items)
                    {
                        _logger.LogInformation($"Item {item.ItemId} -> Destination {item.DestinationLocationId}");
                    }

                    foreach (var itemMove in model.Items)
                    {
                        // Each item is reloaded and must belong to this purchase order and not be
                        // deleted. An id outside the order is skipped with a warning rather than
                        // failing the whole request.
                        var item = await _context.Items
                            .Include(i => i.Location)
                            .Include(i => i.Bundle)
                            .FirstOrDefaultAsync(i => i.Id == itemMove.ItemId && 
                                i.SourcePurchaseOrderId == model.PurchaseOrderId && !i.IsDeleted);

                        if (item == null)
                        {
                            _logger.LogWarning($"Item {itemMove.ItemId} not found or doesn't belong to PO {model.PurchaseOrderId}");
                            continue; // Skip items that don't exist or don't belong to this PO
                        }

                        // Check if item has individual destination OR use bulk destination
                        var destinationId = itemMove.DestinationLocationId ?? model.BulkDestinationId;
                        
                        if (destinationId == null)
                        {
                            // Skip if no destination specified (doesn't move)
                            continue;
                        }

                        // One bad destination rejects the whole request. Because this return comes
                        // before SaveChangesAsync, moves already staged for earlier items are not
                        // written, and disposing the uncommitted transaction ends it.
                        if (!validLocationIdSet.Contains(destinationId.Value))
                        {
                            return BadRequest($"Invalid destination location for item {item.Name}");
                        }

                        // BUNDLE VALIDATION: Check if item is part of a bundle
                        if (item.BundleId.HasValue)
                        {
                            // Skip if we've already processed this bundle
                            if (processedBundles.Contains(item.BundleId.Value))
                            {
                                _logger.LogInformation($"Bundle {item.BundleId.Value} already processed, skipping item {item.Id}");
                                continue;
                            }
                            processedBundles.Add(item.BundleId.Value);
                            
                            _logger.LogInformation($"Processing bundle {item.BundleId.Value} to destination {destinationId.Value}");
                            
                            // Get the bundle
                            var bundle = await _context.Bundles
                                .Include(b => b.Location)
                                .FirstOrDefaultAsync(b => b.Id == item.BundleId.Value && !b.IsDeleted);
                            
                            // The bundle row moves even when its items are already at the
                            // destination. A deleted or missing bundle is left alone, but its
                            // items still move.
                            if (bundle != null)
                            {
                                bundle.LocationId = destinationId.Value;
                                _context.Bundles.Update(bundle);
                            }
                            
                            // Get all items in this bundle AND from the same purchase order
                            var bundleItems = await _context.Items
                                .Include(i => i.Location)
                                .Where(i => i.BundleId == item.BundleId.Value && 
                                           i.SourcePurchaseOrderId == model.PurchaseOrderId && 
                                           !i.IsDeleted)
                                .ToListAsync();
                            
                            // The "from" name comes from the first loaded item and is written to
                            // every item's history entry, even if the items sat in different
                            // places.
                            var fromLocationName = bundleItems.FirstOrDefault()?.Location?.Name ?? "Unknown";
                            var destination = await _context.Locations.FindAsync(destinationId.Value);
                            var toLocationName = destination?.Name ?? "Unknown";
                            
                            // Update all items in the bundle
                            foreach (var bundleItem in bundleItems)
                            {
                                // Items already at the destination get no history entry and no
                                // change, so repeating a request adds nothing.
                                if (bundleItem.LocationId != destinationId.Value)
                                {
                                    // Log the bundle move
                                    var moveHistory = !string.IsNullOrEmpty(bundleItem.MoveHistory) 
                                        ? JsonSerializer.Deserialize<List<MoveHistoryEntry>>(bundleItem.MoveHistory) ?? new List<MoveHistoryEntry>()
                                        : new List<MoveHistoryEntry>();
                                    
                                    moveHistory.Add(new MoveHistoryEntry
                                    {
                                        From = fromLocationName,
                                        To = toLocationName,
                                        Quantity = 1,
                                        MovedBy = user.Email ?? user.UserName ?? "Unknown",
                                        MovedAt = DateTime.UtcNow,
                                        Reason = "PO Redistribution (Bundle)"
                                    });

                                    bundleItem.LocationId = destinationId.Value;
                                    bundleItem.LastMovedBy = user.Email ?? user.UserName;
                                    bundleItem.LastMovedAt = DateTime.UtcNow;
                                    bundleItem.MoveHistory = JsonSerializer.Serialize(moveHistory);
                                    _context.Items.Update(bundleItem);
                                }
                            }
                        }
                        else
                        {
                            // Regular item move
                            if (item.LocationId != destinationId.Value)
                            {
                                // Log the move
                                var fromLocation = item.Location;
                                var toLocation = await _context.Locations.FindAsync(destinationId.Value);
                                
                                var moveHistory = !string.IsNullOrEmpty(item.MoveHistory) 
                                    ? JsonSerializer.Deserialize<List<MoveHistoryEntry>>(item.MoveHistory) ?? new List<MoveHistoryEntry>()
                                    : new List<MoveHistoryEntry>();
                                
                                moveHistory.Add(new MoveHistoryEntry
                                {
                                    From = fromLocation?.Name ?? "Unknown",
                                    To = toLocation?.Name ?? "Unknown",
                                    Quantity = 1,
                                    MovedBy = user.Email ?? user.UserName ?? "Unknown",
                                    MovedAt = DateTime.UtcNow,
                                    Reason = "PO Redistribution"
                                });

                                item.LocationId = destinationId.Value;
                                item.LastMovedBy = user.Email ?? user.UserName;
                                item.LastMovedAt = DateTime.UtcNow;
                                item.MoveHistory = JsonSerializer.Serialize(moveHistory);
                                _context.Items.Update(item);
                            }
                        }
                    }

                                         // One save writes all staged moves, and the commit makes
                                         // them permanent together. An exception from any item or
                                         // from the save rolls back everything.
                                         await _context.SaveChangesAsync();
                     await transaction.CommitAsync();

                     return Json(new { success = true, message = "Items redistributed successfully" });
                 }
                 catch (Exception ex)
                 {
                     // Every exception ends here, and the client gets only a generic 500 while the
                     // details go to the log.
                     await transaction.RollbackAsync();
                     _logger.LogError(ex, "Error redistributing items for PO {PurchaseOrderId}", model.PurchaseOrderId);
                     return StatusCode(500, "An error occurred while redistributing items");
                 }
             }
         }

         // Helper methods for redistribution feature
         private async Task<List<Location>> GetChildLocationsRecursive(int parentId, int organizationId)
         {
             var allLocations = await _context.Locations
                 .Where(l => l.OrganizationId == organizationId)
                 .ToListAsync();

             var result = new List<Location>();
             var queue = new Queue<int>();
             queue.Enqueue(parentId);

             while (queue.Count > 0)
             {
                 var currentId = queue.Dequeue();
                 // Children are matched by ParentLocationId, and each child found is queued so its
                 // own children are collected in a later pass.
                 var children = allLocations.Where(l => l.ParentLocationId == currentId).ToList();
                 
                 foreach (var child in children)
                 {
                     result.Add(child);
                     queue.Enqueue(child.Id);
                 }
             }

             return result;
         }

         /// <summary>
         /// Walks ParentLocationId links up to the root, putting each ancestor's name in front. For
         /// example, D under B under A gives "A &gt; B &gt; D". Find checks entities the context
         /// already tracks before it queries the database.
         /// </summary>
         private string GetLocationPath(Location location)
         {
             var path = new List<string> { location.Name };
             var current = location;

             while (current.ParentLocationId.HasValue)
             {
                 current = _context.Locations.Find(current.ParentLocationId.Value);
                 // A parent id with no matching row ends the walk, so the path starts at the last
                 // ancestor found.
                 if (current == null) break;
                 path.Insert(0, current.Name);
             }

             return string.Join(" > ", path);
         }

         /// <summary>
         /// Counts parent links up to the root. For example, D under B under A gives 2, and a root
         /// gives 0.
         /// </summary>
         private int GetLocationLevel(Location location)
         {
             var level = 0;
             var current = location;

             while (current.ParentLocationId.HasValue)
             {
                 // The count goes up before the parent is looked up, so a parent id with no
                 // matching row still adds one level.
                 level++;
                 current = _context.Locations.Find(current.ParentLocationId.Value);
                 if (current == null) break;
             }

             return level;
         }

         private void UpdatePurchaseOrderStatus(PurchaseOrder purchaseOrder)
        {
            // Shipments and Items are loaded when the query did not load them (they start as empty
            // lists, never null), because CalculateStatus needs both of them.
            if (!_context.Entry(purchaseOrder).Collection(po => po.Shipments).IsLoaded)
            {
                _context.Entry(purchaseOrder)
                    .Collection(po => po.Shipments)
                    .Load();
            }

            if (!_context.Entry(purchaseOrder).Collection(po => po.Items).IsLoaded)
            {
                _context.Entry(purchaseOrder)
                    .Collection(po => po.Items)
                    .Load();
            }

            // CalculateStatus works from the collections loaded above. The status is assigned only
            // when it differs, and nothing is saved here, so the caller must call
            // SaveChangesAsync.
            var newStatus = purchaseOrder.CalculateStatus();
            if (purchaseOrder.Status != newStatus)
            {
                purchaseOrder.Status = newStatus;
            }
        }
    }
}
