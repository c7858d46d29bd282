/*
 * Records picking and quantity edits on a stock transfer's lines. A barcode scan adds one picked
 * unit to a matching line. An unpick removes picked units. Two edit paths reset the units of one
 * line, or of a group of lines, before the transfer leaves. Each path loads LocationTransferItem
 * rows for the transfer, checks the organization, changes them, moves the linked SalesOrderItem's
 * QuantityPicked to match, and commits with one SaveChangesAsync. The public unpick and edit
 * methods run their Locked counterparts through WithSalesOrderPickLockAsync. The edits first pass
 * QuantityEditRefusal and then hand the unit change to SetLineUnitsAsync.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Stock-transfer pick/edit orchestration: barcode scans, unpick, and
    /// before-transfer quantity adjustment. Edits to a transfer line also keep the
    /// linked SalesOrderItem's picked quantity in step.
    /// </summary>
    public sealed partial class StockTransferService : IStockTransferService
    {
        /// <summary>
        /// Turns one scanned barcode into one picked unit on the first transfer line that still
        /// needs it. It tries an item barcode first and a template barcode second. It returns
        /// NotFound when neither barcode exists, Rejected when no open line matches, and Success
        /// with the line's new picked/quantity counts otherwise. Only a Success path writes to the
        /// database.
        /// </summary>
        private async Task<StockTransferScanResult> ScanBarcodeLockedAsync(
            int transferId, string barcodeValue, int? currentLocationId,
            int organizationId, ApplicationUser actor)
        {
            var user = actor;

            // Look up the item by barcode
            var itemBarcode = await _context.ItemBarcodes
                .Include(b => b.Item)
                    .ThenInclude(i => i.Location)
                .Include(b => b.Item)
                    .ThenInclude(i => i.Template)
                .Where(b => b.BarcodeValue == barcodeValue && b.OrganizationId == organizationId)
                .FirstOrDefaultAsync();

            // Null when the barcode is not an item barcode in this organization, which sends
            // control to the template-barcode branch below.
            var item = itemBarcode?.Item;

            // Find matching transfer item based on barcode type
            LocationTransferItem matchingTransferItem = null;
            // Stays empty only if an item barcode resolves to an item with no name; both branches
            // set it before it is used in a result message.
            string itemName = "";
            List<LocationTransferItem> transferItems = null;

            if (item != null)
            {
                _logger.LogInformation("Found item: Id={ItemId}, Name={ItemName}, TemplateId={TemplateId}", item.Id, item.Name, item.TemplateId);
                itemName = item.Name;

                // Load each line's Item and Template so lines can be matched by TemplateId
                transferItems = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                    .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId && ti.Transfer.OrganizationId == organizationId)
                    .ToListAsync();

                // Lines are tried in list order and the first qualifying one wins. When the
                // scanned item has a template, any line whose item shares that template qualifies,
                // so one scan can land on a line for a different physical item of the same
                // template. A line with a different template, or when the scanned item has no
                // template, can still match by exact ItemId.
                foreach (var tItem in transferItems)
                {
                    // Group multiple items by TemplateId when available
                    if (item.TemplateId != null && tItem.Item?.TemplateId == item.TemplateId)
                    {
                        // With a location given, only lines whose item sits at that location can
                        // take the scan; null means any location.
                        if (currentLocationId != null && tItem.Item.LocationId != currentLocationId)
                            continue;

                        // Full lines are skipped, so repeated scans spill onto the next line. For
                        // example, two lines of the same template with Quantity 2 each: the first
                        // two scans fill line one and the third goes to line two.
                        if ((tItem.QuantityPicked ?? 0) >= tItem.Quantity)
                            continue;

                        matchingTransferItem = tItem;
                        break; // Take the FIRST transfer line that needs this barcode
                    }
                    // Fallback: direct ItemId match for individually tracked items
                    else if (tItem.ItemId == item.Id && tItem.Item != null)
                    {
                        if (currentLocationId != null && tItem.Item.LocationId != currentLocationId)
                            continue;

                        if ((tItem.QuantityPicked ?? 0) < tItem.Quantity)
                        {
                            matchingTransferItem = tItem;
                            break;
                        }
                    }
                }

                // This warning fires only for a known item; the rejection result is built once
                // below for both branches.
                if (matchingTransferItem == null)
                {
                    _logger.LogWarning("!!! NO MATCH FOUND for item {ItemId} (template={TemplateId}) in transfer {TransferId}", item.Id, item.TemplateId, transferId);
                }
            }
            else
            {
                // Maybe it's an item template barcode?
                var templateBarcode = await _context.ItemTemplateBarcodes
                    .Include(itb => itb.ItemTemplate)
                    .Where(itb => itb.BarcodeValue == barcodeValue && itb.OrganizationId == organizationId)
                    .FirstOrDefaultAsync();

                // A value that is neither an item barcode nor a template barcode ends the scan
                // here with NotFound and no changes.
                if (templateBarcode == null)
                {
                    return new StockTransferScanResult(
                        StockTransferActionOutcome.NotFound,
                        "No item or template found with barcode: " + barcodeValue);
                }

                // For a template barcode the reported name is the template's, since no single item
                // was scanned.
                itemName = templateBarcode.ItemTemplate.Name;

                transferItems = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                    .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId && ti.Transfer.OrganizationId == organizationId)
                    .ToListAsync();

                foreach (var tItem in transferItems)
                {
                    // Matching is by template only, so a line whose Item is null never matches
                    // here.
                    if (tItem.Item?.TemplateId == templateBarcode.ItemTemplateId)
                    {
                        // Location Awareness: if we are looking for a specific location, check it
                        if (currentLocationId != null && tItem.Item.LocationId != currentLocationId)
                            continue;

                        if ((tItem.QuantityPicked ?? 0) < tItem.Quantity)
                        {
                            matchingTransferItem = tItem;
                            break; // Take the first one that needs items
                        }
                    }
                }
            }

            if (matchingTransferItem == null)
            {
                _logger.LogWarning("Item '{ItemName}' is not in transfer {TransferId} or already fully picked", itemName, transferId);

                var debugMsg = $"DEBUG: Scanned item ID={item?.Id}, Template={item?.TemplateId}. Transfer has {transferItems?.Count ?? 0} items.";
                return new StockTransferScanResult(
                    StockTransferActionOutcome.Rejected,
                    "Item '" + itemName + "' is not in this transfer or already fully picked. " + debugMsg,
                    itemName);
            }

            // Increment the picked quantity
            matchingTransferItem.QuantityPicked = (matchingTransferItem.QuantityPicked ?? 0) + 1;
            // The scanned flag and who/when fields are overwritten on every scan, so they describe
            // the latest scan of the line, not the first.
            matchingTransferItem.Scanned = true;
            matchingTransferItem.ScannedAt = DateTime.UtcNow;
            matchingTransferItem.ScannedById = user.Id;

            // Update the corresponding SalesOrderItem if linked
            if (matchingTransferItem.SalesOrderItemId != null)
            {
                // The linked sales-order line is bumped by exactly one unit to stay in step with
                // the transfer line's increment above.
                var soItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == matchingTransferItem.SalesOrderItemId.Value);
                if (soItem != null)
                {
                    // Increment by physical units (not barcode format units)
                    soItem.QuantityPicked += 1;
                    // Runs before the single SaveChangesAsync below, so the pick counts and the
                    // audit call's work share one commit.
                    await SalesOrderPickAudit.RecordAsync(_context, soItem.SalesOrderId, user);
                }
                else
                {
                    // A missing SalesOrderItem does not stop the scan; the transfer line is still
                    // saved as picked.
                    _logger.LogWarning("SalesOrderItem {SalesOrderItemId} not found for transfer item {TransferItemId}",
                        matchingTransferItem.SalesOrderItemId.Value, matchingTransferItem.Id);
                }
            }

            await _context.SaveChangesAsync();

            // Read after saving, so the result shows the committed count, e.g. 3 of 5 gives
            // "(3/5)".
            var picked = matchingTransferItem.QuantityPicked ?? 0;
            var quantity = matchingTransferItem.Quantity;

            return new StockTransferScanResult(
                StockTransferActionOutcome.Success,
                $"✓ Scanned: {itemName} ({picked}/{quantity})",
                itemName,
                matchingTransferItem.Id,
                picked,
                quantity);
        }

        /// <summary>
        /// Takes units off a transfer line's picked count and the linked sales-order line. When
        /// transferItemId is given it picks the exact line; otherwise itemId and locationId pick
        /// the first line for that item at that location.
        /// </summary>
        public async Task<StockTransferLinePickResult> UnpickLineAsync(
            int transferId, int? transferItemId, int itemId, int locationId, int? units,
            int organizationId, ApplicationUser actor)
        {
            // Unpick mutates LocationTransferItem.QuantityPicked and
            // the linked SalesOrderItem together — run the whole load-mutate-save
            // inside the per-transfer lock so concurrent picks can't interleave.
            return await WithSalesOrderPickLockAsync(transferId, organizationId,
                () => UnpickLineLockedAsync(transferId, transferItemId, itemId, locationId, units,
                    organizationId, actor));
        }

        /// <summary>
        /// Validates that the line exists, has picked units and that the request is within range
        /// before changing anything; every rejection returns without saving.
        /// </summary>
        private async Task<StockTransferLinePickResult> UnpickLineLockedAsync(
            int transferId, int? transferItemId, int itemId, int locationId, int? units,
            int organizationId, ApplicationUser actor)
        {
            var user = actor;

            // Find the transfer item
            LocationTransferItem transferItem;
            // A given transferItemId takes precedence, and itemId and locationId are then ignored
            // for the lookup.
            if (transferItemId.HasValue)
            {
                transferItem = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .FirstOrDefaultAsync(ti =>
                        ti.Id == transferItemId.Value &&
                        ti.LocationTransferLogId == transferId &&
                        ti.Transfer.OrganizationId == organizationId);
            }
            else
            {
                // Without a line id, several lines for the same item at the same location are not
                // distinguished; the first returned is used.
                transferItem = await _context.LocationTransferItems
                    .Include(ti => ti.Item)
                        .ThenInclude(i => i.Template)
                    .Where(ti => ti.LocationTransferLogId == transferId &&
                                ti.Transfer.OrganizationId == organizationId &&
                                ti.ItemId == itemId &&
                                ti.Item.LocationId == locationId)
                    .FirstOrDefaultAsync();
            }

            if (transferItem == null)
            {
                _logger.LogWarning("No transfer item found for transferId={TransferId}, itemId={ItemId}, locationId={LocationId}, transferItemId={TransferItemId}",
                    transferId, itemId, locationId, transferItemId);
                return new StockTransferLinePickResult(
                    StockTransferActionOutcome.NotFound,
                    "Item not found in this transfer for the selected location");
            }

            var currentPicked = transferItem.QuantityPicked ?? 0;
            // Covers both a null and a zero QuantityPicked, because null is treated as zero above.
            if (currentPicked <= 0)
            {
                return new StockTransferLinePickResult(
                    StockTransferActionOutcome.Rejected,
                    "Item '" + (transferItem.Item?.Name ?? "Misc item") + "' has no picked quantity to remove");
            }

            // A null units means "remove everything picked". For example, with 3 picked, null
            // removes 3, units 2 leaves 1, and units 0 or 4 is rejected by the range check.
            var requested = units ?? currentPicked;
            if (requested < 1 || requested > currentPicked)
            {
                return new StockTransferLinePickResult(
                    StockTransferActionOutcome.Rejected,
                    $"Cannot remove {requested} picked '{transferItem.Item?.Name ?? "Misc item"}': {currentPicked} picked ({currentPicked}/{transferItem.Quantity})");
            }

            // Decrement picked quantity
            transferItem.QuantityPicked = currentPicked - requested;

            // Reset scanned flag if no more items are picked
            if (transferItem.QuantityPicked <= 0)
            {
                // Clearing these only at zero keeps the last-scan details while any unit remains
                // picked.
                transferItem.Scanned = false;
                transferItem.ScannedAt = null;
                transferItem.ScannedById = null;
            }

            _logger.LogInformation("ManualUnpick: QuantityPicked for transfer item {TransferItemId}: {Old} -> {New}",
                transferItem.Id, currentPicked, transferItem.QuantityPicked);

            // Also update the linked SalesOrderItem
            if (transferItem.SalesOrderItemId != null)
            {
                // The sales-order line is lowered by the same number of units, floored at zero. A
                // line already at zero is left alone. For example, 2 picked minus 5 removed gives
                // 0, not -3.
                var soItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == transferItem.SalesOrderItemId.Value);
                if (soItem != null && soItem.QuantityPicked > 0)
                {
                    // Decrement by physical units (not barcode format units)
                    soItem.QuantityPicked = Math.Max(0m, soItem.QuantityPicked - requested);
                    await SalesOrderPickAudit.RecordAsync(_context, soItem.SalesOrderId, user);
                }
            }

            // The transfer line, the sales-order line and the audit call's work are saved together
            // here.
            await _context.SaveChangesAsync();

            var picked = transferItem.QuantityPicked ?? 0;
            var quantity = transferItem.Quantity;
            var itemName = transferItem.Item?.Name ?? "Item";

            return new StockTransferLinePickResult(
                StockTransferActionOutcome.Success,
                $"Removed {requested} picked '{itemName}' ({picked}/{quantity})",
                transferItem.Id,
                picked,
                quantity);
        }

        /// <summary>
        /// Sets one transfer line's units to a new quantity, found by transfer and item.
        /// </summary>
        public async Task<StockTransferActionResult> UpdateLineQuantityByItemAsync(
            int transferId, int itemId, int newQuantity, int organizationId)
        {
            // Edit mutates the transfer line AND the linked
            // SalesOrderItem — run it atomically under the per-transfer lock.
            return await WithSalesOrderPickLockAsync(transferId, organizationId,
                () => UpdateLineQuantityByItemLockedAsync(transferId, itemId, newQuantity, organizationId));
        }

        /// <summary>
        /// The order is: reject negatives, find the line, check the organization, check the status,
        /// apply the units, shift the sales-order pick count, then save. Each early return leaves
        /// the database unchanged.
        /// </summary>
        private async Task<StockTransferActionResult> UpdateLineQuantityByItemLockedAsync(
            int transferId, int itemId, int newQuantity, int organizationId)
        {
            // Validate quantity
            if (newQuantity < 0)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected,
                    transferId,
                    "Quantity cannot be negative");
            }

            // The query does not filter by organization, so an existing line from another
            // organization is reported as AccessDenied rather than NotFound.
            var transferItem = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                .FirstOrDefaultAsync(ti =>
                    ti.LocationTransferLogId == transferId &&
                    ti.ItemId == itemId);

            if (transferItem == null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    transferId,
                    "Transfer item not found");
            }

            if (transferItem.Transfer.OrganizationId != organizationId)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.AccessDenied,
                    transferId,
                    "Unauthorized");
            }

            // Can't edit quantities after the transfer leaves.
            var refusal = QuantityEditRefusal(transferItem.Transfer);
            if (refusal != null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected, transferId, refusal);
            }

            // Update the quantity.
            var applied = await SetLineUnitsAsync(
                transferItem.Transfer, new[] { transferItem }, newQuantity);
            // A SetLineUnitsAsync error ends the edit before the sales-order line is touched or
            // anything is saved.
            if (applied.Error != null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected, transferId, applied.Error);
            }

            // If this item is linked to a SalesOrderItem, shift its picked qty by the
            // same change, kept between zero and the ordered quantity.
            if (transferItem.SalesOrderItemId != null && transferItem.Transfer.SalesOrderId != null)
            {
                // The change is applied as a delta and clamped to between zero and the ordered
                // quantity. For example, with picked 4 and ordered 6, a line going from 5 to 8
                // units adds 3, giving 7, which is capped to 6.
                var soiForDelta = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == transferItem.SalesOrderItemId.Value);
                if (soiForDelta != null)
                {
                    soiForDelta.QuantityPicked = Math.Min(
                        Math.Max(0m, soiForDelta.QuantityPicked + (applied.AppliedTotal - applied.PreviousTotal)),
                        soiForDelta.QuantityOrdered);
                }
            }
            await _context.SaveChangesAsync();

            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "Quantity updated successfully");
        }

        /// <summary>
        /// Sets one combined unit total across several transfer lines for the same transfer,
        /// selected by item id.
        /// </summary>
        public async Task<StockTransferActionResult> UpdateGroupedQuantityAsync(
            int transferId, IReadOnlyCollection<int> itemIds, int newTotalQuantity, int organizationId)
        {
            // Same as UpdateLineQuantityByItemAsync — serialise the
            // transfer + SalesOrderItem mutation under the per-transfer lock.
            return await WithSalesOrderPickLockAsync(transferId, organizationId,
                () => UpdateGroupedQuantityLockedAsync(transferId, itemIds, newTotalQuantity, organizationId));
        }

        /// <summary>
        /// A null itemIds is treated as empty, which matches no lines and returns NotFound.
        /// </summary>
        private async Task<StockTransferActionResult> UpdateGroupedQuantityLockedAsync(
            int transferId, IReadOnlyCollection<int> itemIds, int newTotalQuantity, int organizationId)
        {
            // Validate quantity
            if (newTotalQuantity < 0)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected,
                    transferId,
                    "Quantity cannot be negative");
            }

            itemIds ??= Array.Empty<int>();
            // Ordering by Id makes First below the lowest-id line. That line supplies the transfer
            // for the organization and status checks and the SalesOrderItemId for the pick update.
            var transferItems = await _context.LocationTransferItems
                .Include(ti => ti.Transfer)
                .Where(ti => ti.LocationTransferLogId == transferId && ti.ItemId.HasValue && itemIds.Contains(ti.ItemId.Value))
                .OrderBy(ti => ti.Id)
                .ToListAsync();

            if (!transferItems.Any())
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.NotFound,
                    transferId,
                    "Transfer items not found");
            }

            // All loaded lines share transferId, so any line's Transfer stands for the whole
            // group.
            var transfer = transferItems.First().Transfer;
            if (transfer.OrganizationId != organizationId)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.AccessDenied,
                    transferId,
                    "Unauthorized");
            }

            // Can't edit quantities after the transfer leaves.
            var refusal = QuantityEditRefusal(transfer);
            if (refusal != null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected, transferId, refusal);
            }

            // Only the first line's SalesOrderItemId is used; the group is treated as tracking one
            // sales-order line.
            var salesOrderItemId = transferItems.First().SalesOrderItemId;

            // The whole group and the new total go to SetLineUnitsAsync, which decides how the
            // total is spread over the lines.
            var applied = await SetLineUnitsAsync(transfer, transferItems, newTotalQuantity);
            if (applied.Error != null)
            {
                return new StockTransferActionResult(
                    StockTransferActionOutcome.Rejected, transferId, applied.Error);
            }

            // If this transfer line is tracked against a SalesOrderItem, set its
            // picked quantity to the new total, capped at the ordered quantity.
            if (salesOrderItemId != null && transfer.SalesOrderId != null)
            {
                var soi = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => soi.Id == salesOrderItemId.Value);
                // Unlike the single-line edit, the pick count is replaced, not shifted: it becomes
                // the applied total capped at the ordered quantity. For example, a total of 9
                // against 6 ordered sets it to 6.
                if (soi != null)
                {
                    soi.QuantityPicked = Math.Min(applied.AppliedTotal, soi.QuantityOrdered);
                }
            }
            await _context.SaveChangesAsync();

            return new StockTransferActionResult(
                StockTransferActionOutcome.Success,
                transferId,
                "Quantities updated successfully");
        }

        /// <summary>
        /// Returns null when quantities may still change, which is only for Pending and Picking.
        /// Otherwise it returns the message that callers pass back with a Rejected outcome.
        /// </summary>
        private static string QuantityEditRefusal(LocationTransferLog transfer)
        {
            // Completed gets its own message. Every other status falls to the default arm, which
            // names the status in the text.
            return transfer.Status switch
            {
                TransferStatus.Pending or TransferStatus.Picking => null,
                TransferStatus.Completed => "Cannot modify completed transfer",
                _ => $"Quantities can only be changed before the transfer leaves; this transfer is {transfer.Status}."
            };
        }
    }
}
