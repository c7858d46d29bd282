/*
 * Edits shipments and receives goods for purchase orders, with every lookup limited to the
 * signed-in user's organization. UpdateShipment overwrites a shipment's details, sets each line's
 * shipped quantity when the status moves into or out of Delivered, recomputes the order status and
 * reapplies shipping-cost properties to items linked to that shipment. GetShipment returns the
 * same fields as JSON for editing. StartReceiving opens the receiving view only while some line is
 * still short. ReceiveItems records a receiving session, raises received counts up to the ordered
 * amount, and creates one Item or one Bundle with its child items for each unit received.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;

namespace Flex.Controllers;

public partial class PurchaseOrdersController : Controller
{
    /// <summary>
    /// The shipment is found only when its purchase order belongs to the caller's organization, so
    /// an id from another organization gets "Shipment not found". Every editable field is then
    /// overwritten from the request, even when the request leaves it empty.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UpdateShipment([FromBody] UpdateShipmentRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, message = "Unauthorized" });

        var shipment = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
            .Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == request.Id && s.PurchaseOrder.OrganizationId == user.OrganizationId);

        if (shipment == null)
            return Json(new { success = false, message = "Shipment not found" });

        shipment.ShippingCompany = request.ShippingCompany;
        shipment.TrackingNumber = request.TrackingNumber;
        shipment.TrackingUrl = request.TrackingUrl;
        shipment.ShipDate = request.ShipDate;
        shipment.EstimatedDeliveryDate = request.EstimatedDeliveryDate;
        shipment.ActualDeliveryDate = request.ActualDeliveryDate;
        // A missing shipping cost is stored as 0, not null.
        shipment.ShippingCost = request.ShippingCost ?? 0;
        shipment.ShippingCostAllocationMethod = request.ShippingCostAllocationMethod;
        shipment.Weight = request.Weight;
        shipment.Notes = request.Notes;
        shipment.UpdatedAt = DateTime.UtcNow;

        // Status changes only when the request supplies one that differs from the current status;
        // leaving it null keeps the current status.
        if (request.Status.HasValue && request.Status.Value != (int)shipment.Status)
        {
            var oldStatus = shipment.Status;
            shipment.Status = (ShipmentStatus)request.Status.Value;

            // Moving into Delivered marks each line fully shipped, and moving out resets each line
            // to 0. Example: a line ordered 5 and shipped 2 becomes 5 on Delivered, then 0 on any
            // later non-Delivered status, not 2 again.
            if (shipment.Status == ShipmentStatus.Delivered && oldStatus != ShipmentStatus.Delivered)
            {
                foreach (var item in shipment.Items)
                {
                    item.QuantityShipped = item.QuantityOrdered;
                }
            }
            else if (shipment.Status != ShipmentStatus.Delivered && oldStatus == ShipmentStatus.Delivered)
            {
                foreach (var item in shipment.Items)
                {
                    item.QuantityShipped = 0;
                }
            }
        }

        // This runs before the save so the shipped quantities and the recomputed order status are
        // saved together.
        UpdatePurchaseOrderStatus(shipment.PurchaseOrder);

        // Only items whose SourceShipmentId is this shipment are matched, loaded with their
        // properties. ReceiveItems below sets SourcePurchaseOrderId but not SourceShipmentId, so
        // items it creates are not picked up here.
        var itemsForShipment = await _context.Items
            .Include(i => i.Properties)
            .Where(i => i.SourceShipmentId == shipment.Id)
            .ToListAsync();
        var items = itemsForShipment;

        if (items.Any())
        {
            foreach (var poItem in shipment.Items)
            {
                // Each line's share is computed against all lines of the shipment and applied to
                // every matched item built from that line's template.
                var shippingCostPerItem = CalculateShippingCostPerItem(shipment, poItem, shipment.Items);

                var matchingItems = items.Where(i => i.TemplateId == poItem.ItemTemplateId).ToList();
                foreach (var item in matchingItems)
                {
                    AddShippingCostProperties(item, shippingCostPerItem, poItem.UnitPrice, shipment.Id);
                }
            }
        }

        // One save writes the field edits, status, quantities, order status and property changes
        // together.
        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }

    /// <summary>
    /// Uses the same organization check as UpdateShipment. Null dates come back as null. Other
    /// dates use the "yyyy-MM-ddTHH:mm:ss" format with no time zone. Enums are sent as ints, the
    /// same form UpdateShipment reads for status.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetShipment(int shipmentId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, message = "Unauthorized" });

        var shipment = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
            .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrder.OrganizationId == user.OrganizationId);

        if (shipment == null)
            return Json(new { success = false, message = "Shipment not found" });

        return Json(new
        {
            success = true,
            data = new
            {
                id = shipment.Id,
                shippingCompany = shipment.ShippingCompany,
                trackingNumber = shipment.TrackingNumber,
                trackingUrl = shipment.TrackingUrl,
                shipDate = shipment.ShipDate?.ToString("yyyy-MM-ddTHH:mm:ss"),
                estimatedDeliveryDate = shipment.EstimatedDeliveryDate?.ToString("yyyy-MM-ddTHH:mm:ss"),
                actualDeliveryDate = shipment.ActualDeliveryDate?.ToString("yyyy-MM-ddTHH:mm:ss"),
                status = (int)shipment.Status,
                shippingCost = shipment.ShippingCost,
                shippingCostAllocationMethod = (int)shipment.ShippingCostAllocationMethod,
                weight = shipment.Weight,
                notes = shipment.Notes
            }
        });
    }

    /// <summary>
    /// A null id and an order outside the caller's organization both return 404, and a missing user
    /// returns 401.
    /// </summary>
    public async Task<IActionResult> StartReceiving(int? id)
    {
        if (id == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // The vendor, receiving location, each line's item or bundle template and the shipments
        // are loaded for the view.
        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Vendor)
            .Include(po => po.ReceivingLocation)
            .Include(po => po.Items)
                .ThenInclude(i => i.ItemTemplate)
            .Include(po => po.Items)
                .ThenInclude(i => i.BundleTemplate)
            .Include(po => po.Shipments)
            .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId);

        if (purchaseOrder == null)
        {
            return NotFound();
        }

        // The view opens only while some line is short. Example: lines at 3 of 3 and 2 of 2
        // redirect to Details with the error in TempData, but lines at 3 of 3 and 1 of 2 show the
        // view.
        if (!purchaseOrder.Items.Any(i => i.QuantityReceived < i.QuantityOrdered))
        {
            TempData["Error"] = "All items have been received for this purchase order.";
            return RedirectToAction(nameof(Details), new { id });
        }

        return View(purchaseOrder);
    }

    /// <summary>
    /// Both dictionaries are keyed by purchase order line Id. Only lines of this order are
    /// searched, so keys for other lines are ignored.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> ReceiveItems(
        int purchaseOrderId,
        Dictionary<int, int> receivedQuantities,
        Dictionary<int, int> locationIds,
        string notes)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, message = "Unauthorized" });
        }

        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Items)
                .ThenInclude(i => i.ItemTemplate)
            .Include(po => po.Items)
                .ThenInclude(i => i.BundleTemplate)
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId);

        if (purchaseOrder == null)
        {
            return Json(new { success = false, message = "Purchase order not found" });
        }

        // The session is saved at once, so if a later step throws it stays in the database with
        // status InProgress. It is marked Completed only at the end.
        var receivingSession = new ReceivingSession
        {
            PurchaseOrderId = purchaseOrderId,
            StartedAt = DateTime.UtcNow,
            ReceivedById = user.Id,
            OrganizationId = user.OrganizationId,
            Status = ReceivingStatus.InProgress,
            Notes = notes
        };
        _context.ReceivingSessions.Add(receivingSession);
        await _context.SaveChangesAsync();

        foreach (var kvp in receivedQuantities)
        {
            var itemId = kvp.Key;
            var quantityReceived = kvp.Value;

            // Zero or negative quantities, unknown line ids and lines already fully received are
            // all skipped.
            if (quantityReceived <= 0)
                continue;

            var poItem = purchaseOrder.Items.FirstOrDefault(i => i.Id == itemId);
            if (poItem == null)
                continue;

            var quantityRemaining = poItem.QuantityOrdered - poItem.QuantityReceived;
            if (quantityRemaining <= 0)
                continue;

            // The quantity is capped at what is still outstanding. Example: ordered 10, received
            // 7, submitted 5 gives 3 outstanding, so 3 are received and the total becomes 10.
            quantityReceived = Math.Min(quantityReceived, quantityRemaining);

            poItem.QuantityReceived += quantityReceived;
            if (poItem.QuantityReceived > poItem.QuantityOrdered)
            {
                poItem.QuantityReceived = poItem.QuantityOrdered;
            }

            // With no location for the line, the received count is still raised but no inventory
            // is created.
            if (!locationIds.TryGetValue(itemId, out var locationId))
            {
                continue;
            }

            // The template's barcodes and categories are read once per line and then copied onto
            // each new unit.
            if (poItem.ItemTemplate != null)
            {
                var templateBarcodes = await _context.ItemTemplateBarcodes
                    .Where(b => b.ItemTemplateId == poItem.ItemTemplateId)
                    .ToListAsync();

                var templateCategories = await _context.ItemTemplates
                    .Where(t => t.Id == poItem.ItemTemplateId)
                    .SelectMany(t => t.Categories)
                    .ToListAsync();

                // Each received unit becomes its own Item. It is saved right away so item.Id is
                // available for its barcodes; the categories and barcodes are saved later.
                for (int i = 0; i < quantityReceived; i++)
                {
                    var item = new Item
                    {
                        Name = poItem.ItemTemplate.Name,
                        Description = poItem.ItemTemplate.Description,
                        LocationId = locationId,
                        OrganizationId = user.OrganizationId,
                        TemplateId = poItem.ItemTemplateId,
                        SourcePurchaseOrderId = purchaseOrder.Id
                    };
                    _context.Items.Add(item);
                    await _context.SaveChangesAsync();

                    foreach (var category in templateCategories)
                    {
                        item.Categories.Add(category);
                    }

                    foreach (var templateBarcode in templateBarcodes)
                    {
                        var itemBarcode = new ItemBarcode
                        {
                            ItemId = item.Id,
                            OrganizationId = user.OrganizationId,
                            BarcodeValue = templateBarcode.BarcodeValue,
                            Type = templateBarcode.Type,
                            IsPrimary = templateBarcode.IsPrimary,
                            CreatedAt = DateTime.UtcNow
                        };
                        _context.ItemBarcodes.Add(itemBarcode);
                    }
                }
            }
            else if (poItem.BundleTemplate != null)
            {
                // The bundle template is loaded with its items and their properties. If it is not
                // found, the count is still raised but nothing is created.
                var bundleTemplate = await _context.BundleTemplates
                    .Include(bt => bt.Items)
                        .ThenInclude(bti => bti.Properties)
                    .FirstOrDefaultAsync(bt => bt.Id == poItem.BundleTemplateId);

                if (bundleTemplate != null)
                {
                    for (int i = 0; i < quantityReceived; i++)
                    {
                        // Each received unit becomes one Bundle, saved first so its Id can be set
                        // on the child items.
                        var bundle = new Bundle
                        {
                            Name = bundleTemplate.Name,
                            Description = bundleTemplate.Description,
                            BundleTemplateId = bundleTemplate.Id,
                            LocationId = locationId,
                            OrganizationId = user.OrganizationId,
                            CreatedBy = user.Id,
                            IsActive = true
                        };
                        _context.Bundles.Add(bundle);
                        await _context.SaveChangesAsync();

                        var itemMapping = new Dictionary<int, int>();

                        foreach (var templateItem in bundleTemplate.Items)
                        {
                            // Each template item yields at least one item, so a quantity of 0 or
                            // less still creates one.
                            var itemQuantity = Math.Max(1, templateItem.Quantity);

                            for (int itemIndex = 0; itemIndex < itemQuantity; itemIndex++)
                            {
                                var item = new Item
                                {
                                    Name = templateItem.Name,
                                    Description = templateItem.Description,
                                    LocationId = locationId,
                                    OrganizationId = user.OrganizationId,
                                    BundleId = bundle.Id,
                                    Bundle = bundle,
                                    TemplateId = templateItem.ItemTemplateId,
                                    SourcePurchaseOrderId = purchaseOrder.Id
                                };

                                // Template properties are copied as new ItemProperty rows, so the
                                // item does not share rows with the template.
                                if (templateItem.Properties != null && templateItem.Properties.Any())
                                {
                                    item.Properties = new List<ItemProperty>();
                                    foreach (var prop in templateItem.Properties)
                                    {
                                        item.Properties.Add(new ItemProperty
                                        {
                                            PropertyName = prop.PropertyName,
                                            PropertyValue = prop.PropertyValue,
                                            DataType = prop.DataType
                                        });
                                    }
                                }

                                _context.Items.Add(item);
                                await _context.SaveChangesAsync();

                                // Categories are copied only when the template item points to an
                                // item template.
                                if (templateItem.ItemTemplateId.HasValue)
                                {
                                    var templateCategories = await _context.ItemTemplates
                                        .Where(t => t.Id == templateItem.ItemTemplateId.Value)
                                        .SelectMany(t => t.Categories)
                                        .ToListAsync();

                                    foreach (var category in templateCategories)
                                    {
                                        item.Categories.Add(category);
                                    }
                                }

                                // Only the first copy of each template item is recorded, so parent
                                // links use first copies. Example: parent A with quantity 3 and
                                // child B with quantity 2 give B's first copy the parent of A's
                                // first copy; the other copies of B get no parent.
                                if (itemIndex == 0)
                                {
                                    itemMapping[templateItem.Id] = item.Id;
                                }
                            }
                        }

                        // This second pass runs after every item in the bundle has an Id. A link
                        // is set only when both the child and its parent template item were
                        // created in this bundle. FindAsync returns the already tracked entity.
                        foreach (var templateItem in bundleTemplate.Items.Where(ti => ti.ParentTemplateItemId.HasValue))
                        {
                            if (itemMapping.TryGetValue(templateItem.Id, out var newItemId) &&
                                itemMapping.TryGetValue(templateItem.ParentTemplateItemId!.Value, out var parentItemId))
                            {
                                var itemToUpdate = await _context.Items.FindAsync(newItemId);
                                if (itemToUpdate != null)
                                {
                                    itemToUpdate.ParentItemId = parentItemId;
                                }
                            }
                        }

                        // This save stores each bundle's categories and parent links before the
                        // next unit is built.
                        await _context.SaveChangesAsync();
                    }
                }
            }
        }

        receivingSession.CompletedAt = DateTime.UtcNow;
        receivingSession.Status = ReceivingStatus.Completed;

        // The order status is recomputed from the raised counts. The received date and receiver
        // are stamped only when the result is Received.
        UpdatePurchaseOrderStatus(purchaseOrder);

        if (purchaseOrder.Status == PurchaseOrderStatus.Received)
        {
            purchaseOrder.ReceivedDate = DateTime.UtcNow;
            purchaseOrder.ReceivedById = user.Id;
        }

        // The final save stores the raised quantities, the completed session, the order status and
        // the categories and barcodes still pending from the item branch.
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }
}
