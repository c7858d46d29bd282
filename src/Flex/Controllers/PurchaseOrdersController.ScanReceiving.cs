/*
 * Receives purchase-order stock by barcode scan, one unit per request, and lets a user undo a scan
 * or close out receiving. ScanReceiveItem matches the scanned barcode to an order line that still
 * has units outstanding. It then creates one inventory item carrying the template's properties,
 * barcodes and category, plus a cost and any shipping allocation, and raises the line's received
 * count. DecrementReceivedItem reverses one unit by soft-deleting the newest matching item.
 * CompleteReceiving marks the order Received only when every ordered unit has arrived. Every
 * action limits lookups to the user's organization and skips soft-deleted orders, and the scan and
 * undo paths recompute status through UpdatePurchaseOrderStatus after changing counts.
 */
using Markdig;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
namespace Flex.Controllers;

public partial class PurchaseOrdersController : Controller

{



    // ============================================
    // RECEIVING
    // ============================================

    [HttpPost]
    public async Task<IActionResult> ScanReceiveItem(int purchaseOrderId, string barcodeValue, int destinationLocationId)
    {
        var user = await _userManager.GetUserAsync(User);
        // Failures come back as JSON with success and message fields, not as an HTTP challenge, so
        // the caller reads a single response shape.
        if (user == null) return Json(new { success = false, message = "Unauthorized" });

        if (string.IsNullOrWhiteSpace(barcodeValue))
            return Json(new { success = false, message = "Barcode value is required" });

        // The chained Includes load template barcodes and properties, the receiving location, and
        // shipments with their items in one query, because the matching and copying steps below
        // read these collections from memory.
        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items).ThenInclude(i => i.ItemTemplate).ThenInclude(it => it.Barcodes)
            .Include(po => po.Items).ThenInclude(i => i.ItemTemplate).ThenInclude(it => it.Properties)
            .Include(po => po.ReceivingLocation)
            .Include(po => po.Shipments).ThenInclude(s => s.Items)
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

        if (purchaseOrder == null)
            return Json(new { success = false, message = "Purchase order not found" });

        // The destination only has to belong to the user's organization; it may differ from the
        // order's receiving location.
        var destinationLocation = await _context.Locations
            .FirstOrDefaultAsync(l => l.Id == destinationLocationId && l.OrganizationId == user.OrganizationId);
        if (destinationLocation == null)
            return Json(new { success = false, message = "Invalid destination location" });

        // Find the first PO item that has a barcode matching the scanned value and still has remaining capacity
        PurchaseOrderItem? matchingPoItem = null;
        // Only lines with units outstanding are searched, and the first match wins. If lines A
        // (ordered 2) and B (ordered 3) share a barcode, the first two scans fill A and the third
        // goes to B.
        foreach (var poItem in purchaseOrder.Items.Where(i => i.QuantityReceived < i.QuantityOrdered))
        {
            if (poItem.ItemTemplate?.Barcodes == null) continue;
            // The comparison ignores case, so a scan of "abc12" matches a stored "ABC12".
            if (poItem.ItemTemplate.Barcodes.Any(b => b.BarcodeValue.Equals(barcodeValue, StringComparison.OrdinalIgnoreCase)))
            {
                matchingPoItem = poItem;
                break;
            }
        }

        // A second pass over fully received lines tells an over-receive apart from a barcode that
        // is not on the order at all.
        if (matchingPoItem == null)
        {
            // Check if barcode matches a fully-received item (over-receive attempt)
            foreach (var poItem in purchaseOrder.Items.Where(i => i.QuantityReceived >= i.QuantityOrdered))
            {
                if (poItem.ItemTemplate?.Barcodes == null) continue;
                if (poItem.ItemTemplate.Barcodes.Any(b => b.BarcodeValue.Equals(barcodeValue, StringComparison.OrdinalIgnoreCase)))
                {
                    return Json(new { success = false, message = $"All units of '{poItem.ItemTemplate.Name}' have already been received" });
                }
            }
            return Json(new { success = false, message = "Barcode not found in this purchase order" });
        }

