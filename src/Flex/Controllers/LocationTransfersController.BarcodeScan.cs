/*
 * Handles a barcode scan made while picking a location transfer and records one unit as picked.
 * The barcode is first resolved to a concrete item through the barcode service and, failing that,
 * to an item template barcode in the user's organization. The transfer's lines are then scanned
 * for the first one whose item matches and sits at the selected location with quantity still open.
 * That line is incremented and stamped as scanned, its linked sales order line is incremented too,
 * and everything is saved at once. Every outcome, including exceptions, comes back as a JSON
 * object with success and message fields.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;

using TrackingLabel =
    (string Barcode,
    string Description,
    string Company,
    string ToCompany,
    string Quantity,
    string Weight,
    string ParcelType);

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// Failures are not signalled by HTTP status: each path returns a JsonResult, so callers must
    /// read the success flag to know whether a unit was recorded.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ScanTransferBarcode(int transferId, string barcodeValue, int currentLocationId)
    {
        _logger.LogInformation("=== ScanTransferBarcode ENTRY: transferId={TransferId}, barcode={BarcodeValue}, locationId={LocationId} ===", transferId, barcodeValue, currentLocationId);

        try
        {
            _logger.LogInformation("ScanTransferBarcode called: transferId={TransferId}, barcode={BarcodeValue}, locationId={LocationId}",
                transferId, barcodeValue, currentLocationId);

            // The user is resolved from the request's claims principal; without one there is no
            // organization to scope the lookups, so the scan stops here.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                _logger.LogError("User not authenticated");
                return Json(new { success = false, message = "User not authenticated" });
            }

            _logger.LogInformation("User: {UserName}, OrgId: {OrgId}", user.UserName, user.OrganizationId);

            // First try to find an item by barcode
            var item = await _barcodeService.FindItemByBarcodeValueAsync(barcodeValue, user.OrganizationId);

            // These three are filled by whichever lookup branch runs and are read afterwards, both
            // for the failure message and for the increment.
            LocationTransferItem? matchingTransferItem = null;
            string itemName = "";
            List<LocationTransferItem>? allTransferItems = null;

            // If item found, search for matching transfer item
            if (item != null)
            {
                _logger.LogInformation("Found item: Id={ItemId}, Name={ItemName}, TemplateId={TemplateId}",
                    item.Id, item.Name, item.TemplateId);
                itemName = item.Name;

                // Get all transfer items for this transfer with item details
                var allTransferItemsQuery = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId &&
                                ti.Transfer.OrganizationId == user.OrganizationId)
                    .ToListAsync();

                // Kept so the failure message can report how many lines the transfer has.
                allTransferItems = allTransferItemsQuery;

                _logger.LogInformation("Found {Count} transfer items for transfer {TransferId}", allTransferItemsQuery.Count, transferId);

                // List all items, filtered to the current location only
                foreach (var ti in allTransferItemsQuery)
                {
                    // The query has no ordering, so when several lines qualify, the first in the
                    // order returned wins and the loop stops there.
                    _logger.LogInformation("TransferItem {TransferItemId}: ItemId={ItemId}, Item.TemplateId={TemplateId}, Item.LocationId={LocationId}, Quantity={Quantity}, QuantityPicked={QuantityPicked}, GroupedItemIds={GrouppedItemIds}",
                        ti.Id, ti.ItemId, ti.Item?.TemplateId, ti.Item?.LocationId, ti.Quantity, ti.QuantityPicked, ti.GroupedItemIds);

                    // PRIORITY 1: Match by TemplateId (most common case)
                    if (item.TemplateId.HasValue &&
                        ti.Item?.TemplateId == item.TemplateId)
                    {
                        // Template matches - check if it's the right location group
                        if (ti.Item.LocationId != currentLocationId)
                        {
                            // Transfer lines are grouped per source location, so a line for the
                            // same template at another location is skipped rather than counted as
                            // a match.
                            _logger.LogInformation("  ✗ Template matches but wrong location group (Group is for location {GroupLocationId}, user selected {CurrentLocationId})",
                                ti.Item.LocationId, currentLocationId);
                            continue; // Skip this group - wrong location
                        }

                        // A null QuantityPicked counts as zero. For example, with Quantity 3, a
                        // picked count of 2 matches and becomes 3, while a picked count of 3 is
                        // skipped as complete. This check keeps the picked count from ever
                        // exceeding Quantity through this method.
                        if ((ti.QuantityPicked ?? 0) < ti.Quantity)
                        {
                            matchingTransferItem = ti;
                            _logger.LogInformation("  ✓ MATCHED via TemplateId={TemplateId} for location {LocationId}!", item.TemplateId, currentLocationId);
                            break; // Found matching item with remaining quantity
                        }
                        else
                        {
                            _logger.LogInformation("  ✗ Template and location match but already fully picked ({QuantityPicked}/{Quantity})",
                                ti.QuantityPicked, ti.Quantity);
                        }
                    }
                    // PRIORITY 2: Fallback - match by ItemId (for singular item groups or edge cases)
                    else if (ti.ItemId == item.Id)
                    {
                        // ItemId matches - check if it's the right location group
                        if (ti.Item == null || ti.Item.LocationId != currentLocationId)
                        {
                            // Reached only when the template check did not apply: either the
                            // scanned item has no template, or the line's template differs. In
                            // that case only the exact item id can match.
                            _logger.LogInformation("  ✗ ItemId matches but wrong location group (Group is for location {GroupLocationId}, user selected {CurrentLocationId})",
                                ti.Item?.LocationId, currentLocationId);
                            continue; // Skip this group - wrong location
                        }

                        if ((ti.QuantityPicked ?? 0) < ti.Quantity)
                        {
                            matchingTransferItem = ti;
                            _logger.LogInformation("  ✓ MATCHED via ItemId for location {LocationId}!", currentLocationId);
                            break; // Found matching item with remaining quantity
                        }
                        else
                        {
                            _logger.LogInformation("  ✗ ItemId and location match but already fully picked");
                        }
                    }
                    else
                    {
                        _logger.LogInformation("  ✗ No match (Item Template={ItemTemplateId}, Transfer Template={TransferTemplateId})",
                            item.TemplateId, ti.Item?.TemplateId);
                    }
                }

                // This is only logged; the shared check after both branches builds the reply.
                if (matchingTransferItem == null)
                {
                    _logger.LogWarning("!!! NO MATCH FOUND for item {ItemId} (template={TemplateId}) in transfer {TransferId}",
                        item.Id, item.TemplateId, transferId);
                }
            }
            else
            {
                // Item not found - try looking up as a template barcode

                var template = await _context.ItemTemplateBarcodes.Where(itb => itb.BarcodeValue == barcodeValue && itb.OrganizationId == user.OrganizationId).Include(itb => itb.ItemTemplate).FirstOrDefaultAsync();
                // Neither an item nor a template barcode matched, so the scan ends before any
                // transfer lines are loaded.
                if (template == null)
                {
                    return Json(new { success = false, message = $"No item or template found with barcode: {barcodeValue}" });
                }
                // The template name stands in for the item name in both the success and the
                // failure message.
                itemName = template.ItemTemplate.Name;

                // Get all transfer items for this transfer with item details
                var allTransferItemsQuery = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId &&
                                ti.Transfer.OrganizationId == user.OrganizationId)
                    .ToListAsync();

                allTransferItems = allTransferItemsQuery;

                // In this branch there is no concrete item, so lines are matched on template
                // alone, with the same location and remaining-quantity rules as above.
                foreach (var ti in allTransferItemsQuery)
                {
                    _logger.LogInformation("Template scan: TransferItem {TransferItemId}: Item.TemplateId={TemplateId}, Item.LocationId={LocationId}, Quantity={Quantity}, QuantityPicked={QuantityPicked}",
                        ti.Id, ti.Item?.TemplateId, ti.Item?.LocationId, ti.Quantity, ti.QuantityPicked);

                    // When scanning by template barcode, match by template only
                    if (ti.Item?.TemplateId == template.ItemTemplateId)
                    {
                        // Template matches - check if it's the right location group
                        if (ti.Item.LocationId != currentLocationId)
                        {
                            _logger.LogInformation("  ✗ Template matches but wrong location group (Group is for location {GroupLocationId}, user selected {CurrentLocationId})",
                                ti.Item.LocationId, currentLocationId);
                            continue; // Skip this group - wrong location
                        }

                        if ((ti.QuantityPicked ?? 0) < ti.Quantity)
                        {
                            matchingTransferItem = ti;
                            _logger.LogInformation("  ✓ MATCHED template {TemplateId} for location {LocationId}!", template.ItemTemplateId, currentLocationId);
                            break; // Found matching item with remaining quantity
                        }
                        else
                        {
                            _logger.LogInformation("  ✗ Template and location match but already fully picked ({QuantityPicked}/{Quantity})",
                                ti.QuantityPicked, ti.Quantity);
                        }
                    }
                }
            }

            if (matchingTransferItem == null)
            {
                _logger.LogWarning("Item '{ItemName}' is not in transfer {TransferId} or already fully picked", itemName, transferId);
                // In the template branch item is null, so the id and template fields appear blank
                // in this text.
                string debugInfo = $"DEBUG: Scanned item ID={item?.Id}, Template={item?.TemplateId}. Transfer has {allTransferItems?.Count ?? 0} items.";
                return Json(new { success = false, message = $"Item '{itemName}' is not in this transfer or already fully picked. {debugInfo}" });
            }

            // Update the quantity picked
            int oldQtyPicked = matchingTransferItem.QuantityPicked ?? 0;
            // Each scan adds exactly one unit, whatever the line's Quantity is.
            matchingTransferItem.QuantityPicked = (matchingTransferItem.QuantityPicked ?? 0) + 1;

            _logger.LogInformation("Incrementing QuantityPicked: {OldValue} -> {NewValue}", oldQtyPicked, matchingTransferItem.QuantityPicked);

            // Keep the manual "Scanned" column in sync automatically
            matchingTransferItem.Scanned = true;
            // The line's scanned flag, time in UTC and scanning user are overwritten on every
            // scan, so they reflect the most recent scan rather than the first.
            matchingTransferItem.ScannedAt = DateTime.UtcNow;
            matchingTransferItem.ScannedById = user.Id;

            // Also update the linked SalesOrderItem if this transfer item is for a sales order
            if (matchingTransferItem.SalesOrderItemId.HasValue)
            {
                // The sales order line is loaded through the same context and is tracked, so its
                // change is written by the same save as the transfer line.
                var salesOrderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == matchingTransferItem.SalesOrderItemId.Value);

                if (salesOrderItem != null)
                {
                    // SalesOrderItem.QuantityPicked is decimal, so increment it
                    decimal oldSalesOrderQtyPicked = salesOrderItem.QuantityPicked;
                    // The sales order line's picked count has no upper bound here; it simply goes
                    // up by one for each matched scan.
                    salesOrderItem.QuantityPicked += 1;

                    _logger.LogInformation("Incrementing SalesOrderItem {SalesOrderItemId} QuantityPicked: {OldValue} -> {NewValue}",
                        salesOrderItem.Id, oldSalesOrderQtyPicked, salesOrderItem.QuantityPicked);
                }
                else
                {
                    // A missing sales order line does not block the scan; the transfer line is
                    // still updated and saved.
                    _logger.LogWarning("SalesOrderItem {SalesOrderItemId} not found for transfer item {TransferItemId}",
                        matchingTransferItem.SalesOrderItemId.Value, matchingTransferItem.Id);
                }
            }

            // One SaveChangesAsync writes both the transfer line and any sales order line in a
            // single database transaction, so they are stored together or not at all.
            await _context.SaveChangesAsync();
            _logger.LogInformation("SaveChanges completed successfully");

            // Read after saving to build the reply. For example, the third of five units produces
            // "✓ Scanned: <name> (3/5)".
            int finalQuantityPicked = matchingTransferItem.QuantityPicked ?? 0;
            int quantity = matchingTransferItem.Quantity;

            return Json(new
            {
                success = true,
                message = $"✓ Scanned: {itemName} ({finalQuantityPicked}/{quantity})"
            });
        }
        catch (Exception ex)
        {
            // Any exception from a lookup or from the save lands here; the exception text is
            // passed back to the caller as the message.
            _logger.LogError(ex, "Error scanning barcode for transfer {TransferId}: {ErrorMessage}", transferId, ex.Message);
            _logger.LogError("Stack trace: {StackTrace}", ex.StackTrace);
            return Json(new { success = false, message = "Error: " + ex.Message });
        }
    }
}
