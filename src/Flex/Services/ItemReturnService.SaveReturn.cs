using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Recalculates parent totals from child item rows.
///
/// Job recalc: material, labor and custom-charge totals from active children;
/// a flat DiscountAmount (no DiscountPercent) is re-scaled to the new totals.
///
/// SalesOrder recalc: sum all active line items → SubTotal → TotalAmount
///
/// Entity types: "Job" or "SalesOrder"
/// </summary>
public partial class ItemReturnService : IItemReturnService
{
    /// <summary>
    /// Recalculates job or sales order totals after any line-item save (create/update/delete).
    /// </summary>
    /// <param name="entityId">Job or SalesOrder ID.</param>
    /// <param name="entityType">"Job" or "SalesOrder".</param>
    public async Task ItemSaveReturn(int entityId, string entityType)
    {
        // ===== JOB RECALC =====
        if (entityType == "Job")
        {
            // Children are loaded with the job so the sums below see every row, including ones
            // flagged deleted, which are then filtered in memory.
            var job = await _context.Jobs
                .Include(j => j.Items)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .FirstOrDefaultAsync(j => j.Id == entityId);

            // If the ID matches no job, nothing is changed or logged.
            if (job != null)
            {
                // Filter to non-deleted children
                var items = job.Items.Where(i => !i.IsDeleted).ToList();
                var labor = job.LaborItems.Where(l => !l.IsDeleted).ToList();
                var charges = job.CustomCharges.Where(c => !c.IsDeleted).ToList();

                // Snapshot the pre-recalc total for scaling reference.
                decimal preRecalcPreDiscountTotal =
                    job.MaterialPrice + job.LaborPrice + job.CustomChargesTotal;

                // Recalc material totals from active items.
                job.MaterialPrice = items.Sum(i => i.TotalPrice);
                // EstimatedMaterialCost comes from the same active items, so the price and the
                // cost move together.
                job.EstimatedMaterialCost = items.Sum(i => i.TotalCost);

                // Recalc labor totals: actual customer total when actual hours were logged.
                job.LaborPrice = labor
                    .Sum(l => l.ActualHours > 0
                        ? l.ActualCustomerTotal
                        : l.CustomerTotal);

                // Recalc custom charges
                job.CustomChargesTotal = charges.Sum(c => c.EffectivePrice);

                // --- DiscountAmount re-scaling ---
                // If the job had a flat discount, re-scale it based on total change
                decimal postRecalcPreDiscountTotal =
                    job.MaterialPrice + job.LaborPrice + job.CustomChargesTotal;

                // Scaling runs only for a flat discount. A percentage applies to the new totals by
                // itself, and a zero pre-recalc total would make the ratio divide by zero.
                if (!(job.DiscountPercent > 0) && job.DiscountAmount > 0 && preRecalcPreDiscountTotal > 0)
                {
                    // Invoice lines of this job's invoices, excluding invoice status 0 and 6.
                    var discountedLines = await _context.InvoiceLineItems
                        .Where(li =>
                            li.Invoice != null
                            && li.Invoice.JobId == job.Id
                            && li.Invoice.Status != InvoiceStatus.Draft
                            && li.Invoice.Status != InvoiceStatus.Cancelled)
                        .Select(li => new
                        {
                            li.ItemType,
                            li.JobItemId,
                            li.JobItemSyncId,
                            li.LaborItemSyncId,
                            li.CustomChargeSyncId,
                            li.Description,
                            li.Quantity,
                            li.UnitPrice,
                            InvoiceFactor = li.Invoice!.JobDiscountFactor
                        })
                        .ToListAsync();

                    // Lines whose invoice discount factor is below 1.0
                    var undiscLines = discountedLines.Where(li => li.InvoiceFactor < 1m).ToList();

                    // A factor below 1.0 marks an invoice that already carries part of the job
                    // discount. With none present, the discount follows the whole total: 100.00 on
                    // a pre-recalc 1000.00 that becomes 1200.00 turns into 120.00.
                    if (undiscLines.Count == 0)
                    {
                        // No such lines → full proportional scale
                        job.DiscountAmount = Math.Max(0,
                            Math.Round(job.DiscountAmount.Value * (postRecalcPreDiscountTotal / preRecalcPreDiscountTotal),
                                2, MidpointRounding.AwayFromZero));
                    }
                    else
                    {
                        // Invoiced value of those lines
                        decimal undiscTaxTotal = undiscLines.Sum(li => li.Quantity * li.UnitPrice);

                        // Current totals of the children matching those lines
                        var postSumMaterials = items
                            .Where(i => undiscLines.Any(ud => ud.ItemType == InvoiceLineItemType.Material && ud.JobItemId == i.Id))
                            .Sum(i => i.TotalPrice);
                        // Labor and custom charges are matched on sync IDs, but materials are
                        // matched on JobItemId. A labor line is valued the same way as in
                        // LaborPrice so the two stay consistent.
                        var postSumLabor = labor
                            .Where(l => undiscLines.Any(ud => ud.ItemType == InvoiceLineItemType.Labor && ud.LaborItemSyncId == l.SyncId))
                            .Sum(l => l.ActualHours > 0 ? l.ActualCustomerTotal : l.CustomerTotal);
                        var postSumCustom = charges
                            .Where(c => undiscLines.Any(ud => ud.ItemType == InvoiceLineItemType.Other && ud.CustomChargeSyncId == c.SyncId))
                            .Sum(c => c.EffectivePrice);
                        // This compares like with like: the current value of the matched children
                        // against what those same lines were invoiced at. Children with no
                        // matching line never enter this sum.
                        decimal undiscPostTotal = postSumMaterials + postSumLabor + postSumCustom;

                        // Drift guard and scale
                        if (undiscTaxTotal > 0.005m
                            && Math.Abs(undiscPostTotal - undiscTaxTotal) >= 0.05m)
                        {
                            // With 600.00 invoiced and 660.00 now, a discount of 50.00 becomes
                            // 55.00. The drift guard means a change under 0.05 leaves the discount
                            // untouched, and a zero invoiced total never reaches the division.
                            job.DiscountAmount = Math.Max(0,
                                Math.Round(
                                    job.DiscountAmount.Value * (undiscPostTotal / undiscTaxTotal),
                                    2, MidpointRounding.AwayFromZero));
                        }
                        // Else: preserve DA as-is
                    }
                }

                // The entity is only marked modified here and not saved, so the caller has to
                // persist the change.
                _context.Entry(job).State = EntityState.Modified;
                _logger.LogInformation(
                    "Recalculated Job {JobId} totals: MaterialPrice={MaterialPrice}, TotalPrice={TotalPrice}",
                    job.Id, job.MaterialPrice, job.TotalPrice);
            }
        }
        // ===== SALES ORDER RECALC =====
        else
        {
            // Any entityType other than "Job" is treated as a sales order, including null or a
            // misspelling.
            var so = await _context.SalesOrders
                .Include(s => s.Items)
                .FirstOrDefaultAsync(s => s.Id == entityId);

            if (so != null)
            {
                var items = so.Items.Where(i => !i.IsDeleted).ToList();
                so.SubTotal = items.Sum(i => i.LineTotal);
                // TaxRate is a percentage, so 8.25 on a 200.00 subtotal gives 16.50. The result is
                // left unrounded, unlike the job discount.
                so.TaxAmount = so.SubTotal * (so.TaxRate / 100m);
                // ShippingCost is added after tax, so it is never taxed.
                so.TotalAmount = so.SubTotal + so.TaxAmount + so.ShippingCost;
                _context.Entry(so).State = EntityState.Modified;
                _logger.LogInformation(
                    "Recalculated SalesOrder {SoId} totals: SubTotal={SubTotal}, TotalAmount={TotalAmount}",
                    so.Id, so.SubTotal, so.TotalAmount);
            }
        }
    }
}
