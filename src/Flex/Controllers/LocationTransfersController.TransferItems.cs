/*
 * Serves and supports the location transfer workflow. One action returns a transfer's items
 * grouped by each item's current location as JSON. Private helpers validate and log a multi-item
 * transfer request, and finish a transfer by completing it, recording delivered quantities and
 * soft-deleting the physical items it covers. GetAllItemIdsForTransferItem turns a transfer row
 * into the item IDs it stands for, whether a comma-separated group or a single item. The
 * validation helpers add errors to ModelState instead of throwing, so a caller checks ModelState
 * or the returned flag and can then log what was collected with LogModelStateErrors.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.ViewModels;
using Flex.Models;
using Flex.Services;


namespace Flex.Controllers
{
    /// <summary>
    /// Location-to-location transfer workflow
    /// </summary>
    public partial class LocationTransfersController : Controller
    {
        /// <summary>
        /// The transfer is only loaded when it belongs to the signed-in user's organization, so an
        /// ID from another organization returns 404 just like a missing one.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetTransferItems(int transferId)
        {
            var user = await _userManager.GetUserAsync(User);

            // AsSplitQuery sends separate SQL queries for the several collection includes
            // (transfer items, item barcodes, template barcodes). A single joined query would
            // repeat rows for every combination of those collections.
            var transfer = await _context.LocationTransferLogs
                .AsSplitQuery()
                .Include(t => t.SalesOrder)
                .Include(t => t.Job)
                .Include(t => t.SourceLocation)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                        .ThenInclude(i => i.Location)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                            .ThenInclude(t => t.Barcodes)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                        .ThenInclude(i => i.Barcodes)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.SalesOrderItem)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == user.OrganizationId);

            if (transfer == null)
            {
                _logger.LogWarning("Transfer {TransferId} not found for organization {OrgId}",
                    transferId, user.OrganizationId);
                return NotFound();
            }

            _logger.LogInformation("Transfer {TransferId}: SalesOrderId={SalesOrderId}, JobId={JobId}, SourceLocationId={SourceLocationId}, Items={ItemCount}",
                transfer.Id, transfer.SalesOrderId, transfer.JobId, transfer.SourceLocationId, transfer.TransferItems?.Count ?? 0);

            // A transfer with no rows returns 200 with an empty Locations array rather than 404.
            if (transfer.TransferItems == null || !transfer.TransferItems.Any())
            {
                _logger.LogWarning("Transfer {TransferId} has no transfer items", transferId);
                return Json(new { Locations = new List<object>() });
            }

            // Rows whose Item is absent are dropped here, so the grouping below can dereference
            // ti.Item without null checks.
            var transferItemsMaterialized = transfer.TransferItems
                .Where(ti => ti.Item != null)
                .ToList();

            _logger.LogInformation("Materialized {Count} transfer items. Checking navigation properties...",
                transferItemsMaterialized.Count);

            // Log navigation properties for diagnostics
            foreach (var ti in transferItemsMaterialized)
            {
                _logger.LogInformation(
                    "TransferItem {TIId}: ItemId={ItemId}, Item.Name={ItemName}, Item.LocationId={LocationId}, Item.Location={LocationObj}, Item.Location.Name={LocationName}",
                    ti.Id,
                    ti.ItemId,
                    ti.Item?.Name ?? "NULL",
                    ti.Item?.LocationId ?? -1,
                    ti.Item?.Location != null ? "LOADED" : "NULL",
                    ti.Item?.Location?.Name ?? "NULL"
                );
            }

            // Items with no LocationId get the key 0, and items whose Location did not load share
            // the name "Unknown Location". Barcode falls back from the item to its template, then
            // to an empty string. IsComplete compares QuantityPicked >= Quantity, and a null
            // QuantityPicked makes that false. Example: rows with Quantity 4 and 2, picked 4 and
            // null, give TotalItems 6, TotalQuantityLoaded 4 and IsComplete false. Groups are
            // sorted by location name.
            var locations = transferItemsMaterialized
                .GroupBy(ti => new
                {
                    LocationId = ti.Item.LocationId ?? 0,  // Group by item's current location, not destination
                    LocationName = ti.Item.Location?.Name ?? "Unknown Location"
                })
                .Select(g => new
                {
                    LocationId = g.Key.LocationId,
                    LocationName = g.Key.LocationName,
                    Name = g.Key.LocationName,
                    Items = g.Select(ti => new
                    {
                        ItemId = ti.ItemId,
                        ItemName = ti.Item.Name ?? "Unknown Item",
                        Barcode = ti.Item.PrimaryBarcode ?? ti.Item.Template?.PrimaryBarcode ?? string.Empty,
                        Quantity = ti.Quantity,
                        QuantityLoaded = ti.QuantityPicked ?? 0,  // Map QuantityPicked to QuantityLoaded for UI
                        GroupedItemIds = ti.GroupedItemIds  // CRITICAL: Frontend needs this to send scanned item IDs
                    }).ToList(),
                    TotalItems = g.Sum(ti => ti.Quantity),
                    TotalQuantityLoaded = g.Sum(ti => ti.QuantityPicked ?? 0),
                    IsComplete = g.All(ti => ti.QuantityPicked >= ti.Quantity)
                })
                .OrderBy(l => l.LocationName)
                .ToList();

            // TotalItems is a sum of quantities, so the logged item count is total units, not
            // transfer rows.
            _logger.LogInformation(
                "GetTransferItems for transfer {TransferId}: Returning {LocationCount} locations with {ItemCount} total items",
                transferId, locations.Count, locations.Sum(l => l.TotalItems));

            foreach (var loc in locations)
            {
                _logger.LogInformation("  Location {LocationId} '{LocationName}': {ItemCount} items, {TotalQty} total quantity",
                    loc.LocationId, loc.LocationName, loc.Items.Count, loc.TotalItems);
            }

            // The empty-transfer branch above uses Json() with the app's configured serializer
            // settings. Here, a null naming policy keeps the property names exactly as written,
            // e.g. LocationId and QuantityLoaded, instead of applying a camelCase policy.
            return new JsonResult(new { Locations = locations }, new JsonSerializerOptions
            {
                PropertyNamingPolicy = null // PascalCase for .NET conventions
            });
        }

        /// <summary>
        /// Helper method to get all item IDs for a transfer item (handles both single and grouped items)
        /// </summary>
        private List<int> GetAllItemIdsForTransferItem(LocationTransferItem transferItem)
        {
            var itemIds = new List<int>();

            // GroupedItemIds takes precedence: when it is non-empty, ItemId is ignored even if
            // set. Example: "12, x,0,7" yields [12, 7], because tokens that fail to parse become 0
            // and are filtered out with all non-positive values. If neither source gives a
            // positive ID, the list is empty.
            if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
            {
                // Grouped items: Parse CSV
                var groupedIds = transferItem.GroupedItemIds
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => int.TryParse(id.Trim(), out var parsed) ? parsed : 0)
                    .Where(id => id > 0)
                    .ToList();

                itemIds.AddRange(groupedIds);
            }
            else if (transferItem.ItemId != null && transferItem.ItemId > 0)
            {
                // Single item
                itemIds.Add(transferItem.ItemId.Value);
            }

            return itemIds;
        }

        /// <summary>
        /// Interpolated strings put the values into the message text rather than structured log
        /// fields. A null Items list logs as a count of 0 and an empty join.
        /// </summary>
        private void LogMultiItemTransferDetails(MultiItemTransferViewModel vm)
        {
            _logger.LogInformation($"Transfer request: Source={vm.SourceLocationId}, Dest={vm.DestinationLocationId}, Items={vm.Items?.Count ?? 0}");
            if (vm.JobId.HasValue)
            {
                _logger.LogInformation($"Job transfer: JobId={vm.JobId}, Items={string.Join(",", vm.Items?.Select(i => $"{i.ItemId}:{i.ItemName}") ?? Array.Empty<string>())}");
            }
        }
        /// <summary>
        /// Does nothing without a SalesOrderId. Otherwise the order must exist in the same
        /// organization, and its DestinationLocationId must equal the requested destination.
        /// Failures only add ModelState errors, so they affect the request only if the caller
        /// checks ModelState afterwards.
        /// </summary>
        private async Task ValidateSalesOrderIntegrationAsync(MultiItemTransferViewModel vm, int orgId)
        {
            if (vm.SalesOrderId == null) return;

            var salesOrder = await _context.SalesOrders
                .FirstOrDefaultAsync(so => so.Id == vm.SalesOrderId && so.OrganizationId == orgId);

            if (salesOrder == null)
            {
                ModelState.AddModelError("SalesOrderId", "Sales order not found");
                _logger.LogWarning("Sales order {SalesOrderId} not found for organization {OrgId}", vm.SalesOrderId, orgId);
            }
            else if (salesOrder.DestinationLocationId != vm.DestinationLocationId)
            {
                ModelState.AddModelError("DestinationLocationId", "Destination location does not match sales order");
                _logger.LogWarning("Sales order {SalesOrderId} destination mismatch: expected {ExpectedLoc}, got {ActualLoc}",
                    vm.SalesOrderId, salesOrder.DestinationLocationId, vm.DestinationLocationId);
            }
        }

        private bool ValidateTransferVm(MultiItemTransferViewModel vm)
        {
            var valid = true;

            // Zero passes this check; only negative IDs are rejected.
            if (vm.SourceLocationId < 0 || vm.DestinationLocationId < 0)
            {
                ModelState.AddModelError("", "Invalid location IDs");
                valid = false;
            }
            // The equality test only runs when both IDs are positive, so two zero IDs are not
            // reported as the same location. Errors accumulate, so one request can collect
            // several.
            if (vm.SourceLocationId > 0 && vm.DestinationLocationId > 0 &&
                vm.SourceLocationId == vm.DestinationLocationId)
            {
                ModelState.AddModelError("DestinationLocationId",
                    "Source and destination cannot be the same");
                valid = false;
            }
            // Either detailed Items or bare SelectedItemIds satisfies this rule; only both being
            // empty fails.
            if (!vm.Items.Any() && !vm.SelectedItemIds.Any())
            {
                ModelState.AddModelError("Items", "At least one item must be selected");
                valid = false;
            }
            return valid;
        }

        private void LogModelStateErrors()
        {
            // Only keys with at least one error are logged, one warning per key with its messages
            // joined by commas.
            foreach (var error in ModelState.Where(e => e.Value.Errors.Any()))
            {
                _logger.LogWarning($"Validation error - {error.Key}: {string.Join(", ", error.Value.Errors.Select(e => e.ErrorMessage))}");
            }
        }

        /// <summary>
        /// Order matters here. The Completed status and the completing user are saved first. The
        /// transfer is then queried again with its items included. All per-row and per-item changes
        /// are then saved in the final SaveChangesAsync.
        /// </summary>
        private async Task AutoCompleteTransferIfJobAsync(LocationTransferLog transfer, ApplicationUser user)
        {
            transfer.Status = TransferStatus.Completed;
            transfer.CompletedById = user.Id;
            await _context.SaveChangesAsync();

            var completedTransfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                .ThenInclude(ti => ti.Item)
                .FirstOrDefaultAsync(t => t.Id == transfer.Id);

            if (completedTransfer != null)
            {
                foreach (var transferItem in completedTransfer.TransferItems)
                {
                    // Takes the picked quantity when it is recorded, otherwise the planned
                    // quantity. Example: Quantity 5 with QuantityPicked 3 delivers 3; with
                    // QuantityPicked null it delivers 5.
                    transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;

                    // Failed and returned rows keep their status. Their items are still
                    // consumed below, because this loop does not check status.
                    if (transferItem.Status != TransferItemStatus.Failed &&
                        transferItem.Status != TransferItemStatus.Returned)
                    {
                        transferItem.Status = TransferItemStatus.Delivered;
                    }

                    var itemIds = GetAllItemIdsForTransferItem(transferItem);
                    // Items already soft-deleted in the database are excluded from the query and
                    // left untouched.
                    var physicalItems = await _context.Items
                        .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted)
                        .ToListAsync();

                    foreach (var item in physicalItems)
                    {
                        // Consumption is a soft delete. The item row is kept, moved to the
                        // transfer's destination, detached from its active transfer, and tagged in
                        // its description with the UTC date.
                        item.IsDeleted = true;
                        item.LocationId = completedTransfer.DestinationLocationId;
                        item.ActiveTransferId = null;
                        item.Description = $"{item.Description} [AUTO-CONSUMED at completed job {DateTime.UtcNow:yyyy-MM-dd}]";
                    }
                }

                // Sub-unit lines go through the separate service with their own note, which
                // carries the UTC time and the user name, or "System" when there is none.
                await _subUnits.FulfillSubUnitLinesAsync(completedTransfer,
                    $"[CONSUMED on {DateTime.UtcNow:yyyy-MM-dd HH:mm} by {user?.UserName ?? "System"} - Sub-units, auto-consumed at completed job]");

                await _context.SaveChangesAsync();
                // TempData carries this warning to the next request, so a redirecting caller can
                // still show it.
                TempData["WarningMessage"] = "Transfer auto-completed. Items consumed at completed job site.";
            }
        }

        /// <summary>
        /// Completed and Pending each get their own message; every other status gets the "ready to
        /// begin" text.
        /// </summary>
        internal static string GetTransferSuccessMessage(LocationTransferLog transfer)
        {
            if (transfer.Status == TransferStatus.Completed)
                return "Transfer created and auto-completed.";
            if (transfer.Status == TransferStatus.Pending)
                return "Transfer created and sent for approval.";
            return "Transfer created and ready to begin.";
        }

    }
}
