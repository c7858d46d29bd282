/*
 * Changes invoice status, serves invoice PDFs as a download or inline, and deletes invoices, with
 * private helpers for form dropdowns, checks on linked records and the next invoice number. Each
 * action first resolves the signed-in user and returns Challenge if there is none, because that
 * user's OrganizationId scopes every invoice query. The status and delete actions also require the
 * ManageInvoices permission and otherwise redirect to Index with an error in TempData. Both PDF
 * actions load the same graph of related records and hand it to the PDF report service. They
 * differ only in how the browser is told to treat the file.
 */
using Flex.Data;
using Flex.Models;
using Flex.Extensions;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInvoices")]
public partial class InvoicesController : Controller
{
    // POST: Invoices/UpdateStatus
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateStatus(int id, InvoiceStatus status)
    {
        // The user must be loaded before the query, since its OrganizationId is part of the
        // invoice filter below.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Check page restriction
        if (!User.HasPermission(FlexPermissions.ManageInvoices))
        {
            // TempData survives the redirect, so Index can show this message on the next request.
            TempData["ErrorMessage"] = "You don't have permission to edit invoices.";
            return RedirectToAction(nameof(Index));
        }

        // Matching on both Id and OrganizationId means an invoice from another organization gives
        // the same NotFound as a missing one.
        var invoice = await _context.Invoices.FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);
        if (invoice == null)
        {
            return NotFound();
        }

        // Whatever InvoiceStatus value was bound from the form is written as is; the invoice was
        // loaded by this context, so SaveChangesAsync persists the change.
        invoice.Status = status;
        await _context.SaveChangesAsync();

