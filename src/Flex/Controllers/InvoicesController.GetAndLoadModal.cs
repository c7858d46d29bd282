/*
 * Serves two read-only invoice endpoints, both limited to the signed-in user's organization
 * through the controller's _userManager and _context. Get loads one invoice with its lines,
 * payments, job and sales order and returns it as JSON. Its line items are the stored invoice
 * lines when any exist. For a draft with no stored lines, they are built from the live job
 * instead. In both cases a negative discount row is added when a discount factor is below 1.
 * LoadModal filters the organization's invoices, fetches job and sales order numbers in batches,
 * and renders a list partial from a standalone view-data dictionary.
 */
using System.Text.Json;
using Flex.Extensions;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewInvoices")]
    public partial class InvoicesController : Controller
    {
        /// <summary>
        /// Returns 401 when no user resolves, and 404 when the id is absent or belongs to another
        /// organization.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Get(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Putting the organization test in the same query as the id means another
            // organization's invoice is treated exactly like a missing one.
            var invoice = await _context.Invoices
                .Include(i => i.LineItems)
                .Include(i => i.Payments)
                .Include(i => i.Job).ThenInclude(j => j.Customer)
                .Include(i => i.Job).ThenInclude(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .Include(i => i.Job).ThenInclude(j => j.LaborItems)
                .Include(i => i.Job).ThenInclude(j => j.CustomCharges)
                .Include(i => i.SalesOrder).ThenInclude(so => so.Customer)
                .Include(i => i.Customer)
                .Include(i => i.CustomerAddress)
                .FirstOrDefaultAsync(i => i.Id == id && i.OrganizationId == user.OrganizationId);
            if (invoice == null) return NotFound();

            // A standalone invoice uses its own customer; otherwise the job's customer is used,
            // then the sales order's. The result can be null, which the JSON below absorbs with ?.
            // and ?? 0.
            var customer = invoice.IsStandalone ? invoice.Customer : (invoice.Job?.Customer ?? invoice.SalesOrder?.Customer);
            var isDraft = invoice.Status == InvoiceStatus.Draft;
            // A null collection and an empty collection both count as having no lines.
            var hasLines = invoice.LineItems?.Any() == true;
            var lineDtos = new List<object>();
            // Sent to the client as editFromDraft, so it can tell derived job lines from stored
            // invoice lines.
            var derived = false;
            if (hasLines)
            {
                // Edit panel: the stored invoice lines, verbatim.
                foreach (var li in invoice.LineItems.OrderBy(li => li.SortOrder))
                {
                    // A percent discount wins over an amount discount. For example, 12.5 percent
                    // yields " (12.5% off)", and an amount of 5 is currency-formatted under the
                    // current culture.
                    var disc = li.DiscountPercent > 0 ? $" ({li.DiscountPercent:0.##}% off)"
                             : li.DiscountAmount > 0  ? $" ({li.DiscountAmount:C} off)" : "";
                    lineDtos.Add(new
                    {
                        description = li.Description + disc
                                    + (string.IsNullOrEmpty(li.ConfigurationSummary) ? "" : " — " + li.ConfigurationSummary)
                                    + (string.IsNullOrEmpty(li.Notes) ? "" : " — " + li.Notes),
                        type = li.ItemType.ToString(),
                        quantity = li.Quantity,
                        unitPrice = li.UnitPrice,
                        total = li.Total
                    });
                }
                // Job-level discount is retained on the invoice (not baked into the lines).
                if (invoice.JobDiscountFactor < 1m)
                {
                    // The discount is taken from the sum of the stored line totals. For example, a
                    // line total of 200 with a factor of 0.9 gives -RoundMoney(20) = -20. Quantity
                    // and unit price are zero, so only the total carries the amount.
                    var lineTotal = invoice.LineItems.Sum(li => li.Total);
                    lineDtos.Add(new
                    {
                        description = (invoice.JobDiscountPercent is > 0 ? $"Discount ({invoice.JobDiscountPercent:0.##}%)" : "Discount")
                                    + (string.IsNullOrEmpty(invoice.JobDiscountNote) ? "" : " — " + invoice.JobDiscountNote),
                        type = "Discount",
                        quantity = 0m,
                        unitPrice = 0m,
                        total = -RoundMoney(lineTotal * (1m - invoice.JobDiscountFactor))
                    });
                }
            }
            else if (isDraft && invoice.Job != null)
            {
                // Edit panel for an existing DRAFT that has no stored lines yet: derive the editable
                // itemized list from the live job.
                derived = true;
                // The factor comes from the job rather than the invoice, because these lines
                // mirror the job.
                var jobDiscountFactor = invoice.Job.JobDiscountFactor;
                var jobLineDtos = new List<object>();
                decimal jobSubtotal = 0;

                // Summaries are keyed by job item id. An item without an entry gets null and
                // therefore no configuration suffix.
                var configSummaries = await GetJobConfigurationSummariesAsync(invoice.Job);

                // Deleted items are skipped, and a null collection is treated as empty. The same
                // pattern applies to labor and custom charges below.
                foreach (var item in (invoice.Job.Items?.Where(i => !i.IsDeleted) ?? Enumerable.Empty<JobItem>()))
                {
                    // jobSubtotal collects every line total added to the list, which is the base
                    // for the discount row at the end.
                    jobSubtotal += item.TotalPrice;
                    var cfg = configSummaries.GetValueOrDefault(item.Id);
                    jobLineDtos.Add(new
                    {
                        description = (item.ItemTemplate?.Name ?? "Item")
                                    + FormatLineDiscountSuffix(item.DiscountPercent, item.DiscountAmount)
                                    + (string.IsNullOrEmpty(cfg) ? "" : " — " + cfg)
                                    + (string.IsNullOrEmpty(item.Notes) ? "" : " — " + item.Notes),
                        type = "Material",
                        quantity = (decimal)item.Quantity,
                        unitPrice = item.UnitPrice,
                        total = item.TotalPrice
                    });
                }
                foreach (var l in (invoice.Job.LaborItems?.Where(l => !l.IsDeleted) ?? Enumerable.Empty<LaborItem>()))
                {
                    // Once actual hours are recorded, the actual customer total replaces the
                    // estimate.
                    var lineTotal = l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal;
                    jobSubtotal += lineTotal;
                    // Quantity is fixed at 1, so the unit price stands for the whole line. Without
                    // an override, 3 actual hours at a rate of 50 show as 150. When actual hours
                    // are zero, estimated hours are used.
                    jobLineDtos.Add(new
                    {
                        description = l.Description
                                    + FormatLineDiscountSuffix(l.DiscountPercent, l.DiscountAmount)
                                    + (string.IsNullOrEmpty(l.Notes) ? "" : " — " + l.Notes),
                        type = "Labor",
                        quantity = 1m,
                        unitPrice = l.CustomerPriceOverride ?? (l.ActualHours > 0 ? l.ActualHours : l.EstimatedHours) * l.CustomerRate,
                        total = lineTotal
                    });
                }
                foreach (var cch in (invoice.Job.CustomCharges?.Where(c => !c.IsDeleted) ?? Enumerable.Empty<CustomCharge>()))
                {
                    // The total uses EffectivePrice, while the unit price shows the undiscounted
                    // Price.
                    jobSubtotal += cch.EffectivePrice;
                    jobLineDtos.Add(new
                    {
                        description = cch.Name
                                    + FormatLineDiscountSuffix(cch.DiscountPercent, cch.DiscountAmount)
                                    + (string.IsNullOrEmpty(cch.Description) ? "" : " — " + cch.Description),
                        type = "Charge",
                        quantity = 1m,
                        unitPrice = cch.Price,
                        total = cch.EffectivePrice
                    });
                }
                // Same rule as the stored-lines branch, applied to the job subtotal. For example,
                // 500 at a factor of 0.8 yields a row of -100.
                if (jobDiscountFactor < 1m)
                {
                    jobLineDtos.Add(new
                    {
                        description = (invoice.Job.DiscountPercent is > 0 ? $"Discount ({invoice.Job.DiscountPercent:0.##}%)" : "Discount")
                                    + (string.IsNullOrEmpty(invoice.Job.DiscountNote) ? "" : " — " + invoice.Job.DiscountNote),
                        type = "Discount",
                        quantity = 0m,
                        unitPrice = 0m,
                        total = -RoundMoney(jobSubtotal * (1m - jobDiscountFactor))
                    });
                }

                // When neither branch runs (a non-draft without lines, or a draft without a job),
                // lineItems stays an empty list.
                lineDtos = jobLineDtos;
            }

            // The money fields are the invoice's stored values, whichever branch built lineItems.
            // payments is newest first, and is null when Payments is null.
            return Json(new
            {
                id = invoice.Id,
                invoiceNumber = invoice.InvoiceNumber,
                invoiceSequenceNumber = invoice.InvoiceSequenceNumber,
                statusRaw = invoice.Status.ToString(),
                status = invoice.Status.GetDisplayName(),
                isDraft,
                isVoid = invoice.Status == InvoiceStatus.Cancelled,
                editFromDraft = derived,
                invoiceDate = invoice.InvoiceDate.ToString("MM/dd/yyyy"),
                dueDate = invoice.DueDate.ToString("MM/dd/yyyy"),
                sentDate = invoice.SentDate?.ToString("MM/dd/yyyy"),
                paidDate = invoice.PaidDate?.ToString("MM/dd/yyyy"),
                subtotal = invoice.Subtotal,
                taxRate = invoice.TaxRate,
                taxAmount = invoice.TaxAmount,
                total = invoice.Total,
                amountPaid = invoice.AmountPaid,
                storeCreditApplied = invoice.StoreCreditApplied,
                balanceDue = invoice.BalanceDue,
                terms = invoice.Terms,
                notes = invoice.Notes,
                paymentInstructions = invoice.PaymentInstructions,
                description = invoice.Description,
                customerName = customer?.Name,
                customerEmail = customer?.Email,
                customerStoreCreditBalance = customer?.StoreCreditBalance ?? 0,
                jobId = invoice.JobId,
                jobNumber = invoice.Job?.JobNumber,
                salesOrderId = invoice.SalesOrderId,
                salesOrderNumber = invoice.SalesOrder?.OrderNumber,
                lineItems = lineDtos,
                payments = invoice.Payments?.OrderByDescending(p => p.PaymentDate).Select(p => new
                {
                    date = p.PaymentDate.ToString("MM/dd/yyyy"),
                    amount = p.Amount,
                    method = p.PaymentMethod,
                    referenceNumber = p.ReferenceNumber
                })
            });
        }

        /// <summary>
        /// Every filter is optional, and the filters that are supplied combine with AND.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> LoadModal(
            int? customerId,
            string statusFilter = null,
            DateTime? dateFrom = null,
            DateTime? dateTo = null)
        {
            var user = await _userManager.GetUserAsync(User);

            // The customer includes on the job and the sales order load the related customer for
            // each invoice type.
            IQueryable<Invoice> invQuery = _context.Invoices
                .Include(i => i.Customer)
                .Include(i => i.Job)
                    .ThenInclude(j => j.Customer)
                .Include(i => i.SalesOrder)
                    .ThenInclude(so => so.Customer)
                .Where(i => i.OrganizationId == user.OrganizationId);

            if (customerId.HasValue)
            {
                // A customer matches through whichever path applies: the direct customer for
                // standalone invoices, or the customer of the linked job or sales order.
                invQuery = invQuery.Where(i =>
                    (i.IsStandalone && i.CustomerId == customerId.Value) ||
                    (i.Job != null && i.Job.CustomerId == customerId.Value) ||
                    (i.SalesOrder != null && i.SalesOrder.CustomerId == customerId.Value));
            }
            // statusFilter must exactly name an InvoiceStatus member, because Enum.Parse is
            // case-sensitive here.
            if (statusFilter is not null)
                invQuery = invQuery.Where(i => i.Status == Enum.Parse<InvoiceStatus>(statusFilter));
            if (dateFrom.HasValue)
                invQuery = invQuery.Where(i => i.InvoiceDate >= dateFrom.Value);
            // The upper bound is the next midnight, so every invoice dated on dateTo is included.
            // A dateTo at midnight covers that whole day.
            if (dateTo.HasValue)
                invQuery = invQuery.Where(i => i.InvoiceDate < dateTo.Value.AddDays(1));

            // Newest invoices come first.
            var invoices = await invQuery.OrderByDescending(i => i.InvoiceDate).ToListAsync();

            // Distinct ids mean each job is fetched once. The query below runs only when there is
            // at least one id, which saves a database round trip.
            var jobIdsToFetch = invoices.Where(i => i.JobId.HasValue).Select(i => i.JobId!.Value).Distinct().ToList();

            var jobLookup = new Dictionary<int, string>();
            if (jobIdsToFetch.Any())
            {
                // Only the id and job number are projected, giving an id-to-number map for the
                // view.
                jobLookup = await _context.Jobs
                    .Where(j => jobIdsToFetch.Contains(j.Id))
                    .Select(j => new { j.Id, j.JobNumber })
                    .ToDictionaryAsync(j => j.Id, j => j.JobNumber);
            }

            // Same batching as the job lookup, applied to sales order numbers.
            var salesOrderIdsToFetch = invoices.Where(i => i.SalesOrderId.HasValue).Select(i => i.SalesOrderId!.Value).Distinct().ToList();
            var salesOrderLookup = new Dictionary<int, string>();
            if (salesOrderIdsToFetch.Any())
            {
                salesOrderLookup = await _context.SalesOrders
                    .Where(so => salesOrderIdsToFetch.Contains(so.Id))
                    .Select(so => new { so.Id, so.OrderNumber })
                    .ToDictionaryAsync(so => so.Id, so => so.OrderNumber);
            }

            // Lists only non-deleted customers in the organization, sorted by name and limited to
            // id and name.
            var customersForViewData = await _context.Customers
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsDeleted)
                .OrderBy(c => c.Name)
                .Select(c => new { c.Id, c.Name })
                .ToListAsync();

            // This dictionary is passed as the partial view's model, so the view reads these
            // entries through Model rather than the controller's ViewData.
            var viewData = new ViewDataDictionary(
                    new EmptyModelMetadataProvider(),
                    new ModelStateDictionary());

            viewData["Invoices"] = invoices;
            viewData["JobLookup"] = jobLookup;
            viewData["SalesOrderLookup"] = salesOrderLookup;
            viewData["InvCustomers"] = customersForViewData;

            // The view is located by absolute path, so it resolves the same way whichever action
            // renders it.
            return PartialView("~/Views/Invoices/_InvoicesListModal.cshtml", viewData);
        }


    }
}
