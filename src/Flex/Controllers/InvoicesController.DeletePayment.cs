/*
 * Handles deleting an invoice payment and refreshing a draft invoice from its job, plus small
 * helpers for this controller. Deleting a payment takes its amount off the invoice, works out the
 * invoice status again, updates the linked job and re-sums the linked sales order. It then saves
 * everything in one call and asks the sales order transfer service to recompute the order status.
 * Refreshing a draft loads the job's charge collections, gets the job's billed line sets and
 * copies the computed subtotal onto the invoice. Most helpers forward to the invoice service; the
 * rest convert payment terms to and from display text and format discount suffixes.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Text.Encodings.Web;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Flex.ViewModels;
using Flex.ViewModels.Invoices;
using Flex.ViewModels.SalesOrders;
using Flex.Controllers;


namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        #region Delete Payment

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> DeletePayment(int id)
        {
            // If no user resolves from the current principal, the request is sent back through the
            // authentication challenge.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // The lookup is limited to the user's organization, so a payment id from another
            // organization gives NotFound, the same as an id that does not exist.
            var payment = await _context.InvoicePayments
                .Include(p => p.Invoice)
                .FirstOrDefaultAsync(p => p.Id == id && p.Invoice.OrganizationId == user.OrganizationId);

            if (payment == null)
            {
                return NotFound();
            }

            // The invoice id is kept here because the redirect at the end needs it after the
            // payment row is removed.
            var invoiceId = payment.InvoiceId;

            // Update invoice
            payment.Invoice.AmountPaid -= payment.Amount;
            payment.Invoice.ModifiedBy = user.Email;
            payment.Invoice.ModifiedDate = DateTime.UtcNow;
            payment.Invoice.IsPendingSync = true;

            // Draft invoices keep their status. For any other invoice the checks run in this
            // order: no balance due gives Paid, any cash or store credit left gives PartiallyPaid,
            // and otherwise the invoice returns to Sent.
            if (payment.Invoice.Status != InvoiceStatus.Draft)
            {
                if (payment.Invoice.BalanceDue <= 0)
                    payment.Invoice.Status = InvoiceStatus.Paid;
                else if (payment.Invoice.AmountPaid > 0 || payment.Invoice.StoreCreditApplied > 0)
                    payment.Invoice.Status = InvoiceStatus.PartiallyPaid;
                else
                {
                    // The invoice is back to Sent only when neither payments nor store credit
                    // remain, so its PaidDate is cleared too.
                    payment.Invoice.Status = InvoiceStatus.Sent;
                    payment.Invoice.PaidDate = null;
                }
            }

            // Update job payment status
            if (payment.Invoice.JobId.HasValue)
            {
                var job = await _context.Jobs.FindAsync(payment.Invoice.JobId.Value);
                if (job != null)
                {
                    // Only a payment whose reference is exactly "Down payment" clears the job's
                    // applied-down-payment timestamp.
                    if (payment.ReferenceNumber == "Down payment" && job.DownPaymentAppliedUtc != null)
                        job.DownPaymentAppliedUtc = null;

                    // This runs before the save, so its changes are committed together with the
                    // invoice changes below.
                    await UpdateJobPaymentStatusAsync(job, user.Email!);
                }
            }

            // Recalculate SalesOrder PaymentStatus and AmountPaid
            var salesOrderId = payment.Invoice.SalesOrderId;
            if (salesOrderId.HasValue)
            {
                var so = await _context.SalesOrders
                    .Include(s => s.Invoices)
                    .FirstOrDefaultAsync(s => s.Id == salesOrderId.Value);
                if (so != null)
                {
                    // The context already tracks the changed invoice, so the loaded collection
                    // holds that same instance with its reduced AmountPaid. The sums therefore
                    // reflect the deletion before anything is saved.
                    var totalPaid = so.Invoices.Sum(i => i.AmountPaid);
                    var totalCredit = so.Invoices.Sum(i => i.StoreCreditApplied);
                    var totalProcessed = totalPaid + totalCredit;
                    so.AmountPaid = totalPaid;
                    so.StoreCreditApplied = totalCredit;
                    // For example, with a total of 500, payments of 200 and credit of 50, the
                    // processed amount is 250, which gives "Partial". A processed amount of 0
                    // gives "Pending", and 500 or more gives "Paid".
                    so.PaymentStatus = totalProcessed >= so.TotalAmount ? "Paid" : totalProcessed > 0 ? "Partial" : "Pending";
                    so.IsPendingSync = true;
                }
            }

            // The removal and every invoice, job and sales order change above are written in this
            // single SaveChangesAsync.
            _context.InvoicePayments.Remove(payment);
            await _context.SaveChangesAsync();

            // Recalculate SO status after the payment is removed
            if (salesOrderId.HasValue)
                await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(salesOrderId.Value);

            TempData["Success"] = "Payment deleted successfully.";

            // The redirect uses the id captured before removal, because the payment entity is now
            // deleted.
            return RedirectToAction(nameof(Details), new { id = invoiceId });
        }

        #endregion

        #region Update Draft From Job
        /// <summary>
        /// Updates a draft invoice's subtotal to reflect the current unbilled total of the associated job
        /// (items, labor and custom charges).
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> UpdateDraftFromJob(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var invoice = await _context.Invoices
                .Include(i => i.Job)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

            if (invoice == null)
            {
                return NotFound();
            }

            // Non-draft invoices are turned away before the job link is checked.
            if (invoice.Status != InvoiceStatus.Draft)
            {
                TempData["Error"] = "Only draft invoices can be updated this way.";
                return RedirectToAction("Details", "Jobs", new { id = invoice.JobId });
            }

            if (invoice.Job == null)
            {
                TempData["Error"] = "This invoice is not linked to a job.";
                return RedirectToAction(nameof(Details), new { id });
            }

            // Re-sync charges from the job, reflecting any changes to quantities/hours since draft creation
            await _context.Entry(invoice.Job).Collection(j => j.Items).LoadAsync();
            // Only Job itself was included in the query, so its items, labor and custom charges
            // are loaded here. This puts them in memory before the delta is computed.
            await _context.Entry(invoice.Job).Collection(j => j.LaborItems).LoadAsync();
            await _context.Entry(invoice.Job).Collection(j => j.CustomCharges).LoadAsync();

            // The job's billed line sets are passed to the delta computation. Only the resulting
            // Subtotal is copied onto the invoice; its other fields stay as they are.
            var lineSets = await _invoicedLineService.GetBilledLineSetsAsync(invoice.Job.Id);
            var delta = await ComputeDeltaWithCreditsAsync(invoice.Job, lineSets);

            invoice.Subtotal = delta.Subtotal;

            invoice.IsPendingSync = true;

            await _context.SaveChangesAsync();

            TempData["Success"] = "Draft invoice updated to match current job total.";
            return RedirectToAction("Details", "Jobs", new { id = invoice.JobId });
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Rounds a monetary value to 2 decimal places (cents).
        /// </summary>
        private static decimal RoundMoney(decimal value) => InvoiceService.RoundMoney(value);

        /// <summary>
        /// Builds a map of JobId -> configuration summary for use in the invoice price breakdown.
        /// </summary>
        private Task<Dictionary<int, string>> GetJobConfigurationSummariesAsync(Job job) =>
            _invoiceService.GetJobConfigurationSummariesAsync(job);


        /// <summary>
        /// Applies down payment logic to an invoice - marks deposits as paid and tracks when applied
        /// </summary>
        private static bool ApplyDownPaymentToInvoice(Job job, Invoice invoice, ApplicationUser user) =>
            InvoiceService.ApplyDownPaymentToInvoice(job, invoice, user);

        /// <summary>
        /// Any enum value not listed falls back to "Due on Receipt".
        /// </summary>
        private string GetPaymentTermsString(PaymentTerms paymentTerms)
        {
            return paymentTerms switch
            {
                PaymentTerms.DueOnReceipt => "Due on Receipt",
                PaymentTerms.Net15 => "Net 15",
                PaymentTerms.Net30 => "Net 30",
                PaymentTerms.Net45 => "Net 45",
                PaymentTerms.Net60 => "Net 60",
                PaymentTerms.COD => "COD",
                PaymentTerms.Prepaid => "Prepaid",
                _ => "Due on Receipt"
            };
        }

        /// <summary>
        /// This is the reverse of GetPaymentTermsString. Matching is exact and case-sensitive after
        /// trimming, except that both capitalizations of "Due on Receipt" are accepted. For
        /// example, " Net 30 " gives Net30, while "net 30", null or blank input gives DueOnReceipt.
        /// </summary>
        private PaymentTerms ParsePaymentTermsFromString(string terms)
        {
            if (string.IsNullOrWhiteSpace(terms))
                return PaymentTerms.DueOnReceipt;
            return terms.Trim() switch
            {
                "Due on Receipt" or "Due On Receipt" => PaymentTerms.DueOnReceipt,
                "Net 15" => PaymentTerms.Net15,
                "Net 30" => PaymentTerms.Net30,
                "Net 45" => PaymentTerms.Net45,
                "Net 60" => PaymentTerms.Net60,
                "COD" => PaymentTerms.COD,
                "Prepaid" => PaymentTerms.Prepaid,
                _ => PaymentTerms.DueOnReceipt
            };
        }

        /// <summary>
        /// Forwards to the invoice service; the old and new statuses default to null when there is
        /// no status change to record.
        /// </summary>
        private void AddJobUpdate(int jobId, JobUpdateType type, string description, string userEmail, string userName,
            JobStatus? oldStatus = null, JobStatus? newStatus = null) =>
            _invoiceService.AddJobUpdate(jobId, type, description, userEmail, userName, oldStatus, newStatus);

        /// <summary>
        /// Same forwarding as AddJobUpdate, but for sales order history, where statuses are plain
        /// strings.
        /// </summary>
        private void AddSalesOrderUpdate(int salesOrderId, SalesOrderUpdateType type, string description, string userEmail, string userName,
            string? oldStatus = null, string? newStatus = null) =>
            _invoiceService.AddSalesOrderUpdate(salesOrderId, type, description, userEmail, userName, oldStatus, newStatus);

        /// <summary>
        /// Null is turned into an empty string before encoding, so the result is never null.
        /// </summary>
        internal static string HtmlEncodeSafe(string? s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// A percentage takes precedence when both values are positive. For example, pct 12.5 with
        /// amt 10 gives " (12.5% off)". With pct 0 and amt 10 the amount is shown in the current
        /// culture's currency format, and when both are zero or negative the result is empty.
        /// </summary>
        internal static string FormatDiscountSuffix(decimal pct, decimal amt)
        {
            if (pct > 0)
                return $" ({pct:0.##}% off)";
            if (amt > 0)
                return $" ({amt:C} off)";
            return "";
        }

        /// <summary>
        /// Uses the same rules and output as FormatDiscountSuffix, kept as a separate entry point
        /// for line-level discounts.
        /// </summary>
        internal static string FormatLineDiscountSuffix(decimal pct, decimal amt)
        {
            if (pct > 0)
                return $" ({pct:0.##}% off)";
            if (amt > 0)
                return $" ({amt:C} off)";
            return "";
        }

        #endregion

    }
}
