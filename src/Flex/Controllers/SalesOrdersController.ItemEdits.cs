/*
 * Edits sales order line items and the order's activity log, always scoped to the signed-in user's
 * organization. RemoveItem soft-deletes a line and UpdateItemPrice changes a line's unit cost or
 * unit price. Both then recompute the order's subtotal, tax, total and payment status from its
 * line totals, copy the new figures onto draft invoices, queue a general-note log entry through
 * AddSOUpdateEntry, and commit everything with one SaveChangesAsync call. AddUpdate saves a
 * user-written log entry directly. The nested classes are the request bodies these actions bind.
 */
using System.Security.Claims;
using Flex.ViewModels.SalesOrders;
using Flex.Constants;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

[Authorize(Policy = Policies.ManageSalesOrders)]
public partial class SalesOrdersController : Controller
{
    public class ShipWithoutTrackingRequest
    {
        public int SalesOrderId { get; set; }
        public int TransferId { get; set; }
    }

    public class UpdateStatusRequest
    {
        public int Id { get; set; }
        /// <summary>
        /// The null! initializer only silences nullable warnings, so a body that omits NewStatus
        /// leaves it null.
        /// </summary>
        public string NewStatus { get; set; } = null!;
    }

    public class ShipOrderRequest
    {
        public int SalesOrderId { get; set; }
        public int TransferId { get; set; }
        public string? Carrier { get; set; }
        public string? TrackingNumber { get; set; }
        public string? ShippingMethod { get; set; }
        public DateTime? ShipDate { get; set; }
        public DateTime? EstimatedDeliveryDate { get; set; }
        public decimal? Weight { get; set; }
        public string? Notes { get; set; }
    }

    public class SavePickingProgressRequest
    {
        public int ItemId { get; set; }
        public decimal QuantityPicked { get; set; }
    }

