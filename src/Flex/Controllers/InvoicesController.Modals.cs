/*
 * Handles the invoice modal actions: finalizing a draft invoice, emailing an invoice, and
 * generating a draft invoice from a sales order. Each action finds the signed-in user and loads
 * its record only within that user's organization. It then changes tracked entities and timeline
 * entries and saves them through the shared context, answering with a JSON object that carries
 * success and a message. Finalizing and job payment status go to the invoice service through thin
 * private wrappers, so both finalize paths share one routine. The last helpers check whether an
 * invoice exists and turn payment terms into a due date.
 */
using Flex.Data;
using Flex.Models;
using Flex.Extensions;
using Flex.Services;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        /// <summary>
        /// Finalizes one draft invoice for the current organization and reports the resulting
        /// status as JSON instead of redirecting.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> FinalizeInvoiceModal(int invoiceId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Json(new { success = false, message = "Not authenticated." });

            // The job, sales order, customer and line item graphs are included so they are already
            // loaded when the invoice is handed to the finalize routine.
            var invoice = await _context.Invoices
                .Include(i => i.Job).ThenInclude(j => j.Customer)
                .Include(i => i.Job).ThenInclude(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .Include(i => i.Job).ThenInclude(j => j.LaborItems)
                .Include(i => i.Job).ThenInclude(j => j.CustomCharges)
                .Include(i => i.SalesOrder).ThenInclude(so => so.Customer)
                .Include(i => i.Customer)
                .Include(i => i.LineItems)
                .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == user.OrganizationId);

            if (invoice == null) return Json(new { success = false, message = "Invoice not found." });
            // A non-draft invoice is rejected here with nothing changed, so an invoice is never
            // finalized twice through this action.
            if (invoice.Status != InvoiceStatus.Draft) return Json(new { success = false, message = "Only draft invoices can be finalized." });

            // Finalizing runs before the try block. Only the save below is wrapped, logged and
            // turned into a generic error message.
            await FinalizeInvoiceCoreAsync(invoice, user);

            try
            {
                await _context.SaveChangesAsync();
                // Both the enum name and the display name of the status set by finalizing are
                // returned.
                return Json(new
                {
                    success = true,
                    newStatusName = invoice.Status.ToString(),
                    newStatusDisplayName = invoice.Status.GetDisplayName(),
                    message = "Invoice finalized successfully."
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error finalizing invoice {InvoiceId}", invoiceId);
                return Json(new { success = false, message = "An error occurred while finalizing the invoice." });
            }
        }

        private Task FinalizeInvoiceCoreAsync(Invoice invoice, ApplicationUser user) =>
            _invoiceService.FinalizeInvoiceCoreAsync(invoice, user);

        /// <summary>
        /// Emails an invoice to the given address. On request, it can first finalize a draft and
        /// copy the address onto the customer record. A timeline entry is written to the linked job
        /// and sales order.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> SendInvoiceModal(int invoiceId, string emailAddress, bool updateCustomerEmail = false, bool finalizeFirst = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                return Json(new { success = false, message = "Not authenticated." });
            // Organization and InvoiceNotes are loaded on top of the finalize graph. The
            // organization name feeds the subject line below.
            var invoice = await _context.Invoices
                .Include(i => i.Job).ThenInclude(j => j.Customer)
                .Include(i => i.Job).ThenInclude(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .Include(i => i.Job).ThenInclude(j => j.LaborItems)
                .Include(i => i.Job).ThenInclude(j => j.CustomCharges)
                .Include(i => i.SalesOrder).ThenInclude(so => so.Customer)
                .Include(i => i.Customer)
                .Include(i => i.Organization)
                .Include(i => i.LineItems)
                .Include(i => i.InvoiceNotes)
                .FirstOrDefaultAsync(i => i.Id == invoiceId && i.OrganizationId == user.OrganizationId);
            if (invoice == null)
                return Json(new { success = false, message = "Invoice not found." });
            // This check runs only after the invoice lookup succeeds. An address of only spaces
            // counts as missing.
            if (string.IsNullOrWhiteSpace(emailAddress))
                return Json(new { success = false, message = "Email address is required." });

            // Finalize if requested (regardless of updateCustomerEmail)
            if (finalizeFirst && invoice.Status == InvoiceStatus.Draft)
            {
                // When finalizeFirst is set but the invoice is no longer a draft, it is sent as it
                // stands.
                await FinalizeInvoiceCoreAsync(invoice, user);
            }

            // Update customer email if requested
            if (updateCustomerEmail)
            {
                // A standalone invoice uses its own customer. Otherwise the job's customer wins,
                // with the sales order's customer as the fallback.
                var customer = invoice.IsStandalone
                    ? invoice.Customer
                    : (invoice.Job?.Customer ?? invoice.SalesOrder?.Customer);
                // When no customer can be resolved, the email update is skipped without an error
                // and the send still goes ahead.
                if (customer != null)
                {
                    customer.Email = emailAddress.Trim();
                    customer.ModifiedDate = DateTime.UtcNow;
                    customer.ModifiedBy = user.Email;
                    customer.IsPendingSync = true;
                }
            }

            // Fallback names keep the subject and body readable when the invoice or organization
            // has no name.
            var customerName = invoice.DisplayCustomerName ?? "Customer";
            var orgName = invoice.Organization?.Name ?? "Our Company";
            // Trim drops the joining space when a name part is empty, so FirstName "Ann" with an
            // empty LastName gives "Ann".
            var fullName = (user.FirstName + " " + user.LastName).Trim();

            // Timeline update
            if (invoice.JobId.HasValue)
            {
                // An invoice tied to both a job and a sales order gets an entry on each timeline.
                AddJobUpdate(invoice.JobId.Value, JobUpdateType.Payment,
                    $"Invoice {invoice.InvoiceNumber} emailed to {emailAddress.Trim()}",
                    user.Email, fullName);
            }
            if (invoice.SalesOrderId.HasValue)
            {
                AddSalesOrderUpdate(invoice.SalesOrderId.Value, SalesOrderUpdateType.GeneralNote,
                    $"Invoice {invoice.InvoiceNumber} emailed to {emailAddress.Trim()}",
                    user.Email, fullName);
            }

            try
            {
                // Changes are saved before the email goes out. If sending then fails, the
                // finalize, the customer email and the timeline entries stay saved.
                await _context.SaveChangesAsync();

                var subject = $"Invoice {invoice.InvoiceNumber} from {orgName}";
                var htmlBody = BuildInvoiceEmailHtml(invoice, customerName, orgName);
                var emailSent = await _emailService.SendEmailAsync(emailAddress.Trim(), subject, htmlBody);
                if (emailSent)
                {
                    return Json(new
                    {
                        success = true,
                        newStatusName = invoice.Status.ToString(),
                        newStatusDisplayName = invoice.Status.GetDisplayName(),
                        message = $"Invoice emailed to {emailAddress.Trim()}."
                    });
                }
                // A false result from the email service is reported as a failure without throwing,
                // so it is not logged here.
                return Json(new { success = false, message = $"Email to {emailAddress.Trim()} could not be sent." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending invoice email for invoice {InvoiceId}", invoiceId);
                return Json(new { success = false, message = "An error occurred while sending the email." });
            }
        }

        /// <summary>
        /// Creates a draft invoice for a sales order. The client supplies the subtotal and tax
        /// rate, which are stored as given. Lines are built from the order's items that are not yet
        /// invoiced.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> GenerateFromSOModal(
            int salesOrderId, string invoiceNumber, DateTime invoiceDate, DateTime dueDate,
            decimal subtotal, decimal taxRate, string terms, string notes, string paymentInstructions,
            bool applyStoreCredit = false, decimal storeCreditToApply = 0)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Json(new { success = false, message = "Not authenticated." });

            var so = await _context.SalesOrders
                .Include(s => s.Customer)
                .Include(s => s.Items)
                .Include(s => s.Invoices)
                .FirstOrDefaultAsync(s => s.Id == salesOrderId && s.OrganizationId == user.OrganizationId);

            if (so == null) return Json(new { success = false, message = "Sales order not found." });
            // The cancelled check compares the status string exactly as "Cancelled".
            if (so.Status == "Cancelled") return Json(new { success = false, message = "Cannot generate invoices for cancelled sales orders." });

            // The duplicate check covers only this sales order, so the same number on another
            // order does not clash.
            var existingWithSameNumber = await _context.Invoices
                .FirstOrDefaultAsync(i => i.InvoiceNumber == invoiceNumber && i.SalesOrderId == salesOrderId);
            if (existingWithSameNumber != null)
            {
                if (existingWithSameNumber.Status == InvoiceStatus.Draft)
                {
                    // Draft invoice — release any store credit it had applied back to customer before deleting
                    await ReleaseInvoiceStoreCreditAsync(existingWithSameNumber, User.Identity?.Name,
                        $"Store credit released from regenerated draft invoice {existingWithSameNumber.InvoiceNumber}");
                    
                    // Delete it and replace with the new one
                    _context.Invoices.Remove(existingWithSameNumber);
                    // The deletion is saved at once, so the count below no longer includes the
                    // replaced draft.
                    await _context.SaveChangesAsync();
                }
                else
                {
                    return Json(new { success = false, message = $"Invoice {invoiceNumber} already exists." });
                }
            }

            // Auto-number: count existing invoices for this SO
            var existingCount = await _context.Invoices.CountAsync(i => i.SalesOrderId == salesOrderId);
            // The count includes drafts and cancelled invoices. With two existing invoices the new
            // one gets sequence number 3.
            var displayNumber = existingCount + 1;

            // First invoice gets shipping, subsequent ones omit it
            var shippingIncluded = existingCount == 0;
            // Only the order's first invoice carries shipping. A replaced first draft is deleted
            // above, so its replacement gets shipping again.
            var shippingCost = shippingIncluded ? so.ShippingCost : 0m;

            var invoice = new Invoice
            {
                InvoiceNumber = invoiceNumber,
                SalesOrderId = salesOrderId,
                CustomerId = so.CustomerId,
                InvoiceDate = invoiceDate,
                DueDate = dueDate,
                Status = InvoiceStatus.Draft,
                Subtotal = subtotal,
                TaxRate = taxRate,
                Terms = terms,
                Notes = notes,
                PaymentInstructions = paymentInstructions,
                OrganizationId = user.OrganizationId,
                CreatedBy = user.Email,
                CreatedDate = DateTime.UtcNow,
                InvoiceSequenceNumber = displayNumber
            };

            // Quantities already billed on earlier invoices (drafts and cancelled ones aside), so a
            // later invoice bills only the remainder.
            var invoicedQuantities = await _context.InvoiceLineItems
                .Where(li => li.Invoice!.SalesOrderId == salesOrderId && li.SalesOrderItemId != null
                    && li.Invoice.Status != InvoiceStatus.Draft && li.Invoice.Status != InvoiceStatus.Cancelled)
                .GroupBy(li => li.SalesOrderItemId!.Value)
                .ToDictionaryAsync(g => g.Key, g => g.Sum(li => li.Quantity));

            var sortOrder = 0;
            // Deleted and fully invoiced sales order items are skipped. A null items collection
            // yields no lines instead of throwing. Lines keep the order's item order through an
            // increasing SortOrder.
            foreach (var item in so.Items?.Where(i => !i.IsDeleted) ?? Enumerable.Empty<SalesOrderItem>())
            {
                // For example, 10 ordered with 4 on a finalized invoice gives a line of 6. With
                // all 10 invoiced, the item is skipped.
                var quantity = item.QuantityOrdered - invoicedQuantities.GetValueOrDefault(item.Id);
                if (quantity <= 0)
                    continue;

                invoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = item.Description ?? "Item",
                    ItemType = InvoiceLineItemType.Material,
                    Quantity = quantity,
                    UnitPrice = item.UnitPrice,
                    SortOrder = sortOrder++,
                    SalesOrderItemId = item.Id,
                    SalesOrderItemSyncId = item.SyncId
                });
            }

            if (shippingCost > 0)
            {
                // Shipping is added after the item lines, so its SortOrder puts it last.
                invoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = "Shipping & Handling",
                    ItemType = InvoiceLineItemType.Other,
                    Quantity = 1,
                    UnitPrice = shippingCost,
                    SortOrder = sortOrder++
                });
            }

            // Credit is applied only when the customer's balance covers the full requested amount.
            // Otherwise none is applied and nothing fails.
            if (applyStoreCredit && storeCreditToApply > 0 && so.Customer != null && so.Customer.StoreCreditBalance >= storeCreditToApply)
            {
                var invoiceTotal = invoice.Total;
                // The credit is capped at the invoice total. A request of 50 on a total of 30
                // applies 30 and takes 30 off the balance.
                var actualApplied = Math.Min(storeCreditToApply, invoiceTotal);
                invoice.StoreCreditApplied = actualApplied;
                so.Customer.StoreCreditBalance -= actualApplied;
                so.Customer.ModifiedDate = DateTime.UtcNow;
                so.Customer.ModifiedBy = user.Email;
                so.Customer.IsPendingSync = true;
            }

            // The invoice and its line items are only tracked here. They are written together with
            // the sales order changes in the single save below.
            _context.Add(invoice);

            var oldPaymentStatus = so.PaymentStatus;
            // Don't override a Cancelled status — cancellation is a stronger designation
            if (so.Status != "Cancelled")
            {
                so.PaymentStatus = "Invoiced";
                so.IsPendingSync = true;
            }
            so.UpdatedById = user.Id;
            so.UpdatedDate = DateTime.UtcNow;

            var fullName = (user.FirstName + " " + user.LastName).Trim();
            AddSalesOrderUpdate(salesOrderId, SalesOrderUpdateType.GeneralNote, $"Invoice {invoiceNumber} generated (Total: {invoice.Total:C})", user.Email, fullName);
            // A payment update entry is logged only when the status really changed. An order
            // already marked "Invoiced" gets just the general note.
            if (so.PaymentStatus != oldPaymentStatus)
            {
                AddSalesOrderUpdate(salesOrderId, SalesOrderUpdateType.PaymentUpdate, $"Payment status changed from {oldPaymentStatus} to {so.PaymentStatus}", user.Email, fullName, oldPaymentStatus.ToString(), so.PaymentStatus.ToString());
            }

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating invoice from modal for SO {SalesOrderId}", salesOrderId);
                return Json(new { success = false, message = "An error occurred while generating the invoice." });
            }

            // The Id is read after the save, so the store-generated key of the new invoice is
            // returned.
            return Json(new { success = true, invoiceId = invoice.Id, invoiceNumber = invoice.InvoiceNumber, message = "Invoice generated successfully." });
        }

        private bool InvoiceExists(int id)
        {
            // This query runs synchronously, and it is not limited to the current organization.
            return _context.Invoices.Any(e => e.Id == id);
        }

        /// <summary>
        /// Delegates job payment status recalculation to the invoice service.
        /// </summary>
        private Task UpdateJobPaymentStatusAsync(Job job, string modifiedBy) =>
            _invoiceService.UpdateJobPaymentStatusAsync(job, modifiedBy);

        private DateTime GetDueDateFromPaymentTerms(DateTime invoiceDate, PaymentTerms paymentTerms)
        {
            // Net terms add their number of days, so Net30 on the 1st gives the 31st.
            // DueOnReceipt, COD, Prepaid and any other value keep the invoice date.
            return paymentTerms switch
            {
                PaymentTerms.DueOnReceipt => invoiceDate,
                PaymentTerms.Net15 => invoiceDate.AddDays(15),
                PaymentTerms.Net30 => invoiceDate.AddDays(30),
                PaymentTerms.Net45 => invoiceDate.AddDays(45),
                PaymentTerms.Net60 => invoiceDate.AddDays(60),
                PaymentTerms.COD => invoiceDate,
                PaymentTerms.Prepaid => invoiceDate,
                _ => invoiceDate
            };
        }

    }
}
