/*
 * Handles sales order returns, status changes, shipment recording and customer address creation
 * for the signed-in user's organization. Each action first resolves the user or the OrganizationId
 * claim and confirms that the target order, transfer or customer belongs to that organization. It
 * then either hands the work to _itemReturnService or _salesOrderTransferService, or edits
 * entities through _context, records a history entry with AddSOUpdateEntry, and saves.
 * IsValidStatusTransition gates both CancelConfirmed and UpdateStatus. Calls to
 * RecalculateSalesOrderStatusAsync always come after SaveChangesAsync, so the new shipment or
 * junction data is stored before the status is recomputed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Flex.Services;
using System.ComponentModel.DataAnnotations;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Returns specific items on a sales order. The organization check uses AnyAsync, so no
        /// order is loaded. A missing or foreign order gets a ReturnResult with Success false and a
        /// normal 200 response, not a 404.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageReturns")]
        public async Task<IActionResult> ReturnItems([FromBody] ReturnItemsRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Validate entity belongs to organization
            var salesOrder = await _context.SalesOrders
                .AnyAsync(so => so.Id == request.EntityId && so.OrganizationId == user.OrganizationId);

            if (!salesOrder)
            {
                return Json(new ReturnResult { Success = false, Message = "Sales order not found" });
            }

            // The client's EntityType, UserId and UserName are overwritten with server values, so
            // the return is always attributed to the signed-in account. Trim drops the gap left by
            // a missing name part: FirstName null and LastName "Lee" gives " Lee", which becomes
            // "Lee".
            request.EntityType = "SalesOrder";
            request.UserId = user.Email!;
            request.UserName = $"{user.FirstName} {user.LastName}".Trim();

            // The organization id is passed separately from the request, so the service gets the
            // value taken from the user record.
            var result = await _itemReturnService.ReturnItemsAsync(request, user.OrganizationId);
            return Json(result);
        }

        /// <summary>
        /// Reverses a whole location transfer rather than items on an order. Only the transfer's
        /// organization is checked here. Reason and OverrideLocationId go to the service unchanged.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageReturns")]
        public async Task<IActionResult> QuickReturnTransfer([FromBody] QuickReturnTransferRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Validate transfer belongs to organization
            var transfer = await _context.LocationTransferLogs
                .AnyAsync(t => t.Id == request.TransferId && t.OrganizationId == user.OrganizationId);

            if (!transfer)
            {
                return Json(new ReturnResult { Success = false, Message = "Transfer not found" });
            }

            // The user name is built the same way as in the other actions, with trimming for
            // missing name parts.
            var userName = $"{user.FirstName} {user.LastName}".Trim();

            var result = await _itemReturnService.QuickReturnTransferAsync(
                request.TransferId,
                request.Reason,
                user.Email!,
                userName,
                request.OverrideLocationId);

            return Json(result);
        }

        /// <summary>
        /// Follows the same ownership check and server-side stamping as ReturnItems, but asks the
        /// service to return everything on the order.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageReturns")]
        public async Task<IActionResult> ReturnAllItems([FromBody] ReturnAllRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Validate entity belongs to organization
            var salesOrder = await _context.SalesOrders
                .AnyAsync(so => so.Id == request.EntityId && so.OrganizationId == user.OrganizationId);

            if (!salesOrder)
            {
                return Json(new ReturnResult { Success = false, Message = "Sales order not found" });
            }

            request.EntityType = "SalesOrder";
            request.UserId = user.Email!;
            request.UserName = $"{user.FirstName} {user.LastName}".Trim();

            var result = await _itemReturnService.ReturnAllItemsAsync(request, user.OrganizationId);
            return Json(result);
        }

        // POST: SalesOrders/Cancel
        [HttpPost, ActionName("Cancel")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CancelConfirmed(int id, string reason)
        {
            // The organization comes from the OrganizationId claim. int.Parse below throws if the
            // claim is present but not numeric.
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            
            // Blank or whitespace-only reasons are replaced, so the return service and history
            // always receive some text.
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "No reason provided";
            }

            var organizationId = int.Parse(organizationIdClaim);
            var user = await _userManager.GetUserAsync(User);

            // The lookup is filtered by organization, so an id from another organization gets
            // NotFound, the same as a nonexistent id.
            var salesOrder = await _context.SalesOrders
                .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return NotFound();
            }

            // Orders that are already Complete or Cancelled are refused. This form-post action
            // reports the error through TempData and a redirect, not a status code.
            if (!IsValidStatusTransition(salesOrder.Status, "Cancelled"))
            {
                TempData["Error"] = $"Cannot transition from {salesOrder.Status} to Cancelled";
                return RedirectToAction(nameof(Index));
            }

            // The previous status is captured before it is overwritten, so the history entry can
            // record "was X".
            var oldStatus = salesOrder.Status;
            var userName = $"{user.FirstName} {user.LastName}".Trim();

            // Return delivered items and cancel transfers
            var returnResult = await _itemReturnService.CancelAndReturnAllAsync(new CancelAndReturnRequest
            {
                EntityId = id,
                EntityType = "SalesOrder",
                Reason = reason,
                UserId = user.Email!,
                UserName = userName,
                OrganizationId = organizationId
            });

            // The order is changed only after CancelAndReturnAllAsync returns. If that call
            // throws, these assignments and the save below never run.
            salesOrder.Status = "Cancelled";
            salesOrder.PaymentStatus = "Cancelled";
            salesOrder.UpdatedById = user.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;
            salesOrder.IsPendingSync = true;

            // Add update entry to recent updates
            AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
                $"Order cancelled by {userName} (was {oldStatus})", user.Email!, userName,
                oldStatus, "Cancelled");

            // One save persists the order fields together with whatever AddSOUpdateEntry staged on
            // the context.
            await _context.SaveChangesAsync();

            // Build success message with return details
            var successMessage = "Sales order cancelled successfully.";
            // The message grows with the counts the service reports. For example, 2 items and 1
            // transfer give "Sales order cancelled successfully. 2 delivered item(s) returned to
            // inventory. 1 transfer(s) cancelled."
            if (returnResult.ItemsReturned > 0)
            {
                successMessage += $" {returnResult.ItemsReturned} delivered item(s) returned to inventory.";
            }
            if (returnResult.TransfersCancelled > 0)
            {
                successMessage += $" {returnResult.TransfersCancelled} transfer(s) cancelled.";
            }

            TempData["Success"] = successMessage;
            return RedirectToAction(nameof(Index));
        }

        // POST: SalesOrders/UpdateStatus - Update sales order status
        [HttpPost]
        public async Task<IActionResult> UpdateStatus([FromBody] UpdateStatusRequest request)
        {
            // Missing bodies, non-positive ids and empty target statuses are rejected before any
            // claim or database work.
            if (request == null || request.Id <= 0 || string.IsNullOrEmpty(request.NewStatus))
            {
                return BadRequest(new { success = false, message = "Invalid request" });
            }

            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }

            // As in CancelConfirmed, a non-numeric claim makes int.Parse throw. This happens
            // outside the try block below.
            var organizationId = int.Parse(organizationIdClaim);
            var user = await _userManager.GetUserAsync(User);

            var salesOrder = await _context.SalesOrders
                .FirstOrDefaultAsync(so => so.Id == request.Id && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return NotFound(new { success = false, message = "Sales order not found" });
            }

            // Validate status transition
            if (!IsValidStatusTransition(salesOrder.Status, request.NewStatus))
            {
                // The failed transition is reported with both status names, for example "Cannot
                // transition from Delivered to Shipped".
                return BadRequest(new { success = false, message = $"Cannot transition from {salesOrder.Status} to {request.NewStatus}" });
            }

            try
            {
                // This branch never assigns Picking itself. The service creates the fulfillment
                // transfer, the history entry is saved, and RecalculateSalesOrderStatusAsync picks
                // the final status from the transfers. The response carries that status, which may
                // differ from the one requested.
                if (request.NewStatus == "Picking")
                {
                    var oldPickStatus = salesOrder.Status;

                    // Auto-create transfer for fulfillment
                    try
                    {
                        await _salesOrderTransferService.CreateTransferForSalesOrderAsync(salesOrder.Id, user.Id);
                    }
                    catch (Exception transferEx)
                    {
                        // A failure to create the transfer is caught here, so it returns success
                        // false with a 200 response instead of reaching the outer 500 handler. The
                        // history entry below is never added.
                        Console.WriteLine($"Failed to create transfer for sales order {salesOrder.Id}: {transferEx.Message}");
                        return Json(new { success = false, message = $"Error creating transfer: {transferEx.Message}" });
                    }

                    // Add update entry before saving
                    var pickUserName = $"{user.FirstName} {user.LastName}".Trim();
                    AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
                        "Fulfillment started", user.Email!, pickUserName,
                        oldPickStatus, "Picking");

                    // The save must happen before the recalculation so that the stored history and
                    // transfer state are in place when the status is derived.
                    await _context.SaveChangesAsync();

                    // Recalculate status based on transfer statuses (don't force Picking)
                    var finalStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(salesOrder.Id);

                    return Json(new { success = true, message = $"Order status updated to {finalStatus}", status = finalStatus });
                }
                else if (request.NewStatus == "Complete")
                {
                    // IsValidStatusTransition only lets this branch run when the current status is
                    // Delivered.
                    var oldCompleteStatus = salesOrder.Status;
                    salesOrder.Status = request.NewStatus;
                    salesOrder.UpdatedById = user.Id;
                    salesOrder.UpdatedDate = DateTime.UtcNow;
                    salesOrder.IsPendingSync = true;

                    var completeUserName = $"{user.FirstName} {user.LastName}".Trim();
                    AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
                        $"Order marked as complete", user.Email!, completeUserName,
                        oldCompleteStatus, "Complete");

                    await _context.SaveChangesAsync();
                    return Json(new { success = true, message = "Order marked as complete", status = "Complete" });
                }
                else if (request.NewStatus == "Cancelled")
                {
                    // Unlike CancelConfirmed, this path does not return items through
                    // _itemReturnService. It sets the status and then asks the transfer service to
                    // cancel the linked transfer and refresh fulfillment.
                    var oldCancelStatus = salesOrder.Status;
                    salesOrder.Status = "Cancelled";
                    salesOrder.PaymentStatus = "Cancelled";
                    salesOrder.UpdatedById = user.Id;
                    salesOrder.UpdatedDate = DateTime.UtcNow;
                    salesOrder.IsPendingSync = true;

                    var cancelUserName = $"{user.FirstName} {user.LastName}".Trim();
                    AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
                        $"Order cancelled by {cancelUserName} (was {oldCancelStatus})", user.Email!, cancelUserName,
                        oldCancelStatus, "Cancelled");

                    // The cancellation is saved first. The transfer sync and fulfillment update
                    // run afterwards and are not part of this save.
                    await _context.SaveChangesAsync();

                    // Sync cancellation to the linked transfer
                    await _salesOrderTransferService.SyncTransferStatusAsync(salesOrder.Id, "Cancelled");

                    // Update fulfillment status
                    await _salesOrderTransferService.UpdateFulfillmentStatusAsync(salesOrder.Id);

                    return Json(new { success = true, message = "Order cancelled", status = "Cancelled" });
                }

                return BadRequest(new { success = false, message = $"Unsupported status: {request.NewStatus}" });
            }
            catch (Exception)
            {
                // Any other exception, including failures from the sync or recalculation calls,
                // becomes a generic 500 with no details.
                return StatusCode(500, new { success = false, message = $"Error updating status" });
            }
        }

        // Helper method to validate status transitions
        private bool IsValidStatusTransition(string currentStatus, string newStatus)
        {
            // Cannot change status if already complete or cancelled
            if (currentStatus == "Complete" || currentStatus == "Cancelled")
            {
                // Complete and Cancelled are terminal states, so every transition out of them is
                // refused, including a repeat of the same status.
                return false;
            }

            // Can go to Picking from any status except complete or cancelled
            if (newStatus == "Picking")
            {
                // Picking is accepted from any non-terminal status, including Picking or
                // Delivered. For example, Delivered to Picking returns true.
                return true;
            }

            // Can cancel from any status except complete or cancelled
            if (newStatus == "Cancelled")
            {
                return true;
            }

            // Can mark complete only from Delivered
            if (newStatus == "Complete" && (currentStatus == "Delivered"))
            {
                // Only Delivered can become Complete. For example, Shipped to Complete falls
                // through to false.
                return true;
            }

            // Every other target fails, for example Delivered to Shipped.
            return false;
        }

        // POST: SalesOrders/ShipOrder - Mark sales order as shipped with tracking info (per-transfer)
        [HttpPost]
        public async Task<IActionResult> ShipOrder([FromBody] ShipOrderRequest request)
        {
            // TransferId is not range-checked here. A zero or negative id simply fails the
            // transfer lookup and produces the 404 below.
            if (request == null || request.SalesOrderId <= 0)
            {
                return BadRequest(new { success = false, message = "Invalid request" });
            }

            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }

            var organizationId = int.Parse(organizationIdClaim);
            var user = await _userManager.GetUserAsync(User);

            // The order lookup is scoped to the organization from the claim.
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Shipments)
                .FirstOrDefaultAsync(so => so.Id == request.SalesOrderId && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return NotFound(new { success = false, message = "Sales order not found" });
            }

            // Validate that the transfer belongs to this sales order
            var transfer = await _context.LocationTransferLogs
                .FirstOrDefaultAsync(t => t.Id == request.TransferId
                    && t.SalesOrderId == request.SalesOrderId
                    && t.OrganizationId == organizationId);

            // The transfer must match the order, the organization and the id together, so a valid
            // transfer from another order is rejected.
            if (transfer == null)
            {
                return NotFound(new { success = false, message = "Transfer not found or does not belong to this sales order" });
            }

            // Clear ShippedWithoutTracking if it was set
            var salesOrderTransfer = await _context.SalesOrderTransfers
                .FirstOrDefaultAsync(st => st.SalesOrderId == request.SalesOrderId
                    && st.TransferId == request.TransferId);
            // Real shipping details are being recorded now, so the earlier no-tracking flag on the
            // junction row is cleared.
            if (salesOrderTransfer != null && salesOrderTransfer.ShippedWithoutTracking)
            {
                salesOrderTransfer.ShippedWithoutTracking = false;
            }

            // Create or update shipment for this transfer
            var existingShipment = await _context.SalesOrderShipments
                .FirstOrDefaultAsync(s => s.TransferId == request.TransferId);

            // Shipments are keyed by TransferId alone, so posting again for the same transfer
            // overwrites the earlier carrier and tracking data instead of adding a second row.
            if (existingShipment != null)
            {
                // Update existing shipment
                existingShipment.Carrier = request.Carrier;
                existingShipment.TrackingNumber = request.TrackingNumber;
                existingShipment.ShippingMethod = request.ShippingMethod;
                // An omitted ship date defaults to the current UTC time. The same default applies
                // when a new shipment is created below.
                existingShipment.ShipDate = request.ShipDate ?? DateTime.UtcNow;
                existingShipment.EstimatedDeliveryDate = request.EstimatedDeliveryDate;
                existingShipment.Weight = request.Weight;
                existingShipment.Notes = request.Notes;
                _context.SalesOrderShipments.Update(existingShipment);
            }
            else
            {
                // Create new shipment
                var shipment = new SalesOrderShipment
                {
                    SalesOrderId = request.SalesOrderId,
                    TransferId = request.TransferId,
                    Carrier = request.Carrier,
                    TrackingNumber = request.TrackingNumber,
                    ShippingMethod = request.ShippingMethod,
                    ShipDate = request.ShipDate ?? DateTime.UtcNow,
                    EstimatedDeliveryDate = request.EstimatedDeliveryDate,
                    Weight = request.Weight,
                    Notes = request.Notes,
                    CreatedById = user.Id
                };
                // A new shipment records the creating user. Updated shipments keep their original
                // creator.
                _context.SalesOrderShipments.Add(shipment);
            }

            // Track shipping info added to recent updates
            var userName = $"{user.FirstName} {user.LastName}".Trim();
            // The history text includes the tracking number only when one was given. For example,
            // "UPS" with "1Z9" gives "Shipment added — UPS tracking 1Z9", and with no number just
            // "Shipment added — UPS".
            var shippingDetail = !string.IsNullOrEmpty(request.TrackingNumber)
                ? $"Shipment added — {request.Carrier} tracking {request.TrackingNumber}"
                : $"Shipment added — {request.Carrier}";
            AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.ShipmentUpdate,
                shippingDetail, user.Email!, userName);

            try
            {
                // This save stores the shipment, the cleared junction flag and the history entry
                // together, before the status is recalculated.
                await _context.SaveChangesAsync();

                // Recalculate status (will set Picking if not all transfers shipped)
                var recalculatedStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(salesOrder.Id);

                // The action word and wasUpdate both depend on whether a shipment row existed
                // before this request.
                var action = existingShipment != null ? "updated" : "added";
                return Json(new
                {
                    success = true,
                    message = $"Shipping information {action} for Transfer #{request.TransferId}.",
                    trackingNumber = request.TrackingNumber,
                    wasUpdate = existingShipment != null,
                    status = recalculatedStatus
                });
            }
            catch (Exception)
            {
                // Save or recalculation failures return a generic 500, and the shipment is not
                // reported as saved.
                return StatusCode(500, new { success = false, message = "Error saving shipment information" });
            }
        }

        // POST: SalesOrders/ShipWithoutTracking - Mark a transfer as shipped without tracking
        [HttpPost]
        public async Task<IActionResult> ShipWithoutTracking([FromBody] ShipWithoutTrackingRequest request)
        {
            // Unlike ShipOrder, this action rejects non-positive transfer ids up front.
            if (request == null || request.SalesOrderId <= 0 || request.TransferId <= 0)
            {
                return BadRequest(new { success = false, message = "Invalid request" });
            }

            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }

            var organizationId = int.Parse(organizationIdClaim);
            var user = await _userManager.GetUserAsync(User);

            // Transfers are loaded with the order, so the membership check below runs in memory on
            // the junction rows.
            var salesOrder = await _context.SalesOrders
                .Include(so => so.Transfers)
                .FirstOrDefaultAsync(so => so.Id == request.SalesOrderId && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return NotFound(new { success = false, message = "Sales order not found" });
            }

            // Validate that the transfer belongs to this sales order
            var junction = salesOrder.Transfers
                .FirstOrDefault(t => t.TransferId == request.TransferId);

            // A transfer not linked to this order is refused before any flag is set.
            if (junction == null)
            {
                return NotFound(new { success = false, message = "Transfer not found or does not belong to this sales order" });
            }

            // Mark as shipped without tracking
            junction.ShippedWithoutTracking = true;

            // Add update entry
            salesOrder.UpdatedById = user.Id;
            // The order's audit fields are stamped even though only the junction row changes, so
            // the edit appears on the order itself.
            salesOrder.UpdatedDate = DateTime.UtcNow;
            var userName = $"{user.FirstName} {user.LastName}".Trim();
            AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.ShipmentUpdate,
                "Shipped without tracking", user.Email!, userName);

            try
            {
                // The flag must be saved before recalculation, because the recalculated status
                // depends on the transfer's shipped state.
                await _context.SaveChangesAsync();

                // Recalculate status
                var recalculatedStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(salesOrder.Id);

                // The recalculated status is returned so the caller can update its display without
                // a second request.
                return Json(new
                {
                    success = true,
                    message = $"Transfer #{request.TransferId} marked as shipped without tracking. You can now complete the transfer.",
                    status = recalculatedStatus
                });
            }
            catch (Exception)
            {
                return StatusCode(500, new { success = false, message = "Error updating transfer" });
            }
        }

        // POST: SalesOrders/CreateCustomerAddress - Create new address for customer
        [HttpPost]
        public async Task<IActionResult> CreateCustomerAddress(
            int customerId,
            string name,
            string address,
            string city,
            string state,
            string postalCode,
            string notes,
            bool isMailingAddress)
        {
            // Takes plain form fields rather than a JSON body. It checks that the customer belongs
            // to the caller's organization before adding the address.
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }

            var organizationId = int.Parse(organizationIdClaim);
            var user = await _userManager.GetUserAsync(User);

            var customer = await _context.Customers
                .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == organizationId);

            if (customer == null)
            {
                return Json(new { success = false, message = "Customer not found" });
            }

            // If marking as mailing address, unmark others
            if (isMailingAddress)
            {
                // When the new address is the mailing address, every existing mailing flag for the
                // customer is cleared, so the new one becomes the only flagged address once saved.
                var existingMailingAddresses = await _context.CustomerAddresses
                    .Where(ca => ca.CustomerId == customerId && ca.IsMailingAddress)
                    .ToListAsync();

                foreach (var existingAddr in existingMailingAddresses)
                {
                    existingAddr.IsMailingAddress = false;
                }
            }

            var customerAddress = new CustomerAddress
            {
                CustomerId = customerId,
                Name = name,
                Address = address,
                City = city,
                State = state,
                PostalCode = postalCode,
                Notes = notes,
                IsMailingAddress = isMailingAddress,
                IsActive = true,
                CreatedBy = user.Id
            };

            // The unflagging above and this insert are saved together in one SaveChangesAsync
            // call. EF Core fills customerAddress.Id from the database during that save.
            _context.CustomerAddresses.Add(customerAddress);
            await _context.SaveChangesAsync();

            // The generated id is returned so the caller can select the new address straight away.
            return Json(new
            {
                success = true,
                addressId = customerAddress.Id,
                addressName = customerAddress.Name,
                isMailingAddress = customerAddress.IsMailingAddress
            });
        }
    }
}
