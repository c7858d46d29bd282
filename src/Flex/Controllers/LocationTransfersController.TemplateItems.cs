/*
 * Two transfer actions and two location-tree helpers, all on the shared EF context, user manager
 * and logger of LocationTransfersController. CleanupOrphanedTransfers has the transfer cleanup
 * service clear ActiveTransferId values within the signed-in user's organization, then answers
 * with JSON or a redirect. AddTemplateItemsToTransfer runs inside one database transaction: it
 * picks available items for each requested template, links each one to a sales order line and a
 * new transfer item, and raises the line's ordered quantity to match open allocations. The two
 * private helpers walk the parent/child location hierarchy recursively, one returning a list and
 * one filling a caller-supplied set.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class LocationTransfersController : Controller
    {
        // Endpoint to cleanup orphaned ActiveTransferId references
        [HttpPost]
        [Authorize(Policy = "ManageTransfers")]
        public async Task<IActionResult> CleanupOrphanedTransfers()
        {
            try
            {
                // The user is resolved from the request's claims; the organization id taken from
                // it scopes both cleanup calls below.
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Unauthorized();
                }

                _logger.LogInformation("Admin triggered cleanup of orphaned transfer IDs");

                var beforeCount = await _transferCleanupService.GetOrphanedItemsAsync(user.OrganizationId);
                var clearedCount = await _transferCleanupService.ClearOrphanedActiveTransferIdsAsync(user.OrganizationId);

                // Callers sending the X-Requested-With: XMLHttpRequest header get a JSON body; any
                // other caller gets TempData plus a redirect to Index.
                if (Request.Headers["X-Requested-With"] == "XMLHttpRequest")
                {
                    return Json(new
                    {
                        success = true,
                        cleared = clearedCount,
                        message = clearedCount > 0 
                            ? $"Successfully cleared ActiveTransferId from {clearedCount} items" 
                            : "No orphaned transfer references found"
                    });
                }

                // Success, Info and Error are separate TempData keys, so the Index page can show
                // each kind of message differently after the redirect.
                if (clearedCount > 0)
                {
                    TempData["Success"] = $"Successfully cleared ActiveTransferId from {clearedCount} items that were stuck in cancelled/completed transfers.";
                    _logger.LogInformation($"Cleanup completed: {clearedCount} items cleared");
                }
                else
                {
                    TempData["Info"] = "No orphaned transfer references found. All items are correctly linked.";
                }

                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during transfer cleanup");

                // The error path uses the same header test as the success path, so an AJAX caller
                // never gets a redirect, even on failure.
                if (Request.Headers["X-Requested-With"] == "XMLHttpRequest")
                {
                    return Json(new
                    {
                        success = false,
                        message = "Error during cleanup: " + ex.Message
                    });
                }

                TempData["Error"] = "Error during cleanup: " + ex.Message;
                return RedirectToAction(nameof(Index));
            }
        }

        /// <summary>
        /// Every outcome, including an unknown user or a missing record, comes back as JSON
        /// carrying a success flag rather than an HTTP error status.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddTemplateItemsToTransfer([FromBody] AddTemplateItemsRequest request)
        {
            // All SaveChangesAsync calls in the loops below run inside this transaction, so the
            // rollback in the catch undoes rows that were already saved partway through.
            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    return Json(new { success = false, message = "User not authenticated" });
                }

                // Load the transfer with its items
                var transfer = await _context.LocationTransferLogs
                    .Include(t => t.TransferItems)
                    .FirstOrDefaultAsync(t => t.Id == request.TransferId &&
                                             t.OrganizationId == user.OrganizationId);

                // Both lookups also filter on the user's OrganizationId, so an id that belongs to
                // another organization gives the same not-found reply as one that does not exist.
                if (transfer == null)
                {
                    return Json(new { success = false, message = "Transfer not found" });
                }

                // Items can only be added while the transfer is Pending or AtWaypoint.
                if (transfer.Status != TransferStatus.Pending && transfer.Status != TransferStatus.AtWaypoint)
                {
                    return Json(new { success = false, message = "Cannot add items to a transfer with status: " + transfer.Status.ToString() });
                }

                // Get the sales order and its source locations
                var salesOrder = await _context.SalesOrders
                    .Include(so => so.Items)
                    .Include(so => so.SourceLocations)
                    .FirstOrDefaultAsync(so => so.Id == request.SalesOrderId &&
                                              so.OrganizationId == user.OrganizationId);

                if (salesOrder == null)
                {
                    return Json(new { success = false, message = "Sales order not found" });
                }

                // These two values feed the final message; a template that runs short is recorded
                // in errors, while the request as a whole can still succeed.
                int totalItemsAdded = 0;
                var errors = new List<string>();

                // Process each template request
                foreach (var templateRequest in request.TemplateItems)
                {
                    // Find the sales order source location with highest priority
                    var primaryLocationId = salesOrder.SourceLocations
                        .Where(sl => sl.Priority == 1)
                        .Select(sl => sl.LocationId)
                        .FirstOrDefault();

                    // primaryLocationId is the location of the priority-1 source location, or 0
                    // when no source location has priority 1. The helper also gets the ids of
                    // items already on the transfer, every source location ordered by priority,
                    // and the requested quantity.
                    var bestItems = await GetAvailableItemsForTemplate(
                        templateRequest.TemplateId,
                        transfer.TransferItems.Where(ti => ti.ItemId.HasValue).Select(ti => ti.ItemId.Value).ToList(),
                        primaryLocationId,
                        salesOrder.SourceLocations.OrderBy(sl => sl.Priority).Select(sl => sl.LocationId).ToList(),
                        templateRequest.Quantity
                    );

                    // A shortfall is recorded, not treated as fatal: asking for 5 and finding 3
                    // still adds those 3 and records "Only found 3 of 5".
                    if (bestItems.Count < templateRequest.Quantity)
                    {
                        errors.Add($"Only found {bestItems.Count} of {templateRequest.Quantity} requested items for template {templateRequest.TemplateId}");
                    }

                    // Snapshot the current SyncId of the user-requested template
                    var requestTemplateSyncId = await _context.ItemTemplates
                        .Where(t => t.Id == templateRequest.TemplateId)
                        .Select(t => (Guid?)t.SyncId)
                        .FirstOrDefaultAsync();

                    // Each chosen item becomes its own transfer item with Quantity 1. Every item
                    // from this request is stamped with the SyncId of the requested template, or
                    // null when that template is not found, because of the nullable cast.
                    foreach (var item in bestItems)
                    {
                        // Find existing sales order item or create new one
                        var salesOrderItem = salesOrder.Items.FirstOrDefault(soi => soi.ItemTemplateId == item.TemplateId);
                        // The line is matched on the item's own TemplateId. An item with no
                        // template matches no line, so it gets a new line whose ItemTemplateId is
                        // 0.
                        if (salesOrderItem == null)
                        {
                            // Create new sales order item for this template
                            salesOrderItem = new SalesOrderItem
                            {
                                SalesOrderId = salesOrder.Id,
                                ItemTemplateId = item.TemplateId ?? 0,
                                ItemTemplate = item.Template,
                                Description = item.Template?.Name ?? item.Name,
                                QuantityOrdered = 0, // Will increment below
                                QuantityPicked = 0,
                                UnitPrice = 0,
                                LineTotal = 0
                            };

                            // The new line is added to both the context and the loaded
                            // salesOrder.Items, so later items of the same template in this
                            // request find it rather than creating a second line.
                            _context.SalesOrderItems.Add(salesOrderItem);
                            salesOrder.Items.Add(salesOrderItem);

                            // Save to get the sales order item ID
                            await _context.SaveChangesAsync();
                        }

                        // Create transfer item linked to existing sales order item
                        var transferItem = new LocationTransferItem
                        {
                            LocationTransferLogId = transfer.Id,
                            ItemId = item.Id,
                            ItemTemplateId = item.TemplateId ?? templateRequest.TemplateId,
                            ItemTemplateSyncId = requestTemplateSyncId,
                            Quantity = 1,
                            SalesOrderItemId = salesOrderItem.Id,
                            DestinationLocationId = transfer.DestinationLocationId,
                            Status = TransferItemStatus.Pending
                        };

                        // The ItemTemplateId falls back to the requested template when the item
                        // has none.
                        _context.LocationTransferItems.Add(transferItem);

                        // Mark the item as attached to this transfer
                        item.ActiveTransferId = transfer.Id;
                        // Setting ActiveTransferId records which transfer holds the item; the
                        // cleanup action above is the path that clears such values.
                        _context.Items.Update(item);

                        // Raise the sales order item's ordered quantity to what open transfers allocate
                        var ordered = salesOrderItem.QuantityOrdered;
                        // This query runs against the database, so the transfer items added so
                        // far are saved first to be counted. The ordered quantity is only ever
                        // raised here, never lowered.
                        await _context.SaveChangesAsync();
                        // Only transfer items on this sales order line count, and only while their
                        // transfer is neither Completed nor Cancelled.
                        var allocated = await _context.LocationTransferItems
                            .Where(ti => ti.SalesOrderItemId == salesOrderItem.Id &&
                                        ti.Transfer.Status != TransferStatus.Completed &&
                                        ti.Transfer.Status != TransferStatus.Cancelled)
                            .SumAsync(ti => ti.Quantity);

                        // Example: a line ordered at 2 that now has 3 open transfer items becomes
                        // 3, and LineTotal becomes 3 × UnitPrice. A line created above has
                        // UnitPrice 0, so its LineTotal stays 0.
                        if (allocated > ordered)
                        {
                            salesOrderItem.QuantityOrdered = allocated;
                            salesOrderItem.LineTotal = salesOrderItem.QuantityOrdered * salesOrderItem.UnitPrice;
                        }

                        _context.SalesOrderItems.Update(salesOrderItem);

                        totalItemsAdded++;
                    }
                }

                // This last save persists whatever is still pending after the loop; the commit
                // then makes all the per-item saves permanent together.
                _context.LocationTransferLogs.Update(transfer);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                var resultMessage = $"Successfully added {totalItemsAdded} item(s) to the transfer";
                // Shortfall notes are joined onto the success text, for example "Successfully
                // added 3 item(s) to the transfer. Only found 3 of 5 …", and they are also
                // returned separately in errors.
                if (errors.Any())
                {
                    resultMessage += ". " + string.Join(", ", errors);
                }

                return Json(new { success = true, message = resultMessage, itemsAdded = totalItemsAdded, errors });
            }
            catch (Exception ex)
            {
                // The rollback discards new sales order lines, transfer items and ActiveTransferId
                // changes; the caller gets only a generic message, and the exception detail goes
                // to the log.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Error adding items to transfer");
                return Json(new { success = false, message = "An error occurred while adding items to the transfer" });
            }
        }

        // Helper method to collect a location and all of its descendants
        private async Task<List<int>> GetAllChildLocationIds(int locationId)
        {
            // The starting location comes first, followed depth-first by each child's subtree: for
            // 1 with children 2 and 3, where 2 has child 4, the result is [1, 2, 4, 3]. Children
            // are matched by parent id only, and each level issues one query.
            var result = new List<int> { locationId };

            var childIds = await _context.Locations
                .Where(l => l.ParentLocationId == locationId)
                .Select(l => l.Id)
                .ToListAsync();

            foreach (var childId in childIds)
            {
                var descendantIds = await GetAllChildLocationIds(childId);
                result.AddRange(descendantIds);
            }

            return result;
        }

        // Helper method to add all descendant locations within an organization to the given set
        private async Task GetAllDescendantLocations(int locationId, int organizationId, HashSet<int> locationIds)
        {
            // The starting location itself is not added here; only children in the given
            // organization are collected.
            var childIds = await _context.Locations
                .Where(l => l.ParentLocationId == locationId && l.OrganizationId == organizationId)
                .Select(l => l.Id)
                .ToListAsync();

            foreach (var childId in childIds)
            {
                // HashSet.Add returns false for an id already present, so that id's subtree is not
                // walked again; ids the caller seeds the set with are skipped in the same way.
                if (locationIds.Add(childId))
                {
                    await GetAllDescendantLocations(childId, organizationId, locationIds);
                }
            }
        }
    }
}
