/*
 * Builds an organization's expense breakdown for a date range from four database sources: item
 * material cost, item shipping, labor and custom charges. Each source is queried and totalled on
 * its own, then the four totals make one grand total that every category's percentage is measured
 * against. Categories whose total is not positive are left out, and the rest come back largest
 * amount first.
 */
using Flex.ViewModels;
using Flex.Models;
using Flex.Data;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class FinancialReportService : IFinancialReportService
    {
        public async Task<List<ExpenseBreakdown>> GetExpenseBreakdownAsync(int organizationId, DateTime startDate, DateTime endDate)
        {
            var breakdown = new List<ExpenseBreakdown>();
            // Using midnight after endDate with a strict < keeps the whole end day; e.g. endDate 3
            // March 15:00 gives a bound of 4 March 00:00, so a row stamped 3 March 23:59 still
            // counts.
            var endDateInclusive = endDate.Date.AddDays(1);

            var items = await _context.Items
                .Include(i => i.Properties)
                .Where(i => i.OrganizationId == organizationId && !i.IsDeleted && i.CreatedAt >= startDate && i.CreatedAt < endDateInclusive)
                .ToListAsync();

            decimal itemCostTotal = 0;
            decimal shippingCostTotal = 0;
            int costItemCount = 0;
            int shippingItemCount = 0;

            foreach (var item in items)
            {
                var cost = GetItemCost(item);
                var shipping = GetItemShippingCost(item);

                // Only positive amounts are added, so each count is the number of items that carry
                // that charge, not every item in range.
                if (cost > 0)
                {
                    itemCostTotal += cost;
                    costItemCount++;
                }

                if (shipping > 0)
                {
                    shippingCostTotal += shipping;
                    shippingItemCount++;
                }
            }

            // Rows with a WorkDate are filtered by it; rows without one fall back to their job's
            // CreatedDate, and rows with no positive hours are dropped.
            var laborItems = await _context.LaborItems
                .Include(li => li.Job)
                .Where(li => li.Job != null && li.Job.OrganizationId == organizationId
                    && (li.ActualHours > 0 || li.EstimatedHours > 0)
                    && ((li.WorkDate >= startDate && li.WorkDate < endDateInclusive) || 
                        (li.WorkDate == null && li.Job.CreatedDate >= startDate && li.Job.CreatedDate < endDateInclusive)))
                .ToListAsync();

            decimal laborCostTotal = 0;
            foreach (var li in laborItems)
            {
                // Actual hours win over estimated hours, and an overhead factor of zero or less
                // counts as 1; e.g. 5 hours at 20 costs 100 with factor 0 and 150 with factor 1.5.
                var hours = li.ActualHours > 0 ? li.ActualHours : li.EstimatedHours;
                var employeeCost = li.EmployeeCost;
                var overheadRate = li.OverheadFactor > 0 ? li.OverheadFactor : 1.0m;
                laborCostTotal += hours * employeeCost * overheadRate;
            }
            // Labor is counted per distinct job, so three labor rows on one job count as 1.
            var laborJobCount = laborItems.Select(li => li.JobId).Distinct().Count();

            var customCharges = await _context.CustomCharges
                .Where(c => c.Job != null && c.Job.OrganizationId == organizationId && c.CreatedDate >= startDate && c.CreatedDate < endDateInclusive)
                .Select(c => c.Cost)
                .ToListAsync();

            var customChargesTotal = customCharges.Sum();
            var customChargesCount = customCharges.Count;

            // With material 300 and labor 100 only, the percentages come out as 75 and 25.
            var totalAmount = itemCostTotal + shippingCostTotal + laborCostTotal + customChargesTotal;

            if (itemCostTotal > 0)
            {
                breakdown.Add(new ExpenseBreakdown
                {
                    Category = "Material Costs",
                    Amount = itemCostTotal,
                    ItemCount = costItemCount,
                    Percentage = totalAmount > 0 ? (itemCostTotal / totalAmount) * 100 : 0,
                });
            }

            if (shippingCostTotal > 0)
            {
                breakdown.Add(new ExpenseBreakdown
                {
                    Category = "Shipping Costs",
                    Amount = shippingCostTotal,
                    ItemCount = shippingItemCount,
                    Percentage = totalAmount > 0 ? (shippingCostTotal / totalAmount) * 100 : 0,
                });
            }

            if (laborCostTotal > 0)
            {
                breakdown.Add(new ExpenseBreakdown
                {
                    Category = "Labor Costs",
                    Amount = laborCostTotal,
                    ItemCount = laborJobCount,
                    Percentage = totalAmount > 0 ? (laborCostTotal / totalAmount) * 100 : 0,
                });
            }

            if (customChargesTotal > 0)
            {
                breakdown.Add(new ExpenseBreakdown
                {
                    Category = "Custom Charges",
                    Amount = customChargesTotal,
                    ItemCount = customChargesCount,
                    Percentage = totalAmount > 0 ? (customChargesTotal / totalAmount) * 100 : 0,
                });
            }

            // Result order follows the amounts, so the category order is not fixed.
            return breakdown.OrderByDescending(b => b.Amount).ToList();
        }
    }
}
