/*
 * Holds two sales order controller steps: a helper that cancels a sales order's open transfers
 * when they hold no items, and a POST action that creates a pending sales order. Create checks the
 * form, reads the organization from the user's claim, picks a tax rate and saves an order with
 * zero totals. It then saves a "created" update entry in a second save and redirects to Details.
 * The cancel helper gathers every status change and commits them in one save at its end.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        private async Task CancelEmptyOutgoingTransfersAsync(int salesOrderId)
        {
            // Only transfers linked to this order whose logs are not Cancelled, Completed or
            // Received are loaded, so closed transfers are never changed.
            var outgoingTransfers = await _context.SalesOrderTransfers
                .Join(
                    _context.LocationTransferLogs,
                    sot => sot.TransferId,
                    tl => tl.Id,
                    (sot, tl) => new { sot, tl })
                .Where(x => x.sot.SalesOrderId == salesOrderId
                    && (int)x.tl.Status != (int)TransferStatus.Cancelled
                    && (int)x.tl.Status != (int)TransferStatus.Completed
                    && (int)x.tl.Status != (int)TransferStatus.Received)
                .Select(x => x.tl)
                .ToListAsync();

            foreach (var transfer in outgoingTransfers)
            {
                // Each transfer gets its own count query; it counts as empty only when no item row
                // points at its log Id.
                var hasItems = await _context.LocationTransferItems
                    .CountAsync(ti => ti.LocationTransferLogId == transfer.Id) > 0;

                if (!hasItems)
                {
                    transfer.Status = TransferStatus.Cancelled;
                    transfer.IsPendingSync = true;
                    // A null Notes is treated as empty, so existing notes are kept and the
                    // cancellation reason is appended.
                    transfer.Notes = (transfer.Notes ?? "")
                        + "\nAutomatically cancelled during fulfillment completion (no items in transfer).";
                    _context.LocationTransferLogs.Update(transfer);
                }
            }

            // One save commits all cancellations and runs even when none were made.
            await _context.SaveChangesAsync();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(CreateSalesOrderViewModel model)
        {
            // On invalid input the view's lookup data is rebuilt before the form is shown again.
            if (!ModelState.IsValid)
            {
                await PopulateViewBagForCreate(model);
                return View(model);
            }

            var organizationIdValue = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdValue)) return Unauthorized();
            // int.Parse throws if the claim value is not numeric.
            var organizationId = int.Parse(organizationIdValue);
            var currentUser = await _userManager.GetUserAsync(User);
            var orderNumber = await GenerateOrderNumber(organizationId);

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(os => os.OrganizationId == organizationId);

            // A positive form rate wins; otherwise the organization default is used, else 0.
            // Example: form 0 with default 8.25 gives 8.25, and a tax-exempt customer below still
            // forces 0.
            var taxRate = model.TaxRate > 0 ? model.TaxRate : (settings?.DefaultTaxRate ?? 0);

            var customer = await _context.Customers.FindAsync(model.CustomerId);
            // A customer from another organization returns NotFound; a customer that does not
            // exist passes this check.
            if (customer != null && customer.OrganizationId != organizationId)
            {
                return NotFound();
            }
            if (customer?.IsTaxExempt == true)
            {
                taxRate = 0;
            }

            var order = new SalesOrder
            {
                OrderNumber = orderNumber,
                CustomerId = model.CustomerId,
                CustomerPONumber = model.CustomerPONumber,
                OrganizationId = organizationId,
                DeliveryAddressId = model.DeliveryAddressId,
                OrderDate = model.OrderDate,
                RequestedDeliveryDate = model.RequestedDeliveryDate,
                Status = "Pending",
                PaymentStatus = "Pending",
                PaymentTerms = model.PaymentTerms,
                Notes = model.Notes,
                CreatedById = currentUser.Id,
                SubTotal = 0,
                TaxRate = taxRate,
                TaxAmount = 0,
                ShippingCost = 0,
                TotalAmount = 0
            };

            _context.Add(order);
            // Saving here gives order.Id a value before the update entry uses it.
            await _context.SaveChangesAsync();

            // Trim drops the stray space when either name part is empty.
            var performedByName = $"{currentUser.FirstName} {currentUser.LastName}".Trim();
            AddSOUpdateEntry(order.Id, SalesOrderUpdateType.GeneralNote, "Sales order created", currentUser.Email, performedByName);
            await _context.SaveChangesAsync();

            return RedirectToAction(nameof(Details), new { id = order.Id });
        }
    }
}