        TempData["Success"] = "Invoice status updated successfully.";
        // The route value comes from the id parameter, so the user lands back on the invoice they
        // just changed.
        return RedirectToAction(nameof(Details), new { id });
    }

    // GET: Invoices/PrintPdf/5
    public async Task<IActionResult> PrintPdf(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // The includes load the customer, address, organization, line items and the job's items
        // with templates, labor and custom charges, so the PDF service has every navigation it
        // reads; EF Core merges the repeated Include(i => i.Job) chains into one path.
        var invoice = await _context
            .Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .Include(i => i.CustomerAddress)
            .Include(i => i.Organization)
            .Include(i => i.Job).ThenInclude(j => j!.Items).ThenInclude(ji => ji.ItemTemplate)
            .Include(i => i.Job).ThenInclude(j => j!.LaborItems)
            .Include(i => i.Job).ThenInclude(j => j!.CustomCharges)
            .Include(i => i.LineItems)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return NotFound();
        }

        var pdf = await _pdfReportService.GenerateInvoicePdfAsync(invoice);
        // Passing a download name makes the response an attachment, so the browser saves the file
        // instead of showing it.
        return File(pdf, "application/pdf", $"Invoice_{invoice.InvoiceNumber}.pdf");
    }

    // GET: Invoices/PrintPdfInline/5 - returns PDF for embedding in email
    public async Task<IActionResult> PrintPdfInline(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        var invoice = await _context
            .Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .Include(i => i.CustomerAddress)
            .Include(i => i.Organization)
            .Include(i => i.Job).ThenInclude(j => j!.Items).ThenInclude(ji => ji.ItemTemplate)
            .Include(i => i.Job).ThenInclude(j => j!.LaborItems)
            .Include(i => i.Job).ThenInclude(j => j!.CustomCharges)
            .Include(i => i.LineItems)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null)
        {
            return NotFound();
        }

        var pdf = await _pdfReportService.GenerateInvoicePdfAsync(invoice);
        // The header is set by hand, and no download name is passed to File, so the disposition
        // stays inline and the PDF can be shown or embedded in place.
        Response.Headers["Content-Disposition"] = $"inline; filename=Invoice_{invoice.InvoiceNumber}.pdf";
        return File(pdf, "application/pdf");
    }

    // POST: Invoices/Delete/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Challenge();
        }

        // Check page restriction
        if (!User.HasPermission(FlexPermissions.ManageInvoices))
        {
            TempData["ErrorMessage"] = "You don't have permission to delete invoices.";
            return RedirectToAction(nameof(Index));
        }

        var invoice = await _context.Invoices.FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);
        if (invoice == null)
        {
            return NotFound();
        }

        // Remove only marks the entity; the row is deleted when SaveChangesAsync runs.
        _context.Invoices.Remove(invoice);
        await _context.SaveChangesAsync();

        TempData["Success"] = "Invoice deleted.";
        return RedirectToAction(nameof(Index));
    }

    private async Task PopulateDropdownsAsync(int organizationId)
    {
        // Values are the Ids as strings, and the customers are sorted by name for the select list.
        ViewData["Customers"] = await _context.Customers
            .Where(c => c.OrganizationId == organizationId)
            .OrderBy(c => c.Name)
            .Select(c => new SelectListItem { Value = c.Id.ToString(), Text = c.Name })
            .ToListAsync();

        // Only show active jobs and sales orders as options
        ViewData["Jobs"] = await _context.Jobs
            .Include(j => j.Customer)
            .Where(j => j.OrganizationId == organizationId && j.Status != JobStatus.Cancelled)
            .OrderByDescending(j => j.CreatedDate)
            .Select(j => new SelectListItem 
            { 
                Value = j.Id.ToString(), 
                Text = $"{j.JobNumber} - {(j.Customer != null ? j.Customer.Name : "No Customer")}" 
            })
            .ToListAsync();

        // Labels read as "SO #" plus the order number and the customer name, or "No Customer" when
        // none is linked; newest orders come first.
        ViewData["SalesOrders"] = await _context.SalesOrders
            .Include(so => so.Customer)
            .Where(so => so.OrganizationId == organizationId && so.Status != SalesOrderStatus.Cancelled)
            .OrderByDescending(so => so.CreatedDate)
            .Select(so => new SelectListItem 
            { 
                Value = so.Id.ToString(), 
                Text = $"SO #{so.OrderNumber} - {(so.Customer != null ? so.Customer.Name : "No Customer")}" 
            })
            .ToListAsync();
    }

    /// <summary>
    /// Errors go into ModelState instead of throwing, so callers must check ModelState.IsValid
    /// after awaiting this. For example, a JobId of 42 that belongs to another organization makes
    /// AnyAsync false and adds an error on JobId; null IDs are skipped.
    /// </summary>
    private async Task ValidateLinkedRecordsAsync(Invoice invoice, int organizationId)
    {
        if (invoice.CustomerId.HasValue &&
            !await _context.Customers.AnyAsync(c => c.Id == invoice.CustomerId && c.OrganizationId == organizationId))
        {
            ModelState.AddModelError(nameof(Invoice.CustomerId), "The selected customer was not found.");
        }
        if (invoice.JobId != null &&
            !await _context.Jobs.AnyAsync(j => j.Id == invoice.JobId && j.OrganizationId == organizationId))
        {
            ModelState.AddModelError(nameof(Invoice.JobId), "The selected job was not found.");
        }
        if (invoice.SalesOrderId != null &&
            !await _context.SalesOrders.AnyAsync(so => so.Id == invoice.SalesOrderId && so.OrganizationId == organizationId))
        {
            ModelState.AddModelError(nameof(Invoice.SalesOrderId), "The selected sales order was not found.");
        }
    }

    private async Task<string> GenerateInvoiceNumberAsync(int organizationId)
    {
        var lastInvoice = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId)
            .OrderByDescending(i => i.Id)
            .FirstOrDefaultAsync();

        // The invoice with the highest Id is used, not the highest number. If it is "INV-1005",
        // then 1005 + 1 gives "INV-1006". With no invoices, or a last number that lacks the "INV-"
        // prefix or isn't an integer, the result is "INV-1001".
        int nextNumber = 1001; // Start from 1001 for invoices
        if (lastInvoice != null)
        {
            // Extract number from last invoice (e.g., "INV-1001" -> 1001)
            if (lastInvoice.InvoiceNumber.StartsWith("INV-") && 
                int.TryParse(lastInvoice.InvoiceNumber.Substring(4), out int lastNumber))
            {
                nextNumber = lastNumber + 1;
            }
        }

        return $"INV-{nextNumber}";
    }

    /// <summary>
    /// Holds one bound line item row; Quantity is a whole number while UnitPrice is a decimal.
    /// </summary>
    private class InvoiceLineItemInput
    {
        public string Description { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public bool IsTaxable { get; set; }
    }
}
