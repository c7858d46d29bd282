/*
 * Lists which labor items and custom charges of a job can be refunded, and prices them, using the
 * line items on the job's invoices that are neither Draft nor Cancelled.
 * BuildRefundableGeneralServiceLines loads the job and those invoice lines once and adds one
 * RefundableServiceLine to the modal data for each item that matches a line.
 * ComputeLaborRefundAmountAsync prices a single job item from its own price and the tier price
 * adjustment lines already credited.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public partial class ItemReturnService : IItemReturnService
{
    // ============================================================================
    // Invoice-snapshot refund helpers
    // ============================================================================
    //
    // Refundable labor and charge lines are priced from the matching line item on
    // a non-voided invoice of the job, times that invoice's JobDiscountFactor.

    // Labor refund: per-unit price times the job discount factor, less the credit
    // already granted by tier price adjustment lines on non-voided invoices.
    private async Task<decimal> ComputeLaborRefundAmountAsync(JobItem jobItem, decimal jobDiscountFactor)
    {
        // With Quantity 4 and TotalPrice 200 the unit price is 50. With Quantity 0 or less the
        // stored UnitPrice is used, so the division never runs on zero.
        var unitPrice = jobItem.Quantity > 0 ? jobItem.TotalPrice / jobItem.Quantity : jobItem.UnitPrice;

        var invoiceLines = await _context.InvoiceLineItems
            .Where(li => li.Invoice != null &&
                li.Invoice.Status != InvoiceStatus.Draft && li.Invoice.Status != InvoiceStatus.Cancelled &&
                li.JobItemId == jobItem.Id &&
                li.Description.StartsWith("Tier price adjustment"))
            .Select(li => new { li.UnitPrice, li.Quantity, Factor = li.Invoice!.JobDiscountFactor })
            .ToListAsync();

        // Adjustment lines carry negative unit prices, so the sign flip turns them into positive
        // credit. Quantity only filters lines here and is not multiplied in. Example: unit price
        // 50, factor 0.9, one line of -5 at factor 0.9 gives 45 - 4.5 = 40.5. The result is
        // clamped to 0.
        var invoicedAmount = invoiceLines.Where(r => r.Quantity > 0).Sum(r => -r.UnitPrice * r.Factor);
        return Math.Max(0, unitPrice * jobDiscountFactor - invoicedAmount);
    }

    // SyncId-first matching + pass-through fallback so tier-adjustment lines are never mistaken for labor/charge snapshot lines.
    private async Task BuildRefundableGeneralServiceLines(ReturnModalData data, int jobId, int organizationId)
    {
        // Returns before loading the job when no invoice counts, which leaves data.ServiceLines
        // unchanged.
        var hasNonVoidedInvoices = await _context.Invoices.AnyAsync(i => i.JobId == jobId && i.Status != InvoiceStatus.Draft && i.Status != InvoiceStatus.Cancelled);

        if (!hasNonVoidedInvoices)
            return;

        var job = await _context.Jobs
            .Include(j => j.LaborItems)
            .Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == organizationId);

        // Null also when the job belongs to another organization, so nothing is listed across
        // organizations.
        if (job is null)
            return;

        // Fetch all line items of this job's non-voided invoices
        var lines = await _context.InvoiceLineItems
            .Where(li => li.Invoice != null && li.Invoice.JobId == jobId && li.Invoice.Status != InvoiceStatus.Draft && li.Invoice.Status != InvoiceStatus.Cancelled)
            .Select(li => new
            {
                li.ItemType,
                li.LaborItemSyncId,
                li.CustomChargeSyncId,
                li.Description,
                li.Quantity,
                li.UnitPrice,
                InvoiceFactor = li.Invoice!.JobDiscountFactor
            })
            .ToListAsync();

        // Lines with zero or negative quantity are never matched to an item.
        var activeLines = lines.Where(li => li.Quantity > 0).ToList();

        foreach (var labor in job.LaborItems.Where(l => !l.IsDeleted))
        {
            // Once hours are recorded, the actual total replaces the estimate.
            var customerTotal = labor.ActualHours > 0 ? labor.ActualCustomerTotal : labor.CustomerTotal;
            var laborRounded = PriceTierFormula.RoundToCent(customerTotal);

            // A line matches on the labor SyncId. Otherwise it matches as an unlinked Labor line
            // with the same description whose total is within half a cent of the rounded customer
            // total. The first match in query order wins.
            var matchingInvoiceLine = activeLines.FirstOrDefault(li =>
                (labor.SyncId != Guid.Empty && li.LaborItemSyncId == labor.SyncId) ||
                (li.ItemType == InvoiceLineItemType.Labor &&
                 li.LaborItemSyncId == null &&
                 li.CustomChargeSyncId == null &&
                 (li.Description ?? "") == (labor.Description ?? "") &&
                 Math.Abs(li.Quantity * li.UnitPrice - laborRounded) < 0.005m));

            if (matchingInvoiceLine != null)
            {
                // The refund uses that line's invoice discount factor, not the line's price.
                // Example: a customer total of 120 at factor 0.9 gives 108.00.
                data.ServiceLines.Add(new RefundableServiceLine
                {
                    Type = "Labor",
                    Id = labor.Id,
                    Description = labor.Description,
                    Amount = PriceTierFormula.RoundToCent(customerTotal * matchingInvoiceLine.InvoiceFactor),
                });
            }
        }

        foreach (var charge in job.CustomCharges.Where(c => !c.IsDeleted))
        {
            var chargeRounded = PriceTierFormula.RoundToCent(charge.EffectivePrice);

            // This is the same matching as for labor, against Other-type lines, using the charge
            // Name as the description.
            var matchingInvoiceLine = activeLines.FirstOrDefault(li =>
                (charge.SyncId != Guid.Empty && li.CustomChargeSyncId == charge.SyncId) ||
                (li.ItemType == InvoiceLineItemType.Other &&
                 li.LaborItemSyncId == null &&
                 li.CustomChargeSyncId == null &&
                 (li.Description ?? "") == (charge.Name ?? "") &&
                 Math.Abs(li.Quantity * li.UnitPrice - chargeRounded) < 0.005m));

            if (matchingInvoiceLine != null)
            {
                data.ServiceLines.Add(new RefundableServiceLine
                {
                    Type = "Charge",
                    Id = charge.Id,
                    Description = charge.Name,
                    Amount = PriceTierFormula.RoundToCent(charge.EffectivePrice * matchingInvoiceLine.InvoiceFactor),
                });
            }
        }
    }
}
