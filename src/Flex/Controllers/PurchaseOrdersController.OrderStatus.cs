/*
 * Runs purchase-order status changes as JSON endpoints scoped to the signed-in user's
 * organization: draft to ordered, ordered to shipped, shipped to delivered, and cancellation. It
 * also lists an order's items for receiving and offers helpers for shipping-cost allocation and
 * location trees. Each endpoint resolves the user through _userManager and loads the order by id,
 * organization and not-deleted, with the collections it needs. It then checks the current status,
 * changes the tracked entities and persists them through _context.SaveChangesAsync.
 * AddShippingCostProperties takes a per-unit shipping amount such as the one
 * CalculateShippingCostPerItem returns and writes it, with a total, onto an Item.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class PurchaseOrdersController : Controller
    {
        /// <summary>
        /// Calculates the shipping cost allocated per item based on the allocation method
        /// </summary>
        private decimal CalculateShippingCostPerItem(
            PurchaseOrderShipment shipment,
            PurchaseOrderItem poItem,
            ICollection<PurchaseOrderItem> shipmentItems)
        {
            // A null shipment, a missing cost or a cost of zero or less all yield 0, so later
            // steps can assume a positive total.
            if (shipment?.ShippingCost == null || shipment.ShippingCost <= 0)
                return 0m;

            decimal totalShippingCost = shipment.ShippingCost.Value;

            // Manual, ByItemCost and ByWeight all share the cost-based branch, and no weight data
            // is read. Values outside the handled cases fall to the default and get 0.
            switch (shipment.ShippingCostAllocationMethod)
            {
                case ShippingCostAllocationMethod.Manual:
                case ShippingCostAllocationMethod.ByItemCost:
                case ShippingCostAllocationMethod.ByWeight:
                    // Allocate by cost (default for Manual, ByCost, and ByWeight)
                    var totalShipmentCost = shipmentItems.Sum(i => (i.UnitPrice ?? 0) * i.QuantityOrdered);
                    // When no item has a positive extended price, for example when every UnitPrice
                    // is null, control jumps to the per-quantity branch instead.
                    if (totalShipmentCost <= 0)
                        goto case ShippingCostAllocationMethod.ByItemCount; // Fallback to quantity if no cost

                    // The result is a per-unit share: unit price over the summed extended cost,
                    // times shipping. With shipping 10, item A priced 2 with quantity 3 and item B
                    // priced 4 with quantity 1, the total is 10, so A gets 2.00 per unit and B
                    // gets 4.00. Over all units that makes 6 + 4 = 10. Rounding to two places can
                    // leave the summed shares a few cents off the shipment cost.
                    var itemUnitCost = poItem.UnitPrice ?? 0;
                    if (totalShipmentCost > 0)
                        return Math.Round((itemUnitCost / totalShipmentCost) * totalShippingCost, 2);

                    return 0m;

                // Every unit gets an equal share, regardless of price: a cost of 10 over 4 ordered
                // units gives 2.50 per unit.
                case ShippingCostAllocationMethod.ByItemCount:
                    // Allocate by quantity
                    var totalQuantity = shipmentItems.Sum(i => i.QuantityOrdered);
                    // Guards the division, so an empty item list or zero total quantity gives 0
                    // rather than an exception.
                    if (totalQuantity <= 0)
                        return 0m;

                    return Math.Round(totalShippingCost / (decimal)totalQuantity, 2);

                default:
                    return 0m;
            }
        }

        /// <summary>
        /// Adds shipping cost properties to the item's Properties collection
        /// </summary>
        private void AddShippingCostProperties(Item item, decimal shippingCostPerItem, decimal? itemCost, int? shipmentId)
        {
            // Set source shipment reference
            item.SourceShipmentId = shipmentId;
            
            // Initialize Properties collection if needed
            if (item.Properties == null)
            {
                // Items without a Properties collection get a new empty list, so the Remove and
                // Add calls below never hit null.
                item.Properties = new List<ItemProperty>();
            }
            
            // Remove existing shipping cost properties if any
            var existingShippingCost = item.Properties.FirstOrDefault(p => p.PropertyName == "Shipping Cost");
            // Removing the old entries first makes repeated calls replace the values instead of
            // stacking duplicates. Only the first matching entry of each name is removed.
            if (existingShippingCost != null)
            {
                item.Properties.Remove(existingShippingCost);
            }
            
            var existingTotalCost = item.Properties.FirstOrDefault(p => p.PropertyName == "Total Cost");
            if (existingTotalCost != null)
            {
                item.Properties.Remove(existingTotalCost);
            }
            
            // Add shipping cost property (always add, even if 0, for consistency)
            item.Properties.Add(new ItemProperty
            {
                PropertyName = "Shipping Cost",
                PropertyValue = shippingCostPerItem.ToString("F2"),
                DataType = PropertyDataType.Number
            });
            
            // Add total cost property (item cost + shipping cost)
            var totalCost = (itemCost ?? 0m) + shippingCostPerItem;
            // A missing item cost counts as zero. An item cost of 12.50 with 2.00 shipping stores
            // "14.50", and "Shipping Cost" is stored as "2.00".
            item.Properties.Add(new ItemProperty
            {
                PropertyName = "Total Cost",
                PropertyValue = totalCost.ToString("F2"),
                DataType = PropertyDataType.Number
            });
        }

        /// <summary>
        /// Recursively gets all descendant location IDs starting from the given location ID
        /// </summary>
        private async Task<List<int>> GetAllDescendantLocationIds(int locationId)
        {
            // Walks the location tree breadth-first with a queue, querying the children of one
            // location per round trip. The result holds every descendant level by level but leaves
            // out the starting id itself.
            var descendantIds = new List<int>();
            var locationsToProcess = new Queue<int>();
            locationsToProcess.Enqueue(locationId);

            while (locationsToProcess.Count > 0)
            {
                var currentLocationId = locationsToProcess.Dequeue();
                var childIds = await _context.Locations
                    .Where(l => l.ParentLocationId == currentLocationId)
                    .Select(l => l.Id)
                    .ToListAsync();

                foreach (var childId in childIds)
                {
                    descendantIds.Add(childId);
                    locationsToProcess.Enqueue(childId);
                }
            }

            return descendantIds;
        }

        /// <summary>
        /// Moves an order from Draft to Ordered. Every failure comes back as a JSON object with ok
        /// = false instead of an HTTP error status.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> MarkAsOrdered(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { ok = false, message = "Unauthorized" });
            }

            var po = await _context.PurchaseOrders
                .Include(po => po.Items)
                .Include(po => po.Shipments)
                .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

            if (po == null)
            {
                return Json(new { ok = false, message = "Purchase order not found" });
            }

            // Only Draft orders can move, so calling this again on an Ordered order fails rather
            // than touching it twice.
            if (po.Status != PurchaseOrderStatus.Draft)
            {
                return Json(new { ok = false, message = "Only draft orders can be marked as ordered" });
            }

            // Validate that there are items
            if (!po.Items.Any())
            {
                // An order with no items is refused, so an Ordered order always has at least one
                // line.
                return Json(new { ok = false, message = "Cannot mark as ordered - no items in the order" });
            }

            // Records who made the change and when, in UTC, before the single save.
            po.Status = PurchaseOrderStatus.Ordered;
            po.UpdatedAt = DateTime.UtcNow;
            po.UpdatedById = user.Id;

            await _context.SaveChangesAsync();

            return Json(new { ok = true, message = "Purchase order marked as ordered" });
        }

        [HttpPost]
        public async Task<IActionResult> MarkAllShipped(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { ok = false, message = "Unauthorized" });
            }

            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Items)
                .Include(po => po.Shipments)
                .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

            if (purchaseOrder == null)
            {
                return Json(new { ok = false, message = "Purchase order not found" });
            }

            // Shipping is allowed only from Ordered. Shipped, partial or later states are
            // rejected.
            if (purchaseOrder.Status != PurchaseOrderStatus.Ordered)
            {
                return Json(new { ok = false, message = "Order must be in 'Ordered' status to mark as shipped" });
            }

            // Create or update a shipment with all items marked as shipped
            var shipment = purchaseOrder.Shipments.FirstOrDefault(s => !s.IsDeleted);
            // Only the first non-deleted shipment is used. When none exists, a default one is
            // created already in Shipped status.
            if (shipment == null)
            {
                // Create a default shipment
                shipment = new PurchaseOrderShipment
                {
                    PurchaseOrderId = id,
                    Status = ShipmentStatus.Shipped,
                    ShipDate = DateTime.UtcNow,
                    CreatedById = user.Id,
                    Items = new List<PurchaseOrderItem>()
                };
                _context.PurchaseOrderShipments.Add(shipment);
                // The first save gives the new shipment its database Id, which the loop below
                // writes into each item's ShipmentId.
                await _context.SaveChangesAsync(); // Save to get the shipment ID

                // Add all unshipped items to this shipment
                foreach (var item in purchaseOrder.Items.Where(i => !i.ShipmentId.HasValue))
                {
                    // Only items not yet tied to a shipment are attached, and each is marked fully
                    // shipped at its ordered quantity.
                    item.ShipmentId = shipment.Id;
                    item.QuantityShipped = item.QuantityOrdered;
                }
            }
            else
            {
                // Mark shipment as shipped
                shipment.Status = ShipmentStatus.Shipped;
                // An existing ship date is kept; only a missing one is set to now.
                shipment.ShipDate = shipment.ShipDate ?? DateTime.UtcNow;

                // Mark all items in this shipment as shipped
                foreach (var item in shipment.Items)
                {
                    // Only items already on this shipment are marked shipped. Other order items
                    // keep their quantities, but the order still becomes Shipped below.
                    item.QuantityShipped = item.QuantityOrdered;
                }
            }

            purchaseOrder.Status = PurchaseOrderStatus.Shipped;
            purchaseOrder.UpdatedAt = DateTime.UtcNow;
            purchaseOrder.UpdatedById = user.Id;

            await _context.SaveChangesAsync();

            return Json(new { ok = true, message = "Purchase order marked as shipped" });
        }

        [HttpPost]
        public async Task<IActionResult> MarkAllDelivered(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { ok = false, message = "Unauthorized" });
            }

            var po = await _context.PurchaseOrders
                .Include(po => po.Items)
                .Include(po => po.Shipments)
                .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

            if (po == null)
            {
                return Json(new { ok = false, message = "Purchase order not found" });
            }

            // Both Shipped and PartialShipped orders may be delivered.
            if (po.Status != PurchaseOrderStatus.Shipped && po.Status != PurchaseOrderStatus.PartialShipped)
            {
                return Json(new { ok = false, message = "Order must be shipped before marking as delivered" });
            }

            // Mark all shipments as delivered
            foreach (var shipment in po.Shipments.Where(s => !s.IsDeleted && s.Status == ShipmentStatus.Shipped))
            {
                // Only shipments currently in Shipped status change, getting Delivered and today's
                // UTC delivery date. Others keep their status while the order itself becomes
                // Delivered.
                shipment.Status = ShipmentStatus.Delivered;
                shipment.ActualDeliveryDate = DateTime.UtcNow;
            }

            po.Status = PurchaseOrderStatus.Delivered;
            po.UpdatedAt = DateTime.UtcNow;
            po.UpdatedById = user.Id;

            await _context.SaveChangesAsync();

            return Json(new { ok = true, message = "Purchase order marked as delivered" });
        }

        [HttpPost]
        public async Task<IActionResult> CancelOrder(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { ok = false, message = "Unauthorized" });
            }

            var po = await _context.PurchaseOrders
                .Include(po => po.Shipments)
                .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

            if (po == null)
            {
                return Json(new { ok = false, message = "Purchase order not found" });
            }

            // Any status other than Received or PartialReceived can be cancelled, which includes
            // Delivered and already-Cancelled orders.
            if (po.Status == PurchaseOrderStatus.Received || po.Status == PurchaseOrderStatus.PartialReceived)
            {
                return Json(new { ok = false, message = "Cannot cancel orders that have been received" });
            }

            // Cancel all non-cancelled shipments
            foreach (var shipment in po.Shipments.Where(s => !s.IsDeleted && s.Status != ShipmentStatus.Cancelled))
            {
                // Skipping shipments that are already Cancelled leaves those records unchanged.
                // Every other non-deleted shipment is cancelled together with the order.
                shipment.Status = ShipmentStatus.Cancelled;
            }

            po.Status = PurchaseOrderStatus.Cancelled;
            po.UpdatedAt = DateTime.UtcNow;
            po.UpdatedById = user.Id;

            await _context.SaveChangesAsync();

            return Json(new { ok = true, message = "Purchase order cancelled" });
        }

        [HttpGet]
        public async Task<IActionResult> GetReceivingItems(int purchaseOrderId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { ok = false, message = "Unauthorized" });
            }

            // Item templates with their barcodes and bundle templates are loaded eagerly so the
            // projection below can read names and barcodes without extra queries.
            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Items)
                    .ThenInclude(i => i.ItemTemplate)
                        .ThenInclude(it => it.Barcodes)
                .Include(po => po.Items)
                    .ThenInclude(i => i.BundleTemplate)
                .Include(po => po.ReceivingLocation)
                .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId && !po.IsDeleted);

            if (purchaseOrder == null)
            {
                return Json(new { ok = false, message = "Purchase order not found" });
            }

            // The display name falls back in order: item template name, bundle template name,
            // description, then "Unknown Item".
            var items = purchaseOrder.Items.Select(i => new
            {
                id = i.Id,
                itemTemplateName = i.ItemTemplate?.Name ?? i.BundleTemplate?.Name ?? i.Description ?? "Unknown Item",
                description = i.Description,
                quantityOrdered = i.QuantityOrdered,
                quantityReceived = i.QuantityReceived,
                quantityRemaining = i.QuantityOrdered - i.QuantityReceived,
                itemTemplateId = i.ItemTemplateId,
                bundleTemplateId = i.BundleTemplateId,
                templateBarcode = i.ItemTemplate?.Barcodes?.FirstOrDefault(b => b.IsPrimary)?.BarcodeValue
                    ?? i.ItemTemplate?.Barcodes?.FirstOrDefault()?.BarcodeValue,
                templateBarcodes = i.ItemTemplate?.Barcodes?.Select(b => b.BarcodeValue).ToList() ?? new List<string>()
            }).ToList();

            // Totals are summed over every line of the order, including lines already fully
            // received.
            return Json(new
            {
                ok = true,
                items = items,
                receivingLocationId = purchaseOrder.ReceivingLocationId,
                receivingLocationName = purchaseOrder.ReceivingLocation?.Name ?? "Unknown",
                totalOrdered = items.Sum(i => i.quantityOrdered),
                totalReceived = items.Sum(i => i.quantityReceived)
            });
        }
    }
}
