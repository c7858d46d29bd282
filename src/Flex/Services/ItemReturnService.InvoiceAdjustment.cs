/*
 * Reduces invoice line quantities after items are returned from a job or sales order, then
 * recomputes the affected invoices and works out how much overpayment becomes refundable. Each
 * changed invoice falls into one of two groups: overpaid invoices add to the refund, and invoices
 * that were fully covered but now fall short are reopened. Refund money is then moved onto the
 * short invoices and taken back from the overpaid ones. After that, the parent's PaymentStatus and
 * any consolidated invoices built from these invoices are refreshed. Entities are only marked
 * Modified here, and nothing is saved, so the caller's save persists the changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using Flex.Data;
using Flex.Models;
using System.Text.Json;

namespace Flex.Services
{
    public partial class ItemReturnService : IItemReturnService
    {
        /// <summary>
        /// itemDeductions maps a source item id (a JobItemId for "Job", otherwise a
        /// SalesOrderItemId) to the quantity returned. Any entityType other than "Job" is queried
        /// as a sales order. The tuple holds the refund left after shortfalls are covered, a
        /// customer id if one was found, and the sum of AmountPaid read before any change.
        /// </summary>
        public async Task<(decimal OverpaymentRefund, int? CustomerId, decimal PreviousTotal)> AdjustInvoicesAfterItemRemovalAsync(
            string entityType, int entityId, Dictionary<int, int> itemDeductions, List<int>? forceRecomputeInvoiceIds = null)
        {
            // Step 1: Fetch all non-cancelled, non-voided invoices for this entity (including consolidated)
            var invoices = entityType == "Job"
                ? await _context.Invoices
                    .Include(i => i.LineItems)
                    .Include(i => i.Job)
                    .Where(i => i.JobId == entityId && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Cancelled)
                    .ToListAsync()
                : await _context.Invoices
                    .Include(i => i.LineItems)
                    .Include(i => i.SalesOrder)
                    .Where(i => i.SalesOrderId == entityId && i.Status != InvoiceStatus.Cancelled && i.Status != InvoiceStatus.Cancelled)
                    .ToListAsync();

            // Ids listed in forceRecomputeInvoiceIds are recomputed even when no line item matches
            // a deduction.
            bool hasForceRecompute = forceRecomputeInvoiceIds != null && forceRecomputeInvoiceIds.Any();
            // Nothing to adjust: there are no invoices, or there are no deductions and no forced
            // recompute.
            if (!invoices.Any() || (!itemDeductions.Any() && !hasForceRecompute))
                return (0m, null, 0m);

            decimal totalRefund = 0;
            int? customerId = null;
            // Captured before any AmountPaid is shifted in the cover-up loop below.
            decimal previousTotal = invoices.Sum(i => i.AmountPaid);

            // Step 2: For each invoice, subtract removed quantities from matching line items
            var underpaid = new List<(Invoice Invoice, decimal Excess)>();
            var overpaid = new List<Invoice>();

            foreach (var invoice in invoices)
            {
                // Starts true for forced invoices so the recompute block runs without any matching
                // line.
                bool invoiceModified = hasForceRecompute && forceRecomputeInvoiceIds!.Contains(invoice.Id);
                var originalTotal = invoice.Total;

                foreach (var kvp in itemDeductions)
                {
                    int sourceItemId = kvp.Key;
                    int quantityReturned = kvp.Value;

                    InvoiceLineItem? matchedLineItem;
                    if (entityType == "Job")
                    {
                        matchedLineItem = invoice.LineItems.FirstOrDefault(li => li.JobItemId == sourceItemId);
                    }
                    else
                    {
                        // Only the first line item linked to the source item on each invoice is
                        // reduced. The same deduction is applied to every invoice that holds that
                        // item.
                        matchedLineItem = invoice.LineItems.FirstOrDefault(li => li.SalesOrderItemId == sourceItemId);
                    }

                    if (matchedLineItem != null)
                    {
                        // Clamps at zero. A line of 3 with 5 returned becomes 0, and a line of 5
                        // with 2 returned becomes 3.
                        if (matchedLineItem.Quantity <= quantityReturned)
                        {
                            matchedLineItem.Quantity = 0;
                            _context.Entry(matchedLineItem).State = EntityState.Modified;
                        }
                        else
                        {
                            matchedLineItem.Quantity -= quantityReturned;
                            _context.Entry(matchedLineItem).State = EntityState.Modified;
                        }

                        invoiceModified = true;
                    }
                }

                if (invoiceModified)
                {
                    // Zero-quantity lines stay on the invoice but are left out of every sum below.
                    var activeLineItems = invoice.LineItems
                        .Where(li => li.Quantity > 0).ToList();

                    var newSubtotal = PriceTierFormula.RoundToCent(activeLineItems.Sum(li => li.Quantity * li.UnitPrice));

                    // The discount is rounded on its own and subtracted. For a 200 subtotal and
                    // JobDiscountFactor 0.9, the discount is 200 × 0.1 = 20, giving 180.
                    invoice.Subtotal = Math.Max(0, newSubtotal - PriceTierFormula.RoundToCent(newSubtotal * (1 - invoice.JobDiscountFactor)));
                    if (invoice.TaxableSubtotal != null)
                    {
                        var taxJob = invoice.Job; // null for SalesOrder invoices
                        // Job invoices tax each line type according to the job's TaxMaterials,
                        // TaxLabor and TaxCustomCharges flags. Sales order invoices tax only
                        // Material lines.
                        var taxableInline = activeLineItems.Where(li =>
                            taxJob != null
                                ? (li.ItemType == InvoiceLineItemType.Material && taxJob.TaxMaterials
                                    || li.ItemType == InvoiceLineItemType.Labor && taxJob.TaxLabor
                                    || li.ItemType == InvoiceLineItemType.Other && taxJob.TaxCustomCharges)
                                : li.ItemType == InvoiceLineItemType.Material // fallback for SalesOrders
                        ).Sum(li => li.Quantity * li.UnitPrice);
                        // The taxable base is scaled by the same discount factor that was applied
                        // to the subtotal.
                        invoice.TaxableSubtotal = PriceTierFormula.RoundToCent(Math.Max(0m, taxableInline) * invoice.JobDiscountFactor);
                    }
                    
                    invoice.ModifiedDate = DateTime.UtcNow;
                    invoice.IsPendingSync = true;
                    _context.Entry(invoice).State = EntityState.Modified;

                    // Counts both cash and store credit against Total as it reads after the
                    // subtotal change.
                    decimal excessOverpayment = invoice.AmountPaid + invoice.StoreCreditApplied - invoice.Total;
                    // Requires some cash paid, so an invoice covered only by store credit never
                    // produces a refund.
                    if (excessOverpayment > 0 && invoice.AmountPaid > 0)
                    {
                        // Genuine overpayment: the excess becomes refundable
                        totalRefund += excessOverpayment;
                        overpaid.Add(invoice);
                    }
                    else if (excessOverpayment < -0.005m
                        && invoice.AmountPaid + invoice.StoreCreditApplied >= originalTotal - 0.005m)
                    {
                        // The invoice was fully covered before, but its new total exceeds what was paid:
                        // record the shortfall and reopen the invoice.
                        underpaid.Add((invoice, -excessOverpayment));
                        if (invoice.Status == InvoiceStatus.Paid)
                        {
                            invoice.Status = InvoiceStatus.PartiallyPaid;
                            invoice.PaidDate = null;
                        }
                    }

                    // Taken from the first modified invoice that yields a customer: the parent
                    // record first, then the invoice's own CustomerId.
                    if (customerId == null)
                    {
                        if (entityType == "Job" && invoice.Job != null)
                        {
                            customerId = invoice.Job.CustomerId;
                        }
                        else if (entityType == "SalesOrder" && invoice.SalesOrder != null)
                        {
                            customerId = invoice.SalesOrder.CustomerId;
                        }
                        else if (invoice.CustomerId.HasValue)
                        {
                            customerId = invoice.CustomerId;
                        }
                    }

                    // Re-marks invoices that are still fully covered and have some cash paid.
                    if (invoice.AmountPaid + invoice.StoreCreditApplied >= invoice.Total && invoice.AmountPaid > 0)
                    {
                        invoice.Status = InvoiceStatus.Paid;
                    }

                    _logger.LogInformation(
                        "Adjusted invoice {InvoiceId} ({InvoiceNumber}): new Subtotal={Subtotal}, Total={Total}, Status={Status}",
                        invoice.Id, invoice.InvoiceNumber, invoice.Subtotal, invoice.Total, invoice.Status);
                }
            }

            // Step 2d: Cover underpaid invoices from the refund, taking the moved amount
            // back from the overpaid invoices, latest in the chain first.
            foreach (var (underpaidInv, excess) in underpaid)
            {
                // Underpaid invoices are covered in the order they were found, until the refund
                // runs out.
                if (totalRefund <= 0) break;
                // With a shortfall of 30 and a refund of 50, 30 moves onto this invoice and the
                // refund drops to 20.
                decimal profit = Math.Min(excess, totalRefund);
                underpaidInv.AmountPaid += profit;
                totalRefund -= profit;
                decimal required = profit;

                // Overpaid invoices are drained from the highest InvoiceSequenceNumber down. A
                // missing sequence number sorts as 1.
                var gainerChain = overpaid.OrderByDescending(s => s.InvoiceSequenceNumber ?? 1);
                foreach (var gainer in gainerChain)
                {
                    if (required <= 0) break;
                    decimal gainerExcess = gainer.AmountPaid + gainer.StoreCreditApplied - gainer.Total;
                    if (gainerExcess <= 0) continue;
                    // Takes the smallest of the amount still needed, the gainer's excess and its
                    // cash paid, so AmountPaid never goes below zero.
                    decimal extraction = Math.Min(Math.Min(required, gainerExcess), gainer.AmountPaid);
                    gainer.AmountPaid -= extraction;
                    required -= extraction;
                    _context.Entry(gainer).State = EntityState.Modified;
                }

                // Uses the same half-cent tolerance to mark the covered invoice Paid, keeping any
                // PaidDate it already has.
                if (underpaidInv.BalanceDue <= 0.005m && underpaidInv.AmountPaid > 0)
                {
                    underpaidInv.Status = InvoiceStatus.Paid;
                    underpaidInv.PaidDate ??= DateTime.UtcNow;
                }
                _context.Entry(underpaidInv).State = EntityState.Modified;
            }

            // Step 3: Update the parent Job or SalesOrder PaymentStatus
            if (invoices.Any())
            {
                if (entityType == "Job")
                {
                    var job = await _context.Jobs.FindAsync(entityId);
                    if (job != null)
                    {
                        // This query hits the database, but invoices already tracked by the
                        // context come back as the same instances with their in-memory changes, so
                        // the new totals are summed.
                        var jobInvoices = await _context.Invoices
                            .Where(i => i.JobId == entityId && i.Status != InvoiceStatus.Cancelled)
                            .ToListAsync();

                        decimal jobTotal = jobInvoices.Sum(i => i.Total);
                        decimal jobPaid = jobInvoices.Sum(i => i.AmountPaid + i.StoreCreditApplied);

                        // A zero total never counts as Paid. When nothing has been paid,
                        // PaymentStatus keeps its previous value.
                        if (jobPaid >= jobTotal && jobTotal > 0)
                        {
                            job.PaymentStatus = "Paid";
                        }
                        else if (jobPaid > 0)
                        {
                            job.PaymentStatus = "Partial";
                        }

                        _context.Entry(job).State = EntityState.Modified;
                    }
                }
                else
                {
                    var salesOrder = await _context.SalesOrders.FindAsync(entityId);
                    if (salesOrder != null)
                    {
                        var soInvoices = await _context.Invoices
                            .Where(i => i.SalesOrderId == entityId && i.Status != InvoiceStatus.Cancelled)
                            .ToListAsync();

                        decimal soTotal = soInvoices.Sum(i => i.Total);
                        decimal soPaid = soInvoices.Sum(i => i.AmountPaid + i.StoreCreditApplied);

                        if (soPaid >= soTotal && soTotal > 0)
                        {
                            salesOrder.PaymentStatus = "Paid";
                        }
                        else if (soPaid > 0)
                        {
                            salesOrder.PaymentStatus = "Partial";
                        }

                        _context.Entry(salesOrder).State = EntityState.Modified;
                    }
                }
            }

            // Step 4: Recalculate any consolidated invoice that includes the affected invoices.
            var affectedInvoiceIds = invoices.Where(i => !i.IsConsolidatedInvoice).Select(i => i.Id).ToList();
            if (affectedInvoiceIds.Any())
            {
                // Loads every non-cancelled consolidated invoice, across all entities, and filters
                // them in memory by their source list.
                var allConsolidatedInvoices = await _context.Invoices
                    .Where(i => i.IsConsolidatedInvoice && i.Status != InvoiceStatus.Cancelled)
                    .ToListAsync();

                foreach (var ci in allConsolidatedInvoices)
                {
                    if (string.IsNullOrEmpty(ci.SourceInvoiceIds)) continue;
                    // SourceInvoiceIds holds a JSON array of invoice ids. A value that is not a
                    // valid array of integers makes the deserializer throw.
                    var sourceIds = JsonSerializer.Deserialize<List<int>>(ci.SourceInvoiceIds);
                    if (sourceIds == null || !sourceIds.Any(id => affectedInvoiceIds.Contains(id))) continue;

                    // Re-fetch all source invoices with their updated values
                    var sourceInvoices = await _context.Invoices
                        .Where(i => sourceIds.Contains(i.Id))
                        .ToListAsync();

                    // Rebuilds the subtotal from the sources and pins the tax as an override
                    // summed from each source's TaxAmount.
                    ci.Subtotal = sourceInvoices.Sum(i => i.Subtotal);
                    ci.TaxAmountOverride = sourceInvoices.Sum(i => i.TaxAmount);
                    ci.ModifiedDate = DateTime.UtcNow;
                    ci.IsPendingSync = true;
                    _context.Entry(ci).State = EntityState.Modified;

                    _logger.LogInformation(
                        "Recalculated consolidated invoice {InvoiceId}: new Subtotal={Subtotal}",
                        ci.Id, ci.Subtotal);
                }
            }

            // totalRefund here is what remains after refund money was moved onto shortfalls.
            return (totalRefund, customerId, previousTotal);
        }
    }
}
