/*
 * Invoice controller actions for the detail and ticket pages, most of them answering AJAX calls
 * with JSON. Every lookup is limited to the signed-in user's organization, and a missing user ends
 * the request before any data is read. Single-invoice voiding and payment go through
 * _invoiceService. A ticket-wide payment is worked out here instead. It spreads store credit, then
 * cash, across the ticket's open invoices, re-derives their statuses and the ticket's payment
 * status, and writes everything with one SaveChangesAsync. GetJobPaymentData uses the same
 * open-invoice filter, so the modal shows the balance that the post will check against.
 */
using Flex.Extensions;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.ViewModels;
using Flex.ViewModels.Invoices;
using PaymentEntryPoint = Flex.ViewModels.Invoices.PaymentEntryPoint;

namespace Flex.Controllers;

public partial class InvoicesController
{
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> ToggleNoteVisibility(int noteId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            // A missing user gets the authentication challenge here. The JSON actions below answer
            // with Unauthorized or a JSON error instead.
            return Challenge();
        }

        // Scope the lookup to the user's organization through the parent invoice.
        var note = await _context.InvoiceNotes
            .Include(n => n.Invoice)
            .FirstOrDefaultAsync(n => n.Id == noteId && n.Invoice.OrganizationId == user.OrganizationId);

        if (note == null)
        {
            // A note in another organization gets the same "not found" reply as a note that does
            // not exist.
            return Json(new { success = false, message = "Note not found." });
        }

