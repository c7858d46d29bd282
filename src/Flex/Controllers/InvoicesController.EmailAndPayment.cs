/*
 * Builds the HTML body of an invoice email and handles recording a payment against an invoice. The
 * GET action loads the invoice within the user's organization, turns away consolidated and draft
 * invoices, and fills a payment form. The POST action passes the form to the invoice service and
 * turns the service's outcome into a redirect with a TempData message or a redisplayed form with
 * ModelState errors. The email builder only reads the invoice and the names passed to it, and
 * sends free-text values through HtmlEncodeSafe before placing them in markup.
 */
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Invoices;

namespace Flex.Controllers;

public partial class InvoicesController : Controller
{
    /// <summary>
    /// Returns a complete HTML document with inline styles, laid out in this order: header and
    /// greeting, invoice number and dates, a line-item table (only when items exist), totals,
    /// amount due, payment instructions, notes, external notes and footer.
    /// </summary>
    private string BuildInvoiceEmailHtml(Invoice invoice, string customerName, string orgName)
    {
        var html = new StringBuilder();

        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head>");
        html.Append("<body style=\"font-family:Arial,sans-serif;color:#333;margin:0;padding:0;\">");
        html.Append("<div style=\"max-width:600px;margin:0 auto;padding:20px;\">");
        html.Append($"<div style=\"background-color:#0066cc;color:white;padding:20px;text-align:center;border-radius:5px 5px 0 0;\"><h1 style=\"margin:0;\">Invoice from {HtmlEncodeSafe(orgName)}</h1></div>");
        html.Append("<div style=\"background-color:#f9f9f9;padding:30px;border:1px solid #ddd;border-top:none;\">");
        html.Append($"<p>Hello {HtmlEncodeSafe(customerName)},</p>");
        html.Append("<p>Please find your invoice details below.</p>");
        html.Append("<table style=\"margin:20px 0;\">");
        html.Append($"<tr><td style=\"padding:5px 10px;font-weight:bold;color:#555;\">Invoice Number:</td><td style=\"padding:5px 10px;\">{HtmlEncodeSafe(invoice.InvoiceNumber)}</td></tr>");
        // Both dates use the "MMMM dd, yyyy" pattern under the current culture: full month name,
        // two-digit day, four-digit year.
        html.Append($"<tr><td style=\"padding:5px 10px;font-weight:bold;color:#555;\">Invoice Date:</td><td style=\"padding:5px 10px;\">{invoice.InvoiceDate:MMMM dd, yyyy}</td></tr>");
        html.Append($"<tr><td style=\"padding:5px 10px;font-weight:bold;color:#555;\">Due Date:</td><td style=\"padding:5px 10px;\">{invoice.DueDate:MMMM dd, yyyy}</td></tr>");
        html.Append("</table>");

        // Line items table, sorted by SortOrder
        if (invoice.LineItems != null && invoice.LineItems.Any())
        {
            html.Append("<table style=\"width:100%;border-collapse:collapse;margin:15px 0;\">");
            html.Append("<thead><tr>");
            html.Append("<th style=\"padding:8px 10px;text-align:left;border-bottom:2px solid #ddd;background-color:#f8f9fa;font-weight:bold;font-size:13px;\">Description</th>");
            html.Append("<th style=\"padding:8px 10px;text-align:left;border-bottom:2px solid #ddd;background-color:#f8f9fa;font-weight:bold;font-size:13px;text-align:center;\">Qty</th>");
            html.Append("<th style=\"padding:8px 10px;text-align:left;border-bottom:2px solid #ddd;background-color:#f8f9fa;font-weight:bold;font-size:13px;text-align:right;\">Unit Price</th>");
            html.Append("<th style=\"padding:8px 10px;text-align:left;border-bottom:2px solid #ddd;background-color:#f8f9fa;font-weight:bold;font-size:13px;text-align:right;\">Total</th>");
            html.Append("</tr></thead><tbody>");

            // OrderBy is a stable sort, so items with the same SortOrder keep their order from the
            // collection.
            foreach (var item in invoice.LineItems.OrderBy(li => li.SortOrder))
            {
                // The row total is Quantity times UnitPrice; for example, 2 × 12.50 shows 25.00.
                // Per-item discounts appear only as text next to the description.
                var amount = item.Quantity * item.UnitPrice;
                // Only Material items show their quantity and unit price. Other item types show a
                // dash in those two columns but still show the row total.
                var isPart = item.ItemType == InvoiceLineItemType.Material;

                // A percentage discount wins over an amount discount. If both 10% and 5.00 are
                // set, the label is " (10% off)". The "0.##" format drops trailing zeros, so 12.50
                // reads "12.5% off".
                var discountText = item.DiscountPercent > 0
                    ? $" ({item.DiscountPercent:0.##}% off)"
                    : item.DiscountAmount > 0
                        ? $" ({item.DiscountAmount:C} off)"
                        : "";

                var configInfo = string.IsNullOrEmpty(item.ConfigurationSummary)
                    ? ""
                    : $"<div style=\"font-size:0.85em;color:#666;\">{HtmlEncodeSafe(item.ConfigurationSummary)}</div>";

                var notesInfo = string.IsNullOrEmpty(item.Notes)
                    ? ""
                    : $"<div style=\"font-size:0.85em;color:#666;\">{HtmlEncodeSafe(item.Notes)}</div>";

                html.Append("<tr>");
                html.Append($"<td style=\"padding:8px 10px;text-align:left;border-bottom:1px solid #eee;font-size:13px;\">{HtmlEncodeSafe(item.Description)}{discountText}{configInfo}{notesInfo}</td>");
                html.Append($"<td style=\"padding:8px 10px;text-align:left;border-bottom:1px solid #eee;font-size:13px;text-align:center;\">{(isPart ? item.Quantity.ToString("F2") : "-")}</td>");
                // The unit price column prefers OriginalUnitPrice when it is set, while the total
                // uses UnitPrice. For example, OriginalUnitPrice 20, UnitPrice 18 and quantity 2
                // show 20.00 per unit and 36.00 in total.
                html.Append($"<td style=\"padding:8px 10px;text-align:right;border-bottom:1px solid #eee;font-size:13px;\">{(isPart ? (item.OriginalUnitPrice ?? item.UnitPrice).ToString("C") : "-")}</td>");
                html.Append($"<td style=\"padding:8px 10px;text-align:right;border-bottom:1px solid #eee;font-size:13px;\">{amount:C}</td>");
                html.Append("</tr>");
            }

            // Job discount row
            if (invoice.JobDiscountFactor < 1.0m)
            {
                // The base is the sum of each item's Total property, not the Quantity × UnitPrice
                // amounts shown above. With a sum of 200 and a factor of 0.85, the rounded
                // discount is 30.00 and appears as -30.00.
                var preDiscount = invoice.LineItems.Sum(li => li.Total);
                var discount = RoundMoney(preDiscount * (1.0m - invoice.JobDiscountFactor));
                // The property pattern "is > 0" is false for null, so a missing or zero percent
                // leaves the plain label "Discount".
                var discountLabel = invoice.JobDiscountPercent is > 0
                    ? $"Discount ({invoice.JobDiscountPercent.Value:0.##}%)"
                    : "Discount";
                var noteText = string.IsNullOrEmpty(invoice.JobDiscountNote)
                    ? ""
                    : $"<div style=\"font-size:0.85em;color:#666;\">{HtmlEncodeSafe(invoice.JobDiscountNote)}</div>";

                html.Append("<tr>");
                html.Append($"<td style=\"padding:8px 10px;text-align:left;border-bottom:1px solid #eee;font-size:13px;color:#c0392b;\">{discountLabel}{noteText}</td>");
                html.Append("<td style=\"padding:8px 10px;text-align:left;border-bottom:1px solid #eee;font-size:13px;text-align:center;\">-</td>");
                html.Append("<td style=\"padding:8px 10px;text-align:right;border-bottom:1px solid #eee;font-size:13px;\">-</td>");
                html.Append($"<td style=\"padding:8px 10px;text-align:right;border-bottom:1px solid #eee;font-size:13px;color:#c0392b;\">-{discount:C}</td>");
                html.Append("</tr>");
            }

            // The job discount row sits inside this table, so it is left out entirely when the
            // invoice has no line items, even if the factor is below 1.
            html.Append("</tbody></table>");
        }

        // Totals
        html.Append("<table style=\"width:auto;margin-left:auto;margin-top:15px;\">");
        html.Append("<tr><td style=\"padding:5px 30px 5px 10px;font-weight:bold;\">Subtotal:</td>");
        html.Append($"<td style=\"padding:5px 10px;text-align:right;\">{invoice.Subtotal:C}</td></tr>");

        // When a tax override is set, the label carries no rate, so no percentage appears next to
        // an amount that was entered directly. Otherwise a positive rate shows with two decimals,
        // such as "Tax (8.25%)". If neither applies, there is no tax row.
        if (invoice.TaxAmountOverride.HasValue)
        {
            html.Append("<tr><td style=\"padding:5px 30px 5px 10px;font-weight:bold;\">Tax:</td>");
            html.Append($"<td style=\"padding:5px 10px;text-align:right;\">{invoice.TaxAmount:C}</td></tr>");
        }
        else if (invoice.TaxRate > 0)
        {
            html.Append($"<tr><td style=\"padding:5px 30px 5px 10px;font-weight:bold;\">Tax ({invoice.TaxRate:F2}%):</td>");
            html.Append($"<td style=\"padding:5px 10px;text-align:right;\">{invoice.TaxAmount:C}</td></tr>");
        }

        html.Append("<tr style=\"font-weight:bold;\"><td style=\"padding:5px 30px 5px 10px;\">Total:</td>");
        html.Append($"<td style=\"padding:5px 10px;text-align:right;\">{invoice.Total:C}</td></tr>");

        // Amounts already paid and store credit each get a row only when positive and are shown as
        // negatives under Total. The Amount Due figure below is read from BalanceDue, not
        // calculated from these rows.
        if (invoice.AmountPaid > 0)
        {
            html.Append("<tr><td style=\"padding:5px 30px 5px 10px;\">Amount Paid:</td>");
            html.Append($"<td style=\"padding:5px 10px;text-align:right;\">-{invoice.AmountPaid:C}</td></tr>");
        }

        if (invoice.StoreCreditApplied > 0)
        {
            html.Append("<tr><td style=\"padding:5px 30px 5px 10px;\">Store Credit Applied:</td>");
            html.Append($"<td style=\"padding:5px 10px;text-align:right;\">-{invoice.StoreCreditApplied:C}</td></tr>");
        }

        html.Append("</table>");

        // Amount Due
        html.Append("<p style=\"margin-top:20px;\"><strong>Amount Due:</strong></p>");
        html.Append($"<div style=\"font-size:28px;font-weight:bold;color:#0066cc;margin:15px 0;\">{invoice.BalanceDue:C}</div>");

        // Payment Instructions
        if (!string.IsNullOrEmpty(invoice.PaymentInstructions))
        {
            html.Append("<div style=\"margin-top:20px;padding:15px;background-color:#f0f0f0;border-radius:5px;\">");
            html.Append("<strong>Payment Instructions:</strong>");
            // pre-line makes any newlines in the instructions show as line breaks in the email.
            html.Append($"<p style=\"white-space:pre-line;margin:5px 0 0 0;\">{HtmlEncodeSafe(invoice.PaymentInstructions)}</p>");
            html.Append("</div>");
        }

        // Notes (main)
        if (!string.IsNullOrEmpty(invoice.Notes))
        {
            html.Append("<div style=\"margin-top:20px;padding:15px;background-color:#f0f0f0;border-radius:5px;\">");
            html.Append("<strong>Notes:</strong>");
            html.Append($"<p style=\"white-space:pre-line;margin:5px 0 0 0;\">{HtmlEncodeSafe(invoice.Notes)}</p>");
            html.Append("</div>");
        }

        // Additional Notes (external non-internal)
        if (invoice.InvoiceNotes != null)
        {
            // Internal notes are left out and the rest are listed newest first. If every note is
            // internal, the whole section is left out. Note text is not styled with pre-line, so
            // its line breaks collapse.
            var externalNotes = invoice.InvoiceNotes
                .Where(n => !n.IsInternal)
                .OrderByDescending(n => n.CreatedDate)
                .ToList();

            if (externalNotes.Any())
            {
                html.Append("<div style=\"margin-top:15px;padding:15px;background-color:#f0f0f0;border-radius:5px;\">");
                html.Append("<strong>Additional Notes:</strong>");
                foreach (var note in externalNotes)
                {
                    html.Append($"<p style=\"margin:8px 0 0 0;\">{HtmlEncodeSafe(note.NoteText)}</p>");
                }
                html.Append("</div>");
            }
        }

        html.Append("<p>If you have any questions about this invoice, please don't hesitate to contact us.</p>");
        html.Append("<div style=\"margin-top:30px;padding-top:20px;border-top:1px solid #ddd;font-size:12px;color:#666;\">");
        html.Append("<p>Thank you for your business!</p>");
        html.Append($"<p>{HtmlEncodeSafe(orgName)}</p>");
        html.Append("</div>");
        html.Append("</div></div></body></html>");

        return html.ToString();
    }

