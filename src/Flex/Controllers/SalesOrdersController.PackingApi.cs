/*
 * Serves the picking and packing REST endpoints for sales orders: reading order items, returning
 * allocated stock to inventory, setting the QCNeeded flag, saving picking progress, finalizing
 * picking and reserving inventory. Each endpoint reads the current organization id first and
 * answers a record from another organization the same way as a missing one. SavePickingProgress is
 * the main path: inside one database transaction it sets the header status, then for each
 * requested item adjusts the ordered quantity, processes reservation results and applies holds
 * through the reservation and replenishment services. After commit it may hand the order to the
 * global fulfillment service and start a delayed background auto-advance. The private helpers
 * SavePickingHold and UnallocateItemsByOrderItem log their own failures instead of throwing, so a
 * status save goes on when they fail.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Flex.Configuration;
using Flex.Constants;
using Flex.Data;
using Flex.Middleware;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Flex.Controllers
{
    /// <summary>
    /// Controller for managing ECOMMERCE Sales Orders and Packing Workflow
    /// REST API endpoints exposed at /api/salesorders/*
    /// ClientAccount users: All operations filtered to their assigned client
    /// Admin and Super users: All operations filtered to their current selected organization
    /// All users: Access limited to orders in their accessible locations
    /// Ecommerce orders use SalesOrderItem-based reservation (SalesOrderReservationService).
    /// </summary>
    [Authorize(Policy = "ManageSalesOrders")]
    public partial class SalesOrdersController : Controller
    {
        #region Location Helpers

        /// <summary>
        /// Converts a location ID list into a display name string.
        /// 1 location (a), multiple (a, b), or parent (c+children) when all children are represented.
        /// </summary>
        private static string BuildLocationDisplay(List<int> ids, Dictionary<int, string> names, Func<int, bool> isDescendant, Func<int, string> parentName)
        {
            // A null or empty list gives null rather than an empty string, so callers can tell
            // that no location applies.
            if (ids == null || ids.Count == 0) return null;
            // With one id the result is its name, or null when that id has no entry in names.
            if (ids.Count == 1) return names.ContainsKey(ids[0]) ? names[ids[0]] : null;

            // Check if all children of a single parent are represented — suppress ", "
            var top = ids.Where(id => !isDescendant(id)).ToList();
            // Example: ids {10, 11, 12}, where isDescendant is true for 11 and 12 and parentName
            // returns "Main" for all three. The kids are 11 and 12, and the result is "Main + "
            // followed by their names sorted and comma-separated. The top id's own name does not
            // appear.
            if (top.Count == 1)
            {
                // Kids match on the parent name string, not on an id relation. Each kid must have
                // an entry in names, because the indexer is used for sorting and output.
                var pName = parentName(top[0]);
                var kids = ids.Where(id => isDescendant(id) && pName == parentName(id)).ToList();
                // With one kid or fewer, or a null parent name, control falls through to the plain
                // comma list.
                if (kids.Count > 1 && pName != null)
                    return pName + " + " + string.Join(", ", kids.OrderBy(x => names[x]).Select(x => names[x]));
            }

            // Default: comma-separated
            return string.Join(", ", ids.Where(id => names.ContainsKey(id)).Select(id => names[id]));
        }

        #endregion

        #region SalesOrder Items GET

        /// <summary>
        /// Get a single sales order item by ID with its SalesOrder
        /// </summary>
        [HttpGet]
        [Route("api/salesorders/GetSalesOrderItem/{id}")]
        public async Task<IActionResult> GetSalesOrderItem(int id)
        {
            // Database or serialization errors become a 500 with a generic message; the exception
            // goes only to the log.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                // The order is loaded with its assigned location and shipped-by user, so the item
                // comes back with those navigations filled in.
                var item = await _context.SalesOrderItems
                    .Include(i => i.SalesOrder)
                        .ThenInclude(so => so.AssignedLocation)
                    .Include(i => i.SalesOrder)
                        .ThenInclude(so => so.ShippedByUser)
                    .Where(i => i.Id == id)
                    .FirstOrDefaultAsync();
                // Lookup runs on the id alone; the organization check happens after the row is
                // loaded.
                if (item == null)
                    return NotFound(new { success = false, message = "SalesOrder item not found" });

                // A missing order also fails this check (null is not equal to the id) and produces
                // the same 404 as a missing item.
                if (item.SalesOrder?.OrganizationId != organizationId)
                    return NotFound(new { success = false, message = "SalesOrder item not found" });

                // The tracked entity itself is returned, so the JSON holds whatever the includes
                // loaded.
                return Ok(new { success = true, data = item });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving sales order item {SalesOrderItemId}", id);
                return StatusCode(500, new { success = false, message = "An error occurred while retrieving the sales order item" });
            }
        }

        #endregion



        #region Unallocate Item

        /// <summary>
        /// Unallocate Items to return them to stock
        /// Deprecated: An SalesOrder Should Always follow SalesOrderItem
        /// Deprecated: with Transfer
        /// </summary>
        [HttpPost]
        [Route("api/salesorders/UnallocateItems")]
        public async Task<IActionResult> UnallocateItems([FromBody] UnallocateItemsRequest request)
        {
            // Failures are reported as 200 with success=false, not as an error status, so clients
            // must read the success flag.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                // This order item is loaded only to check its organization. The item ids are
                // filtered independently by the List<int> overload below.
                var salesOrderItem = await _context.SalesOrderItems
                    .Include(i => i.SalesOrder)
                    .FirstOrDefaultAsync(i => i.Id == request.SalesOrderItemId);
                if (salesOrderItem == null)
                    return NotFound(new { success = false, message = "SalesOrder item not found" });
                if (salesOrderItem.SalesOrder?.OrganizationId != organizationId)
                    return NotFound(new { success = false, message = "SalesOrder item not found" });

                // A null list becomes empty; the overload then finds nothing and reports "No
                // eligible items found".
                List<int> itemIds = request.ItemIds ?? new List<int>();

                // Calls the non-action overload in-process. Both Ok and NotFound return
                // ObjectResult, so the cast succeeds on every path that overload takes.
                var innerResult = await UnallocateItems(itemIds) as ObjectResult;
                // The anonymous result object goes through a JSON round trip to become a
                // dictionary, which lets the "success" and "message" properties be read by name.
                var result = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(innerResult?.Value));
                // Every inner result carries "success"; "message" is read only on failure, where
                // the inner method always sets it.
                bool success = result["success"].GetBoolean();
                if (!success)
                {
                    return Ok(new { success, message = result["message"].GetString() });
                }

                // The count logged and returned is the number of ids requested. The overload skips
                // ineligible ids, so this can exceed the number actually changed.
                _logger.LogInformation("Unallocated {ItemCount} items for SO Item {SalesOrderItemId}",
                    itemIds.Count, request.SalesOrderItemId);

                return Ok(new
                {
                    success = true,
                    itemsUnallocated = itemIds.Count,
                    message = $"Successfully unallocated {itemIds.Count} items and returned them to stock"
                });
            }
            catch (Exception ex)
            {
                // The exception message is copied into the response body.
                _logger.LogError(ex, "Error unallocating items for sales order item {SalesOrderItemId}", request.SalesOrderItemId);
                return Ok(new { success = false, message = $"An error occurred while unallocating items: {ex.Message}" });
            }
        }

        /// <summary>
        /// Unallocate i items from selected locations for SO Item.
        /// </summary>
        [NonAction]
        [Route("api/salesorders/UnallocateItems")]
        public async Task<IActionResult> UnallocateItems([FromBody] List<int> ItemIds)
        {
            // Marked NonAction, so routing never reaches it despite the Route attribute; only the
            // request-based overload calls it.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                // An item qualifies only if its id is in the list, it is allocated to an order,
                // and that order belongs to the current organization. Other ids are ignored
                // without error.
                var items = await _context.Items
                .Where(i => ItemIds.Contains(i.Id)
                    && i.AllocatedToSalesOrderId != null
                    && _context.SalesOrders.Any(so => so.Id == i.AllocatedToSalesOrderId && so.OrganizationId == organizationId))
                .ToListAsync();

                // Nothing qualifying means 404 and no save; a partially matching list updates only
                // the matches.
                if (items.Count == 0)
                    return NotFound(new { success = false, message = "No eligible items found" });

                // Each item loses its order allocation, sale date and sale price and goes back to
                // InStock.
                foreach (var item in items)
                {
                    item.AllocatedToSalesOrderId = null;
                    item.SoldDate = null;
                    item.UnitPriceSold = null;
                    item.Status = ItemStatus.InStock;
                    // The change is recorded as Sold to InStock under the label
                    // "AllRemainingItems", whatever the item's status was before.
                    TrackPropertyChange(item, i => i.Status, ItemStatus.Sold, ItemStatus.InStock, "AllRemainingItems");
                    item.LastModifiedDate = DateTime.UtcNow;
                }
                // All items are saved in one SaveChanges call, so they are written together.
                await _context.SaveChangesAsync();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                // Errors return 200 with success=false and the exception message.
                _logger.LogError(ex, "Error unallocating items {message}", ex.Message);
                return Ok(new { success = false, message = $" {ex.Message}" });
            }
        }
        #endregion

        #region Item CRUD & Reservations

        /// <summary>
        /// Only the field name "QCNeeded" (exact, case-sensitive) changes anything. Any other name
        /// still returns success=true and echoes the value without saving.
        /// </summary>
        [HttpPost]
        [Route("api/salesorders/UpdateSalesOrderField")]
        public async Task<IActionResult> UpdateSalesOrderField([FromBody] UpdateSalesOrderFieldRequest request)
        {
            // Exceptions, including parse failures, turn into success=false with the message.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                var salesOrder = await _context.SalesOrders
                    .FirstOrDefaultAsync(i => i.Id == request.Id);
                if (salesOrder == null)
                    return NotFound(new { success = false, message = "SalesOrder not found" });
                if (salesOrder.OrganizationId != organizationId)
                    return NotFound(new { success = false, message = "SalesOrder not found" });

                // The order has already passed the organization check before any field is written.
                if (request.FieldName == ("QCNeeded"))
                {
                    // bool.Parse accepts "true" or "false" in any case. Other text throws
                    // FormatException and null throws ArgumentNullException; both end in the
                    // catch.
                    salesOrder.QCNeeded = bool.Parse(request.Value);
                    await _context.SaveChangesAsync();
                    _logger.LogInformation("Updated QCNeeded for SalesOrder Item {SalesOrderId} to {Value}", salesOrder.Id, request.Value);
                }
                // The echoed value is the raw request string, not the parsed boolean.
                return Ok(new { success = true, value = request.Value });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating SalesOrder {SalesOrderId}", request.Id);
                return Ok(new { success = false, message = $" {ex.Message}" });
            }
        }

        #endregion

        #region Picking Workflow

        /// <summary>
        /// Save complete picking progress including header status and all item statuses in a single operation.
        /// This is the recommended endpoint for SavePicking operations as it batches all updates into one DB transaction.
        /// </summary>
        [HttpPost]
        [Route("api/salesorders/SavePickingProgress")]
        public async Task<IActionResult> SavePickingProgress([FromBody] SavePickingProgressRequest request)
        {
            // The transaction opens before the try. The early NotFound and invalid-status returns
            // leave without committing, and disposing an uncommitted EF Core transaction rolls it
            // back.
            await using var dbTx = await _context.Database.BeginTransactionAsync();
            try
            {
                // The organization id is used both for the order check and to filter the
                // allocated-item lookup below.
                var organizationId = _organizationService.GetCurrentOrganizationId();

                var salesOrder = await _context.SalesOrders
                    .FirstOrDefaultAsync(i => i.Id == request.Id);
                // A missing order and an order from another organization give the same 404.
                if (salesOrder == null)
                    return NotFound(new { success = false, message = "SalesOrder not found" });
                if (salesOrder.OrganizationId != organizationId)
                    return NotFound(new { success = false, message = "SalesOrder not found" });

                // Validate header status if provided
                if (!string.IsNullOrWhiteSpace(request.HeaderStatus))
                {
                    // An invalid header status returns before anything is modified.
                    if (!IsValidItemStatus(request.HeaderStatus))
                        return Ok(new { success = false, message = $"Invalid header status: {request.HeaderStatus}" });

                    // If no user resolves, this throws; the outer catch then rolls back and
                    // reports failure.
                    var currentUser = await _userManager.GetUserAsync(User)
                        ?? throw new InvalidOperationException("Authenticated user object is unexpectedly null.");

                    // Update header status when items are committed (Picked or Hold)
                    if (request.UpdateHeaderOnCommit &&
                        (string.Equals(request.HeaderStatus, ItemStatus.Picked, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(request.HeaderStatus, ItemStatus.Hold, StringComparison.OrdinalIgnoreCase)))
                    {
                        salesOrder.Status = request.HeaderStatus;
                        if (string.Equals(request.HeaderStatus, ItemStatus.Picked, StringComparison.OrdinalIgnoreCase))
                            salesOrder.PickingCompleteDate = DateTime.UtcNow;
                        salesOrder.LastModifiedDate = DateTime.UtcNow;
                    }
                    else
                    {
                        // Always update header status directly (e.g., "Locating" when first item is picked)
                        salesOrder.Status = request.HeaderStatus;
                        if (string.Equals(request.HeaderStatus, ItemStatus.Picked, StringComparison.OrdinalIgnoreCase))
                            salesOrder.PickingCompleteDate = DateTime.UtcNow;
                        salesOrder.LastModifiedDate = DateTime.UtcNow;
                    }
                }

                // Counts items whose status path completed; items skipped by the missing-row check
                // are not counted.
                int itemsUpdated = 0;

                // ============================================
                // BATCH UPDATE ITEM STATUSES
                // ============================================
                if (request.ItemStatuses != null && request.ItemStatuses.Count > 0)
                {
                    // Wire DDL-created line items (ManageEcommerceOrder): when SalesOrder has no SalesOrderItems,
                    // create them so reservation and picking work. Only invoke after we've confirmed the order exists and has no items.
                    var existingCount = await _context.SalesOrderItems.CountAsync(si => si.SalesOrderId == salesOrder.Id);
                    // Line items are created only when the order has none and at least one
                    // requested status is Hold after trimming and lowercasing. The request's
                    // id-to-QtyToCommit map is passed in. A null Status here throws and rolls back
                    // the whole save.
                    if (existingCount == 0 && request.ItemStatuses.Any(kvp => kvp.Value.Status.Trim().ToLower() == ItemStatus.Hold.Trim().ToLower()))
                        await _reservationService.EnsureLineItemsExistForOrderAsync(salesOrder.Id, request.ItemStatuses.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.QtyToCommit));

                    // The requested items are loaded once, with their template, carton,
                    // multiplier, product and unit chain, for the per-item lookups below.
                    var itemIds = request.ItemStatuses.Keys.ToList();
                    var salesOrderItems = await _context.SalesOrderItems
                        .Where(i => itemIds.Contains(i.Id))
                        .Include(si => si.ItemTemplate!).ThenInclude(it => it.CartonTemplate).ThenInclude(ct => ct!.OrderMultiplier)
                        .Include(si => si.ItemTemplate!).ThenInclude(it => it.CartonTemplate).ThenInclude(ct => ct!.ProductTemplate).ThenInclude(pt => pt!.UnitMeasure)
                        .ToListAsync();

                    // Debug-only logging of the requested item ids.
                    if (DEBUG.debug2) _logger.LogWarning("Selected SOItems: {Ids}", string.Join(",", itemIds));
                    // ORDER QUANTITY ADJUSTMENT: Adjust QuantityOrdered based on new status
                    // Use batch load of SOAI mapping to avoid N+1 roundtrips per item
                    var soaiMap = await _context.SalesOrderAllocatedItems
                        .Where(x => x.OrganizationId == organizationId && itemIds.Contains(x.SalesOrderItemId))
                        .GroupBy(x => x.SalesOrderItemId)
                        .Select(g => new { SalesOrderItemId = g.Key, ItemTemplateId = g.Select(x => (int?)x.ItemTemplateId).FirstOrDefault() })
                        .ToDictionaryAsync(x => x.SalesOrderItemId, x => x.ItemTemplateId);

                    // soaiMap, built above in one grouped query, maps each requested item to the
                    // first ItemTemplateId among its allocated-item rows in this organization.
                    // This avoids a query per item.
                    foreach (var kvp in request.ItemStatuses)
                    {
                        var salesOrderItemId = kvp.Key;
                        var statusData = kvp.Value;
                        var newStatus = statusData.Status;
                        var qtyToCommit = statusData.QtyToCommit;

                        // Track old Status for change tracking
                        var oldStatus = salesOrderItems.FirstOrDefault(x => x.Id == salesOrderItemId)?.Status ?? ItemStatus.Pending;
                        // qtyNeeded stays 0 unless a positive QtyToCommit was sent. A null
                        // QtyToCommit makes the comparison false.
                        decimal qtyNeeded = 0;
                        if (qtyToCommit > 0)
                        {
                            var so = salesOrderItems.FirstOrDefault(x => x.Id == salesOrderItemId);
                            // Example: QuantityOrdered 10 and QtyToCommit 4 give qtyNeeded 10, so
                            // a Hold request below takes the short-commit branch (4 < 10).
                            qtyNeeded = so?.QuantityOrdered ?? 0;
                        }

                        // Use batched mapping for SOAI / item template lookup
                        soaiMap.TryGetValue(salesOrderItemId, out var soaiMatchTemplateId);
                        var soaiMatch = soaiMatchTemplateId.HasValue
                            ? new { ItemTemplateId = soaiMatchTemplateId.Value }
                            : null;

                        if (DEBUG.debug2)
                        {
                            _logger.LogWarning($"[SavePick][D11a] soItemId={salesOrderItemId} newStatus={newStatus} qtyToCommit={qtyToCommit} qtyNeeded={qtyNeeded} soaiMatch={(soaiMatch != null ? soaiMatch.ItemTemplateId.ToString() : "null")} ItemTemplateId={salesOrderItems.FirstOrDefault(x => x.Id == salesOrderItemId)?.ItemTemplateId}");
                        }

                        // The ordered quantity is adjusted before the status is applied; a null
                        // QtyToCommit is passed as 0.
                        await UpdateOrderQuantityForStatusChangeAsync(salesOrderItemId, newStatus, qtyToCommit is not null ? qtyToCommit.Value : 0);
                        // Refresh after quantity adjustment so UpdateSalesOrderItemStatusAsync picks up the new QuantityOrdered
                        if (DEBUG.debug2)
                        {
                            // Only in debug mode the tracker is cleared and the row re-read, so
                            // the adjusted quantity can be logged.
                            _context.ChangeTracker.Clear(); // Clear cache to ensure fresh data in refresh
                            var refresh = await _context.SalesOrderItems.FindAsync(salesOrderItemId);
                            _logger.LogWarning($"[SavePick][D11b-refresh] soItemId={salesOrderItemId} QtyAfterAdjust={refresh?.QuantityOrdered}");
                        }
                        // FindAsync returns the tracked instance when there is one, otherwise it
                        // queries.
                        var adjusted = await _context.SalesOrderItems.FindAsync(salesOrderItemId);
                        // An id with no row is skipped and not counted. Otherwise a missing
                        // soaiMatch throws, which rolls back the entire batch, not just this item.
                        if (adjusted == null) continue;
                        // Determine trigger context (use soaiMatch already loaded)
                        if (soaiMatch == null) throw new InvalidOperationException($"SalesOrderItemTemplate not found for SalesOrderItemId={salesOrderItemId}");

                        // Hold is matched case-insensitively here. When less than the ordered
                        // quantity is committed, the replenishment service re-evaluates
                        // mark-needed entries for the matched template.
                        if (newStatus.ToLower() == ItemStatus.Hold.ToLower())
                        {
                            // A null QtyToCommit makes this comparison false, so the enrichment is
                            // skipped.
                            if (qtyToCommit < qtyNeeded)
                            {
                                // Re-evaluate marks needed to remove any Pending&&MarkAsNeeded=true of this soaiMatched.ItemTemplateId
                                await _inventoryReplenishmentService.EnrichSoItemWithMarkNeededItemTemplateAsync(salesOrderItemId, soaiMatch.ItemTemplateId, trigger: "manual");
                            }
                        }
                        // ResolverResult comes from the batch loaded before the quantity
                        // adjustment, not from the re-found row.
                        var resolverResult = salesOrderItems.FirstOrDefault(x => x.Id == salesOrderItemId)?.ResolverResult;
                        // When this succeeds with a change type, the item is finished inside this
                        // block and the status-based path further down is skipped.
                        var processResult = await _reservationService.ProcessSoReservationResultsAsync(resolverResult, salesOrderItemId, soaiMatch.ItemTemplateId);
                        if (processResult.Success && processResult.ChangeType is not null)
                        {
                            // In the Partial branch the QtyToCommit value picks the calls.
                            // Positive: partial hold, then SavePickingHold, status update and
                            // release of allocated stock. Zero: ApplyPickingHold, then the status
                            // update. Null: status update only.
                            if (processResult.ChangeType == ItemStatus.Partial)
                            {
                                if (qtyToCommit > 0)
                                    // Place on PartialHold first (no-op if nothing reserved yet), then commit
                                    // the reserved portion to Hold via ApplyPickingHold. Together these run the
                                    // auto-transfer deficit check so PartialHold items still open TN out-bundle
                                    // transfers for the short quantity.
                                    await _inventoryReplenishmentService.PlacePartialHoldAsync(adjusted, soaiMatch.ItemTemplateId, "manual");
                                if (qtyToCommit > 0)
                                    await SavePickingHold(organizationId, salesOrder, soaiMatch.ItemTemplateId, adjusted, qtyToCommit.Value);
                                if (qtyToCommit == 0)
                                    await _inventoryReplenishmentService.ApplyPickingHoldAsync(adjusted, soaiMatch.ItemTemplateId, "manual");
                                await _reservationService.UpdateSalesOrderItemStatusAndLogAsync(adjusted);
                                if (qtyToCommit > 0)
                                    await UnallocateItemsByOrderItem(salesOrderItemId, allItemSkus: true);
                                // The optional suffix is joined onto the message template, so the
                                // log message differs depending on whether a quantity was
                                // committed.
                                _logger.LogInformation("Partial on pick: SOI {SoItemId} — placed {q} On Hold, released remainder. " + (qtyToCommit > 0 ? "Excess stock released." : ""), salesOrderItemId, qtyToCommit);
                            }
                            else
                            {
                                await _reservationService.UpdateSalesOrderItemStatusAndLogAsync(adjusted);
                            }
                            // Counted and continued here, so no item is processed by both the
                            // change-type path and the status path.
                            itemsUpdated++;
                            continue;
                        }
                        // ItemStatus.TABU_AT decides whether newStatus is one of Hold,
                        // PartialHold, AtLocation, Picked or Returned for this branch.
                        if (ItemStatus.TABU_AT(newStatus, ItemStatus.Hold, ItemStatus.PartialHold, ItemStatus.AtLocation, ItemStatus.Picked, ItemStatus.Returned))
                        {
                            // These checks compare exactly, unlike the case-insensitive Hold check
                            // above. A differently cased "hold" skips ApplyPickingHold and the
                            // release that follows.
                            if (newStatus == ItemStatus.Hold || newStatus == ItemStatus.PartialHold)
                            {/* ApplyPickingHoldAsync will PlacePartialHold on itself if needed */
                                // Only Hold applies the picking hold here; PartialHold goes
                                // straight to the status update.
                                if (newStatus == ItemStatus.Hold)
                                    await _inventoryReplenishmentService.ApplyPickingHoldAsync(adjusted, soaiMatch.ItemTemplateId, "manual");
                            }

                            // The status is updated after the hold is applied, so the logged
                            // transition reflects the hold.
                            await _reservationService.UpdateSalesOrderItemStatusAndLogAsync(adjusted);
                            // For Hold, stock still allocated to the item is released after the
                            // status is written.
                            if (newStatus == ItemStatus.Hold)
                            {
                                // Ensure all Stock Items are UnallocateItemsByOrderItem if currently allocated
                                await UnallocateItemsByOrderItem(salesOrderItemId, allItemSkus: true);
                            }
                        }
                        else
                        {
                            // Statuses outside the listed set only get a status update and log
                            // entry.
                            await _reservationService.UpdateSalesOrderItemStatusAndLogAsync(adjusted);
                        }

                        // Reached only by items that did not take the change-type shortcut.
                        itemsUpdated++;
                    }

                    // Evaluate fulfillment type on Hold when picking
                    // and dispatch replenishment transfers to cover any remaining picking deficits.
                    if (request.UpdateHeaderOnCommit &&
                        string.Equals(request.HeaderStatus, ItemStatus.Hold, StringComparison.OrdinalIgnoreCase))
                    {
                        // Runs once after every item is processed, and only when committing a Hold
                        // header. Fulfillment type is evaluated before replenishment transfers are
                        // dispatched, so the transfers see the updated type.
                        await _inventoryReplenishmentService.EvaluateFulfillmentTypeAsync(salesOrder.Id);
                        await _inventoryReplenishmentService.DispatchTransfersForSalesOrderAsync(salesOrder.Id);
                    }
                }

                // The order matters: pending entity changes are saved, then the version service
                // commits its changes against the same context, and only then is the database
                // transaction committed. A failure before the commit rolls everything back.
                await _context.SaveChangesAsync();
                ((ITransactional)_soaVersionService).CommitChanges(_context);
                // Everything after this is outside the transaction; later failures cannot undo the
                // saved picking progress.
                await dbTx.CommitAsync();

                // Logs the header status as sent, which may be null, together with the number of
                // items updated.
                _logger.LogInformation("Saved picking progress for SalesOrder {SalesOrderId}: Header={Header}, Items={Items}",
                    salesOrder.Id, request.HeaderStatus, itemsUpdated);
                // ── Auto-start Reconstructing when SO status changes via picking workflow ──
                if (request.UpdateHeaderOnCommit)
                {
                    // The fulfillment hook is best-effort: any exception is logged as a warning
                    // and the response still reports success.
                    try
                    {
                        // The service is resolved from the current request's container. With no
                        // HttpContext the chain yields null and the hook is skipped.
                        var fulfillmentService = _httpContextAccessor.HttpContext?.RequestServices
                            .GetRequiredService<IGlobalFulfillmentService>();
                        if (fulfillmentService != null)
                        {
                            // The status passed is the requested header status, then the order's
                            // stored status, then an empty string.
                            var fulfillResult = await fulfillmentService.HandleSoStatusChangeAsync(
                                salesOrder.Id,
                                request.HeaderStatus ?? salesOrder.Status ?? "",
                                "manual");
                            // Only a triggered reconstruct is logged or followed by an
                            // auto-advance.
                            if (fulfillResult.TriggeredReconstruct)
                            {
                                _logger.LogInformation(
                                    "SavePicking auto-action for SO #{Id}: {Msg} (await={Await}, new={New})",
                                    salesOrder.Id, fulfillResult.Message,
                                    fulfillResult.GfcIdToAwait, fulfillResult.NewGfcId);
                                // Auto-advance needs both the fulfillment id to wait on and the
                                // new one; if either is missing, nothing further happens.
                                if (fulfillResult.NewGfcId != null && fulfillResult.GfcIdToAwait != null)
                                {
                                    // Fire-and-forget: the HTTP response does not wait for this
                                    // task. The 5-second delay comes before AutoAdvancePackAsync,
                                    // and its failures appear only in the log.
                                    _ = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            await Task.Delay(5000);
                                            await fulfillmentService.AutoAdvancePackAsync(
                                                fulfillResult.GfcIdToAwait.Value,
                                                fulfillResult.NewGfcId.Value,
                                                salesOrder.Id);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "SavePicking AutoAdvancePack failed for old GFC #{GfcId}, new GFC #{NewGfcId}",
                                                fulfillResult.GfcIdToAwait, fulfillResult.NewGfcId);
                                        }
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to auto-start GFC reconstruct for SO #{Id}", salesOrder.Id);
                    }
                }

                // itemsUpdated counts only items that finished a status path; skipped ids are left
                // out.
                return Ok(new { success = true, itemsUpdated });
            }
            catch (Exception ex)
            {
                // Rolls back the transaction, then returns 200 with success=false and the
                // exception message.
                await dbTx.RollbackAsync();
                _logger.LogError(ex, "Error saving picking progress for SalesOrder {SalesOrderId}", request.Id);
                return Ok(new { success = false, message = $"An error occurred: {ex.Message}" });
            }
        }

        #endregion // Picking Workflow

        /// <summary>
        /// Finalize picking - reserve items and update reservation tracking.
        /// Actual inventory unallocation happens when order is marked as Shipped.
        /// </summary>
        [HttpPost]
        [Route("api/salesorders/FinalizePicking")]
        public async Task<IActionResult> FinalizePicking([FromBody] FinalizePickingRequest request)
        {
            // Updates only the order header, with no item processing and no explicit transaction;
            // a single SaveChanges persists the status.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                // Same order lookup and organization check as the other endpoints.
                var salesOrder = await _context.SalesOrders
                    .FirstOrDefaultAsync(i => i.Id == request.Id);
                if (salesOrder == null)
                    return NotFound(new { success = false, message = "SalesOrder not found" });
                if (salesOrder.OrganizationId != organizationId)
                    return NotFound(new { success = false, message = "SalesOrder not found" });

                // Unlike SavePickingProgress, a blank header status is rejected here as well as an
                // invalid one.
                if (string.IsNullOrWhiteSpace(request.HeaderStatus) || !IsValidItemStatus(request.HeaderStatus))
                    return Ok(new { success = false, message = $"Invalid header status: {request.HeaderStatus}" });

                // The status is written whatever its value, once validated; only Picked
                // (case-insensitive) also stamps PickingCompleteDate.
                salesOrder.Status = request.HeaderStatus;
                salesOrder.LastModifiedDate = DateTime.UtcNow;

                if (string.Equals(request.HeaderStatus, ItemStatus.Picked, StringComparison.OrdinalIgnoreCase))
                    salesOrder.PickingCompleteDate = DateTime.UtcNow;

                // Saved before the fulfillment hook, so a later hook failure leaves the new status
                // in place.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Finalized picking for SalesOrder {SalesOrderId}: Status={Status}", salesOrder.Id, request.HeaderStatus);

                // ── Auto-start Reconstructing when SO status changes via picking workflow ──
                try
                {
                    // Same best-effort hook as in SavePickingProgress, passing the requested
                    // header status directly.
                    var fulfillmentService = _httpContextAccessor.HttpContext?.RequestServices
                        .GetRequiredService<IGlobalFulfillmentService>();
                    if (fulfillmentService != null)
                    {
                        var fulfillResult = await fulfillmentService.HandleSoStatusChangeAsync(
                            salesOrder.Id, request.HeaderStatus, "manual");
                        if (fulfillResult.TriggeredReconstruct)
                        {
                            _logger.LogInformation(
                                "FinalizePicking auto-action for SO #{Id}: {Msg} (await={Await}, new={New})",
                                salesOrder.Id, fulfillResult.Message,
                                fulfillResult.GfcIdToAwait, fulfillResult.NewGfcId);
                            if (fulfillResult.NewGfcId != null && fulfillResult.GfcIdToAwait != null)
                            {
                                // Background auto-advance after a 5-second delay; the response
                                // returns without waiting.
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        await Task.Delay(5000);
                                        await fulfillmentService.AutoAdvancePackAsync(
                                            fulfillResult.GfcIdToAwait.Value,
                                            fulfillResult.NewGfcId.Value,
                                            salesOrder.Id);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(ex, "FinalizePicking AutoAdvancePack failed for old GFC #{GfcId}, new GFC #{NewGfcId}",
                                            fulfillResult.GfcIdToAwait, fulfillResult.NewGfcId);
                                    }
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Hook failures are warnings only; the endpoint still reports success.
                    _logger.LogWarning(ex, "Failed to auto-start GFC reconstruct for SO #{Id}", salesOrder.Id);
                }
                // The success message repeats the requested status.
                return Ok(new
                {
                    success = true,
                    message = $"Successfully finalized picking. Order status updated to {request.HeaderStatus}."
                });
            }
            catch (Exception ex)
            {
                // Errors before the save return success=false with the message, and nothing is
                // persisted.
                _logger.LogError(ex, "Error finalizing picking for SalesOrder {SalesOrderId}", request.Id);
                return Ok(new { success = false, message = $" {ex.Message}" });
            }
        }

        #region Multi-Location Support

        #endregion

        #region Private Methods

        /// <summary>
        /// Get items created by ManageEcommerceOrder
        /// </summary>
        [HttpGet]
        [Route("api/salesorders/GetSalesOrderItems/{sourceSalesOrderId}")]
        public async Task<IActionResult> GetSalesOrderItems(int sourceSalesOrderId)
        {
            // Returns all line items of one order, without navigation properties; a server error
            // becomes a 500 with the exception message.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                // sourceSalesOrderId must be an existing SalesOrder in the current organization; do not trust client for org.
                var salesOrder = await _context.SalesOrders
                    .FirstOrDefaultAsync(i => i.Id == sourceSalesOrderId);
                // The order must exist in the current organization before its items are read.
                if (salesOrder == null)
                    return NotFound(new { success = false, message = "SalesOrder not found" });
                if (salesOrder.OrganizationId != organizationId)
                    return NotFound(new { success = false, message = "SalesOrder not found" });

                // An order with no items returns success with an empty list.
                var salesOrderItems = await _context.SalesOrderItems
                    .Where(i => i.SalesOrderId == sourceSalesOrderId)
                    .ToListAsync();

                return Ok(new { success = true, data = salesOrderItems });
            }

            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetSalesOrderItems");
                return StatusCode(500, new { success = false, message = $"Error processing request: {ex.Message}" });
            }
        }

        /// <summary>
        /// Save hold after status update - applies unique integer tags to items preserving Reserved/Shipped/LastReservedSource.
        /// Routes through the hub-and-spoke service layer.
        /// </summary>
        private async Task SavePickingHold(int organizationId, SalesOrder salesOrder, int itemTemplateId, SalesOrderItem salesOrderItem, decimal QuantityToHold)
        {
            // Every failure in here, including the explicit throws, is caught below and logged.
            // The caller's work goes on either way.
            try
            {
                // A zero quantity takes the partial reserve-and-process path; a failure there
                // throws into the catch below.
                if (QuantityToHold == 0)
                {
                    var prtProcess = await _reservationService.ReserveAndProcessPartialSoItemAsync(salesOrder.Id, salesOrderItem.Id);
                    if (!prtProcess.Success)
                    {
                        _logger.LogWarning("SavePickingHold: PlacePartialHold (0-qty path) wasn't expected to fail {ErrorMessage}", prtProcess.ErrorMessage);
                        throw new InvalidOperationException($"SavePickingHold: PlacePartialHold (0-qty path) wasn't expected to fail {prtProcess.ErrorMessage}");
                    }
                }
                else
                {
                    // A positive quantity reserves the whole item first. On success the picking
                    // hold is applied for the template.
                    var holdProcess = await _reservationService.ReserveAndProcessSoItemAsync(salesOrder.Id, salesOrderItem.Id);
                    if (holdProcess.Success)
                    {
                        await _inventoryReplenishmentService.ApplyPickingHoldAsync(salesOrderItem, itemTemplateId);
                    }
                    else if (holdProcess.Failure is NeedsResolution)
                    {
                        // NeedsResolution persists the fulfillment options. If there are none to
                        // persist, it only warns and still updates the status.
                        if (!salesOrderItem.SerializeFulfillmentOptions())
                        {
                            _logger.LogWarning("SavePickingHold: SO Item {SOItemId} has NeedsResolution but no options to persist", salesOrderItem.Id);
                        }

                        await _reservationService.UpdateSalesOrderItemStatusAndLogAsync(salesOrderItem);
                        // This save runs on the shared context, so inside SavePickingProgress it
                        // joins that request's open transaction.
                        await _context.SaveChangesAsync();
                    }
                    else
                        throw new InvalidOperationException($"Unexpected reservation result type: {holdProcess.Failure!.GetType().Name}");
                }

                // Also reached after the NeedsResolution path, so this message does not prove that
                // a hold was placed.
                _logger.LogInformation(
                    "SavePickingHold: held reservation for SO Item {SOItemId} (Qty {Qty})",
                    salesOrderItem.Id, QuantityToHold);
            }
            catch (Exception ex)
            {
                // Logged as a warning and not rethrown.
                _logger.LogWarning(ex, "SavePickingHold: Failed holding SO Item {SOItemId} (Qty {Qty})", salesOrderItem.Id, QuantityToHold);
                // Intentional: SavePickingHold is an auxiliary tag op; caller's main action should succeed even if this fails
            }
        }

        /// <summary>
        /// Release hold from items on an order item - removes unique integer tags while preserving Reserved/Shipped/LastReservedSource.
        /// Routes through hub-and-spoke.
        /// </summary>
        private async Task UnallocateItemsByOrderItem(int salesOrderItemId, bool? allItemSkus, decimal? qtyNeeded = null)
        {
            // Declared outside the try so the log calls inside can use the result.
            op_result<SoItemProcessResult> AllReserved;
            try
            {
                // A null qtyNeeded is sent as 0. The item is reserved and processed with no order
                // id; the callers in this document pass no quantity.
                decimal qtyP = qtyNeeded is not null ? qtyNeeded.Value : 0;
                // Use orchestrator for full reservation processing (includes MarkNeeded)
                AllReserved = await _reservationService.ReserveAndProcessSoItemAsync(null, salesOrderItemId, qtyP);
                // A NeedsResolution failure is only logged; options are not serialized on this
                // path.
                if (!AllReserved.Success && AllReserved.Failure is NeedsResolution)
                {
                    _logger.LogWarning(
                        "UnallocateItemsByOrderItem: SO Item {SOItemId} has NeedsResolution but this method doesn't serialize options",
                        salesOrderItemId);
                }
                else
                {
                    // A null change type is treated as "none".
                    var changeType = AllReserved.ChangeType ?? "none";
                    // A "released" change with allItemSkus null or false throws. The catch turns
                    // that into a warning; the callers here pass true.
                    if (changeType == "released")
                    {
                        if (allItemSkus == null || allItemSkus == false)
                        {
                            throw new InvalidOperationException("UnallocateItemsByOrderItem(allItemSkus: false) is disabled." +
                                " Use ReservationService.ReleasePickingHoldAsync " +
                                " or ReservationService.ApplyPickingHoldAsync to unallocate any item or order SKUs");
                        }
                    }
                    else
                    {
                        // Changes other than "released" log their old and new status here.
                        _logger.LogInformation(
                            "UnallocateItemsByOrderItem: SO Item {SOItemId} changed from {From} → {To}",
                            salesOrderItemId, AllReserved.ValueOrThrow().OldStatus, changeType);
                    }
                    {
                        // This block runs on every path that reaches this point, "released"
                        // included, and logs the completed transition.
                        _logger.LogInformation(
                            "UnallocateItemsByOrderItem: SO Item {SOItemId} transition complete. From {From} → {To}",
                            salesOrderItemId, AllReserved.ValueOrThrow().OldStatus, changeType);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed so the surrounding status save is not failed by reservation
                // changes.
                _logger.LogWarning(ex,
                    "UnallocateItemsByOrderItem: Failed for SO Item {SOItemId}",
                    salesOrderItemId);
                // Intentional: reservation changes should not fail the status save
            }
        }

        #endregion

        #region Reservation Endpoints (Delegated to SalesOrderReservationService)

        /// <summary>
        /// Reserve inventory items for a sales order using SalesOrderItem-based reservation.
        /// Delegates to SalesOrderReservationService via orchestrator.
        /// </summary>
        [HttpPost]
        [Route("api/salesorders/ReserveForSalesOrder")]
        public async Task<IActionResult> ReserveForSalesOrder([FromBody] ReserveInventoryRequest request)
        {
            // Every outcome, including not-found and exceptions, returns 200 with a success flag.
            try
            {
                var organizationId = _organizationService.GetCurrentOrganizationId();

                // Validate sales order exists
                var salesOrder = await _context.SalesOrders
                    .FirstOrDefaultAsync(i => i.Id == request.SalesOrderId);
                // A missing order and an order from another organization give the same message.
                if (salesOrder == null || salesOrder.OrganizationId != organizationId)
                {
                    return Ok(new { success = false, message = "SalesOrder not found" });
                }

                // Load SalesOrderItem
                var salesOrderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(i => i.Id == request.SalesOrderItemId);
                // Only the item's existence is checked here, before the request is handed to the
                // reservation service.
                if (salesOrderItem == null)
                {
                    return Ok(new { success = false, message = "SalesOrderItem not found" });
                }

                // Use orchestrator for full reservation (includes MarkNeeded if short)
                var result = await _reservationService.ReserveAndProcessSoItemAsync(
                    request.SalesOrderId,
                    request.SalesOrderItemId,
                    request.QuantityToReserve,
                    request.PreferredLocationId);

                // Quantity and preferred location are passed through unchanged. On success, the
                // ids of the reserved inventory items are returned.
                if (result.Success)
                {
                    _logger.LogInformation(
                        "Reserved items for SalesOrder {SalesOrderId}: {@ReservationResult}",
                        request.SalesOrderId, result);

                    return Ok(new
                    {
                        success = true,
                        reservedItemIds = result.ValueOrThrow().ReservedItemIds
                    });
                }

                // On failure the message is the failure object's string form, or null when there
                // is no failure object.
                return Ok(new { success = false, message = result.Failure?.ToString() });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the client.
                _logger.LogError(ex, "Error reserving for sales order");
                return Ok(new { success = false, message = ex.Message });
            }
        }

        #endregion

        /// <summary>
        /// Request body for SavePickingProgress, nested inside the controller class.
        /// </summary>
        public class SavePickingProgressRequest
        {
            /// <summary>
            /// Sales order id; checked against the current organization before use.
            /// </summary>
            public int Id { get; set; }
            /// <summary>
            /// Optional: when blank, the header is left alone and only item statuses are processed.
            /// </summary>
            public string? HeaderStatus { get; set; }
            /// <summary>
            /// Together with a Hold header, this also triggers fulfillment evaluation and transfer
            /// dispatch, and after commit it enables the fulfillment hook.
            /// </summary>
            public bool UpdateHeaderOnCommit { get; set; } // True when committing items (status = "Picked" or "Hold")

            // ── Current key: SoItemId → { Status, QtyToCommit } ──────────────────
            public Dictionary<int, SoItemStatusData>? ItemStatuses { get; set; }

        }
    }

    /// <summary>
    /// Body for the UnallocateItems endpoint: the order item used for the organization check plus
    /// the inventory item ids to return to stock.
    /// </summary>
    public class UnallocateItemsRequest
    {
        /// <summary>
        /// Used only to confirm the caller's organization and for logging.
        /// </summary>
        public int SalesOrderItemId { get; set; }
        /// <summary>
        /// Null is treated as an empty list, which leads to a "No eligible items found" failure.
        /// </summary>
        public List<int>? ItemIds { get; set; }
    }

    /// <summary>
    /// Body for FinalizePicking.
    /// </summary>
    public class FinalizePickingRequest
    {
        /// <summary>
        /// Sales order id; must belong to the current organization.
        /// </summary>
        public int Id { get; set; } // Works for ecommerce and other batch processing types
        /// <summary>
        /// Required: a blank or invalid value is rejected before any change.
        /// </summary>
        public string? HeaderStatus { get; set; } // Current UI dropdown status (e.g., "Hold") to preserve status user set
    }

    /// <summary>
    /// Carries only a header status; no endpoint shown here binds it.
    /// </summary>
    public class SaveHeaderPickingProgressRequest
    {
        public string? HeaderStatus { get; set; }
    }
}
