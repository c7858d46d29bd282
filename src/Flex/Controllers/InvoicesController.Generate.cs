/*
 * Handles the POST that creates a draft invoice for a job belonging to the signed-in user's
 * organization. The job is loaded with its customer, invoices and billable lines, then checked
 * against block reasons and any existing draft. A draft with the same number is deleted first,
 * which also releases its store credit. When the job already has issued invoices, the posted
 * amounts are replaced by a recomputed delta of unbilled lines. The invoice, down payment, store
 * credit, fulfillment, status change and job updates are then staged on the shared context before
 * the final SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

public partial class InvoicesController
{
    /// <summary>
    /// Generates an invoice for a job from the modal. Refuses blocked jobs, jobs that already have
    /// a draft, and jobs with nothing left to invoice; a draft with the same number is replaced.
    /// </summary>
    [Authorize(Policy = FlexPermissions.ManageInvoices)]
    [HttpPost]
    public async Task<IActionResult> GenerateFromModal(int jobId, string invoiceNumber,
        DateTime invoiceDate, DateTime dueDate, decimal subtotal, decimal taxRate,
        decimal? taxableSubtotal, decimal? taxAmountOverride, string? terms, string? notes,
        string? paymentInstructions, bool applyStoreCredit, decimal storeCreditToApply)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, error = "Not authenticated." });

        // Matching OrganizationId as well as Id makes another organization's job read as "Job not
        // found". The includes load what the block check, delta computation and fulfillment read.
        var top = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Invoices)
            .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
        if (top == null) return Json(new { success = false, error = "Job not found." });

        var blocked = GetInvoiceGenerationBlockReason(top);
        if (blocked != null) return Json(new { success = false, error = blocked });

        // An existing draft stops generation and its id is returned with the draftExists code.
        if (top.Invoices?.FirstOrDefault(i => i.Status == InvoiceStatus.Draft) is { } existingDraft)
            return Json(new { success = false, error = "draftExists", draftId = existingDraft.Id });

        // The number is matched within this job only, in any status; only a draft match is
        // replaced and any other match refuses the request.
        var existingWithSameNumber = await _context.Invoices.FirstOrDefaultAsync(i =>
            i.InvoiceNumber == invoiceNumber && i.JobId == jobId);
        if (existingWithSameNumber != null)
        {
            if (existingWithSameNumber.Status == InvoiceStatus.Draft)
            {
                // If the job's down payment was recorded on the draft being deleted, clearing
                // DownPaymentAppliedUtc stops the job being marked as already applied once that
                // draft is gone.
                if (top.DownPaymentAppliedUtc != null)
                {
                    var hasDownPayment = await _context.InvoicePayments.AnyAsync(p =>
                        p.InvoiceId == existingWithSameNumber.Id && p.ReferenceNumber == "Down payment");
                    if (hasDownPayment) top.DownPaymentAppliedUtc = null;
                }
                await ReleaseInvoiceStoreCreditAsync(
                    existingWithSameNumber, User.Identity?.Name,
                    $"Store credit released from regenerated draft invoice {existingWithSameNumber.InvoiceNumber}");
                _context.Invoices.Remove(existingWithSameNumber);
                // Saved now so the deleted draft is not included in the database count of this
                // job's invoices below.
                await _context.SaveChangesAsync();
            }
            else
            {
                return Json(new { success = false, error = $"Invoice {invoiceNumber} already exists." });
            }
        }

        // Drafts and cancelled invoices count too, so a job with two existing invoices gives
        // sequence 3.
        var nextSeq = await _context.Invoices
            .Where(i => i.JobId == jobId).CountAsync() + 1;

        // Only runs once a non-draft, non-cancelled invoice exists; before that, the posted
        // figures are used as sent.
        if (top.Invoices?.Any(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled) == true)
        {
            var ranges = await _invoicedLineService.GetBilledLineSetsAsync(top.Id);
            var delta = await ComputeDeltaWithCreditsAsync(top, ranges);
            // Refuses when there are no tier credits and nothing unbilled remains or the delta is
            // under 0.05, so a 0.04 leftover counts as fully invoiced.
            if (delta.TierCredits.Count == 0 && (!delta.HasUnbilledLines || delta.Subtotal < 0.05m))
                return Json(new { success = false, error = "fullyInvoiced" });
            subtotal = delta.Subtotal;
            taxableSubtotal = top.Customer?.IsTaxExempt == true ? 0m : delta.TaxableSubtotal;
            // The override is dropped so tax follows the recomputed taxable subtotal; tax-exempt
            // customers get zero taxable subtotal and rate.
            taxAmountOverride = null;
            if (top.Customer?.IsTaxExempt == true) taxRate = 0;
        }

        var invoice = new Invoice
        {
            InvoiceNumber = invoiceNumber,
            JobId = jobId,
            CustomerId = top.CustomerId,
            InvoiceDate = invoiceDate,
            DueDate = dueDate,
            Status = InvoiceStatus.Draft,
            Subtotal = subtotal,
            TaxRate = taxRate,
            TaxableSubtotal = taxableSubtotal,
            TaxAmountOverride = taxAmountOverride,
            Terms = terms,
            Notes = notes,
            PaymentInstructions = paymentInstructions,
            OrganizationId = user.OrganizationId,
            CreatedBy = user.Email!,
            CreatedDate = DateTime.UtcNow,
            InvoiceSequenceNumber = nextSeq
        };

        // The returned flag later drives the payment-status update and the down-payment job
        // update.
        var appliedDownPayment = ApplyDownPaymentToInvoice(top, invoice, user);

        // Credit is applied only when the balance covers the full requested amount.
        if (applyStoreCredit && storeCreditToApply > 0 && top.Customer != null
            && top.Customer.StoreCreditBalance >= storeCreditToApply)
        {
            // Clamped to what is still owed: requesting 50 on a total of 120 with 100 paid applies
            // 20, and overpayment applies 0. The balance drops by the clamped amount.
            var creditApplied = Math.Max(0m, Math.Min(storeCreditToApply, invoice.Total - invoice.AmountPaid));
            invoice.StoreCreditApplied = creditApplied;
            top.Customer.StoreCreditBalance -= creditApplied;
            top.Customer.ModifiedDate = DateTime.UtcNow;
            top.Customer.ModifiedBy = user.Email!;
            top.Customer.IsPendingSync = true;
        }
        _context.Add(invoice);

        // Counter-sales mode skips publishing the draft job and instead finalizes the invoice
        // immediately below.
        bool isCounterSales = await IsCounterSalesModeAsync(user.OrganizationId);
        if (!isCounterSales)
        {
            await PublishDraftJobForInvoiceAsync(top, user);
        }

        // Captured before fulfillment and the status jump so that a status-change update is logged
        // only when they actually changed it.
        var oldStatus = top.Status;
        await FulfillJobItemsForInvoiceAsync(top, user);
        ApplyInvoiceStatusJump(top, isCounterSales);
        top.ModifiedBy = user.Email!;
        top.IsPendingSync = true;

        if (appliedDownPayment) await UpdateJobPaymentStatusAsync(top, user.Email!);

        var userName = $"{user.FirstName} {user.LastName}".Trim();
        AddJobUpdate(jobId, JobUpdateType.Payment,
            $"Invoice {invoiceNumber} generated (Total: {invoice.Total:C})",
            user.Email!, userName);
        if (appliedDownPayment)
            AddJobUpdate(jobId, JobUpdateType.Payment,
                $"Down payment of {top.DownPaymentAmount!.Value:C} applied to invoice {invoiceNumber}",
                user.Email!, userName);
        if (top.Status != oldStatus)
        {
            AddJobUpdate(jobId, JobUpdateType.StatusChange,
                $"Status changed from {oldStatus.GetDisplayName()} to {top.Status.GetDisplayName()}",
                user.Email!, userName, oldStatus, top.Status);
        }

        if (isCounterSales)
        {
            // Setting the navigation gives finalization the loaded job without another query.
            invoice.Job = top;
            await FinalizeInvoiceCoreAsync(invoice, user);
        }

        // Only this final save is caught; failures in earlier awaits, including the draft deletion
        // save, propagate to the caller.
        try
        {
            await _context.SaveChangesAsync();
            return Json(new
            {
                success = true, invoiceId = invoice.Id, invoiceNumber = invoice.InvoiceNumber,
                message = "Invoice generated successfully."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating invoice from modal for job {JobId}", jobId);
            return Json(new { success = false, error = "An error occurred while generating the invoice." });
        }
    }
}