        // Calculate shipping cost allocation if in a shipment
        PurchaseOrderShipment? shipment = null;
        List<PurchaseOrderItem>? shipmentItems = null;
        decimal shippingCostPerItem = 0;

        // Shipping is allocated only when the line has a shipment that exists in the loaded
        // Shipments. Otherwise shippingCostPerItem stays 0 and no shipping properties are added.
        if (matchingPoItem.ShipmentId.HasValue)
        {
            shipment = purchaseOrder.Shipments.FirstOrDefault(s => s.Id == matchingPoItem.ShipmentId.Value);
            if (shipment != null)
            {
                // Every line of this order in the same shipment is passed to the allocator, which
                // is given the whole shipment group.
                shipmentItems = purchaseOrder.Items.Where(i => i.ShipmentId == shipment.Id).ToList();
                shippingCostPerItem = CalculateShippingCostPerItem(shipment, matchingPoItem, shipmentItems);
            }
        }

        // Create the item
        var newItem = new Models.Item
        {
            Name = matchingPoItem.ItemTemplate.Name,
            Description = matchingPoItem.ItemTemplate.Description,
            LocationId = destinationLocationId,
            OrganizationId = user.OrganizationId,
            TemplateId = matchingPoItem.ItemTemplateId,
            SourcePurchaseOrderId = purchaseOrderId,
            IsDeleted = false,
            Properties = [],
        };

