/*
 * Builds a JSON preview of the next invoice for a job without saving anything, returning either an
 * error code or the full invoice draft for display. After the user and job are loaded and the
 * block, draft and fully-invoiced checks pass, it picks one of two paths. With no prior non-draft,
 * non-cancelled invoice it bills the job's own lines and totals. Otherwise it bills only the delta
 * that ComputeDeltaWithCreditsAsync derives from the billed line sets, including tier adjustments.
 * Tax, payment terms, due date, render lines and the discount line are then assembled into one
 * response.
 */
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        /// <summary>
        /// Preview only: nothing is saved here. Every outcome except a successful preview returns
        /// with hasErrors true and a logicalError code; the preview itself returns hasErrors false.
        /// Routed apart from the Generate page (Generate/{id}), which shares the action name.
        /// </summary>
        [HttpGet("/Invoices/GeneratePreview")]
        public async Task<IActionResult> Generate(int jobId)
        {
            // A request without a resolvable user gets 401 before any data is read.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The job is matched on both id and the user's OrganizationId, so a job belonging to
            // another organization yields NotFound just like a missing one.
            var job = await _context.Jobs
                .Include(j => j.Customer)
                .Include(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .Include(j => j.LaborItems).ThenInclude(li => li.LaborRate)
                .Include(j => j.CustomCharges)
                .Include(j => j.Invoices)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
            if (job == null) return NotFound();

            // Any non-null reason from GetInvoiceGenerationBlockReason is passed through unchanged
            // as the logicalError code.
            var blockReason = GetInvoiceGenerationBlockReason(job);
            if (blockReason != null) return Json(new { hasErrors = true, logicalError = blockReason });

            // ── Multi-invoice allocation logic ──
            var existingInvoices = (job.Invoices?.OrderBy(i => i.InvoiceSequenceNumber ?? 1).ToList()) ?? new List<Invoice>();
            // Only invoices that are neither Draft nor Cancelled count as prior billing, and any
            // one of them switches the preview to delta mode through fullyInvoiced.
            var invoicedStatuses = existingInvoices.Where(i => i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled).ToList();
            bool fullyInvoiced = invoicedStatuses.Any();
            bool hasDraftUnbilled = existingInvoices.Any(i => i.Status == InvoiceStatus.Draft);

            // If a draft already exists, return its ID so it can be edited directly.
            if (hasDraftUnbilled)
            {
                // First cannot throw here because hasDraftUnbilled already proved a Draft exists;
                // the caller gets its id to open it instead of previewing a new one.
                var existingDraft = existingInvoices.First(i => i.Status == InvoiceStatus.Draft);
                return Json(new { hasErrors = true, logicalError = "draftExists", invoiceId = existingDraft.Id });
            }

            // Next sequence number = number of existing invoices + 1
            int nextSeq = existingInvoices.Any()
                ? existingInvoices.Count + 1
                : 1;

            // The first invoice carries no suffix, so job number 1042 gives INV-1042, while a job
            // with two existing invoices of any status gives INV-1042-3.
            string invoiceNumber = nextSeq == 1
                ? $"INV-{job.JobNumber}"
                : $"INV-{job.JobNumber}-{nextSeq}";

            // Compute what has already been invoiced on prior invoices (for delta-only).
            var billedSets = await _invoicedLineService.GetBilledLineSetsAsync(job.Id);
            // In delta mode every amount and line list below comes from this result rather than
            // from the job's own collections.
            var delta = await ComputeDeltaWithCreditsAsync(job, billedSets);

            // Returned as deltaSubtotal. The check after it reports fullyInvoiced only when prior
            // billing exists, there are no tier credits and either no unbilled lines remain or the
            // delta is under five cents, such as 0.04.
            var previouslyInvoicedSubtotal = invoicedStatuses.Sum(i => i.Subtotal);

            // If prior invoices exist but nothing new, be honest about a fully-invoiced job.
            if (fullyInvoiced && delta.TierCredits.Count == 0 && (!delta.HasUnbilledLines || delta.Subtotal < 0.05m))
                return Json(new { hasErrors = true, logicalError = "fullyInvoiced" });

            // A first invoice bills job.TotalPrice, and a delta invoice bills only the delta
            // subtotal.
            var lineSubtotal    = fullyInvoiced ? delta.Subtotal        : job.TotalPrice;

            decimal? taxableSubtotal = null;
            // The taxable base is computed only when at least one category is untaxed; when all
            // three are taxed it stays null and tax falls on the whole line subtotal.
            if (!job.TaxMaterials || !job.TaxLabor || !job.TaxCustomCharges)
            {
                if (fullyInvoiced)
                {
                    // Delta has per-category amounts for items that need category tracking beyond overall subtotal
                    taxableSubtotal = delta.TaxableSubtotal;
                }
                else
                {
                    decimal baseSub = 0m;
                    if (job.TaxMaterials) baseSub += job.Items?.Sum(m => m.TotalPrice) ?? 0m;
                    // Labor uses the actual total once ActualHours is positive and the estimate
                    // otherwise, the same rule the labor render lines use.
                    if (job.TaxLabor)     baseSub += job.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal) ?? 0m;
                    if (job.TaxCustomCharges) baseSub += job.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0m;
                    // The job discount scales the taxed categories, so 100 of taxed materials with
                    // a factor of 0.9 gives a taxable base of 90.
                    taxableSubtotal = baseSub * job.JobDiscountFactor;
                }
            }

            // A tax-exempt customer forces both the rate and the taxable base to zero, so
            // taxAmount comes out zero on either branch below.
            var taxRate = job.Customer?.IsTaxExempt == true ? 0m : job.TaxRate;
            var taxable = job.Customer?.IsTaxExempt == true ? 0m : taxableSubtotal;
            // The rate is a percentage, so a 200 subtotal at 8 gives 16 when no taxable base was
            // computed.
            var taxAmount = taxable.HasValue ? taxable.Value * (taxRate / 100) : lineSubtotal * (taxRate / 100);

            var orgSettings = await _context.OrganizationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId);

            // The organization's default terms apply only when the job has no customer, and the
            // fixed text applies only if the settings row or its value is also missing.
            var paymentTerms = job.Customer != null
                ? GetPaymentTermsString(job.Customer.PaymentTerms)
                : orgSettings?.DefaultPaymentTerms ?? "Due on Receipt";

            // The due date counts from today and falls back to DueOnReceipt terms when there is no
            // customer.
            var dueDate = GetDueDateFromPaymentTerms(DateTime.Today, job.Customer?.PaymentTerms ?? PaymentTerms.DueOnReceipt);

            // ── Build render lines for the JSON response ──
            var lines = new List<object>();

            // Apply project-level house discount factor.
            decimal discFactor = fullyInvoiced ? delta.DeltaDiscountFactor : job.JobDiscountFactor;

            // For delta invoices, use the delta lists; for regular invoices, use source entity lists.
            var materialList = fullyInvoiced
                ? delta.Materials
                : (job.Items ?? Enumerable.Empty<JobItem>()).ToList();

            var laborList = fullyInvoiced
                ? delta.Labor
                : (job.LaborItems ?? Enumerable.Empty<LaborItem>()).ToList();

            var chargeList = fullyInvoiced
                ? delta.Charges
                : (job.CustomCharges ?? Enumerable.Empty<CustomCharge>()).ToList();

            // This running total is built only from the rendered line totals and feeds the
            // discount line, separately from lineSubtotal.
            decimal displaySubtotal = 0m;

            foreach (var mat in materialList)
            {
                displaySubtotal += mat.TotalPrice;
                // A percent discount takes precedence over an amount in the label, so 10 percent
                // shows " (-10%)", and percent 0 with amount 5 shows " (-$5)".
                lines.Add(new { description = (mat.ItemTemplate?.Name ?? "Item") + (mat.DiscountPercent > 0 || mat.DiscountAmount > 0 ? $" (-{(mat.DiscountPercent > 0 ? $"{mat.DiscountPercent:0.##}%" : $"${mat.DiscountAmount:0.##}")})" : "") + (string.IsNullOrEmpty(mat.Notes) ? "" : $" — {mat.Notes}"), area = "Material", qty = (decimal)mat.Quantity, unit = mat.UnitPrice, total = mat.TotalPrice });
            }

            foreach (var lab in laborList)
            {
                var labTotal = lab.ActualHours > 0 ? lab.ActualCustomerTotal : lab.CustomerTotal;
                displaySubtotal += labTotal;
                // Labor renders as quantity 1 with the override price, or hours times rate, as the
                // unit, for example 3 actual hours at 60 giving 180.
                lines.Add(new {
                    description = lab.Description
                        + (lab.DiscountPercent > 0 || lab.DiscountAmount > 0 ? $" (-{(lab.DiscountPercent > 0 ? $"{lab.DiscountPercent:0.##}%" : $"${lab.DiscountAmount:0.##}")})" : "")
                      + (string.IsNullOrEmpty(lab.Notes) ? "" : $" — {lab.Notes}"),
                    area = "Labor", qty = 1m,
                    unit = lab.CustomerPriceOverride ?? ((lab.ActualHours > 0 ? lab.ActualHours : lab.EstimatedHours) * lab.CustomerRate),
                    total = labTotal
                });
            }

            foreach (var ch in chargeList)
            {
                displaySubtotal += ch.EffectivePrice;
                // The unit shows the list Price while the total shows EffectivePrice, and the
                // suffix comes from the charge's Description.
                lines.Add(new { description = ch.Name + (ch.DiscountPercent > 0 || ch.DiscountAmount > 0 ? $" (-{(ch.DiscountPercent > 0 ? $"{ch.DiscountPercent:0.##}%" : $"${ch.DiscountAmount:0.##}")})" : "") + (string.IsNullOrEmpty(ch.Description) ? "" : $" — {ch.Description}"), area = "Charge", qty = 1m, unit = ch.Price, total = ch.EffectivePrice });
            }

            // Signed tier adjustments: customer owes lower/higher total per the price tier table, so combined qty reaching a tier returns/deducts money for previously billed items.
            if (fullyInvoiced)
            {
                foreach (var tc in delta.TierCredits)
                {
                    // Each adjustment is subtracted from the running total and rendered with
                    // negated unit and total, so a tier credit lowers the amount owed.
                    displaySubtotal += -tc.Total;
                    lines.Add(new
                    {
                        description = $"Tier price adjustment — {tc.ItemName} {(tc.IsReversal ? "(reversal — returned items dropped the combined quantity below the price tier)" : "(combined quantity reached a lower price tier)")}",
                        area = "Discount",
                        qty = tc.Quantity,
                        unit = -tc.PerUnitCredit,
                        total = -tc.Total
                    });
                }
            }

            // Show the project-level discount line (only shown when a discount was applied).
            if (discFactor < 1m)
            {
                // The amount is the discount removed from the displayed lines, so 500 with a
                // factor of 0.9 renders as -50 after RoundMoney.
                lines.Add(new
                {
                    description = (job.DiscountPercent is > 0 ? $"Discount ({job.DiscountPercent:0.##}%)" : "Discount") + (string.IsNullOrEmpty(job.DiscountNote) ? "" : $" — {job.DiscountNote}"),
                    area = "Discount",
                    qty = 0m,
                    unit = 0m,
                    total = -RoundMoney(displaySubtotal * (1m - discFactor))
                });
            }

            // The total is the line subtotal plus tax; the down payment is reported only while it
            // is positive and not yet applied, and 0 otherwise.
            return Json(new
            {
                hasErrors = false,
                invoiceNumber = invoiceNumber,
                invoiceDate = DateTime.Today.ToString("yyyy-MM-dd"),
                dueDate = dueDate.ToString("yyyy-MM-dd"),
                paymentTerms = paymentTerms,
                subtotal = lineSubtotal,
                taxRate = taxRate,
                taxableSubtotal = taxable,
                taxAmount = taxAmount,
                total = lineSubtotal + taxAmount,
                paymentInstructions = orgSettings?.DefaultPaymentInstructions ?? "",
                isDeltaInvoice = fullyInvoiced,
                deltaSubtotal = previouslyInvoicedSubtotal,
                invoiceSequenceNumber = nextSeq,

                // Down payment deduction preview (shown only when pending).
                downPaymentDeductAmount = (job.DownPaymentAmount > 0 && job.DownPaymentAppliedUtc == null) ? job.DownPaymentAmount!.Value : 0m,

                // Customer store credit balance (from customer entity).
                storeCreditBalance = job.Customer?.StoreCreditBalance ?? 0m,

                customerName = job.Customer?.Name,
                customerIsTaxExempt = job.Customer?.IsTaxExempt ?? false,
                lines = lines
            });
        }
    }
}
