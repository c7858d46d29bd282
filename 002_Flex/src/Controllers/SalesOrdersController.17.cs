using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using System.Security.Claims;

namespace Flex.Controllers;

public partial class SalesOrdersController : Controller
{
    // POST: SalesOrders/SavePickingProgress
    [HttpPost]
    public async Task<IActionResult> SavePickingProgress([FromBody] SavePickingProgressRequest request)
    {
        // ItemId must be positive. A missing body binds to null and is rejected here, before any
        // database work.
        if (request == null || request.ItemId <= 0)
        {
            return BadRequest(new { success = false, message = "Invalid request" });
        }

        var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationIdClaim))
        {
            return Unauthorized();
        }

        // int.Parse throws on a claim that is not numeric. This line sits outside the try block,
        // so that exception is not caught by the 500 handler below.
        var organizationId = int.Parse(organizationIdClaim);
        
        // Find the sales order item
        var salesOrderItem = await _context.SalesOrderItems
            .Include(soi => soi.SalesOrder)
            .FirstOrDefaultAsync(soi => soi.Id == request.ItemId && 
                                       soi.SalesOrder.OrganizationId == organizationId);

        // The item is looked up only within the caller's organization. An item belonging to
        // another organization therefore gives the same NotFound as an id that does not exist.
        if (salesOrderItem == null)
        {
            return NotFound(new { success = false, message = "Sales order item not found" });
        }

        // Verify the sales order is in Picking status
        if (salesOrderItem.SalesOrder.Status != "Picking")
        {
            return BadRequest(new { success = false, message = "Can only save picking progress when order is in Picking status" });
        }

        // Validate that the picked quantity is not negative
        if (request.QuantityPicked < 0)
        {
            return BadRequest(new { success = false, message = "Picked quantity cannot be negative" });
        }

        // Update the quantity picked
        var originalQuantityPicked = salesOrderItem.QuantityPicked;
        // Positive means more units were picked than before, negative means some were un-picked.
        // Example: 3 stored and 5 requested gives +2, so two units are added to the transfer.
        var qtyDifference = request.QuantityPicked - originalQuantityPicked;
        // The new quantity is set before the transfer helpers run. Nothing is written to the
        // database until SaveChangesAsync, so the item change and the transfer changes are saved
        // together in one call.
        salesOrderItem.QuantityPicked = request.QuantityPicked;

        // If we're decreasing, we need to remove items from existing transfer
        if (qtyDifference < 0)
        {
            // The helper receives the size of the reduction as a positive count. Example: going
            // from 5 to 2 removes 3.
            await IntelligentlyRemoveTransferItems(salesOrderItem.Id, Math.Abs(qtyDifference));
        }
        // If we're increasing, we need to add new items to the transfer
        else if (qtyDifference > 0)
        {
            await AddItemsToTransferForSalesOrderItem(salesOrderItem, qtyDifference);
        }

        try
        {
            await _context.SaveChangesAsync();
            
            // Return transfer reference count for UI update
            var salesOrder = salesOrderItem.SalesOrder;
            // This query runs after the save, so each ItemCount reflects the transfer lines that
            // were just added or removed. The UI refreshes its transfer references from this list.
            var transferIds = await _context.SalesOrderTransfers
                .Where(sot => sot.SalesOrderId == salesOrder.Id)
                .Select(sot => new { 
                    TransferId = sot.TransferId,
                    ItemCount = _context.LocationTransferItems.Count(lti => lti.LocationTransferLogId == sot.TransferId)
                })
                .ToListAsync();
            
            return Json(new { 
                success = true, 
                message = "Picking progress saved",
                quantityPicked = request.QuantityPicked,
                transferReferences = transferIds
            });
        }
        catch (Exception)
        {
            return StatusCode(500, new { success = false, message = "Error saving picking progress" });
        }
    }

    // POST: SalesOrders/UpdateField
    [HttpPost]
    public async Task<IActionResult> UpdateField([FromBody] UpdateSalesOrderFieldRequest request)
    {
        try
        {
            if (request == null)
            {
                return BadRequest(new { success = false, message = "Invalid request" });
            }

            // Parsing happens inside the try block. A missing or non-numeric OrganizationId claim
            // ends up in the catch, which returns a Json failure rather than Unauthorized.
            var organizationId = int.Parse(User.FindFirst("OrganizationId")?.Value);
            var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await _userManager.FindByIdAsync(userId);

            // Find the sales order
            var salesOrder = await _context.SalesOrders
                .Include(so => so.SalesOrderItems)
                .FirstOrDefaultAsync(so => so.Id == request.Id && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return NotFound(new { success = false, message = "Sales order not found" });
            }

            // Store original status for checking
            var originalStatus = salesOrder.Status;
            
            // Update the requested field
            switch (request.Field.ToLower())
            {
                // Field names are compared after ToLower. A null Field throws here, and the catch
                // turns that into a Json failure.
                case "status":
                    salesOrder.Status = request.Value;
                    break;
                case "internalremarks":
                    salesOrder.InternalRemarks = request.Value;
                    break;
                case "externalremarks":
                    salesOrder.ExternalRemarks = request.Value;
                    break;
                case "purchaseorderreference":
                    salesOrder.PurchaseOrderReference = request.Value;
                    break;
                case "shippingprovider":
                    salesOrder.ShippingProvider = request.Value;
                    break;
                case "trackingnumber":
                    salesOrder.TrackingNumber = request.Value;
                    break;
                case "deliveryinstructions":
                    salesOrder.DeliveryInstructions = request.Value;
                    break;
                case "shippinggross":
                    // Parse decimal value from string
                    if (decimal.TryParse(request.Value, out decimal grossWeight))
                    {
                        salesOrder.ShippingGross = grossWeight;
                    }
                    else
                    {
                        return BadRequest(new { success = false, message = "Invalid gross weight value" });
                    }
                    break;
                // A value greater than the count of the other orders plus one is appended at the
                // end instead of leaving a gap.
                case "listorder":
                    // Handle list order reordering
                    if (int.TryParse(request.Value, out int newListOrder))
                    {
                        // ListOrder is a 1-based position that is shared across all sales orders
                        // in the organization.
                        int oldListOrder = salesOrder.ListOrder;
                        
                        // If the list order is actually changing
                        if (oldListOrder != newListOrder)
                        {
                            // Get all sales orders in the organization, ordered by list order
                            var allSalesOrders = await _context.SalesOrders
                                .Where(so => so.OrganizationId == organizationId)
                                .OrderBy(so => so.ListOrder)
                                .ToListAsync();
                            
                            // Create a new list without the current item
                            var otherOrders = allSalesOrders.Where(so => so.Id != salesOrder.Id).ToList();
                            
                            // Insert the item at its new position
                            if (newListOrder <= otherOrders.Count + 1)
                            {
                                // Insert at the requested position (1-based to 0-based index)
                                otherOrders.Insert(Math.Min(newListOrder - 1, otherOrders.Count), salesOrder);
                            }
                            else
                            {
                                // If requested position is greater than count, add to the end
                                otherOrders.Add(salesOrder);
                            }
                            
                            // Update all sales orders with their new positions
                            for (int i = 0; i < otherOrders.Count; i++)
                            {
                                // Every order in the organization is renumbered 1..n, so positions
                                // stay contiguous. Example: moving the third of five orders to
                                // position 1 gives the moved order 1 and shifts the first two to 2
                                // and 3. A value at or below zero is clamped to the front by
                                // Math.Min and Insert.
                                otherOrders[i].ListOrder = i + 1; // 1-based index
                            }
                        }
                        else
                        {
                            // No change needed, just return success
                            return Json(new { success = true });
                        }
                    }
                    else
                    {
                        return BadRequest(new { success = false, message = "Invalid list order value" });
                    }
                    break;
                // Only the exact lowercase string "true" sets the flag. Any other value, including
                // "True" or null, clears it.
                case "wholesaleorder":
                    // Toggle wholesale order flag (string "true" from checkbox)
                    salesOrder.WholesaleOrder = (request.Value == "true");
                    break;
                default:
                    return BadRequest(new { success = false, message = "Invalid field" });
            }

            await _context.SaveChangesAsync();

            return Json(new { success = true });
        }
        catch (Exception ex)
        {
            // Errors here return HTTP 200 with success false and the exception message, unlike
            // SavePickingProgress, which returns status 500.
            return Json(new { success = false, message = $"Error updating sales order: {ex.Message}" });
        }
    }
}
