/*
 * Serves invoice printing, PDF download, per-organization invoice settings and invoice notes, all
 * scoped to the signed-in user's organization. Each action resolves the current user through the
 * identity user manager and filters its query by that user's OrganizationId, so a record from
 * another organization behaves exactly like a missing one. Print and DownloadPdf load the same
 * graph of customer, job, sales order and line items. Print also loads public notes and, for a
 * job-based invoice with no line items, a configuration summary. The settings POST either creates
 * the organization's settings row or updates it under an optimistic concurrency check, while
 * AddNote and DeleteNote answer with JSON objects carrying a success flag.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Flex.Filters;
using System.ComponentModel.DataAnnotations;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        public async Task<IActionResult> Print(int? id)
        {
            // A request without an id gets a 404 before any user or database lookup.
            if (!id.HasValue)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                // With no resolvable user, Challenge hands the request to the authentication
                // scheme instead of rendering anything.
                return Challenge();
            }

            // The OrganizationId condition keeps invoices of other organizations out, and the
            // filtered include loads only notes that are not internal, newest first, so internal
            // notes never reach the printed view.
            var invoice = await _context.Invoices
                .Include(i => i.Customer)
                .Include(i => i.CustomerAddress)
                .Include(i => i.Organization)
                .Include(i => i.Job)
                    .ThenInclude(j => j.Customer)
                .Include(i => i.Job)
                    .ThenInclude(j => j.CustomerAddress)
                .Include(i => i.Job)
                    .ThenInclude(j => j.Items)
                        .ThenInclude(ji => ji.ItemTemplate)
                .Include(i => i.Job)
                    .ThenInclude(j => j.LaborItems)
                        .ThenInclude(li => li.LaborRate)
                .Include(i => i.Job)
                    .ThenInclude(j => j.CustomCharges)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so.Customer)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so.DeliveryAddress)
                .Include(i => i.LineItems)
                .Include(i => i.InvoiceNotes.Where(n => !n.IsInternal).OrderByDescending(n => n.CreatedDate))
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

            if (invoice == null)
            {
                return NotFound();
            }

            // An invoice with no stored line items but a linked job has nothing itemized to print,
            // so the view gets a summary of the job's configuration through ViewBag; invoices that
            // have line items skip this extra query.
            if (!invoice.LineItems.Any() && invoice.Job != null)
            {
                ViewBag.DraftConfiguredBreakdowns = await GetJobConfigurationSummariesAsync(invoice.Job);
            }

            return View(invoice);
        }

        public async Task<IActionResult> DownloadPdf(int? id)
        {
            if (!id.HasValue)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // This is the same graph as Print except that no notes are loaded, so the PDF service
            // receives the invoice with its InvoiceNotes collection not populated by this query.
            var invoice = await _context.Invoices
                .Include(i => i.Customer)
                .Include(i => i.CustomerAddress)
                .Include(i => i.Organization)
                .Include(i => i.Job)
                    .ThenInclude(j => j.Customer)
                .Include(i => i.Job)
                    .ThenInclude(j => j.CustomerAddress)
                .Include(i => i.Job)
                    .ThenInclude(j => j.Items)
                        .ThenInclude(ji => ji.ItemTemplate)
                .Include(i => i.Job)
                    .ThenInclude(j => j.LaborItems)
                        .ThenInclude(li => li.LaborRate)
                .Include(i => i.Job)
                    .ThenInclude(j => j.CustomCharges)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so.Customer)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so.DeliveryAddress)
                .Include(i => i.LineItems)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

            if (invoice == null)
            {
                return NotFound();
            }

            try
            {
                var pdfBytes = await _pdfReportService.GenerateInvoicePdfAsync(invoice);
                // The date part comes from the server's local clock, not UTC; for invoice number
                // 1001 the name is Invoice_1001_ followed by the eight-digit date and .pdf.
                var fileName = $"Invoice_{invoice.InvoiceNumber}_{DateTime.Now:yyyyMMdd}.pdf";
                return File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                // Any exception from PDF generation is logged with the invoice id, and the user is
                // sent back to Details with an error message carried in TempData.
                _logger.LogError(ex, "Error generating PDF for invoice {InvoiceId}", id);
                TempData["Error"] = "Error generating PDF. Please try again.";
                return RedirectToAction("Details", new { id });
            }
        }

        public async Task<IActionResult> Settings()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            // When the organization has no settings row yet, the form shows fixed defaults: terms
            // "Due on Receipt", a zero tax rate, and only materials taxed. RowVersion stays null,
            // so the later POST skips the concurrency check.
            var model = new InvoiceSettingsViewModel();
            if (settings != null)
            {
                model.DefaultPaymentInstructions = settings.DefaultPaymentInstructions;
                model.DefaultPaymentTerms = settings.DefaultPaymentTerms;
                model.DefaultTaxRate = settings.DefaultTaxRate;
                model.TaxMaterials = settings.TaxMaterials;
                model.TaxLabor = settings.TaxLabor;
                model.TaxCustomCharges = settings.TaxCustomCharges;
                model.RowVersion = settings.RowVersion;
            }
            else
            {
                model.DefaultPaymentInstructions = string.Empty;
                model.DefaultPaymentTerms = "Due on Receipt";
                model.DefaultTaxRate = 0m;
                model.TaxMaterials = true;
                model.TaxLabor = false;
                model.TaxCustomCharges = false;
            }

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> Settings(InvoiceSettingsViewModel model)
        {
            // An invalid form is redisplayed with the posted values before any user or database
            // work happens.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var settings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            if (settings == null)
            {
                // When IsFirstPullPending reports true for the organization, no settings row is
                // created and the user is redirected home with an error.
                if (IsFirstPullPending(user.OrganizationId))
                {
                    TempData["Error"] = "Your organization's data is still downloading. Please try again in a moment.";
                    return RedirectToAction("Index", "Home");
                }

                // CreateDefault receives the organization, the user's email and the Sync:Enabled
                // setting, which GetValue reads as false when the key is absent. The posted values
                // then overwrite the defaults it set.
                settings = OrganizationSettings.CreateDefault(user.OrganizationId, user.Email, _configuration.GetValue<bool>("Sync:Enabled"));
                settings.DefaultPaymentInstructions = model.DefaultPaymentInstructions;
                settings.DefaultPaymentTerms = model.DefaultPaymentTerms;
                settings.DefaultTaxRate = model.DefaultTaxRate;
                settings.TaxMaterials = model.TaxMaterials;
                settings.TaxLabor = model.TaxLabor;
                settings.TaxCustomCharges = model.TaxCustomCharges;
                settings.UpdatedBy = user.Email;
                settings.UpdatedDate = DateTime.UtcNow;
                _context.Add(settings);
            }
            else
            {
                settings.DefaultPaymentInstructions = model.DefaultPaymentInstructions;
                settings.DefaultPaymentTerms = model.DefaultPaymentTerms;
                settings.DefaultTaxRate = model.DefaultTaxRate;
                settings.TaxMaterials = model.TaxMaterials;
                settings.TaxLabor = model.TaxLabor;
                settings.TaxCustomCharges = model.TaxCustomCharges;
                // Only the update path sets ModifiedBy; a newly created row gets UpdatedBy and
                // UpdatedDate but no ModifiedBy assignment here.
                settings.ModifiedBy = user.Email;
                settings.UpdatedBy = user.Email;
                settings.UpdatedDate = DateTime.UtcNow;

                if (model.RowVersion != null)
                {
                    // Replacing the tracked original RowVersion with the value the form was loaded
                    // with makes the save compare against that older version when RowVersion is a
                    // concurrency token, as the catch below expects. If another save changed the
                    // row in between, the update matches nothing and throws
                    // DbUpdateConcurrencyException.
                    _context.Entry(settings).OriginalValues["RowVersion"] = model.RowVersion;
                }
            }

            try
            {
                await _context.SaveChangesAsync();
                TempData["Success"] = "Invoice settings updated successfully!";
                return RedirectToAction(nameof(Settings));
            }
            catch (DbUpdateConcurrencyException)
            {
                // The empty key attaches the message to the model as a whole rather than to a
                // field, and nothing from this attempt is saved.
                ModelState.AddModelError("", "The settings were modified by another user. Please reload and try again.");
                return View(model);
            }
        }

        /// <summary>
        /// Add a note to an invoice
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> AddNote(AddInvoiceNoteViewModel model)
        {
            if (!ModelState.IsValid)
            {
                // Validation failures come back as JSON with success false rather than as a view,
                // matching every other outcome of this action.
                return Json(new { success = false, error = "Invalid data provided." });
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Only the parent invoice's existence and organization are checked, so the note can
            // only be attached to an invoice of the user's organization.
            var invoice = await _context.Invoices
                .FirstOrDefaultAsync(i => i.Id == model.InvoiceId &&
                                          i.OrganizationId == user.OrganizationId);

            if (invoice == null)
            {
                return Json(new { success = false, error = "Invoice not found." });
            }

            // CreatedDate is not set here, even though Print orders notes by it.
            var note = new InvoiceNote
            {
                InvoiceId = model.InvoiceId,
                NoteText = model.NoteText,
                IsInternal = model.IsInternal,
                NoteType = model.NoteType,
                CreatedBy = user.Email
            };

            _context.InvoiceNotes.Add(note);
            try
            {
                await _context.SaveChangesAsync();

                // The HTML is built after the save, so store-generated values on the note, such as
                // its Id, are already populated.
                var noteHtml = FormatInvoiceNoteHtml(note);
                return Json(new { success = true, html = noteHtml });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding note to invoice {InvoiceId}", model.InvoiceId);
                return Json(new { success = false, error = "An error occurred while adding the note." });
            }
        }

        /// <summary>
        /// Delete an invoice note
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> DeleteNote(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The organization check goes through the note's parent invoice, so a note belonging
            // to another organization's invoice reads as "Note not found."; the null-forgiving
            // operator only affects compiler warnings.
            var note = await _context.InvoiceNotes
                .Include(n => n.Invoice)
                .FirstOrDefaultAsync(n => n.Id == id &&
                                         n.Invoice!.OrganizationId == user.OrganizationId);

            if (note == null)
            {
                return Json(new { success = false, error = "Note not found." });
            }

            _context.InvoiceNotes.Remove(note);
            try
            {
                await _context.SaveChangesAsync();
                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // A failed delete is logged with the note id and reported as JSON with success
                // false.
                _logger.LogError(ex, "Error deleting invoice note {NoteId}", id);
                return Json(new { success = false, error = "An error occurred while deleting the note." });
            }
        }
    }
}
