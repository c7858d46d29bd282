/*
 * Merges several unpaid invoices of one customer into a new draft invoice, and edits a recorded
 * invoice payment. The GET combine action lists the customer's open invoices that still have money
 * owing. The POST combine action takes a payment lock on the selection, checks it, and builds the
 * new invoice's lines from each source's own lines or from its job or sales order. It saves the
 * new invoice first so its Id can be written onto the sources and notes, then saves again and
 * commits the lock. Editing a payment moves the invoice's AmountPaid by the change in amount, then
 * refreshes the invoice status, the linked job and the linked sales order before saving.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.Extensions.Configuration;

namespace Flex.Controllers
{
    public partial class InvoicesController : Controller
    {
        /// <summary>
        /// Shows the combine form for one customer; lookups driven by the customer id are limited
        /// to the signed-in user's organization.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> CombineInvoices(int customerId, bool selectAll = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Addresses are loaded along with the customer; a customer from another organization
            // is treated like a missing one.
            var customer = await _context.Customers
                .Include(c => c.Addresses)
                .FirstOrDefaultAsync(c => c.Id == customerId && c.OrganizationId == user.OrganizationId);
            
            // The invoice query below keeps only Sent, PartiallyPaid or Overdue invoices whose
            // total (Subtotal plus the override tax, or taxable base times TaxRate/100) exceeds
            // AmountPaid plus StoreCreditApplied; e.g. Subtotal 100, no taxable subtotal, rate 8,
            // paid 50 gives 108 > 50, so it is listed.
            if (customer == null) return NotFound();

            // Get all open/partial invoices for the customer
            var allInvoices = await _context.Invoices
                .Include(i => i.Job)
                .Where(i => i.CustomerId == customerId
                    && i.OrganizationId == user.OrganizationId
                    && (i.Status == InvoiceStatus.Sent
                        || i.Status == InvoiceStatus.PartiallyPaid
                        || i.Status == InvoiceStatus.Overdue)
                    && i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100m) > i.AmountPaid + i.StoreCreditApplied)
                .OrderBy(i => i.InvoiceDate)
                .ToListAsync();

            // Construct ViewModel
            var model = new CombineInvoicesViewModel
            {
                CustomerId = customerId,
                CustomerName = customer.Name ?? customer.CompanyName,
                AvailableInvoices = allInvoices,
                // If selectAll is true (from the list page button), pre-select all invoices
                SelectedInvoiceIds = selectAll ? allInvoices.Select(i => i.Id).ToList() : new List<int>(),
                Terms = "Net 30", // Default
                Notes = $"Consolidated Invoice for {customer.Name ?? customer.CompanyName}"
            };

            // Nothing is pre-selected unless selectAll was passed, and Terms and Notes start with
            // default text the user can change.
            return View(model);
        }

        /// <summary>
        /// Builds the consolidated invoice from the posted selection; every rejection shows the
        /// form again through the local helper below.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInvoices")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CombineInvoices(Flex.ViewModels.CombineInvoicesViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Refills the customer name and open invoice list so the form can be shown again.
            async Task<IActionResult> RedisplayCombineAsync()
            {
                // The posted model does not keep the customer name or the invoice list, so both
                // are queried again before the view is returned.
                var customer = await _context.Customers
                    .FirstOrDefaultAsync(c => c.Id == model.CustomerId && c.OrganizationId == user.OrganizationId);
                // If the customer is not found in the user's organization, the name stays null
                // rather than failing.
                model.CustomerName = customer?.Name ?? customer?.CompanyName;
                // Uses the same open-balance filter as the GET action, so the redisplayed list
                // matches what was first offered.
                model.AvailableInvoices = await _context.Invoices
                    .Include(i => i.Job)
                    .Where(i => i.CustomerId == model.CustomerId
                        && i.OrganizationId == user.OrganizationId
                        && (i.Status == InvoiceStatus.Sent
                            || i.Status == InvoiceStatus.PartiallyPaid
                            || i.Status == InvoiceStatus.Overdue)
                        && i.Subtotal + (i.TaxAmountOverride ?? (i.TaxableSubtotal ?? i.Subtotal) * i.TaxRate / 100m) > i.AmountPaid + i.StoreCreditApplied)
                    .OrderBy(i => i.InvoiceDate)
                    .ToListAsync();
                // The model errors added by the caller are still in ModelState and are shown with
                // this view.
                return View(model);
            }

            // A null selection, or fewer than two invoices, is rejected before the source invoices are loaded.
            if (model.SelectedInvoiceIds == null || model.SelectedInvoiceIds.Count < 2)
            {
                // Two is the minimum because a single invoice has nothing to merge with.
                ModelState.AddModelError("", "Please select at least 2 invoices to consolidate.");
                return await RedisplayCombineAsync();
            }

            // The selected invoices are locked before they are read, so a second submit of the same
            // form waits here and then finds them consolidated.
            await using var combineLock = await _invoiceService.BeginPaymentLockAsync(user.OrganizationId, model.SelectedInvoiceIds, lockCustomer: false);

            // Get all source invoices with their items (LineItems) and job data for quantity extraction
            var sourceInvoices = await _context.Invoices
                .Include(i => i.LineItems)
                .Include(i => i.Job).ThenInclude(j => j.Items).ThenInclude(ji => ji.ItemTemplate)
                .Include(i => i.Job).ThenInclude(j => j.LaborItems).ThenInclude(li => li.LaborRate)
                .Include(i => i.Job).ThenInclude(j => j.CustomCharges)
                .Include(i => i.SalesOrder).ThenInclude(so => so.Items).ThenInclude(soi => soi.ItemTemplate)
                .Include(i => i.Customer)
                .Where(i => model.SelectedInvoiceIds.Contains(i.Id) && i.OrganizationId == user.OrganizationId && i.CustomerId == model.CustomerId)
                .ToListAsync();

            // A count mismatch catches ids that belong to another customer or organization, and
            // also duplicate ids in the selection, since Contains matches each invoice once;
            // returning here leaves the using scope, so the lock is disposed without CommitAsync.
            if (sourceInvoices.Count != model.SelectedInvoiceIds.Count)
            {
                ModelState.AddModelError("", "One or more selected invoices could not be found.");
                return await RedisplayCombineAsync();
            }

            // This is the check a repeated submit hits once the first one has committed.
            if (sourceInvoices.Any(i => i.Status == InvoiceStatus.Consolidated))
            {
                ModelState.AddModelError("", "One or more selected invoices have already been consolidated.");
                return await RedisplayCombineAsync();
            }

            // Keeps consolidation to one level, so a consolidated invoice never appears among
            // another's sources.
            if (sourceInvoices.Any(i => i.IsConsolidatedInvoice))
            {
                ModelState.AddModelError("", "Consolidated invoices cannot be combined into another consolidated invoice.");
                return await RedisplayCombineAsync();
            }

            // Verify total balance is > 0
            if (sourceInvoices.All(i => i.BalanceDue <= 0))
            {
                 // The selection is rejected only when every invoice has no balance; a single
                 // invoice with money owing lets the whole selection through.
                 ModelState.AddModelError("", "Selected invoices have no outstanding balance to consolidate.");
                 return await RedisplayCombineAsync();
            }


            // Generate new invoice number
            var lastConsolidatedInvoice = await _context.Invoices
                .Where(i => i.OrganizationId == user.OrganizationId && i.InvoiceNumber.StartsWith("INV-CONSOL-"))
                .OrderByDescending(i => i.Id)
                .FirstOrDefaultAsync();

            // The number is taken from the consolidated invoice with the highest Id in the
            // organization and incremented, e.g. INV-CONSOL-000041 becomes INV-CONSOL-000042.
            string invoiceNumber;
            if (lastConsolidatedInvoice != null && lastConsolidatedInvoice.InvoiceNumber.StartsWith("INV-CONSOL-"))
            {
                // Replace removes every occurrence of the prefix, leaving only the numeric suffix
                // to parse.
                var numPart = lastConsolidatedInvoice.InvoiceNumber.Replace("INV-CONSOL-", "");
                if (int.TryParse(numPart, out int num))
                {
                    // D6 pads to six digits; past 999999 the number simply grows longer.
                    invoiceNumber = $"INV-CONSOL-{(num + 1):D6}";
                }
                else
                {
                    // Fallback to timestamp if parsing fails (e.g. format unexpected)
                    invoiceNumber = $"INV-CONSOL-{DateTime.Now:yyyyMMddHHmmss}";
                }
            }
            else
            {
                // With no earlier consolidated invoice, a local-time timestamp is used; a 14-digit
                // timestamp suffix does not fit an int, so later numbers keep taking the timestamp
                // path.
                invoiceNumber = $"INV-CONSOL-{DateTime.Now:yyyyMMddHHmmss}";
            }

            // Calculate totals from source invoices (Using Subtotal basis to account for seeded AmountPaid)
            decimal totalSubtotal = 0;
            // Both totals are summed from the source invoices' stored values in the loop, not from
            // the copied line prices.
            decimal totalPaid = 0;

            // Create the consolidated invoice
            var combinedInvoice = new Invoice
            {
                InvoiceNumber = invoiceNumber,
                CustomerId = model.CustomerId,
                CustomerAddressId = model.CustomerAddressId,
                InvoiceDate = DateTime.UtcNow,
                DueDate = DateTime.UtcNow.AddDays(30),
                Status = InvoiceStatus.Draft,
                IsStandalone = true,
                IsConsolidatedInvoice = true,
                SourceInvoiceIds = System.Text.Json.JsonSerializer.Serialize(model.SelectedInvoiceIds),
                Terms = model.Terms,
                Notes = model.Notes,
                OrganizationId = user.OrganizationId,
                CreatedBy = user.Email,
                CreatedDate = DateTime.UtcNow
            };

            // Copy line items from source invoices with batch headers
            int sortOrder = 0;
            // Sources are copied oldest first, each starting with a zero-quantity, zero-price
            // header line; sortOrder runs on across all sources so the lines stay in one
            // continuous sequence.
            foreach (var sourceInvoice in sourceInvoices.OrderBy(i => i.InvoiceDate))
            {
                // ──── Add batch header item (separator from original invoice) ────
                combinedInvoice.LineItems.Add(new InvoiceLineItem
                {
                    Description = $"──── From Invoice {sourceInvoice.InvoiceNumber} ({sourceInvoice.InvoiceDate:MM/dd/yyyy}) ────",
                    ItemType = InvoiceLineItemType.BatchHeader,
                    Quantity = 0,
                    UnitPrice = 0,
                    SortOrder = sortOrder++
                });

                // Line source order: the invoice's own lines if it has any, otherwise its job,
                // otherwise its sales order.
                if (sourceInvoice.LineItems != null && sourceInvoice.LineItems.Any())
                {
                    // Each copied unit price is scaled by the invoice's JobDiscountFactor and
                    // rounded, e.g. 50.00 with a factor of 0.9 becomes 45.00.
                    var sourceFactor = sourceInvoice.JobDiscountFactor;
                    foreach (var item in sourceInvoice.LineItems.OrderBy(li => li.SortOrder))
                    {
                        combinedInvoice.LineItems.Add(new InvoiceLineItem
                        {
                            Description = item.Description,
                            ItemType = item.ItemType,
                            Quantity = item.Quantity,
                            UnitOfMeasure = item.UnitOfMeasure,
                            UnitPrice = RoundMoney(item.UnitPrice * sourceFactor),
                            OriginalUnitPrice = item.OriginalUnitPrice,
                            DiscountPercent = item.DiscountPercent,
                            DiscountAmount = item.DiscountAmount,
                            Notes = item.Notes,
                            ConfigurationSummary = item.ConfigurationSummary,
                            SortOrder = sortOrder++,
                            // Preserve FK linkages so transfers don't duplicate items
                            JobItemId = item.JobItemId,
                            JobItemSyncId = item.JobItemSyncId,
                            SalesOrderItemId = item.SalesOrderItemId,
                            SalesOrderItemSyncId = item.SalesOrderItemSyncId,
                            LaborItemSyncId = item.LaborItemSyncId,
                            CustomChargeSyncId = item.CustomChargeSyncId
                        });
                    }
                }
                else if (sourceInvoice.Job != null)
                {
                    // Job lines use the job's own discount factor, and configuration summaries are
                    // looked up by job item id.
                    var sourceFactor = sourceInvoice.Job.JobDiscountFactor;
                    var configSummaries = await GetJobConfigurationSummariesAsync(sourceInvoice.Job);

                    // Items
                    foreach (var jobItem in sourceInvoice.Job.Items ?? new List<JobItem>())
                    {
                        // Deleted job items are skipped, as are deleted labor items and charges
                        // below.
                        if (jobItem.IsDeleted) continue;
                        // Unit price is the discounted line total spread over the quantity, e.g.
                        // TotalPrice 300, quantity 4, factor 1 gives 75.00; a zero quantity gives
                        // 0 instead of dividing by zero.
                        var discountedUnitPrice = jobItem.Quantity > 0
                            ? RoundMoney(jobItem.TotalPrice * sourceFactor / (decimal)jobItem.Quantity)
                            : 0;

                        combinedInvoice.LineItems.Add(new InvoiceLineItem
                        {
                            Description = jobItem.ItemTemplate?.Name ?? "Item",
                            ItemType = InvoiceLineItemType.Material,
                            Quantity = (decimal)jobItem.Quantity,
                            UnitPrice = discountedUnitPrice,
                            DiscountPercent = jobItem.DiscountPercent,
                            DiscountAmount = jobItem.DiscountAmount,
                            Notes = jobItem.Notes,
                            ConfigurationSummary = configSummaries.GetValueOrDefault(jobItem.Id),
                            SortOrder = sortOrder++,
                            JobItemId = jobItem.Id,
                            JobItemSyncId = jobItem.SyncId
                        });
                    }

                    // Labor
                    foreach (var laborItem in sourceInvoice.Job.LaborItems ?? new List<LaborItem>())
                    {
                        if (laborItem.IsDeleted) continue;
                        // Actual hours and the actual customer total are used together when any
                        // actual hours exist; otherwise the estimate pair is used.
                        var hours = laborItem.ActualHours > 0 ? laborItem.ActualHours : laborItem.EstimatedHours;
                        var baseTotal = laborItem.ActualHours > 0 ? laborItem.ActualCustomerTotal : laborItem.CustomerTotal;
                        // e.g. no actual hours, 2 estimated hours, CustomerTotal 120, factor 1
                        // gives 120, which becomes 60.00 per hour below.
                        var discountedTotal = baseTotal * sourceFactor;

                        // With zero hours, the quantity is 0 and the unit price holds the whole
                        // discounted total.
                        combinedInvoice.LineItems.Add(new InvoiceLineItem
                        {
                            Description = laborItem.Description ?? "Labor",
                            ItemType = InvoiceLineItemType.Labor,
                            Quantity = hours,
                            UnitOfMeasure = "hrs",
                            UnitPrice = RoundMoney(hours > 0 ? discountedTotal / hours : discountedTotal),
                            DiscountPercent = laborItem.DiscountPercent,
                            DiscountAmount = laborItem.DiscountAmount,
                            Notes = laborItem.Notes,
                            SortOrder = sortOrder++
                        });
                    }

                    // Charges
                    foreach (var charge in sourceInvoice.Job.CustomCharges ?? new List<CustomCharge>())
                    {
                        // Each charge becomes one unit priced at its EffectivePrice times the job
                        // factor.
                        if (charge.IsDeleted) continue;
                        combinedInvoice.LineItems.Add(new InvoiceLineItem
                        {
                            Description = charge.Name ?? "Charge",
                            ItemType = InvoiceLineItemType.Other,
                            Quantity = 1,
                            UnitPrice = RoundMoney(charge.EffectivePrice * sourceFactor),
                            DiscountPercent = charge.DiscountPercent,
                            DiscountAmount = charge.DiscountAmount,
                            Notes = charge.Description,
                            SortOrder = sortOrder++
                        });
                    }
                }
                else if (sourceInvoice.SalesOrder != null)
                {
                    // Sales order items keep their own unit price with no discount factor, and
                    // keep their item ids for linkage.
                    foreach (var soItem in sourceInvoice.SalesOrder.Items ?? new List<SalesOrderItem>())
                    {
                        if (soItem.IsDeleted) continue;
                        combinedInvoice.LineItems.Add(new InvoiceLineItem
                        {
                            Description = soItem.ItemTemplate?.Name ?? "Item",
                            ItemType = InvoiceLineItemType.Material,
                            Quantity = soItem.QuantityOrdered,
                            UnitPrice = soItem.UnitPrice,
                            SortOrder = sortOrder++,
                            SalesOrderItemId = soItem.Id,
                            SalesOrderItemSyncId = soItem.SyncId
                        });
                    }
                }
                else
                {
                    // Reached when the invoice has no line items and neither a job nor a sales
                    // order.
                    foreach (var item in sourceInvoice.LineItems ?? new List<InvoiceLineItem>())
                    {
                        combinedInvoice.LineItems.Add(new InvoiceLineItem
                        {
                            Description = item.Description,
                            ItemType = item.ItemType,
                            Quantity = item.Quantity,
                            UnitOfMeasure = item.UnitOfMeasure,
                            UnitPrice = item.UnitPrice,
                            OriginalUnitPrice = item.OriginalUnitPrice,
                            DiscountPercent = item.DiscountPercent,
                            DiscountAmount = item.DiscountAmount,
                            Notes = item.Notes,
                            ConfigurationSummary = item.ConfigurationSummary,
                            SortOrder = sortOrder++
                        });
                    }
                }

                // Totals come from the stored invoice fields whichever branch built the lines.
                totalSubtotal += sourceInvoice.Subtotal;
                totalPaid += sourceInvoice.AmountPaid;
            }

            // TaxRate is 0 so the invoice's tax comes only from TaxAmountOverride, the rounded sum
            // of the sources' tax amounts.
            combinedInvoice.Subtotal = RoundMoney(totalSubtotal);
            combinedInvoice.TaxRate = 0;
            // Carrying the earlier payments over keeps the new invoice's balance equal to what was
            // still owed on the sources.
            combinedInvoice.AmountPaid = totalPaid;
            
            // Persist total tax from originals to preserve rate-based tax items and final totals
            combinedInvoice.TaxAmountOverride = RoundMoney(sourceInvoices.Sum(i => i.TaxAmount));

            // The first save assigns the new invoice's Id, which the source updates and both notes
            // need.
            _context.Invoices.Add(combinedInvoice);
            await _context.SaveChangesAsync();

            // Mark source invoices as consolidated
            foreach (var sourceInvoice in sourceInvoices)
            {
                // Consolidated status drops the source from the open-invoice lists and makes a
                // later combine with it fail the status check.
                sourceInvoice.Status = InvoiceStatus.Consolidated;
                sourceInvoice.ConsolidatedIntoInvoiceId = combinedInvoice.Id;
                sourceInvoice.ModifiedBy = user.Email;
                sourceInvoice.ModifiedDate = DateTime.UtcNow;
                sourceInvoice.IsPendingSync = true;

                // Add note to source invoice
                var sourceNote = new InvoiceNote
                {
                    InvoiceId = sourceInvoice.Id,
                    NoteText = $"Consolidated into invoice {combinedInvoice.InvoiceNumber} on {DateTime.UtcNow:MM/dd/yyyy}",
                    CreatedBy = user.Email,
                    CreatedDate = DateTime.UtcNow,
                    IsInternal = true
                };
                // Each source gets an internal note naming the invoice it was merged into.
                _context.InvoiceNotes.Add(sourceNote);
            }

            // Add note to new invoice
            var sourceInvoiceNumbers = string.Join(", ", sourceInvoices.Select(i => i.InvoiceNumber));
            // The payments total is formatted with the current culture's currency format.
            var combinedNote = new InvoiceNote
            {
                InvoiceId = combinedInvoice.Id,
                NoteText = $"Consolidated from invoices: {sourceInvoiceNumbers}. Previous payments total: {totalPaid:C}",
                CreatedBy = user.Email,
                CreatedDate = DateTime.UtcNow,
                IsInternal = true
            };
            _context.InvoiceNotes.Add(combinedNote);

            // The second save writes the source status changes and all notes.
            await _context.SaveChangesAsync();
            // The lock may be null, and it is committed only after both saves have succeeded.
            if (combineLock != null)
                await combineLock.CommitAsync();

            // The success message goes through TempData because the response is a redirect to the
            // new invoice's details.
            TempData["Success"] = $"Successfully combined {sourceInvoices.Count} invoices into {combinedInvoice.InvoiceNumber}";
            return RedirectToAction(nameof(Details), new { id = combinedInvoice.Id });
        }


        /// <summary>
        /// Shows the edit form for one payment; the organization check runs through the payment's
        /// invoice.
        /// </summary>
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> EditPayment(int? id)
        {
            // A missing id gives NotFound, and an unknown user gives Challenge here rather than
            // Unauthorized.
            if (id == null) return NotFound();

            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            var payment = await _context.InvoicePayments
                .Include(p => p.Invoice)
                .FirstOrDefaultAsync(p => p.Id == id && p.Invoice.OrganizationId == user.OrganizationId);

            // A payment on another organization's invoice is reported as not found.
            if (payment == null) return NotFound();

            // Copies the stored payment into the form, with the invoice number shown only for
            // display.
            var model = new EditPaymentViewModel
            {
                PaymentId = payment.Id,
                InvoiceId = payment.InvoiceId,
                InvoiceNumber = payment.Invoice.InvoiceNumber,
                Amount = payment.Amount,
                PaymentDate = payment.PaymentDate,
                PaymentMethod = payment.PaymentMethod,
                ReferenceNumber = payment.ReferenceNumber,
                Notes = payment.Notes
            };

            return View(model);
        }

        /// <summary>
        /// Applies the edited payment and keeps the invoice, job and sales order payment figures in
        /// step with it.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageInvoices")]
        public async Task<IActionResult> EditPayment(EditPaymentViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The payment is reloaded from the database so the posted PaymentId is checked against
            // the user's organization before anything changes.
            var payment = await _context.InvoicePayments
                .Include(p => p.Invoice)
                .FirstOrDefaultAsync(p => p.Id == model.PaymentId && p.Invoice.OrganizationId == user.OrganizationId);

            if (payment == null) return NotFound();

            // An invalid form is shown again with the invoice number filled in from the stored
            // invoice.
            if (!ModelState.IsValid)
            {
                model.InvoiceNumber = payment.Invoice.InvoiceNumber;
                return View(model);
            }

            // The difference is taken before the payment is overwritten, e.g. 100 changed to 80
            // gives -20.
            var amountDiff = model.Amount - payment.Amount;
            // A payment whose reference is exactly "Down payment" keeps that reference even if the
            // form sends another.
            var isDownPayment = payment.ReferenceNumber == "Down payment";

            // Update Payment
            payment.Amount = model.Amount;
            payment.PaymentDate = model.PaymentDate;
            payment.PaymentMethod = model.PaymentMethod;
            payment.ReferenceNumber = isDownPayment ? "Down payment" : model.ReferenceNumber;
            payment.Notes = model.Notes;
            payment.ModifiedBy = user.Email;
            payment.ModifiedDate = DateTime.UtcNow;
            payment.IsPendingSync = true;

            // Update Invoice
            if (amountDiff != 0)
            {
                // The invoice's AmountPaid moves by the difference only, so other payments on the
                // invoice stay counted.
                payment.Invoice.AmountPaid += amountDiff;
                payment.Invoice.ModifiedBy = user.Email;
                payment.Invoice.ModifiedDate = DateTime.UtcNow;
                payment.Invoice.IsPendingSync = true;

                // Draft invoices keep their status; otherwise a balance of zero or less means
                // Paid, any payment or store credit means PartiallyPaid, and none means Sent.
                if (payment.Invoice.Status != InvoiceStatus.Draft)
                {
                    if (payment.Invoice.BalanceDue <= 0)
                        payment.Invoice.Status = InvoiceStatus.Paid;
                    else if (payment.Invoice.AmountPaid > 0 || payment.Invoice.StoreCreditApplied > 0)
                        payment.Invoice.Status = InvoiceStatus.PartiallyPaid;
                    else
                        payment.Invoice.Status = InvoiceStatus.Sent;
                }
            }

            // Sync Job Payment Status if linked
            if (payment.Invoice.JobId.HasValue)
            {
                // The job is refreshed even when the amount did not change, since date or method
                // may have been edited.
                var job = await _context.Jobs.FindAsync(payment.Invoice.JobId.Value);
                if (job != null)
                {
                    await UpdateJobPaymentStatusAsync(job, user.Email);
                }
            }

            // Sync SalesOrder AmountPaid and PaymentStatus if linked
            if (payment.Invoice.SalesOrderId.HasValue)
            {
                // Loading the order's invoices returns the already tracked edited invoice, so its
                // new AmountPaid is included in the sums.
                var salesOrder = await _context.SalesOrders
                    .Include(so => so.Invoices)
                    .FirstOrDefaultAsync(so => so.Id == payment.Invoice.SalesOrderId.Value);

                if (salesOrder != null)
                {
                    var totalPaid = salesOrder.Invoices.Sum(i => i.AmountPaid);
                    var totalStoreCreditApplied = salesOrder.Invoices.Sum(i => i.StoreCreditApplied);
                    var totalApplied = totalPaid + totalStoreCreditApplied;
                    salesOrder.AmountPaid = totalPaid;
                    salesOrder.StoreCreditApplied = totalStoreCreditApplied;
                    // e.g. TotalAmount 500 with 300 paid and 200 store credit gives 500, which is
                    // Paid; anything above zero but below the total is Partial.
                    if (totalApplied >= salesOrder.TotalAmount)
                        salesOrder.PaymentStatus = "Paid";
                    else if (totalApplied > 0)
                        salesOrder.PaymentStatus = "Partial";
                    else
                        salesOrder.PaymentStatus = "Pending";
                    salesOrder.IsPendingSync = true;
                }
            }

            try
            {
                // The sales order status is recalculated only after the save, so it works from the
                // stored figures.
                await _context.SaveChangesAsync();
                if (payment.Invoice.SalesOrderId.HasValue)
                    await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(payment.Invoice.SalesOrderId.Value);
                TempData["Success"] = "Payment updated successfully.";
                return RedirectToAction(nameof(Details), new { id = payment.InvoiceId });
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency conflict saves nothing and sends the user back to the invoice with
                // an error message.
                TempData["Error"] = "The payment was modified by another user. Please try again.";
                return RedirectToAction(nameof(Details), new { id = payment.InvoiceId });
            }
        }
    }
}
