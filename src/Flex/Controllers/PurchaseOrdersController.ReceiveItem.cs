/*
 * Receives a quantity of one purchase-order line into a chosen location and turns each received
 * unit into inventory records. The order is loaded within the user's organization, and the line,
 * the quantity and the location are checked. When the line belongs to a shipment, a per-unit
 * shipping share is worked out. Each unit then becomes either one Item built from an item
 * template, or one Bundle with its member Items built from a bundle template. Afterwards the
 * line's received count is raised, UpdatePurchaseOrderStatus recomputes the order status, and
 * receipt details are stamped once the order reaches Received. Every outcome, including errors, is
 * returned as JSON with a success flag rather than as an HTTP error status.
 */
using System.Security.Claims;
using Flex.Helpers;
using Flex.Models;
using Markdig;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class PurchaseOrdersController : Controller
{
    // ============================================================
    // Receive Items: POST
    // ============================================================
    [HttpPost]
    public async Task<IActionResult> ReceiveItem(int purchaseOrderId, int poItemId, int quantity, int destinationLocationId)
    {
        var user = await _userManager.GetUserAsync(User);
        // A missing user yields a JSON "Unauthorized" body, not a challenge or redirect.
        if (user == null) return Json(new { success = false, message = "Unauthorized" });

        // Zero and negative quantities are rejected before any database work.
        if (quantity <= 0) return Json(new { success = false, message = "Quantity must be greater than 0" });

        // Load PO with shipment info for cost-per-item calculations
        var po = await _context.PurchaseOrders
            .Include(po => po.Items).ThenInclude(i => i.ItemTemplate).ThenInclude(it => it.Barcodes)
            .Include(po => po.Items).ThenInclude(i => i.ItemTemplate).ThenInclude(it => it.Properties)
            .Include(po => po.Items).ThenInclude(i => i.BundleTemplate).ThenInclude(bt => bt.Items)
            .Include(po => po.ReceivingLocation)
            .Include(po => po.Shipments).ThenInclude(s => s.Items) // For shipment cost calculations
            .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId && !po.IsDeleted);
        // The query filters on organization and IsDeleted, so an order from another organization
        // or a deleted order reports "not found".
        if (po == null) return Json(new { success = false, message = "Purchase order not found" });

        // The line is looked up only among this order's loaded items, so a line id from another
        // order fails here.
        var poItem = po.Items.FirstOrDefault(i => i.Id == poItemId);
        if (poItem == null) return Json(new { success = false, message = "Item not found in purchase order" });

        // For example, with 10 ordered and 7 received, remaining is 3: a request for 4 is rejected
        // and a request for 3 is accepted.
        var remaining = poItem.QuantityOrdered - poItem.QuantityReceived;
        if (quantity > remaining) return Json(new { success = false, message = $"Cannot receive more than {remaining} remaining units" });

        var location = await _context.Locations
            .FirstOrDefaultAsync(l => l.Id == destinationLocationId && l.OrganizationId == user.OrganizationId);
        // The location only has to belong to the user's organization.
        if (location == null) return Json(new { success = false, message = "Invalid destination location" });

        // Calculate shipment cost per item if this item belongs to a shipment
        decimal shippingCostPerItem = 0;
        // shipment stays null when the line has no ShipmentId or the id matches no loaded
        // shipment; then no shipping properties are added.
        PurchaseOrderShipment? shipment = null;
        if (poItem.ShipmentId.HasValue)
        {
            shipment = po.Shipments.FirstOrDefault(s => s.Id == poItem.ShipmentId.Value);
            if (shipment != null)
            {
                // Every line sharing this shipment is collected, including this one, and handed to
                // CalculateShippingCostPerItem together with this line.
                var shipmentItems = po.Items.Where(i => i.ShipmentId == poItem.ShipmentId.Value).ToList();
                shippingCostPerItem = CalculateShippingCostPerItem(shipment, poItem, shipmentItems);
            }
        }

        // The item template is checked first. A line with neither template creates no records, yet
        // its received count still advances below.
        if (poItem.ItemTemplate != null)
        {
            // One Item is created and saved per received unit.
            for (int i = 0; i < quantity; i++)
            {
                var item = new Item
                {
                    Name = poItem.ItemTemplate.Name,
                    Description = poItem.ItemTemplate.Description,
                    LocationId = destinationLocationId,
                    OrganizationId = user.OrganizationId,
                    TemplateId = poItem.ItemTemplateId,
                    SourcePurchaseOrderId = purchaseOrderId,
                    IsDeleted = false
                };

                // Template properties are copied except "Cost" (matched case-insensitively), which
                // is replaced from the line's unit price when one is set.
                item.Properties = new List<ItemProperty>();
                if (poItem.ItemTemplate.Properties != null && poItem.ItemTemplate.Properties.Any())
                {
                    foreach (var tp in poItem.ItemTemplate.Properties)
                    {
                        if (!tp.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase))
                        {
                            item.Properties.Add(new ItemProperty
                            {
                                PropertyName = tp.PropertyName,
                                PropertyValue = tp.PropertyValue,
                                DataType = tp.DataType
                            });
                        }
                    }
                }
                if (poItem.UnitPrice != null)
                {
                    // "F2" gives two decimals, so 12.5 becomes "12.50", formatted with the current
                    // culture. With no UnitPrice the item has no Cost property at all.
                    item.Properties.Add(new ItemProperty { PropertyName = "Cost", PropertyValue = poItem.UnitPrice.Value.ToString("F2"), DataType = PropertyDataType.Number });
                }
                if (shipment != null)
                {
                    AddShippingCostProperties(item, shippingCostPerItem, poItem.UnitPrice, shipment.Id);
                }
                _context.Items.Add(item);

                // This save gives item.Id a value before the barcodes below reference it.
                await _context.SaveChangesAsync(); // Save the item first

                // Copy barcodes from template
                if (poItem.ItemTemplate.Barcodes != null)
                {
                    foreach (var templateBarcode in poItem.ItemTemplate.Barcodes)
                    {
                        // Each template barcode is copied with its value, type and primary flag.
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

                // Copy category from template
                if (poItem.ItemTemplate.CategoryId != null)
                {
                    var category = await _context.ItemCategories.FindAsync(poItem.ItemTemplate.CategoryId.Value);
                    if (category != null)
                    {
                        item.Categories.Add(category);
                    }
                }

                // Each unit costs two saves, so receiving 50 units makes 100 round trips.
                await _context.SaveChangesAsync(); // Save barcodes and category
            }
        }
        else if (poItem.BundleTemplate != null)
        {
            // Ensure Items and their Properties are loaded
            var bundleTemplate = await _context.BundleTemplates
                .Include(bt => bt.Items).ThenInclude(bti => bti.Properties)
                .FirstOrDefaultAsync(bt => bt.Id == poItem.BundleTemplateId);
            // If the reloaded bundle template is not found, nothing is created but the received
            // count still advances.
            if (bundleTemplate != null)
            {
            for (int i = 0; i < quantity; i++)
            {
                // Each received unit becomes its own active Bundle.
                var bundle = new Bundle
                {
                    Name = bundleTemplate.Name,
                    Description = bundleTemplate.Description,
                    BundleTemplateId = bundleTemplate.Id,
                    LocationId = destinationLocationId,
                    OrganizationId = user.OrganizationId,
                    CreatedBy = user.Id,
                    IsActive = true
                };
                _context.Bundles.Add(bundle);

                // This save gives bundle.Id a value before the member items reference it as
                // BundleId.
                await _context.SaveChangesAsync(); // Save the bundle first

                // Create items for this bundle
                foreach (var templateItem in bundleTemplate.Items)
                {
                    // A template quantity below 1 is treated as 1, so a quantity of 0 or -2 still
                    // yields one item.
                    var qty = Math.Max(1, templateItem.Quantity);
                    for (int j = 0; j < qty; j++)
                    {
                        var item = new Item
                        {
                            Name = templateItem.Name,
                            Description = templateItem.Description,
                            LocationId = destinationLocationId,
                            OrganizationId = user.OrganizationId,
                            BundleId = bundle.Id,
                            TemplateId = templateItem.ItemTemplateId,
                            SourcePurchaseOrderId = purchaseOrderId
                        };

                        // Copy properties from bundle template
                        if (templateItem.Properties != null && templateItem.Properties.Any())
                        {
                            // The properties list is set only when the template has properties.
                            // Values are copied as-is, including any Cost, and no unit price is
                            // added to bundle members.
                            item.Properties = new List<ItemProperty>();
                            foreach (var templateProp in templateItem.Properties)
                            {
                                item.Properties.Add(new ItemProperty
                                {
                                    PropertyName = templateProp.PropertyName,
                                    PropertyValue = templateProp.PropertyValue,
                                    DataType = templateProp.DataType
                                });
                            }
                        }
                        // Add shipping cost properties if applicable
                        if (shipment != null)
                        {
                            // Divide bundle shipping cost among its items
                            var totalBundleItems = bundleTemplate.Items.Sum(i => Math.Max(1, i.Quantity));
                            // For example, 9.00 per bundle over member quantities 2 and 1 gives 3
                            // items at 3.00 each. 10.00 over 3 rounds to 3.33 each, totalling
                            // 9.99.
                            var itemShippingCost = totalBundleItems > 0 ? Math.Round(shippingCostPerItem / totalBundleItems, 2) : 0;
                            // The unit price is passed as null because the bundle line's price is
                            // not split among its members.
                            AddShippingCostProperties(item, itemShippingCost, null, shipment.Id);
                        }

                        _context.Items.Add(item);
                        // This save gives item.Id a value before categories are linked.
                        await _context.SaveChangesAsync(); // Save the item first

                        // Copy category from template
                        if (templateItem.ItemTemplateId != null)
                        {
                            // All categories of the referenced item template are copied here,
                            // whereas the item-template path copies only the single CategoryId.
                            var cats = await _context.ItemTemplates
                                .Where(t => t.Id == templateItem.ItemTemplateId!.Value)
                                .SelectMany(t => t.Categories)
                                .ToListAsync();
                            foreach (var cat in cats)
                            {
                                item.Categories.Add(cat);
                            }
                        }

                        await _context.SaveChangesAsync(); // Save categories
                    }
                }
            }
            }
        }

        // Update PO item quantities
        poItem.QuantityReceived += quantity;

        // Update PO status
        UpdatePurchaseOrderStatus(po);

        // If all items received, mark PO as received
        if (po.Status == PurchaseOrderStatus.Received)
        {
            // Receipt date and receiver are stamped only when the recomputed status is Received.
            po.ReceivedDate = DateTime.UtcNow;
            po.ReceivedById = user.Id;
        }

        // This final save persists the received count, the status and any receipt fields.
        await _context.SaveChangesAsync();

        // The display name falls back from item template to bundle template to line description to
        // "Item".
        var itemName = poItem.ItemTemplate?.Name ?? poItem.BundleTemplate?.Name ?? poItem.Description ?? "Item";
        // remaining is recomputed after the increment; for example, receiving the last 3 of 10
        // reports 0.
        remaining = poItem.QuantityOrdered - poItem.QuantityReceived;
        // receivedCount and totalCount let the caller show progress without reloading the order.
        return Json(new
        {
            success = true,
            message = $"Received {quantity}x {itemName}. {remaining} remaining.",
            itemName,
            receivedCount = poItem.QuantityReceived,
            totalCount = poItem.QuantityOrdered
        });
    }
}