    public class WarehouseLocationViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; } = null!;
        public string DisplayName { get; set; } = null!;
        public bool IsSelected { get; set; }
        public int Level { get; set; }
        public string? ParentName { get; set; }
    }

    /// <summary>
    /// Items starts as an empty list, so a body with no items binds to an empty collection rather
    /// than null.
    /// </summary>
    public class AddSalesOrderItemsBatchRequest
    {
        public int SalesOrderId { get; set; }
        public List<BatchSalesOrderItem> Items { get; set; } = new();
    }

    public class BatchSalesOrderItem
    {
        public int ItemTemplateId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitPrice { get; set; }
        public string? Notes { get; set; }
        public bool IsUnique { get; set; }
        public string? UniqueItemIds { get; set; }
        public string? PreferredLocationIds { get; set; }
    }

    /// <summary>
    /// Removes a line by flagging it deleted rather than deleting the row, then rebalances the
    /// order and its draft invoices. It returns the new totals so the page can refresh without
    /// reloading.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> RemoveItem([FromBody] RemoveSalesOrderItemRequest request)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User!);
            if (user == null)
            {
                return Json(new { success = false, message = "User not found" });
            }

            // Filtering on the order's OrganizationId means an item from another organization
            // looks the same as a missing one.
            var soItem = await _context.SalesOrderItems
                .Include(soi => soi.SalesOrder)
                .FirstOrDefaultAsync(soi => soi.Id == request.SalesOrderItemId && soi.SalesOrder.OrganizationId == user.OrganizationId);

            if (soItem == null)
            {
                return Json(new { success = false, message = "Item not found" });
            }

            var salesOrder = soItem.SalesOrder;

            // These are exact, case-sensitive string comparisons, so any other spelling of these
            // statuses passes the check.
            if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
            {
                return Json(new { success = false, message = "Cannot remove items from a cancelled or completed order" });
            }

            // Check if part of an active transfer
            var isInActiveTransfer = await _context.LocationTransferItems
                .AnyAsync(lti => lti.SalesOrderItemId == request.SalesOrderItemId
                    && lti.Transfer.Status != TransferStatus.Completed
                    && lti.Transfer.Status != TransferStatus.Cancelled);

            // Removal is refused while any transfer holding this line is neither Completed nor
            // Cancelled, so stock in transit keeps its order line.
            if (isInActiveTransfer)
            {
                return Json(new { success = false, message = "Cannot delete: item is part of a transfer. Cancel the transfer first." });
            }

            // Soft-delete
            soItem.IsDeleted = true;
            soItem.IsPendingSync = true;

            // Trim drops the stray space when the first or last name is missing.
            var userName = $"{user.FirstName} {user.LastName}".Trim();

            // The entry is only added to the context, so it is saved by the SaveChangesAsync below
            // with the other changes.
            AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote, $"Removed item '{soItem.Description}'", user.Email!, userName);

            // Recalc SO totals
            var allSoItems = await _context.SalesOrderItems
                .Where(i => i.SalesOrderId == salesOrder.Id && i.Id != soItem.Id)
                .ToListAsync();

            salesOrder.SubTotal = allSoItems.Sum(i => i.LineTotal);
            // TaxRate is a percentage. For example, a subtotal of 200 with TaxRate 8 gives 16 tax,
            // and with 10 shipping the total is 226.
            salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
            salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;
            var totalCredits = salesOrder.AmountPaid + salesOrder.StoreCreditApplied;
            // Store credit counts as payment. With a total of 226, credits of 226 or more give
            // "Paid" and credits of 100 give "Partial". With no credits and a zero total, the
            // existing status is left unchanged.
            if (totalCredits > 0)
                salesOrder.PaymentStatus = totalCredits >= salesOrder.TotalAmount ? "Paid" : "Partial";
            else if (salesOrder.TotalAmount > 0)
                salesOrder.PaymentStatus = "Pending";
            salesOrder.UpdatedById = user.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;
            salesOrder.IsPendingSync = true;

            // Update unpaid invoices
            var soInvoices = await _context.Invoices
                .Include(i => i.LineItems)
                .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
                .ToListAsync();

            // Only Draft invoices follow the order. The invoice subtotal includes shipping, and
            // tax is left to be derived from the copied TaxRate.
            foreach (var invoice in soInvoices)
            {
                invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
                invoice.TaxRate = salesOrder.TaxRate;
                invoice.ModifiedBy = user.Email;
                invoice.ModifiedDate = DateTime.UtcNow;
                invoice.IsPendingSync = true;
            }

            // The soft delete, the order totals, the log entry and the invoice changes are
            // committed together in this one call. If any earlier check returns, nothing is saved.
            await _context.SaveChangesAsync();

            return Json(new
            {
                success = true,
                message = "Item removed",
                totals = new
                {
                    subTotal = salesOrder.SubTotal,
                    taxAmount = salesOrder.TaxAmount,
                    shippingCost = salesOrder.ShippingCost,
                    totalAmount = salesOrder.TotalAmount,
                    amountPaid = salesOrder.AmountPaid,
                    balanceDue = salesOrder.BalanceDue
                }
            });
        }
        catch (Exception ex)
        {
            // request? keeps the log call working when the body failed to bind and request itself
            // is null.
            _logger.LogError(ex, "Error removing sales order item {ItemId}", request?.SalesOrderItemId);
            return Json(new { success = false, message = "Error removing item" });
        }
    }

    /// <summary>
    /// Sets either the unit cost or the unit price of one line, then recomputes that line and the
    /// order totals. It returns currency-formatted line values plus the raw order totals.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UpdateItemPrice([FromBody] UpdateItemPriceRequest request)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User!);
            if (user == null)
            {
                return Json(new { success = false, message = "User not found" });
            }

            var soItem = await _context.SalesOrderItems
                .Include(soi => soi.SalesOrder)
                .FirstOrDefaultAsync(soi => soi.Id == request.SalesOrderItemId && soi.SalesOrder.OrganizationId == user.OrganizationId);

            if (soItem == null)
            {
                return Json(new { success = false, message = "Item not found" });
            }

            var salesOrder = soItem.SalesOrder;

            if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
            {
                return Json(new { success = false, message = "Cannot edit prices on a cancelled or completed order" });
            }

            // The check runs before the field name is validated, so a negative value is rejected
            // even when the field is invalid.
            if (request.Value < 0)
            {
                return Json(new { success = false, message = "Price cannot be negative" });
            }

            // Field must be exactly "unitCost" or "unitPrice". Matching is case-sensitive, and the
            // empty default falls through to "Invalid field".
            if (request.Field == "unitCost")
            {
                soItem.UnitCost = request.Value;
            }
            else if (request.Field == "unitPrice")
            {
                soItem.UnitPrice = request.Value;
            }
            else
            {
                return Json(new { success = false, message = "Invalid field" });
            }

            // The line total uses only the unit price, so a unit-cost edit leaves it unchanged.
            // Example: 3 ordered at 10 with 10% off and 2 flat discount gives 3 × 10 × 0.9 − 2 =
            // 25.
            soItem.LineTotal = soItem.QuantityOrdered * soItem.UnitPrice * (1 - soItem.DiscountPercent / 100) - soItem.DiscountAmount;
            soItem.IsPendingSync = true;
            salesOrder.IsPendingSync = true;



            // This is a tracking query, so the already-loaded soItem comes back as the same
            // instance with its new LineTotal. That way the sum reflects the edit before it is
            // saved.
            var allSoItems = await _context.SalesOrderItems
                .Where(i => i.SalesOrderId == salesOrder.Id)
                .ToListAsync();

            salesOrder.SubTotal = allSoItems.Sum(i => i.LineTotal);
            salesOrder.TaxAmount = salesOrder.SubTotal * (salesOrder.TaxRate / 100);
            salesOrder.TotalAmount = salesOrder.SubTotal + salesOrder.TaxAmount + salesOrder.ShippingCost;

            var totalCredits = salesOrder.AmountPaid + salesOrder.StoreCreditApplied;
            if (totalCredits > 0)
                salesOrder.PaymentStatus = totalCredits >= salesOrder.TotalAmount ? "Paid" : "Partial";
            else if (salesOrder.TotalAmount > 0)
                salesOrder.PaymentStatus = "Pending";
            salesOrder.UpdatedById = user.Id;
            salesOrder.UpdatedDate = DateTime.UtcNow;

            var userName = $"{user.FirstName} {user.LastName}".Trim();
            // Field was already validated above, so anything other than "unitCost" here is
            // "unitPrice".
            var fieldLabel = request.Field == "unitCost" ? "unit cost" : "unit price";
            AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.GeneralNote, $"Updated {fieldLabel} on item '{soItem.Description}'", user.Email!, userName);

            var soInvoices = await _context.Invoices
                .Where(i => i.SalesOrderId == salesOrder.Id && i.Status == InvoiceStatus.Draft)
                .ToListAsync();

            foreach (var invoice in soInvoices)
            {
                invoice.Subtotal = salesOrder.SubTotal + salesOrder.ShippingCost;
                invoice.TaxRate = salesOrder.TaxRate;
                invoice.ModifiedBy = user.Email;
                invoice.ModifiedDate = DateTime.UtcNow;
                invoice.IsPendingSync = true;
            }

            await _context.SaveChangesAsync();

            // The "C" format uses the server's current culture. The totals are sent as raw numbers
            // for the client to format.
            return Json(new
            {
                success = true,
                unitCost = soItem.UnitCost.ToString("C"),
                unitPrice = soItem.UnitPrice.ToString("C"),
                lineTotal = soItem.LineTotal.ToString("C"),
                totals = new
                {
                    subTotal = salesOrder.SubTotal,
                    taxAmount = salesOrder.TaxAmount,
                    shippingCost = salesOrder.ShippingCost,
                    totalAmount = salesOrder.TotalAmount,
                    amountPaid = salesOrder.AmountPaid,
                    balanceDue = salesOrder.BalanceDue
                },
                paymentStatus = salesOrder.PaymentStatus.ToString()
            });
        }
        catch (Exception ex)
        {
            // Any exception, including a failed save, returns the same generic message. The
            // details appear only in the log.
            _logger.LogError(ex, "Error updating item price for SalesOrderItem {ItemId}", request?.SalesOrderItemId);
            return Json(new { success = false, message = "Error updating price" });
        }
    }

    public class RemoveSalesOrderItemRequest
    {
        public int SalesOrderItemId { get; set; }
    }

    public class UpdateItemPriceRequest
    {
        public int SalesOrderItemId { get; set; }
        /// <summary>
        /// The empty-string default makes a missing Field fail validation instead of throwing on
        /// null.
        /// </summary>
        public string Field { get; set; } = string.Empty;
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Records a free-form update entered by a user on the order page. Form binding with an
    /// antiforgery token is used here, not a JSON body.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = Policies.ManageSalesOrders)]
    public async Task<IActionResult> AddUpdate(AddSalesOrderUpdateViewModel model)
    {
        // The model is validated before any database access, so invalid input never reaches the
        // organization lookup.
        if (!ModelState.IsValid)
            return Json(new { success = false, message = "Invalid update data" });

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Json(new { success = false, message = "Unauthorized" });

        // Matching on OrganizationId stops a user from posting updates to another organization's
        // order.
        var salesOrder = await _context.SalesOrders
            .FirstOrDefaultAsync(s => s.Id == model.SalesOrderId && s.OrganizationId == user.OrganizationId);

        if (salesOrder == null)
            return Json(new { success = false, message = "Sales order not found" });

        // Only the insert is inside the try; failures in the lookups above propagate to the
        // framework.
        try
        {
            var update = new SalesOrderUpdate
            {
                SalesOrderId = model.SalesOrderId,
                UpdateType = model.UpdateType,
                Description = model.Description,
                IsInternal = model.IsInternal,
                CreatedBy = user.Email!,
                CreatedByName = $"{user.FirstName} {user.LastName}".Trim()
            };

            // No CreatedDate is set here, unlike AddSOUpdateEntry, so the returned date is
            // whatever the entity or the save assigned.
            _context.SalesOrderUpdates.Add(update);
            await _context.SaveChangesAsync();

            // update.Id is read after SaveChangesAsync, once EF Core has filled in the generated
            // key.
            return Json(new
            {
                success = true,
                update = new
                {
                    id = update.Id,
                    updateType = update.UpdateType.ToString(),
                    description = update.Description,
                    isInternal = update.IsInternal,
                    createdDate = update.CreatedDate.ToLocalTime().ToString("MM/dd/yyyy h:mm tt"),
                    createdByName = update.CreatedByName ?? update.CreatedBy
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding update to SO {SalesOrderId}", model.SalesOrderId);
            return Json(new { success = false, message = "An error occurred while adding the update." });
        }
    }

    /// <summary>
    /// Only stages a log row in the context. The caller's SaveChangesAsync persists it, so a caller
    /// that returns early before saving drops the entry. oldStatus and newStatus default to null
    /// for entries that are not status changes.
    /// </summary>
    private void AddSOUpdateEntry(int salesOrderId, SalesOrderUpdateType type, string description, string userEmail, string userName, string? oldStatus = null, string? newStatus = null)
    {
        _context.SalesOrderUpdates.Add(new SalesOrderUpdate
        {
            SalesOrderId = salesOrderId,
            UpdateType = type,
            Description = description,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = userEmail,
            CreatedByName = userName,
            OldStatus = oldStatus,
            NewStatus = newStatus
        });
    }
}
