/*
 * Handles editing, finalizing and emailing invoices. Every action looks the invoice up only within
 * the current user's organization, so an invoice from another organization gives NotFound, just as
 * a missing one does. Edit has a GET and a POST: the GET puts a draft invoice's fields and
 * RowVersion into a view model, and the POST writes the fields back, using that RowVersion to
 * detect concurrent saves. Send hands finalizing to the invoice service and then may email the
 * customer; a failed email only sets a warning and never undoes the finalizing. ResendEmail can
 * also change the customer's email address, and it saves that change after the send attempt,
 * whatever the result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        /// <summary>
        /// Shows the edit form, but only for drafts. Any other status redirects to Details with an
        /// error in TempData.
        /// </summary>
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> Edit(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var currentUser = await _userManager.GetUserAsync(User);
            // A signed-in principal with no matching user record is sent to re-authenticate.
            if (currentUser == null)
            {
                return Challenge();
            }

            var invoice = await _context.Invoices
                .Include(i => i.Job)
                    .ThenInclude(j => j.Customer)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == currentUser.OrganizationId);

            if (invoice == null)
            {
                return NotFound();
            }

            if (invoice.Status != InvoiceStatus.Draft)
            {
                TempData["Error"] = "Only draft invoices can be edited.";
                return RedirectToAction(nameof(Details), new { id = invoice.Id });
            }

            // RowVersion goes into the form so the POST can check that nobody saved the invoice in
            // between. IsJobInvoice is true whenever JobId has a value. StoreCreditApplied is
            // shown here but never written back by the POST.
            var viewModel = new EditInvoiceViewModel
            {
                Id = invoice.Id,
                InvoiceNumber = invoice.InvoiceNumber,
                InvoiceDate = invoice.InvoiceDate,
                DueDate = invoice.DueDate,
                Subtotal = invoice.Subtotal,
                TaxRate = invoice.TaxRate,
                TaxableSubtotal = invoice.TaxableSubtotal,
                TaxAmountOverride = invoice.TaxAmountOverride,
                Terms = invoice.Terms,
                Notes = invoice.Notes,
                PaymentInstructions = invoice.PaymentInstructions,
                RowVersion = invoice.RowVersion,
                IsJobInvoice = invoice.JobId.HasValue,
                StoreCreditApplied = invoice.StoreCreditApplied
            };

            return View(viewModel);
        }

        // POST: Invoices/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> Edit(int id, EditInvoiceViewModel model)
        {
            // The route id must match the posted model id; a mismatch is treated as not found.
            if (id != model.Id)
            {
                return NotFound();
            }

            // Invalid input is shown again before any database work or user lookup.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Challenge();
            }

            // No related data is included, because the POST changes only the invoice's own scalar
            // fields.
            var invoice = await _context.Invoices
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == currentUser.OrganizationId);

            if (invoice == null)
            {
                return NotFound();
            }

            // The status is checked again because the invoice may have been sent between loading
            // the form and posting it.
            if (invoice.Status != InvoiceStatus.Draft)
            {
                TempData["Error"] = "Only draft invoices can be edited.";
                return RedirectToAction(nameof(Details), new { id = invoice.Id });
            }

            // Update invoice
            invoice.InvoiceNumber = model.InvoiceNumber;
            invoice.InvoiceDate = model.InvoiceDate;
            invoice.DueDate = model.DueDate;
            invoice.Subtotal = model.Subtotal;
            invoice.TaxRate = model.TaxRate;
            invoice.TaxableSubtotal = model.TaxableSubtotal;
            invoice.TaxAmountOverride = model.TaxAmountOverride;
            invoice.Terms = model.Terms;
            invoice.Notes = model.Notes;
            invoice.PaymentInstructions = model.PaymentInstructions;
            
            // Store credit is NOT modifiable here
            
            invoice.ModifiedBy = currentUser.Email;
            // Set on every successful edit, even when the posted values match the stored ones.
            invoice.IsPendingSync = true;
            
            // Set concurrency token
            _context.Entry(invoice).Property(i => i.RowVersion).OriginalValue = model.RowVersion;

            // The posted RowVersion was set as the original value just above. If another save has
            // changed the row since the form loaded, SaveChangesAsync throws
            // DbUpdateConcurrencyException instead of overwriting that save.
            try
            {
                await _context.SaveChangesAsync();
                TempData["Success"] = "Invoice updated successfully!";
                return RedirectToAction(nameof(Details), new { id = invoice.Id });
            }
            catch (DbUpdateConcurrencyException)
            {
                // The same exception is raised when the row is gone. InvoiceExists decides between
                // NotFound and the conflict message.
                if (!InvoiceExists(invoice.Id))
                {
                    return NotFound();
                }
                else
                {
                    ModelState.AddModelError("", "The invoice was modified by another user. Please reload and try again.");
                    // The form comes back with the old RowVersion, so posting it again conflicts
                    // again until the user reloads the page.
                    return View(model);
                }
            }
        }

        // POST: Invoices/Send/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> Send(int id, bool sendEmail = false)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Challenge();
            }

            // Finalizing happens here, before any email. A null result, for example a wrong id or
            // another organization, returns NotFound.
            var invoice = await _invoiceService.MarkSentAsync(id, currentUser.OrganizationId, currentUser.Id);

            if (invoice == null)
            {
                return NotFound();
            }

            // Email invoice to customer if requested
            var customerEmail = invoice.DisplayCustomer?.Email;
            // These fallbacks fill in the email subject and body when the invoice has no customer
            // name or organization.
            var customerName = invoice.DisplayCustomerName ?? "Customer";
            var companyName = invoice.Organization?.Name ?? "Our Company";
            // If sendEmail is true but the customer has no email, no email is sent and the plain
            // "finalized successfully" message is shown.
            if (sendEmail && !string.IsNullOrEmpty(customerEmail))
            {
                try
                {
                    var subject = $"Invoice {invoice.InvoiceNumber} from {companyName}";
                    var invoiceEmailBody = BuildInvoiceEmailHtml(invoice, customerName, companyName);
                    var emailSent = await _emailService.SendEmailAsync(customerEmail, subject, invoiceEmailBody);

                    // SendEmailAsync can fail in two ways: it returns false, or it throws. Both
                    // give a Warning, and only the exception is logged.
                    if (emailSent)
                    {
                        TempData["Success"] = $"Invoice finalized and emailed to {customerEmail}.";
                    }
                    else
                    {
                        TempData["Warning"] = $"Invoice finalized, but the email to {customerEmail} could not be sent. You may need to send it manually.";
                    }
                }
                catch (Exception emailEx)
                {
                    _logger.LogError(emailEx, "Failed to send invoice email for invoice {InvoiceId}", id);
                    TempData["Warning"] = $"Invoice finalized, but the email to {customerEmail} failed to send. You may need to send it manually.";
                }
            }
            else
            {
                TempData["Success"] = "Invoice finalized successfully.";
            }

            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        // POST: Invoices/ResendEmail/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> ResendEmail(int id, string emailAddress, bool updateCustomerEmail = false)
        {
            var currentUser = await _userManager.GetUserAsync(User);
            if (currentUser == null)
            {
                return Challenge();
            }

            // Job, SalesOrder and Customer give the three routes to the customer used below.
            // Organization supplies the company name for the email.
            var invoice = await _context.Invoices
                .Include(i => i.Job).ThenInclude(j => j.Customer)
                .Include(i => i.SalesOrder).ThenInclude(so => so.Customer)
                .Include(i => i.Customer)
                .Include(i => i.Organization)
                .Include(i => i.LineItems)
                .Include(i => i.InvoiceNotes)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == currentUser.OrganizationId);

            if (invoice == null)
            {
                return NotFound();
            }

            // A blank or whitespace-only address is rejected before the customer record is
            // touched.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                TempData["Error"] = "No email address provided.";
                return RedirectToAction(nameof(Details), new { id });
            }

            // Update customer email if requested
            if (updateCustomerEmail)
            {
                // A standalone invoice uses its own Customer. Otherwise the job's customer wins,
                // and the sales order's customer is the fallback. If none is found, nothing is
                // updated.
                var customer = invoice.IsStandalone ? invoice.Customer : invoice.Job?.Customer ?? invoice.SalesOrder?.Customer;
                if (customer != null)
                {
                    customer.Email = emailAddress.Trim();
                    customer.ModifiedDate = DateTime.UtcNow;
                    customer.ModifiedBy = currentUser.Email;
                    
                    customer.IsPendingSync = true;
                }
            }

            var customerName = invoice.DisplayCustomerName ?? "Customer";
            var companyName = invoice.Organization?.Name ?? "Our Company";

            // The email attempt has no effect on the customer update made above, which is saved
            // after this block whether the send succeeds, returns false or throws.
            try
            {
                var subject = $"Invoice {invoice.InvoiceNumber} from {companyName}";
                var invoiceEmailBody = BuildInvoiceEmailHtml(invoice, customerName, companyName);
                var emailSent = await _emailService.SendEmailAsync(emailAddress.Trim(), subject, invoiceEmailBody);

                if (emailSent)
                {
                    var msg = $"Invoice emailed to {emailAddress.Trim()}.";
                    // "Customer email updated" is added only on a successful send, yet the change
                    // is saved on failure too.
                    if (updateCustomerEmail)
                        msg += " Customer email updated.";
                    TempData["Success"] = msg;
                }
                else
                {
                    TempData["Warning"] = $"The email to {emailAddress.Trim()} could not be sent. Please try again.";
                }
            }
            catch (Exception emailEx)
            {
                _logger.LogError(emailEx, "Failed to resend invoice email for invoice {InvoiceId}", id);
                TempData["Warning"] = $"The email to {emailAddress.Trim()} failed to send. Please try again.";
            }

            // Save customer email change if made
            await _context.SaveChangesAsync();

            // The redirect uses the route id, which here is the same as the invoice's id.
            return RedirectToAction(nameof(Details), new { id });
        }
    }
}
