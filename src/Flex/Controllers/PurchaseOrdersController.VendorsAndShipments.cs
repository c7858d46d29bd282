/*
 * Handles vendor and shipment work for purchase orders, through JSON endpoints and two pages. Each
 * action first loads the signed-in user and limits every lookup to that user's organization. JSON
 * endpoints report failures as success false with an error message, while the pages redirect to
 * login or return NotFound. AddShipment saves a new shipment to obtain its id, then moves whole
 * root items onto it or splits partial quantities off into new items. DeleteShipment soft-deletes
 * a shipment and detaches its items. Both actions pass the order to UpdatePurchaseOrderStatus
 * before their final save.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class PurchaseOrdersController : Controller
    {
        // ==========================================
        // API METHODS
        // ==========================================

        [HttpPost]
        public async Task<IActionResult> RemoveItem(int purchaseOrderId, int itemId)
        {
            // A missing user gets a JSON error rather than an HTTP 401, so the calling script
            // always reads the same response shape.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, error = "Unauthorized" });
            }

            // Items are included so the item search below runs in memory. The organization filter
            // makes another organization's order look the same as a missing one.
            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Items)
                .FirstOrDefaultAsync(po => po.Id == purchaseOrderId && po.OrganizationId == user.OrganizationId);

            if (purchaseOrder == null)
            {
                return Json(new { success = false, error = "Purchase order not found" });
            }

            // Items can be removed only while the order is Draft or Ordered.
            if (purchaseOrder.Status != PurchaseOrderStatus.Draft && purchaseOrder.Status != PurchaseOrderStatus.Ordered)
            {
                return Json(new { success = false, error = "Cannot remove items from this purchase order in its current status" });
            }

            // The item is searched only among this order's items, so an itemId that belongs to a
            // different order returns "Item not found".
            var item = purchaseOrder.Items.FirstOrDefault(i => i.Id == itemId);
            if (item == null)
            {
                return Json(new { success = false, error = "Item not found" });
            }

            // Any received quantity at all, even one unit, blocks removal.
            if (item.QuantityReceived > 0)
            {
                return Json(new { success = false, error = "Cannot remove an item that has been partially received" });
            }

            _context.PurchaseOrderItems.Remove(item);
            await _context.SaveChangesAsync();

            return Json(new { success = true });
        }

        [HttpGet]
        public async Task<IActionResult> GetVendorOrderCount(string vendorName, string date)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // A missing vendor name or date returns a count of 0 instead of an error.
            if (string.IsNullOrEmpty(vendorName) || string.IsNullOrEmpty(date))
            {
                return Json(new { count = 0 });
            }

            // Every character outside ASCII letters and digits is removed. For example, "Acme &
            // Co." becomes "AcmeCo", and the prefix becomes "AcmeCo-" followed by the date string
            // exactly as sent.
            var cleanVendorName = Regex.Replace(vendorName, @"[^a-zA-Z0-9]", "");
            var baseNumber = cleanVendorName + "-" + date;

            // This is a prefix match, so any order number that begins with the base string is
            // counted, including numbers that carry extra suffixes.
            var count = await _context.PurchaseOrders
                .Where(po => po.OrganizationId == user.OrganizationId && po.OrderNumber.StartsWith(baseNumber))
                .CountAsync();

            return Json(new { count });
        }

        [HttpGet]
        public async Task<IActionResult> GeneratePONumber(int? vendorId, string? vendorName, DateTime? orderDate)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Use vendor name from the selected vendor, or fall back to the provided vendor name string
            string finalVendorName = vendorName;
            // The stored vendor name is used only for a positive id that matches a vendor in this
            // organization. Otherwise the name sent by the caller, which may be null, is kept.
            if (vendorId.HasValue && vendorId.Value > 0)
            {
                var vendor = await _context.Vendors
                    .FirstOrDefaultAsync(v => v.Id == vendorId.Value && v.OrganizationId == user.OrganizationId);
                if (vendor != null)
                {
                    finalVendorName = vendor.Name;
                }
            }

            // GenerateOrderNumber receives the resolved name and the optional order date, and
            // either may be null.
            var generatedNumber = GenerateOrderNumber(finalVendorName, orderDate);
            
            return Json(new { number = generatedNumber });
        }

        [HttpGet]
        public async Task<IActionResult> GetVendorDetails(int vendorId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Scoping by organization means an id from another organization is answered as if the
            // vendor did not exist.
            var vendor = await _context.Vendors
                .FirstOrDefaultAsync(v => v.Id == vendorId && v.OrganizationId == user.OrganizationId);

            if (vendor == null)
            {
                // An unknown vendor returns a JSON null body rather than a NotFound status.
                return Json(null);
            }

            return Json(new
            {
                id = vendor.Id,
                name = vendor.Name,
                email = vendor.ContactEmail,
                phone = vendor.ContactPhone,
                website = vendor.Website,
                defaultShippingCompany = vendor.DefaultShippingCompany
            });
        }

        [HttpPost]
        public async Task<IActionResult> CreateVendor(string name, string description, string website, 
            string contactName, string contactEmail, string contactPhone, string defaultShippingCompany)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, error = "Unauthorized" });
            }

            // Names made only of whitespace are rejected as well as empty ones.
            if (string.IsNullOrWhiteSpace(name))
            {
                return Json(new { success = false, error = "Vendor name is required" });
            }

            // The duplicate check compares the name exactly as sent, without trimming, and only
            // within the user's organization.
            var existingVendor = await _context.Vendors
                .FirstOrDefaultAsync(v => v.Name == name && v.OrganizationId == user.OrganizationId);

            if (existingVendor != null)
            {
                return Json(new { success = false, error = "A vendor with this name already exists" });
            }

            // New vendors start active. CreatedBy and UpdatedBy take the user name, or the email
            // when the user name is null.
            var vendor = new Vendor
            {
                Name = name,
                Description = description,
                Website = website,
                ContactName = contactName,
                ContactEmail = contactEmail,
                ContactPhone = contactPhone,
                DefaultShippingCompany = defaultShippingCompany,
                OrganizationId = user.OrganizationId,
                IsActive = true,
                CreatedBy = user.UserName ?? user.Email,
                UpdatedBy = user.UserName ?? user.Email
            };

            _context.Vendors.Add(vendor);
            await _context.SaveChangesAsync();

            // vendor.Id holds the value assigned by the database once SaveChangesAsync has
            // completed.
            return Json(new { success = true, vendorId = vendor.Id });
        }

        [HttpPost]
        public async Task<IActionResult> AddShipment([FromBody] Flex.ViewModels.AddShipmentRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, error = "Unauthorized" });
            }

            // Each item's item template and bundle template are loaded alongside the items. The
            // organization filter again treats foreign orders as not found.
            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Items)
                .ThenInclude(i => i.ItemTemplate)
                .Include(po => po.Items)
                .ThenInclude(i => i.BundleTemplate)
                .FirstOrDefaultAsync(po => po.Id == request.PurchaseOrderId && po.OrganizationId == user.OrganizationId);

            if (purchaseOrder == null)
            {
                return Json(new { success = false, error = "Purchase order not found" });
            }

            // Create the shipment record
            var shipment = new PurchaseOrderShipment
            {
                PurchaseOrderId = request.PurchaseOrderId,
                ShippingCompany = request.ShippingCompany,
                TrackingNumber = request.TrackingNumber,
                TrackingUrl = request.TrackingUrl,
                ShipDate = request.ShipDate,
                EstimatedDeliveryDate = request.EstimatedDeliveryDate,
                ShippingCost = request.ShippingCost ?? 0,
                ShippingCostAllocationMethod = request.ShippingCostAllocationMethod,
                Weight = request.Weight,
                Status = ShipmentStatus.Shipped,
                CreatedById = user.Id,
                Items = new List<PurchaseOrderItem>()
            };

            // The shipment is saved before any items are processed so that shipment.Id has its
            // database value when items are assigned to it. A null shipping cost is stored as 0.
            _context.PurchaseOrderShipments.Add(shipment);
            await _context.SaveChangesAsync();

            // Process the requested items: a full quantity moves the root item onto the shipment,
            // a smaller quantity is split off into a new item assigned to the shipment.
            if (request.Items != null && request.Items.Any())
            {
                // Request entries whose ItemId is not on this order are skipped without an error.
                // Items that already belong to a shipment are skipped as well.
                foreach (var itemRequest in request.Items)
                {
                    var shipmentItem = purchaseOrder.Items.FirstOrDefault(i => i.Id == itemRequest.ItemId);
                    if (shipmentItem != null)
                    {
                        // Only process Root items (ShipmentId is null)
                        if (shipmentItem.ShipmentId == null)
                        {
                             // The requested quantity is capped at the quantity ordered. For
                             // example, with 10 ordered, a request for 4 creates a new item of 4
                             // on the shipment and leaves 6 on the root item. A request for 15 is
                             // capped to 10, so the whole root item moves. Quantities of 0 or less
                             // change nothing.
                             int qtyToShip = Math.Min(itemRequest.Quantity, shipmentItem.QuantityOrdered);
                             if (qtyToShip > 0)
                             {
                                 if (qtyToShip == shipmentItem.QuantityOrdered)
                                 {
                                     // Full match: Assign to shipment
                                     shipmentItem.ShipmentId = shipment.Id;
                                     // When the whole item moves, its shipped count is set back to
                                     // zero.
                                     shipmentItem.QuantityShipped = 0;
                                 }
                                 else
                                 {
                                     // Partial match: Split
                                     var remainingItem = new PurchaseOrderItem
                                     {
                                         PurchaseOrderId = request.PurchaseOrderId,
                                         ItemTemplateId = shipmentItem.ItemTemplateId,
                                         BundleTemplateId = shipmentItem.BundleTemplateId,
                                         VendorPartNumber = shipmentItem.VendorPartNumber,
                                         Description = shipmentItem.Description,
                                         QuantityOrdered = qtyToShip,
                                         QuantityShipped = 0,
                                         UnitPrice = shipmentItem.UnitPrice,
                                         ShipmentId = shipment.Id
                                     };
                                     // The split-off item copies the root's template, bundle, part
                                     // number, description and unit price, so the two rows differ
                                     // only in quantity and shipment.
                                     _context.PurchaseOrderItems.Add(remainingItem);
                                     shipmentItem.QuantityOrdered -= qtyToShip;
                                 }
                             }
                        }
                    }
                }
                // All the moves and splits are written in one save after the loop.
                await _context.SaveChangesAsync();
            }

            // Update PO status
            var allItems = await _context.PurchaseOrderItems
                .Where(i => i.PurchaseOrderId == request.PurchaseOrderId)
                .ToListAsync();

            // UpdatePurchaseOrderStatus is given the order loaded at the start of this request.
            UpdatePurchaseOrderStatus(purchaseOrder);

            // This second save writes whatever changes the status update made.
            await _context.SaveChangesAsync();

            return Json(new { success = true });
        }

        // ==========================================
        // PAGE METHODS
        // ==========================================

        public async Task<IActionResult> Shipments()
        {
            // A missing user on a page is redirected to login, unlike the JSON endpoints.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return RedirectToAction("Login", "Account");
            }

            // Shipments are scoped through their purchase order's organization. Soft-deleted
            // shipments are left out, and the newest by CreatedAt come first.
            var shipments = await _context.PurchaseOrderShipments
                .Include(s => s.PurchaseOrder)
                    .ThenInclude(po => po.Vendor)
                .Include(s => s.Items)
                .Where(s => s.PurchaseOrder.OrganizationId == user.OrganizationId && !s.IsDeleted)
                .OrderByDescending(s => s.CreatedAt)
                .ToListAsync();

            return View(shipments);
        }

        public async Task<IActionResult> ShipmentDetails(int? id)
        {
            // A missing id returns NotFound before any user lookup is done.
            if (id == null) return NotFound();

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return RedirectToAction("Login", "Account");
            }

            // The same organization and soft-delete filters apply here, so a deleted shipment
            // returns NotFound.
            var shipment = await _context.PurchaseOrderShipments
                .Include(s => s.PurchaseOrder)
                    .ThenInclude(po => po.Vendor)
                .Include(s => s.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(s => s.Items)
                    .ThenInclude(i => i.BundleTemplate)
                .FirstOrDefaultAsync(s => s.Id == id && s.PurchaseOrder.OrganizationId == user.OrganizationId && !s.IsDeleted);

            if (shipment == null) return NotFound();

            // Get items that were received from this shipment
            var receivedItems = await _context.Items
                .Include(i => i.Properties)
                .Include(i => i.Location)
                .Where(i => i.SourceShipmentId == id && !i.IsDeleted)
                .ToListAsync();

            // Inventory items recorded with this shipment as their source, excluding deleted ones,
            // are passed to the view through ViewBag next to the shipment itself.
            ViewBag.ReceivedItems = receivedItems;

            return View(shipment);
        }

        [HttpPost]
        public async Task<IActionResult> DeleteShipment(int shipmentId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Json(new { success = false, error = "Unauthorized" });
            }

            // Items are included so the loop below can detach every one of them in the same save.
            var shipment = await _context.PurchaseOrderShipments
                .Include(s => s.PurchaseOrder)
                .Include(s => s.Items)
                .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrder.OrganizationId == user.OrganizationId && !s.IsDeleted);

            if (shipment == null)
            {
                return Json(new { success = false, error = "Shipment not found" });
            }

            // Reset items quantities
            foreach (var item in shipment.Items.ToList())
            {
                // Each item goes back to having no shipment. Items created by a split stay as
                // separate rows and are not merged back into their root item.
                item.ShipmentId = null;
                item.QuantityShipped = 0;
            }
            
            // The row is kept but flagged. Because every shipment lookup filters on IsDeleted, a
            // second delete request returns "Shipment not found".
            shipment.IsDeleted = true; // Soft delete
            shipment.DeletedAt = DateTime.UtcNow;
            shipment.DeletedById = user.Id;

            // Update PO status
            var purchaseOrder = shipment.PurchaseOrder;

            // The status update runs after the items are detached, so it works from the order with
            // those changes already made in memory.
            UpdatePurchaseOrderStatus(purchaseOrder);

            // The item resets, the soft-delete fields and any status change are all written in
            // this one save.
            await _context.SaveChangesAsync();

            return Json(new { success = true });
        }
    }
}