        if (matchingPoItem.ItemTemplate.Properties != null && matchingPoItem.ItemTemplate.Properties.Any())
        {
            foreach (var templateProperty in matchingPoItem.ItemTemplate.Properties)
            {
                // The template's own Cost property is skipped, so Cost comes only from the line's
                // UnitPrice. If UnitPrice is null, the item gets no Cost at all.
                if (!templateProperty.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase))
                {
                    newItem.Properties.Add(new ItemProperty
                    {
                        PropertyName = templateProperty.PropertyName,
                        PropertyValue = templateProperty.PropertyValue,
                        DataType = templateProperty.DataType
                    });
                }
            }
        }

        if (matchingPoItem.UnitPrice.HasValue)
        {
            newItem.Properties.Add(new ItemProperty
            {
                PropertyName = "Cost",
                PropertyValue = matchingPoItem.UnitPrice.Value.ToString("F2"),
                DataType = PropertyDataType.Number
            });
        }

        if (shipment != null)
        {
            AddShippingCostProperties(newItem, shippingCostPerItem, matchingPoItem.UnitPrice, shipment.Id);
        }

        _context.Items.Add(newItem);
        // This first save assigns newItem.Id, which the barcode rows below need as their ItemId.
        await _context.SaveChangesAsync();

        if (matchingPoItem.ItemTemplate.Barcodes != null)
        {
            // Each received unit gets its own copy of every template barcode, with the same value,
            // type and primary flag.
            foreach (var templateBarcode in matchingPoItem.ItemTemplate.Barcodes)
            {
                var itemBarcode = new Models.ItemBarcode
                {
                    ItemId = newItem.Id,
                    OrganizationId = user.OrganizationId,
                    BarcodeValue = templateBarcode.BarcodeValue,
                    Type = templateBarcode.Type,
                    IsPrimary = templateBarcode.IsPrimary,
                    CreatedAt = DateTime.UtcNow
                };
                _context.ItemBarcodes.Add(itemBarcode);
            }
        }

        if (matchingPoItem.ItemTemplate.CategoryId.HasValue)
        {
            var category = await _context.ItemCategories.FindAsync(matchingPoItem.ItemTemplate.CategoryId.Value);
            // If the category no longer exists, the item is simply left without one.
            if (category != null)
                newItem.Categories.Add(category);
        }

        // The count rises only after the item row exists. The count, status, barcodes and category
        // are then written together by the save below.
        matchingPoItem.QuantityReceived++;
        UpdatePurchaseOrderStatus(purchaseOrder);

        if (purchaseOrder.Status == PurchaseOrderStatus.Received)
        {
            // The receive date and receiver are stamped only when this scan leaves the order in
            // Received status.
            purchaseOrder.ReceivedDate = DateTime.UtcNow;
            purchaseOrder.ReceivedById = user.Id;
        }

        await _context.SaveChangesAsync();

        // With 5 ordered and this scan bringing the received count to 3, the message reads "2
        // remaining".
        var remainingForThis = matchingPoItem.QuantityOrdered - matchingPoItem.QuantityReceived;

        return Json(new
        {
            success = true,
            message = $"Received 1x {matchingPoItem.ItemTemplate.Name}. {remainingForThis} remaining.",
            templateName = matchingPoItem.ItemTemplate.Name,
            quantityReceived = matchingPoItem.QuantityReceived,
            quantityOrdered = matchingPoItem.QuantityOrdered,
            itemId = newItem.Id
        });
    }

    [HttpPost]
    public async Task<IActionResult> CompleteReceiving(int purchaseOrderId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, message = "Unauthorized" });

        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items)
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

        if (purchaseOrder == null)
            return Json(new { success = false, message = "Purchase order not found" });

        // Totals are summed across all lines. Lines at 3/3 and 1/2 give 4/5, so the request is
        // rejected.
        var totalOrdered = purchaseOrder.Items.Sum(i => i.QuantityOrdered);
        var totalReceived = purchaseOrder.Items.Sum(i => i.QuantityReceived);

        if (totalReceived < totalOrdered)
        {
            // confirmShortReceive flags a short receipt to the caller; this action itself never
            // closes an order that is short.
            return Json(new {
                success = false,
                message = $"Not all items received. {totalReceived}/{totalOrdered} received.",
                confirmShortReceive = true
            });
        }

        // Status is set directly here instead of through UpdatePurchaseOrderStatus, and both the
        // received and updated audit fields are stamped.
        purchaseOrder.Status = PurchaseOrderStatus.Received;
        purchaseOrder.ReceivedDate = DateTime.UtcNow;
        purchaseOrder.ReceivedById = user.Id;
        purchaseOrder.UpdatedAt = DateTime.UtcNow;
        purchaseOrder.UpdatedById = user.Id;

        await _context.SaveChangesAsync();

        return Json(new { success = true, message = "Purchase order receiving completed" });
    }

    [HttpPost]
    public async Task<IActionResult> DecrementReceivedItem(int purchaseOrderId, int poItemId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, message = "Unauthorized" });

        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items)
            .Include(po => po.Shipments)
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

        if (purchaseOrder == null)
            return Json(new { success = false, message = "Purchase order not found" });

        var poItem = purchaseOrder.Items.FirstOrDefault(i => i.Id == poItemId);
        if (poItem == null)
            return Json(new { success = false, message = "Item not found in purchase order" });

        // This guard keeps QuantityReceived from going below zero.
        if (poItem.QuantityReceived <= 0)
            return Json(new { success = false, message = "No received items to remove" });

        // The item is matched by order and template only, not by line, and the highest Id is taken
        // as the most recent receipt. If two lines share a template, the removed item may have
        // been received against the other line.
        var itemToDelete = await _context.Items
            .Where(i => i.SourcePurchaseOrderId == purchaseOrderId && i.TemplateId == poItem.ItemTemplateId && !i.IsDeleted)
            .OrderByDescending(i => i.Id)
            .FirstOrDefaultAsync();

        // This is a soft delete, so the item's barcodes and properties remain. If no item is
        // found, the count is still decremented.
        if (itemToDelete != null)
            itemToDelete.IsDeleted = true;

        poItem.QuantityReceived--;

        // Status is recomputed, but ReceivedDate and ReceivedById are left as they were.
        UpdatePurchaseOrderStatus(purchaseOrder);

        await _context.SaveChangesAsync();

        return Json(new { success = true, message = "Received item removed" });
    }
}