        try
        {
            // The new flag is the opposite of the stored one, so two quick posts cancel out and
            // give back the first state.
            note.IsInternal = !note.IsInternal;
            // Update marks the whole tracked note as modified, so the save writes every column of
            // the row and not just IsInternal.
            _context.Update(note);
            await _context.SaveChangesAsync();

            var message = note.IsInternal
                ? "Note marked as internal - hidden from customer"
                : "Note marked as visible to customer";

            // isInternal sends the saved state back, so the page's switch can follow the server.
            return Json(new { success = true, isInternal = note.IsInternal, message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error toggling note visibility for note {NoteId}", noteId);
            return Json(new { success = false, message = "An error occurred while updating the note." });
        }
    }

    private string FormatInvoiceNoteHtml(InvoiceNote note)
    {
        // Note types that are not listed fall to the default arm, so a new type still renders with
        // a neutral colour and icon.
        var iconClass = note.NoteType switch
        {
            InvoiceNoteType.Payment => "text-success",
            InvoiceNoteType.Internal => "text-warning",
            InvoiceNoteType.CustomerCommunication => "text-info",
            InvoiceNoteType.BillingAdjustment => "text-danger",
            _ => "text-secondary"
        };

        var typeIcon = note.NoteType switch
        {
            InvoiceNoteType.Payment => "fa-dollar-sign",
            InvoiceNoteType.Internal => "fa-lock",
            InvoiceNoteType.CustomerCommunication => "fa-comment",
            InvoiceNoteType.BillingAdjustment => "fa-calculator",
            _ => "fa-sticky-note"
        };

        // Every note's markup holds the Internal badge. For a note that is not internal, the badge
        // is hidden with an inline display:none style.
        var internalBadge = note.IsInternal ? "" : "display:none;";

        // Only NoteText and CreatedBy are HTML-encoded here. Every other value is put into the markup as it is.
        return $@"
                <div class='invoice-note mb-3 p-3 border rounded' data-note-id='{note.Id}'>
                    <div class='d-flex justify-content-between align-items-start'>
                        <div>
                            <i class='fas {typeIcon} {iconClass}'></i>
                            <span class='badge bg-secondary'>{note.NoteType.GetDisplayName()}</span>
                            <span class='badge bg-warning ms-1 internal-badge' style='{internalBadge}'>Internal</span>
                        </div>
                        <div>
                            <small class='text-muted'>{note.CreatedDate.ToLocalTime():MMM d, yyyy h:mm tt}</small>
                            <button class='btn btn-sm btn-link text-danger delete-note-btn' data-note-id='{note.Id}'>
                                <i class='fas fa-trash'></i>
                            </button>
                        </div>
                    </div>
                    <p class='mt-2 mb-1'>{System.Web.HttpUtility.HtmlEncode(note.NoteText)}</p>
                    <div class='d-flex justify-content-between align-items-center'>
                        <small class='text-muted'>by {System.Web.HttpUtility.HtmlEncode(note.CreatedBy)}</small>
                        <div class='form-check form-switch'>
                            <input class='form-check-input note-visibility-toggle' type='checkbox' 
                                   id='internal-note-{note.Id}' data-note-id='{note.Id}' 
                                   {(note.IsInternal ? "checked" : "")}>
                            <label class='form-check-label small' for='internal-note-{note.Id}'>
                                Internal Only
                            </label>
                        </div>
                    </div>
                </div>";
    }

    /// <summary>
    /// JSON details for the Invoice detail page's record-payment modal — just the figures the
    /// page needs to set its hidden form fields and show the caption / voided notice.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewInvoices")]
    public async Task<IActionResult> GetInvoiceDetails(int id)
    {
        // Unauthorized is returned here instead of a challenge redirect, since the caller reads
        // JSON.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var invoice = await _context.Invoices
            .Include(i => i.Job).ThenInclude(j => j.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so.Customer)
            .Include(i => i.Customer)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null) return NotFound();

        // A standalone invoice uses its own customer. Otherwise the job's customer is used, then
        // the sales order's. When none is found, the name and email are null and availableCredit
        // is 0.
        var customer = invoice.IsStandalone
            ? invoice.Customer
            : (invoice.Job?.Customer ?? invoice.SalesOrder?.Customer);

        return Json(new
        {
            invoiceId = invoice.Id,
            invoiceNumber = invoice.InvoiceNumber,
            status = invoice.Status.ToString(),
            statusDisplay = invoice.Status.GetDisplayName(),
            total = invoice.Total,
            amountPaid = invoice.AmountPaid,
            storeCreditApplied = invoice.StoreCreditApplied,
            balanceDue = invoice.BalanceDue,
            customerName = customer?.Name,
            customerEmail = customer?.Email,
            availableCredit = customer?.StoreCreditBalance ?? 0m,
            isVoided = invoice.Status == InvoiceStatus.Cancelled
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> VoidInvoiceModal(int invoiceId, string reason)
    {
        var user = await _userManager.GetUserAsync(User);
        // The page reads success and error, so a missing user is reported in the same shape as a
        // service failure.
        if (user == null) return Json(new { success = false, error = "Not authenticated." });

        var result = await _invoiceService.VoidAsync(invoiceId, user.OrganizationId, reason, user.Id);
        // Both the failure text and the success text come from the service result.
        if (!result.Success) return Json(new { success = false, error = result.Message });

        return Json(new { success = true, message = result.Message });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> RecordPaymentModal(RecordPaymentViewModel model)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, error = "Not authenticated." });

        // The entry point marks this payment as coming from the invoice modal. The service gets
        // the rest of the form fields without any change.
        var request = new PaymentRequest
        {
            PaymentAmount = model.PaymentAmount,
            PaymentDate = model.PaymentDate,
            PaymentMethod = model.PaymentMethod,
            ReferenceNumber = model.ReferenceNumber,
            ApplyStoreCredit = model.ApplyStoreCredit,
            StoreCreditToApply = model.StoreCreditToApply,
            EntryPoint = PaymentEntryPoint.Modal
        };

        var result = await _invoiceService.RecordPaymentAsync(model.InvoiceId, user.OrganizationId, request, user.Id);

        // On SaveFailed the client gets a general message instead of the service's own one. Other
        // failures pass the service message through.
        if (result.Outcome == RecordPaymentOutcome.SaveFailed)
            return Json(new { success = false, error = "An error occurred while recording the payment." });
        if (result.Outcome != RecordPaymentOutcome.Success)
            return Json(new { success = false, error = result.Message });

        // The null-forgiving operator assumes the service always sets Invoice when the outcome is
        // Success.
        var invoice = result.Invoice!;
        return Json(new
        {
            success = true,
            status = invoice.Status.ToString(),
            statusDisplay = invoice.Status.GetDisplayName(),
            amountPaid = invoice.AmountPaid,
            storeCreditApplied = invoice.StoreCreditApplied,
            balanceDue = invoice.BalanceDue,
            jobPaymentStatus = invoice.Job?.PaymentStatus,
            salesOrderPaymentStatus = invoice.SalesOrder?.PaymentStatus
        });
    }

    /// <summary>
    /// JSON details for the Job (ticket) "Record payment" modal: every invoice on the
    /// ticket still owed (so a payment can be spread across them) plus the customer's
    /// available store credit.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> GetJobPaymentData(int jobId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var job = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Invoices)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);

        if (job == null) return NotFound();

        // Invoices still owed are those that are not Cancelled or Consolidated and still owe more
        // than half a cent. They are ordered by sequence number, and a missing number sorts as 1.
        var outstanding = (job.Invoices ?? Enumerable.Empty<Invoice>())
            .Where(i => i.Status != InvoiceStatus.Cancelled
                     && i.Status != InvoiceStatus.Consolidated
                     && i.BalanceDue > 0.005m)
            .OrderBy(i => i.InvoiceSequenceNumber ?? 1)
            .ToList();

        // totalBalance is the sum over the filtered invoices only, so cancelled or consolidated
        // balances never add to it.
        return Json(new
        {
            success = true,
            jobNumber = job.JobNumber,
            totalBalance = outstanding.Sum(i => i.BalanceDue),
            invoices = outstanding.Select(i => new { invoiceNumber = i.InvoiceNumber, balanceDue = i.BalanceDue }),
            availableCredit = job.Customer?.StoreCreditBalance ?? 0m,
            customerName = job.Customer?.Name
        });
    }