    /// <summary>
    /// Shows the payment form. A missing id returns 404, and an anonymous user is challenged. The
    /// query also filters on the user's organization, so another organization's invoice returns
    /// 404, the same as a missing one.
    /// </summary>
    public async Task<IActionResult> Payment(int? id)
    {
        if (id == null) return NotFound();

        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();

        var invoice = await _context.Invoices
            .Include(i => i.Job).ThenInclude(j => j!.Customer)
            .Include(i => i.SalesOrder).ThenInclude(so => so!.Customer)
            .Include(i => i.Customer)
            .Include(i => i.ConsolidatedIntoInvoice)
            .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);

        if (invoice == null) return NotFound();

        // Check if invoice is consolidated
        if (invoice.Status == InvoiceStatus.Consolidated)
        {
            // If ConsolidatedIntoInvoice was not loaded or is null, the ?. gives null and string
            // concatenation treats it as empty, so the message ends up with no number after "#".
            TempData["Error"] = "This invoice has been consolidated into Invoice #" + invoice.ConsolidatedIntoInvoice?.InvoiceNumber + ". Payments should be recorded on the consolidated invoice.";
            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        // Check if invoice is a draft
        if (invoice.Status == InvoiceStatus.Draft)
        {
            TempData["Error"] = "This invoice is still a draft. Finalize it before recording payments.";
            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        // When no customer resolves, the form shows "Unknown Customer" and zero store credit
        // available.
        var customer = invoice.DisplayCustomer;
        var customerName = customer?.Name ?? "Unknown Customer";
        var customerStoreCreditBalance = customer?.StoreCreditBalance ?? 0m;

        // The form starts with a zero payment, zero credit to apply and today's date from the
        // server clock. The totals come from the invoice as stored.
        var model = new RecordPaymentViewModel
        {
            InvoiceId = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            CustomerName = customerName,
            Total = invoice.Total,
            AmountPaid = invoice.AmountPaid,
            BalanceDue = invoice.BalanceDue,
            PaymentAmount = 0,
            PaymentDate = DateTime.Today,
            StoreCreditAvailable = customerStoreCreditBalance,
            StoreCreditToApply = 0
        };

        return View(model);
    }

    /// <summary>
    /// Records a payment. All status checks, validation and saving happen in RecordPaymentAsync.
    /// This action only maps the service's outcome to a response and needs the ManageInvoices
    /// policy.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInvoices")]
    public async Task<IActionResult> Payment(RecordPaymentViewModel model)
    {
        _logger.LogInformation("Payment POST action started for Invoice {InvoiceId}", model.InvoiceId);

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            _logger.LogWarning("Payment attempt with no authenticated user");
            return Challenge();
        }

        // Binding and annotation errors are not handled by returning early. They are passed along
        // as CallerValidationFailed, so the service decides the outcome, together with the entry
        // point that identifies this page.
        var request = new PaymentRequest
        {
            PaymentAmount = model.PaymentAmount,
            PaymentDate = model.PaymentDate,
            PaymentMethod = model.PaymentMethod,
            ReferenceNumber = model.ReferenceNumber,
            ApplyStoreCredit = model.ApplyStoreCredit,
            StoreCreditToApply = model.StoreCreditToApply,
            EntryPoint = PaymentEntryPoint.InvoicePage,
            CallerValidationFailed = !ModelState.IsValid
        };

        var result = await _invoiceService.RecordPaymentAsync(model.InvoiceId, user.OrganizationId, request, user.Id);
        var invoice = result.Invoice;

        // This check comes before anything reads invoice, because this outcome is handled without
        // dereferencing it.
        if (result.Outcome == RecordPaymentOutcome.InvoiceNotFound) return NotFound();

        // Consolidated, draft and voided invoices bounce back to the details page with the service's message
        // instead of redisplaying the form. This dereferences result.Invoice, so these outcomes
        // are expected to return the invoice.
        if (result.Outcome is RecordPaymentOutcome.Consolidated or RecordPaymentOutcome.Draft or RecordPaymentOutcome.Cancelled)
        {
            TempData["Error"] = result.Message;
            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        // The service's errors are added under their own keys, so each one shows against the
        // matching form field. An empty key goes to the summary.
        foreach (var kvp in result.ValidationErrors)
            ModelState.AddModelError(kvp.Key, kvp.Value);

        _logger.LogInformation("ModelState.IsValid: {IsValid}, Errors: {ErrorCount}", ModelState.IsValid, ModelState.ErrorCount);

        if (result.Outcome == RecordPaymentOutcome.Success)
        {
            // The message depends on the invoice status after the payment. Paid gives the
            // paid-in-full text. Otherwise the posted PaymentAmount is shown in currency format,
            // for example 50 becomes "$50.00" under a US culture. The amount of store credit
            // applied is not part of the message.
            TempData["Success"] = invoice.Status == InvoiceStatus.Paid
                ? "Payment recorded successfully! Invoice is now paid in full."
                : $"Payment of {model.PaymentAmount:C} recorded successfully!";
            return RedirectToAction(nameof(Details), new { id = invoice.Id });
        }

        if (result.Outcome == RecordPaymentOutcome.ValidationFailed)
        {
            foreach (var error in ModelState.Values.SelectMany(v => v.Errors))
            {
                _logger.LogWarning("Model validation error: {Error}", error.ErrorMessage);
            }

            // The display fields are filled again from the invoice the service returned, so the
            // redisplayed form shows the stored figures rather than whatever the browser posted
            // for them.
            model.InvoiceNumber = invoice.InvoiceNumber;
            model.CustomerName = invoice.DisplayCustomerName ?? "Unknown Customer";
            model.Total = invoice.Total;
            model.AmountPaid = invoice.AmountPaid;
            model.BalanceDue = invoice.BalanceDue;
            return View(model);
        }

        // Any other outcome gets a generic error. The redisplayed figures take this attempt's
        // PaymentAmount back out of the returned invoice. For example, AmountPaid 150 with a 50
        // payment shows 100, and BalanceDue 0 shows 50.
        ModelState.AddModelError("", "An error occurred while recording the payment. Please try again.");
        model.InvoiceNumber = invoice.InvoiceNumber;
        model.CustomerName = invoice.DisplayCustomerName ?? "Unknown Customer";
        model.Total = invoice.Total;
        model.AmountPaid = invoice.AmountPaid - model.PaymentAmount;
        model.BalanceDue = invoice.BalanceDue + model.PaymentAmount;
        return View(model);
    }
}
