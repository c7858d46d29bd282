/*
 * Handles soft deletion and restoration of purchase orders and their shipments, and moves
 * shipments between statuses. Each action first resolves the signed-in user through _userManager
 * and scopes its lookup by OrganizationId, so records of another organization come back as "not
 * found". Deletion sets IsDeleted, DeletedAt and DeletedById instead of removing rows, and restore
 * clears the same three fields. Status changes and cancellation adjust item quantities, then call
 * UpdatePurchaseOrderStatus before one SaveChangesAsync commits everything. The listing actions
 * render views, while the POST and detail actions answer with JSON carrying success and error.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace Flex.Controllers;

public partial class PurchaseOrdersController : Controller
{
    /// <summary>
    /// Lists the organization's soft-deleted shipments with the most recently deleted first, and
    /// sends a request without a resolvable user to the login page.
    /// </summary>
    public async Task<IActionResult> DeletedShipments()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return RedirectToAction("Login", "Account");
        }

        // Shipments have no organization of their own in this query, so the organization is
        // checked through the parent purchase order.
        var deletedShipments = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
                .ThenInclude(po => po.Vendor)
            .Include(s => s.Items)
            .Include(s => s.DeletedBy)
            .Where(s => s.PurchaseOrder.OrganizationId == user.OrganizationId && s.IsDeleted)
            .OrderByDescending(s => s.DeletedAt)
            .ToListAsync();
            
        return View(deletedShipments);
    }

    [HttpPost]
    public async Task<IActionResult> RestoreShipment(int shipmentId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, error = "Unauthorized" });
        }

        // The IsDeleted condition makes a shipment that is already active return "Shipment not
        // found" instead of being restored again.
        var shipment = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
            .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrder.OrganizationId == user.OrganizationId && s.IsDeleted);
            
        if (shipment == null)
        {
            return Json(new { success = false, error = "Shipment not found" });
        }

        // Only the deletion fields are reset, so a shipment soft-deleted by Delete keeps its
        // Cancelled status and note after restore, and its purchase order stays deleted if it was.
        shipment.IsDeleted = false;
        shipment.DeletedAt = null;
        shipment.DeletedById = null;
        
        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }

    /// <summary>
    /// Unlike the other actions, a missing user here gets a plain 401 rather than a redirect or a
    /// JSON error.
    /// </summary>
    public async Task<IActionResult> Deleted()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        var deletedOrders = await _context.PurchaseOrders
            .Include(po => po.Vendor)
            .Include(po => po.ReceivingLocation)
            .Include(po => po.DeletedBy)
            .Where(po => po.OrganizationId == user.OrganizationId && po.IsDeleted)
            .OrderByDescending(po => po.DeletedAt)
            .ToListAsync();
            
        return View(deletedOrders);
    }

    [HttpPost]
    public async Task<IActionResult> Restore(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, error = "Unauthorized" });
        }

        var purchaseOrder = await _context.PurchaseOrders
            .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId && po.IsDeleted);
        if (purchaseOrder == null)
        {
            return Json(new { success = false, error = "Purchase order not found" });
        }


        // Only the order itself comes back; shipments that Delete soft-deleted along with it stay
        // deleted until each is restored through RestoreShipment.
        purchaseOrder.IsDeleted = false;
        purchaseOrder.DeletedAt = null;
        purchaseOrder.DeletedById = null;
        
        await _context.SaveChangesAsync();
        // TempData is set even though the reply is JSON, so the message waits for the next request
        // that reads it.
        TempData["Success"] = "Purchase order restored successfully.";
        
        return Json(new { success = true });
    }

    [HttpPost]
    public async Task<IActionResult> Delete(int id, bool cancelShipments = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, error = "Unauthorized" });
        }

        var purchaseOrder = await _context.PurchaseOrders
            .Include(po => po.Shipments)
            .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId && !po.IsDeleted);
            
        if (purchaseOrder == null)
        {
            return Json(new { success = false, error = "Purchase order not found" });
        }

        // Orders with any receipt recorded are refused before the shipment check, so
        // cancelShipments cannot bypass this rule.
        if (purchaseOrder.Status == PurchaseOrderStatus.Received || purchaseOrder.Status == PurchaseOrderStatus.PartialReceived)
        {
            return Json(new { success = false, error = "Cannot delete orders that have been received" });
        }

        // Check if there are active shipments
        bool hasActiveShipments = purchaseOrder.Shipments.Any(s => 
            s.Status != ShipmentStatus.Delivered && 
            s.Status != ShipmentStatus.Cancelled &&
            s.Status != ShipmentStatus.Returned);

        if (hasActiveShipments && !cancelShipments)
        {
            // Return a response that the UI will use to show the confirmation dialog
            return Json(new { success = false, hasActiveShipments = true, error = "This order has active shipments. Would you like to cancel them?" });
        }

        // Cancel shipments if requested
        if (cancelShipments && hasActiveShipments)
        {
            // Uses the same three-status filter as hasActiveShipments, so only the shipments that
            // blocked deletion change; with one Delivered and two InTransit shipments, the two
            // InTransit ones become Cancelled and soft-deleted while the Delivered one is left
            // untouched.
            foreach (var shipment in purchaseOrder.Shipments.Where(s => 
                s.Status != ShipmentStatus.Delivered && 
                s.Status != ShipmentStatus.Cancelled &&
                s.Status != ShipmentStatus.Returned))
            {
                shipment.Status = ShipmentStatus.Cancelled;
                // Overwrites any existing notes rather than appending to them.
                shipment.Notes = "Cancelled due to purchase order deletion";
                shipment.IsDeleted = true;
                shipment.DeletedAt = DateTime.UtcNow;
                shipment.DeletedById = user.Id;
            }
        }

        // Reached directly when no shipment is active, in which case cancelShipments has no
        // effect.
        purchaseOrder.IsDeleted = true;
        purchaseOrder.DeletedAt = DateTime.UtcNow;
        purchaseOrder.DeletedById = user.Id;
        
        await _context.SaveChangesAsync();
        TempData["Success"] = "Purchase order deleted successfully.";
        return Json(new { success = true });
    }

    [HttpPost]
    public async Task<IActionResult> UpdateShipmentStatus(int shipmentId, ShipmentStatus status)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, error = "Unauthorized" });
        }

        var shipment = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
                .ThenInclude(po => po.ReceivingLocation)
            .Include(s => s.Items)
                .ThenInclude(i => i.ItemTemplate)
                    .ThenInclude(it => it.Properties)
            .Include(s => s.Items)
                .ThenInclude(i => i.BundleTemplate)
                    .ThenInclude(bt => bt.Items)
            .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrder.OrganizationId == user.OrganizationId);

        if (shipment == null)
        {
            return Json(new { success = false, error = "Shipment not found" });
        }

        // Capturing the old status lets the branches below fire only when a status is entered, so
        // setting InTransit twice does not rewrite the quantities a second time.
        var oldStatus = shipment.Status;
        shipment.Status = status;

        // Handle status-specific logic
        if (status == ShipmentStatus.InTransit && oldStatus != ShipmentStatus.InTransit)
        {
            // Auto-set quantities shipped when in transit
            foreach (var item in shipment.Items)
            {
                // Overwrites any partial figure: an item with 10 ordered and 4 shipped becomes 10
                // shipped.
                item.QuantityShipped = item.QuantityOrdered;
            }
        }
        else if (status == ShipmentStatus.Delivered && oldStatus != ShipmentStatus.Delivered)
        {
            // Auto-set delivery date when received
            shipment.ActualDeliveryDate = DateTime.UtcNow;
            
            // Ensure all items have been shipped if they weren't already
            foreach (var item in shipment.Items)
            {
                // Only shortfalls are raised; a shipped quantity already above the ordered
                // quantity is kept as it is.
                if (item.QuantityShipped < item.QuantityOrdered)
                {
                    item.QuantityShipped = item.QuantityOrdered;
                }
            }

            // Update purchase order status
            shipment.PurchaseOrder.Status = PurchaseOrderStatus.Received;
            // Any single delivered shipment marks the whole order Received, even when other
            // shipments on the order are still open.
            shipment.PurchaseOrder.UpdatedAt = DateTime.UtcNow;
            shipment.PurchaseOrder.UpdatedById = user.Id;
        }
        else if (status == ShipmentStatus.Pending || status == ShipmentStatus.Processing)
        {
            // Reset quantities if going back to pending or processing
            if (oldStatus == ShipmentStatus.InTransit)
            {
                // Quantities are zeroed only when leaving InTransit, so going from Delivered back
                // to Pending keeps the shipped figures.
                foreach (var item in shipment.Items)
                {
                    item.QuantityShipped = 0;
                }
            }
        }

        // Only update purchase order status if not going to Received
        // (Received status is already set above)
        if (status != ShipmentStatus.Delivered)
        {
            UpdatePurchaseOrderStatus(shipment.PurchaseOrder);
        }
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    [HttpPost]
    public async Task<IActionResult> CancelShipment(int shipmentId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, error = "Unauthorized" });
        }

        var shipment = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
            .Include(s => s.Items)
            .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrder.OrganizationId == user.OrganizationId);

        if (shipment == null)
        {
            return Json(new { success = false, error = "Shipment not found" });
        }

        // Set shipment status to cancelled
        shipment.Status = ShipmentStatus.Cancelled;
        shipment.Notes = "Shipment cancelled by user";

        // These rows are the same tracked entities the Include already loaded, because the context
        // resolves them to one instance per key, so edits here and in the Include collection
        // agree.
        var shipmentItems = await _context.PurchaseOrderItems
            .Where(i => i.ShipmentId == shipmentId)
            .ToListAsync();

        foreach (var shipmentItem in shipmentItems)
        {
            // Shipped quantity is cleared before merging so a freed row never carries shipped
            // stock.
            shipmentItem.QuantityShipped = 0;

            // Merge back into a matching unshipped item if one exists
            var unshippedItem = await _context.PurchaseOrderItems
                .FirstOrDefaultAsync(i => i.PurchaseOrderId == shipmentItem.PurchaseOrderId &&
                    i.ItemTemplateId == shipmentItem.ItemTemplateId &&
                    i.BundleTemplateId == shipmentItem.BundleTemplateId &&
                    i.ShipmentId == null &&
                    i.Id != shipmentItem.Id);

            // If an unshipped row has 5 ordered and this row has 3, the unshipped row becomes 8
            // and this row is deleted; otherwise this row is detached and kept. The match is
            // queried from the database, so rows detached earlier in this loop are not yet
            // visible: two rows for one template with no unshipped match both stay as separate
            // unshipped rows.
            if (unshippedItem != null)
            {
                unshippedItem.QuantityOrdered += shipmentItem.QuantityOrdered;
                _context.PurchaseOrderItems.Remove(shipmentItem);
            }
            else
            {
                // Clear the ShipmentId to make items available again
                shipmentItem.ShipmentId = null;
            }
        }

        // Runs after the items are freed and before saving, so the recalculation and the item
        // changes commit together.
        UpdatePurchaseOrderStatus(shipment.PurchaseOrder);
        await _context.SaveChangesAsync();

        return Json(new { success = true });
    }

    [HttpGet]
    public async Task<IActionResult> GetShipmentDetails(int shipmentId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Json(new { success = false, error = "Unauthorized" });
        }

        var shipment = await _context.PurchaseOrderShipments
            .Include(s => s.PurchaseOrder)
            .Include(s => s.Items)
                .ThenInclude(i => i.ItemTemplate)
            .Include(s => s.Items)
                .ThenInclude(i => i.BundleTemplate)
            .FirstOrDefaultAsync(s => s.Id == shipmentId && s.PurchaseOrder.OrganizationId == user.OrganizationId);

        if (shipment == null)
        {
            return Json(new { success = false, error = "Shipment not found" });
        }

        return Json(new
        {            
            success = true,
            id = shipment.Id,
            shippingCompany = shipment.ShippingCompany,
            trackingNumber = shipment.TrackingNumber,
            trackingUrl = shipment.TrackingUrl,
            shipDate = shipment.ShipDate?.ToString("yyyy-MM-dd"),
            estimatedDeliveryDate = shipment.EstimatedDeliveryDate?.ToString("yyyy-MM-dd"),
            shippingCost = shipment.ShippingCost,
            weight = shipment.Weight,
            status = (int)shipment.Status,
            notes = shipment.Notes,
            items = shipment.Items.Select(i => new
            {
                id = i.Id,
                productName = i.ItemTemplate?.Name ?? i.BundleTemplate?.Name ?? i.Description,
                quantityOrdered = i.QuantityOrdered,
                quantityShipped = i.QuantityShipped
            }).ToList()
        });
    }
}
