/*
 * Handles a JSON post that sets the picked quantity of one sales order item. The item is found
 * only within the caller's organization claim, and only while its order is in Picking status. The
 * new quantity is stored, and stock moves are then adjusted by the difference. A decrease calls
 * RemoveItemsFromMovesBySalesOrderItemId and an increase calls CreateLocationTransferAsync, before
 * one SaveChangesAsync call commits. The response lists each transfer linked to the order together
 * with its item count.
 */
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
        // A zero or negative ItemId is rejected before any database query runs.
        if (request == null || request.ItemId <= 0)
        {
            return BadRequest(new { success = false, message = "Invalid request" });
        }

        var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(organizationIdClaim))
        {
            return Unauthorized();
        }

        var organizationId = int.Parse(organizationIdClaim);
        
        // Find the sales order item
        var salesOrderItem = await _context.SalesOrderItems
            .Include(soi => soi.SalesOrder)
            .FirstOrDefaultAsync(soi => soi.Id == request.ItemId && 
                                       soi.SalesOrder.OrganizationId == organizationId);

        // A missing item and an item belonging to another organization both produce the same 404.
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
            // This check runs after the lookup and status check, so a negative quantity for an
            // unknown item gets 404 first.
            return BadRequest(new { success = false, message = "Picked quantity cannot be negative" });
        }

        // Update the quantity picked
        var originalQuantityPicked = salesOrderItem.QuantityPicked;
        // For example, with 5 already picked, a request of 3 gives -2 and removes 2 units, while a
        // request of 8 gives +3 and adds 3; an equal value calls neither helper.
        var qtyDifference = request.QuantityPicked - originalQuantityPicked;
        salesOrderItem.QuantityPicked = request.QuantityPicked;

        // If we're decreasing, we need to remove items from existing transfer
        if (qtyDifference < 0)
        {
            // The helper receives the size of the decrease as a positive count.
            await RemoveItemsFromMovesBySalesOrderItemId(salesOrderItem.Id, Math.Abs(qtyDifference));
        }
        // If we're increasing, we need to add new items to the transfer
        else if (qtyDifference > 0)
        {
            await CreateLocationTransferAsync(salesOrderItem, qtyDifference);
        }

        // Only the save and the follow-up query are inside this try, so exceptions from the helper
        // calls above are not turned into this 500 response.
        try
        {
            await _context.SaveChangesAsync();
            
            // Return transfer reference count for UI update
            var salesOrder = salesOrderItem.SalesOrder;
            // Each item count is computed as a subquery per transfer, read after the save so it
            // reflects the committed moves.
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
}