    /// <summary>
    /// Record a payment against a Job (ticket): cash / card / check spread across the
    /// ticket's unpaid invoices, optionally drawing on the customer's store credit.
    /// Funds are distributed oldest-first; each touched invoice gets a payment row and its
    /// status re-derived by amount, and the ticket's PaymentStatus is recomputed afterwards.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> RecordJobPaymentModal(
        int jobId,
        decimal paymentAmount,
        DateTime paymentDate,
        string paymentMethod,
        string referenceNumber,
        bool applyStoreCredit = false,
        decimal storeCreditToApply = 0m)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, error = "Not authenticated." });

        var job = await _context.Jobs
            .Include(j => j.Customer)
            .Include(j => j.Invoices)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);

        // Unlike GetJobPaymentData, a missing job gets a JSON error and not a 404, since the post
        // handler reads success and error.
        if (job == null) return Json(new { success = false, error = "Job not found." });

        // This is the same filter and order as GetJobPaymentData, so this total matches the one
        // the modal showed.
        var outstanding = (job.Invoices ?? Enumerable.Empty<Invoice>())
            .Where(i => i.Status != InvoiceStatus.Cancelled
                     && i.Status != InvoiceStatus.Consolidated
                     && i.BalanceDue > 0.005m)
            .OrderBy(i => i.InvoiceSequenceNumber ?? 1)
            .ToList();

        if (outstanding.Count == 0)
            return Json(new { success = false, error = "Nothing is owed on this ticket." });

        var totalBalance = outstanding.Sum(i => i.BalanceDue);
        bool useCash = paymentAmount > 0m;
        // Credit counts only when the box is ticked and the amount is positive. A cash amount of
        // zero or less is treated as no cash at all.
        bool useCredit = applyStoreCredit && storeCreditToApply > 0m;
        if (!useCash && !useCredit)
            return Json(new { success = false, error = "Please enter a payment amount or apply store credit." });

        if (useCash && string.IsNullOrWhiteSpace(paymentMethod))
            return Json(new { success = false, error = "Payment method is required when entering a payment amount." });

        var customer = job.Customer;
        // Credit is capped by the request, the customer's balance and the ticket balance. For
        // example, a request of 30 with 20 on account and 150 owed gives 20. Without a customer,
        // no credit is used.
        var creditToUse = (useCredit && customer != null)
            ? Math.Min(Math.Min(storeCreditToApply, customer.StoreCreditBalance), totalBalance)
            : 0m;
        // The half-cent margin allows for rounding. With 150 owed and 20 credit, any cash above
        // 130.005 is refused.
        if (paymentAmount > totalBalance - creditToUse + 0.005m)
            return Json(new { success = false, error = $"That would overpay the ticket — the balance across its invoices is {totalBalance:C}." });

        // Snapshot before derived values change, so we can record a status transition.
        var oldJobPaymentStatus = job.PaymentStatus;
        // The display name is first and last name with outer spaces trimmed. It goes on every job
        // update written below.
        var userName = (user.FirstName + " " + user.LastName).Trim();

        // Apply the credit first, spread across the oldest invoices.
        var creditRemaining = creditToUse;
        if (creditRemaining > 0m && customer != null)
        {
            // Credit goes to invoices in sequence order. Each takes up to its BalanceDue until the
            // credit runs out, so later invoices get none once it is used up.
            foreach (var invoice in outstanding)
            {
                if (creditRemaining <= 0m) break;
                var apply = Math.Min(creditRemaining, invoice.BalanceDue);
                if (apply <= 0m) continue;
                invoice.StoreCreditApplied += apply;
                creditRemaining -= apply;
                AddJobUpdate(job.Id, JobUpdateType.Payment,
                    $"Store credit of {apply:C} applied to invoice {invoice.InvoiceNumber}",
                    user.Email, userName);
            }
            // The customer is charged only what the loop applied. This is creditToUse unless the
            // invoices could take less.
            var debit = creditToUse - creditRemaining;
            customer.StoreCreditBalance -= debit;
            customer.ModifiedBy = user.Email;
            customer.ModifiedDate = DateTime.UtcNow;
            // IsPendingSync marks the customer as changed. The same flag is set on every
            // outstanding invoice below.
            customer.IsPendingSync = true;
        }

        // Then the cash / card / check payment, spread across the oldest invoices. Each
        // invoice gets its own payment row.
        var cashRemaining = paymentAmount;
        // Cash is spread in the same order. Each step reads BalanceDue again after the credit
        // pass, so the split depends on that value including the credit just applied.
        foreach (var invoice in outstanding)
        {
            if (cashRemaining <= 0m) break;
            var apply = Math.Min(cashRemaining, invoice.BalanceDue);
            if (apply <= 0m) continue;

            // Each invoice that takes cash gets its own payment row, all with the same date,
            // method and reference.
            _context.InvoicePayments.Add(new InvoicePayment
            {
                InvoiceId = invoice.Id,
                Amount = apply,
                PaymentDate = paymentDate,
                PaymentMethod = paymentMethod,
                ReferenceNumber = referenceNumber,
                CreatedBy = user.Email,
                CreatedDate = DateTime.UtcNow
            });
            invoice.AmountPaid += apply;
            cashRemaining -= apply;
            // Each amount applied writes its own job update, so one payment spread over three
            // invoices makes three entries.
            AddJobUpdate(job.Id, JobUpdateType.Payment,
                $"Payment of {apply:C} recorded via {paymentMethod} on invoice {invoice.InvoiceNumber}",
                user.Email, userName);
        }

        // Re-derive each touched invoice's status by coverage.
        foreach (var invoice in outstanding)
        {
            // Within half a cent counts as paid. This sets Paid and stamps PaidDate with the
            // current UTC time.
            if (invoice.BalanceDue <= 0.005m)
            {
                invoice.Status = InvoiceStatus.Paid;
                invoice.PaidDate = DateTime.UtcNow;
            }
            else if (invoice.AmountPaid > 0m || invoice.StoreCreditApplied > 0m)
            {
                // An invoice with some payment or credit but a balance left becomes PartiallyPaid.
                // One with neither keeps the status it had.
                invoice.Status = InvoiceStatus.PartiallyPaid;
            }
            // The audit and sync fields are set on every outstanding invoice, including ones that
            // got no money in this request.
            invoice.ModifiedBy = user.Email;
            invoice.ModifiedDate = DateTime.UtcNow;
            invoice.IsPendingSync = true;
        }

        // The ticket's payment status is recomputed only after all invoice amounts and statuses
        // are set. The check below compares it with the value saved before any change.
        await UpdateJobPaymentStatusAsync(job, user.Email);
        if (job.PaymentStatus != oldJobPaymentStatus)
        {
            // A null earlier status is written as "None" in the update text.
            AddJobUpdate(job.Id, JobUpdateType.StatusChange,
                "Payment status changed from " + (oldJobPaymentStatus ?? "None") + " to " + job.PaymentStatus,
                user.Email, userName);
        }

        try
        {
            // No change above reaches the database until this single save. If it throws, the error
            // is logged and the client gets a general error message.
            await _context.SaveChangesAsync();
            return Json(new { success = true, jobPaymentStatus = job.PaymentStatus });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording job payment for job {JobId}", jobId);
            return Json(new { success = false, error = "An error occurred while recording the payment." });
        }
    }
}
