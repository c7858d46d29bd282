using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Configuration;
using Flex.Services;
using Flex.Filters;

namespace Flex.Controllers;

public partial class InvoicesController : Controller
{
    [RequirePermission(PermissionPolicies.CreateInvoices)]
    [HttpPost]
    [ValidateAntiForgeryToken]
    /// <summary>
    /// Records an invoice for a job.
    /// </summary>
    public async Task<IActionResult> Create(int jobId, string invoiceNumber,
        decimal subtotal,
        decimal? taxableSubtotal, decimal? taxAmountOverride, decimal taxRate,
        DateTime invoiceDate, DateTime dueDate, string? terms, string? notes, string? paymentInstructions,
        bool applyStoreCredit = false, decimal storeCreditToApply = 0m)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();

        var job = await _db.Jobs.FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
        // An unknown job id, or one of another organization, returns 404 before anything is read or saved.
        if (job == null) return NotFound();

        // Only the subtotal is rounded to two places; tax inputs are stored as entered. A null
        // invoice number becomes an empty string.
        var invoice = new Invoice
        {
            JobId = jobId,
            OrganizationId = user.OrganizationId,
            InvoiceNumber = invoiceNumber?.Trim() ?? string.Empty,
            Subtotal = Math.Round(subtotal, 2),
            TaxableSubtotal = taxableSubtotal,
            TaxAmountOverride = taxAmountOverride,
            TaxRate = taxRate,
            InvoiceDate = invoiceDate,
            DueDate = dueDate,
            Terms = terms?.Trim(),
            Notes = notes?.Trim(),
            PaymentInstructions = paymentInstructions?.Trim()
        };

        // Fold any unbilled budget increment into this invoice BEFORE computing
        // totals so it lands as line items on the invoice.
        var boards = await _analysisBoardService.GetJobBoardsAsync(jobId);
        var unbilledDelta = await _changeOrderBillingService.GetUnbilledBudgetDeltaAsync(jobId, boards);
        // Only a positive delta is billed here; a zero or negative total leaves the invoice
        // without change-order lines.
        if (unbilledDelta.TotalDelta > 0m)
        {
            // Rates come from the role templates by name; 130 and 105 are used only when no rate
            // is found for that role.
            await _invoiceFromChangeOrder.IncorporateUnbilledIntoInvoiceAsync(
                invoice, unbilledDelta,
                await GetRoleRateFromTemplateAsync("Exterior Painter") ?? 130m,
                await GetRoleRateFromTemplateAsync("Interior Painter") ?? 105m);
        }

        // Runs after the unbilled lines are added so the totals include them.
        await RecalculateInvoiceTotalsAsync(invoice);

        // Store credit is applied after the totals, as the Generate screen does: the job's customer must hold the
        // full requested amount, and the credit is capped at what is due.
        if (applyStoreCredit && storeCreditToApply > 0)
        {
            var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == job.CustomerId && c.OrganizationId == user.OrganizationId);
            if (customer != null && customer.StoreCreditBalance >= storeCreditToApply)
            {
                var creditApplied = Math.Max(0m, Math.Min(storeCreditToApply, invoice.Total - invoice.AmountPaid));
                invoice.StoreCreditApplied = creditApplied;
                customer.StoreCreditBalance -= creditApplied;
                customer.ModifiedDate = DateTime.UtcNow;
                customer.ModifiedBy = user.Email;
                customer.IsPendingSync = true;
            }
        }

        _db.Invoices.Add(invoice);
        await _db.SaveChangesAsync();

        // Returns to the job's page, not an invoice page.
        return RedirectToAction("Details", "Jobs", new { id = jobId });
    }
}
