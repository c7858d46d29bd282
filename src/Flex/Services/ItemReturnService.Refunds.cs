using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Handles returns against billed work: refunds service lines on issued invoices and
/// turns any resulting overpayment into store credit for the customer.
/// </summary>
public partial class ItemReturnService : IItemReturnService
{
    // Matches a bracketed "[CONSUMED ...]" marker.
    private static readonly Regex ConsumedPattern = new(@"\[CONSUMED[^\]]*\]", RegexOptions.Compiled);

    /// <summary>Statuses that hold real units out of sellable stock.</summary>
    private static readonly TransferStatus[] ReservationTransferStatuses = { TransferStatus.Pending, TransferStatus.Draft };

    private sealed class UndeliveredReturnContext
    {
        public Job Job { get; init; }
        public BilledLineSets Billed { get; init; }
    }

    /// <summary>
    /// Apply service-line refunds for a job. Each requested labor item or custom charge is
    /// matched to exactly one billed invoice line; that line's quantity is zeroed and the
    /// source row is tombstoned. Lines that match zero or several invoice lines are
    /// skipped and reported.
    /// </summary>
    private async Task<(int applied, HashSet<int> touchedInvoiceIds, List<string> refundedNames, List<string> skipped)> ApplyServiceLineRefundsAsync(
        int entityId, string entityType, List<ServiceRefundEntry>? entries)
    {
        var touched = new HashSet<int>();
        var refundedNames = new List<string>();
        var skipped = new List<string>();
        // Service-line refunds are a Job (repair/service) concept only.
        if (entityType != "Job" || entries == null || !entries.Any()) return (0, touched, refundedNames, skipped);

        var job = await _context.Jobs
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == entityId);
        // A missing job returns zero with empty collections rather than throwing.
        if (job == null) return (0, touched, refundedNames, skipped);
        var invoices = await _context.Invoices
            .Include(i => i.LineItems)
            .Where(i => i.JobId == entityId && i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled)
            .ToListAsync();

