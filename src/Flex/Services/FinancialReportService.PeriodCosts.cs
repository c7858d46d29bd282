/*
 * Totals one organization's costs for a date range into a shared FinancialPeriodData by running
 * three separate queries: items, labor items and custom charges. Material, shipping and labor
 * amounts are added to whatever the object already holds, while custom charges overwrite their
 * field.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    /// <summary>
    /// Retrieves historical and current-period financial aggregates from the database.
    /// </summary>
    public partial class FinancialReportService : IFinancialReportService
    {
        #region Private Methods

        /// <summary>Adds the material, shipping, labor and custom charge costs of a period to <paramref name="data"/>.</summary>
        private async Task AddPeriodCostsAsync(int organizationId, DateTime startDate, DateTime endDate, FinancialPeriodData data)
        {
            // Moves the bound to midnight after the end day, so the whole end day is counted; for
            // example, an end time of 15:00 still includes work done at 23:00 that day.
            var endDateInclusive = endDate.Date.AddDays(1);

            // Material costs and shipping from items
            var items = await _context.Items
                .Include(i => i.Properties)
                .Where(i => i.OrganizationId == organizationId && !i.IsDeleted && i.CreatedAt >= startDate && i.CreatedAt < endDateInclusive)
                .ToListAsync();

            foreach (var item in items)
            {
                var itemCost = FinancialReportService.GetItemCost(item);
                var shippingCost = FinancialReportService.GetItemShippingCost(item);

                data.MaterialCosts += itemCost;
                data.ShippingCosts += shippingCost;
            }

            // Labor costs
            var laborItems = await _context.LaborItems
                .Include(li => li.Job)
                .Where(li => li.Job != null && li.Job.OrganizationId == organizationId && (li.ActualHours > 0 || li.EstimatedHours > 0) && ((li.WorkDate >= startDate && li.WorkDate < endDateInclusive) || (li.WorkDate == null && li.Job.CreatedDate >= startDate && li.Job.CreatedDate < endDateInclusive)))
                .ToListAsync();

            // Labor items with no WorkDate fall back to their job's creation date.
            foreach (var li in laborItems)
            {
                // Prefers actual hours; with 0 actual and 8 estimated hours, 8 is used.
                var hours = li.ActualHours > 0 ? li.ActualHours : li.EstimatedHours;
                var cost = li.EmployeeCost;
                // An overhead of zero or less counts as 1, so 8 hours at a cost of 25 gives 200.
                var overhead = li.OverheadFactor > 0 ? li.OverheadFactor : 1.0m;
                data.LaborCosts += hours * cost * overhead;
            }

            // Custom charges
            var customCharges = await _context.CustomCharges
                .Where(c => c.Job != null && c.Job.OrganizationId == organizationId && c.CreatedDate >= startDate && c.CreatedDate < endDateInclusive)
                .Select(c => c.Cost)
                .ToListAsync();
            // The sum is 0 when no charges match, and it replaces any earlier value rather than
            // adding to it.
            data.CustomCharges = customCharges.Sum();
        }

        #endregion
    }
}