        int applied = 0;
        foreach (var entry in entries)
        {
            // 1) Resolve the job-side row being refunded.
            LaborItem? labor = null;
            CustomCharge? charge = null;
            string description;
            decimal frozen;
            InvoiceLineItemType lineType;
            if (entry.Type == "Labor")
            {
                labor = job.LaborItems.FirstOrDefault(l => l.Id == entry.Id && !l.IsDeleted);
                // Missing or already deleted rows are ignored silently and are not added to the
                // skipped list.
                if (labor == null) continue;
                description = labor.Description;
                // When actual hours are recorded, the actual customer total is the figure compared
                // with the invoice unit price. Otherwise the quoted total is used.
                frozen = PriceTierFormula.RoundToCent(labor.ActualHours > 0 ? labor.ActualCustomerTotal : labor.CustomerTotal);
                lineType = InvoiceLineItemType.Labor;
            }
            else if (entry.Type == "Charge")
            {
                charge = job.CustomCharges.FirstOrDefault(c => c.Id == entry.Id && !c.IsDeleted);
                if (charge == null) continue;
                description = charge.Name;
                frozen = PriceTierFormula.RoundToCent(charge.EffectivePrice);
                lineType = InvoiceLineItemType.Other;
            }
            else continue; // unknown source type  --  nothing to refund against

            // 2) Resolve the invoice line by source sync id, falling back to a unique
            //    type/description/price match for lines without sync ids. >1 hit => ambiguous => skip.
            var sourceSyncId = labor?.SyncId ?? charge?.SyncId ?? Guid.Empty;
            // Lines with Quantity 0 are excluded, so a line zeroed by an earlier refund is never
            // matched again.
            var matches = sourceSyncId != Guid.Empty
                ? invoices.SelectMany(inv => inv.LineItems
                      .Where(li => li.Quantity > 0 && (li.LaborItemSyncId == sourceSyncId || li.CustomChargeSyncId == sourceSyncId))
                      .Select(li => (inv, li))).ToList()
                : new List<(Invoice, InvoiceLineItem)>();
            // The description-and-price fallback runs only when the sync id finds no line. It only
            // considers lines that carry no sync id of either kind.
            if (matches.Count == 0)
                matches = invoices.SelectMany(inv => inv.LineItems
                    .Where(li => li.Quantity > 0 && li.ItemType == lineType && li.LaborItemSyncId == null && li.CustomChargeSyncId == null
                                 && (li.Description ?? string.Empty) == description
                                 && Math.Abs(li.UnitPrice - frozen) < 0.005m)
                    .Select(li => (inv, li))).ToList();

            // Both zero matches and several matches skip the entry, so an ambiguous refund never
            // zeroes the wrong line.
            if (matches.Count != 1)
            {
                skipped.Add(description);
                _logger.LogWarning("Service-line refund skipped for {EntityType} {EntityId}: '{Description}' matched {Count} invoice line(s)",
                    entityType, entityId, description, matches.Count);
                continue;
            }

            // 3) Zero the billed quantity and tombstone the source row.
            var (inv, li) = matches[0];
            li.Quantity = 0;
            // The line is explicitly marked Modified so the quantity change is saved.
            _context.Entry(li).State = EntityState.Modified;
            touched.Add(inv.Id);
            // The source row is tombstoned only after its invoice line is zeroed. A skipped entry
            // leaves the row live.
            if (labor != null) labor.IsDeleted = true;
            if (charge != null) charge.IsDeleted = true;
            refundedNames.Add(description);
            applied++;
        }
        return (applied, touched, refundedNames, skipped);
    }

    /// <summary>
    /// Issue a store credit for a return that overpaid. The overpaying invoices are netted
    /// down, the customer's store credit balance and notes are updated, an update entry is
    /// recorded and the payment status is recomputed. Returns the amount credited.
    /// </summary>
    private async Task<decimal> ApplyReturnRefundAsync(
        int entityId, string entityType, int customerId, decimal overpayment, string userId, string userName)
    {
        // Amounts of half a cent or less count as no overpayment, so nothing is credited and
        // nothing is changed.
        if (overpayment <= 0.005m) return 0m;
        var customer = await _context.Customers.FindAsync(customerId);
        if (customer == null)
        {
            _logger.LogWarning("Return refund: customer {CustomerId} not found for {EntityType} {EntityId}", customerId, entityType, entityId);
            return 0m;
        }
        // The credit is rounded to the cent once, and this figure is used for netting, the
        // balance, the note and the logged update.
        var credited = PriceTierFormula.RoundToCent(overpayment);

        // Net the overpaying invoices down, latest first, so balances reconcile with the new credit.
        var invoices = await _context.Invoices
            .Where(i => (entityType == "Job" ? i.JobId == entityId : i.SalesOrderId == entityId)
                        && i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled)
            .OrderByDescending(i => i.InvoiceSequenceNumber ?? 1)
            .ToListAsync();
        var remaining = credited;
        foreach (var inv in invoices)
        {
            if (remaining <= 0) break;
            // Excess is what the invoice holds beyond its total. For example, Total 80, AmountPaid
            // 100 and StoreCreditApplied 10 give an excess of 30.
            var excess = inv.AmountPaid + inv.StoreCreditApplied - inv.Total;
            if (excess <= 0) continue;
            var take = Math.Min(excess, remaining);
            // Previously applied store credit is unwound before cash. Taking 25 from the example
            // above removes all 10 of store credit, then 15 of cash, which leaves AmountPaid at
            // 85.
            var takeSc = Math.Min(inv.StoreCreditApplied, take);
            inv.StoreCreditApplied -= takeSc;
            // The clamp keeps AmountPaid from going negative.
            inv.AmountPaid = Math.Max(0, inv.AmountPaid - (take - takeSc));
            // An invoice is marked Paid only if something is still held against it. An invoice
            // netted down to nothing keeps its previous status.
            if (inv.BalanceDue <= 0.005m && (inv.AmountPaid > 0 || inv.StoreCreditApplied > 0))
                inv.Status = InvoiceStatus.Paid;
            inv.ModifiedDate = DateTime.UtcNow;
            inv.IsPendingSync = true;
            _context.Entry(inv).State = EntityState.Modified;
            // If the invoices hold less excess than the credit, the loop ends with remaining above
            // zero. The customer is still credited the full rounded amount.
            remaining -= take;
        }

        // The whole credited amount is added, not just the part netted off invoices.
        customer.StoreCreditBalance += credited;
        customer.ModifiedDate = DateTime.UtcNow;
        customer.ModifiedBy = userId;
        customer.IsPendingSync = true;
        // Each note is one pipe-separated line: UTC timestamp in round-trip format, amount, user
        // id, reason. Entries are joined with newlines.
        var noteEntry = $"{DateTime.UtcNow:O}|{credited}|{userId}|Item return refund";
        customer.StoreCreditNotes = string.IsNullOrEmpty(customer.StoreCreditNotes)
            ? noteEntry
            : customer.StoreCreditNotes + "\n" + noteEntry;

        if (entityType == "Job")
            _context.JobUpdates.Add(new JobUpdate
            {
                JobId = entityId,
                UpdateType = JobUpdateType.Payment,
                Description = $"Store credit of {credited:C} issued to {customer.Name} for return refund",
                IsInternal = false,
                CreatedBy = userId,
                CreatedByName = userName
            });
        else
            _context.SalesOrderUpdates.Add(new SalesOrderUpdate
            {
                SalesOrderId = entityId,
                UpdateType = SalesOrderUpdateType.PaymentUpdate,
                Description = $"Store credit of {credited:C} issued to {customer.Name} for return refund",
                IsInternal = false,
                CreatedBy = userId,
                CreatedByName = userName
            });

        // These sums read the tracked invoice objects as netted by the loop above, not values
        // reloaded from the database.
        var totalDue = invoices.Sum(i => i.Total);
        var totalHeld = invoices.Sum(i => i.AmountPaid + i.StoreCreditApplied);
        if (entityType == "Job")
        {
            var job = await _context.Jobs.FindAsync(entityId);
            if (job != null)
            {
                // Only jobs can become "Refunded", and only when nothing is due and nothing is
                // held. A sales order in that state falls through to "Pending".
                if (totalDue <= 0.005m && totalHeld <= 0.005m) job.PaymentStatus = "Refunded";
                else if (totalHeld >= totalDue - 0.005m && totalDue > 0.005m) job.PaymentStatus = "Paid";
                else if (totalHeld > 0) job.PaymentStatus = "Partial";
                else job.PaymentStatus = "Unpaid";
                _context.Entry(job).State = EntityState.Modified;
            }
        }
        else
        {
            var so = await _context.SalesOrders.FindAsync(entityId);
            if (so != null)
            {
                if (totalHeld >= totalDue - 0.005m && totalDue > 0.005m) so.PaymentStatus = "Paid";
                else if (totalHeld > 0) so.PaymentStatus = "Partial";
                else so.PaymentStatus = "Pending";
                _context.Entry(so).State = EntityState.Modified;
            }
        }

        _logger.LogInformation("Return refund: {Credited} credited to customer {CustomerId} and netted off {EntityType} {EntityId} invoices",
            credited, customerId, entityType, entityId);
        return credited;
    }
}
