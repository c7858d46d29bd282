/*
 * Serves dashboard reporting with three on-demand queries that read through the shared `_context`.
 * The diagnostic query loads the items created in a date window. It returns them grouped by
 * location, largest group first, with cost totals, property values and summary counts. The two
 * trend queries walk from the oldest month to the current one and run one database query per
 * month. They total revenue and profit in memory and return one `MonthlyRevenueTrend` per month.
 * The last entry covers only the month so far.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// On-demand queries for the Main Hub dashboard / Reporting flyouts / KPI Explorer.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
    // ---------------------------------------------------------------
    // Debug/Diagnostic: Raw Item data grouped by location (created date window)
    // ---------------------------------------------------------------
    public async Task<object> GetExpenseBreakdownDebugAsync(int organizationId, DateTime startDate, DateTime endDate)
    {
        // Only `endDate` is cut to its date and moved to the next midnight, while `startDate` is
        // used exactly as passed. For example, an `endDate` of the 15th at 14:30 becomes midnight
        // starting the 16th, so the `<` test keeps everything created at any time on the 15th.
        var endDateInclusive = endDate.Date.AddDays(1);
        // Items created inside the period window
        var items = await _context.Items
            .Include(i => i.Properties)
            .Include(i => i.Location).ThenInclude(l => l!.LocationType)
            .Include(i => i.Location!.ParentLocation).ThenInclude(pl => pl!.LocationType)
            .Where(i => i.OrganizationId == organizationId &&
                       !i.IsDeleted &&
                       i.CreatedAt >= startDate && i.CreatedAt < endDateInclusive)
            .ToListAsync();

        // Group by location key
        var byLocation = items
            .GroupBy(i => new { 
                LocationName = i.Location?.Name ?? "No Location", 
                i.LocationId, 
                IsJobSite = i.Location?.LocationType?.IsJobSite == true,
                IsTransportVehicle = i.Location?.LocationType?.IsTransportVehicle == true,
                ParentLocationName = i.Location?.ParentLocation?.Name,
                ParentIsJobSite = i.Location?.ParentLocation?.LocationType?.IsJobSite == true
            })
            .Select(g => new
            {
                g.Key.LocationName,
                g.Key.LocationId,
                g.Key.IsJobSite,
                g.Key.IsTransportVehicle,
                g.Key.ParentLocationName,
                g.Key.ParentIsJobSite,
                ItemCount = g.Count(),
                TotalAsset = g.Sum(i => GetItemCost(i)),
                TotalShippingCost = g.Sum(i => GetItemShippingCost(i)),
                Items = g.Select(i => new
                {
                    i.Id,
                    i.Name,
                    i.CreatedAt,
                    Cost = GetItemCost(i),
                    ShippingCost = GetItemShippingCost(i),
                    CostProperty = i.Properties?.FirstOrDefault(p => p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase))?.PropertyName,
                    CostValue = i.Properties?.FirstOrDefault(p => p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase))?.PropertyValue,
                    ShippingCostProperty = i.Properties?.FirstOrDefault(p => p.PropertyName.Equals("Shipping Cost", StringComparison.OrdinalIgnoreCase))?.PropertyName,
                    ShippingCostValue = i.Properties?.FirstOrDefault(p => p.PropertyName.Equals("Shipping Cost", StringComparison.OrdinalIgnoreCase))?.PropertyValue,
                    Properties = i.Properties?.Select(p => new { p.PropertyName, p.PropertyValue }).ToList()
                }).ToList()
            })
            .OrderByDescending(g => g.ItemCount)
            .ToList();

        var totalItems = items.Count;
        // Counts items that carry a property named Cost, in any letter case. This is independent
        // of the next count, which uses the value computed by `GetItemCost`, so the two can
        // differ.
        var itemsWithCostPropertyKey = items.Count(i => 
            i.Properties?.Any(p => p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase)) == true);
        var itemsWithCost = items.Count(i => GetItemCost(i) > 0);
        // Same split as for Cost, using the "Shipping Cost" property name against
        // `GetItemShippingCost`.
        var itemsWithShippingCostPropertyKey = items.Count(i => 
            i.Properties?.Any(p => p.PropertyName.Equals("Shipping Cost", StringComparison.OrdinalIgnoreCase)) == true);
        var itemsWithShippingCost = items.Count(i => GetItemShippingCost(i) > 0);
        var totalAsset = items.Sum(i => GetItemCost(i));
        var totalShippingCost = items.Sum(i => GetItemShippingCost(i));
        var itemsInJobSite = items.Count(i => i.Location?.LocationType?.IsJobSite == true);
        // Uses `!= true`, so items with no location or no location type fall here, and this count
        // plus the job-site count always equals `totalItems`.
        var itemsNotInJobSite = items.Count(i => i.Location?.LocationType?.IsJobSite != true);
        var itemsInTransportVehicle = items.Count(i => i.Location?.LocationType?.IsTransportVehicle == true);
        // Counts items whose location has a parent, whatever the parent's type.
        var itemsInChildLocation = items.Count(i => i.Location?.ParentLocation != null);
        // Uses a non-null `BundleId` as the deployed test, so the deployed and not-deployed counts
        // together always cover every item.
        var itemsDeployed = items.Count(i => i.BundleId != null);
        var itemsNotDeployed = items.Count(i => i.BundleId == null);

        // Returns an anonymous object, so callers see only its serialized shape. `Period` echoes
        // both the raw end date and the exclusive bound actually used in the query.
        return new
        {
            Period = new { StartDate = startDate, EndDate = endDate, EndDateInclusive = endDateInclusive, BoundaryPolicy = "EndDateInclusive is startDate of next day to include items created on EndDate" },
            Summary = new
            {
                TotalItems = totalItems,
                ItemsWithCostPropertyKey = itemsWithCostPropertyKey,
                ItemsWithCost = itemsWithCost,
                ItemsWithShippingCostPropertyKey = itemsWithShippingCostPropertyKey,
                ItemsWithShippingCost = itemsWithShippingCost,
                TotalAsset = totalAsset,
                TotalShippingCost = totalShippingCost,
                ItemsInJobSite = itemsInJobSite,
                ItemsNotInJobSite = itemsNotInJobSite,
                ItemsInTransportVehicle = itemsInTransportVehicle,
                ItemsInChildLocation = itemsInChildLocation,
                ItemsDeployed = itemsDeployed,
                ItemsNotDeployed = itemsNotDeployed
            },
            LocationGroups = byLocation,
            Notes = "This debug output shows all items created within the date range (inclusive of end date), grouped by location with parent location info. Transport vehicles and child locations are now tracked."
        };
    }

    // ---------------------------------------------------------------
    // Monthly revenue trends (for charts)
    // ---------------------------------------------------------------
    public async Task<List<MonthlyRevenueTrend>> GetJobsRevenueTrendAsync(int organizationId, int months = 6)
    {
        var trends = new List<MonthlyRevenueTrend>();
        var now = DateTime.UtcNow;
        var thisMonthStart = new DateTime(now.Year, now.Month, 1);
        // Looked up once and reused for every month's period filter.
        var counterSalesMode = await IsCounterSalesModeAsync(organizationId);

        // Counting `i` down makes the list run oldest first. With `months` = 6, entries go from
        // five months back to the current month, and `months` of zero or less returns an empty
        // list.
        for (int i = months - 1; i >= 0; i--)
        {
            // Month starts are stepped back from the first day of the current month, so every
            // window begins on a day 1.
            var monthStart = thisMonthStart.AddMonths(-i);
            var monthEnd = monthStart.AddMonths(1);

            // For current month, show MTD (up to now) instead of full month
            if (i == 0)
            {
                // Midnight after today, which is never later than the next month's start. This
                // keeps the current entry to month-to-date.
                monthEnd = now.Date.AddDays(1); // Include all of today
            }

            // The three collections are eager-loaded because all revenue and cost sums below run
            // in memory after `ToListAsync`. `JobRevenueRecognition.InPeriod` decides which jobs
            // belong to the window.
            var jobs = await _context.Jobs
                .Include(j => j.Items)
                .Include(j => j.LaborItems)
                .Include(j => j.CustomCharges)
                .Where(j => j.OrganizationId == organizationId)
                .Where(JobRevenueRecognition.InPeriod(monthStart, monthEnd, counterSalesMode))
                .ToListAsync();

            // Revenue per job is line-item `TotalPrice`, plus labor `CustomerTotal`, plus custom
            // charge `EffectivePrice`. A null collection adds zero.
            var revenue = jobs.Sum(j =>
                (j.Items?.Sum(b => b.TotalPrice) ?? 0) +
                (j.LaborItems?.Sum(l => l.CustomerTotal) ?? 0) +
                (j.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0)
            );

            var profit = jobs.Sum(j =>
            {
                var rev = (j.Items?.Sum(b => b.TotalPrice) ?? 0) +
                          (j.LaborItems?.Sum(l => l.CustomerTotal) ?? 0) +
                          (j.CustomCharges?.Sum(c => c.EffectivePrice) ?? 0);

                // Labor uses `ActualCost` once any actual hours are logged, and `EstimatedCost`
                // otherwise. Custom charges add revenue but no cost here, so they count fully as
                // profit.
                var cost = (j.Items?.Sum(b => b.TotalCost) ?? 0) +
                           (j.LaborItems?.Sum(l => l.ActualHours > 0 ? l.ActualCost : l.EstimatedCost) ?? 0);

                return rev - cost;
            });

            // `Month` is only the abbreviated month name in the current culture, so `Year` is kept
            // to tell apart months that cross a year boundary.
            trends.Add(new MonthlyRevenueTrend
            {
                Month = monthStart.ToString("MMM"),
                Year = monthStart.Year,
                Revenue = revenue,
                Profit = profit,
                Count = jobs.Count
            });
        }

        return trends;
    }

    /// <summary>
    /// Mirrors the jobs trend, but for sales orders, with no counter-sales mode.
    /// </summary>
    public async Task<List<MonthlyRevenueTrend>> GetSalesOrdersRevenueTrendAsync(int organizationId, int months = 6)
    {
        var trends = new List<MonthlyRevenueTrend>();
        var now = DateTime.UtcNow;
        var thisMonthStart = new DateTime(now.Year, now.Month, 1);

        for (int i = months - 1; i >= 0; i--)
        {
            var monthStart = thisMonthStart.AddMonths(-i);
            var monthEnd = monthStart.AddMonths(1);

            // For current month, show MTD (up to now) instead of full month
            if (i == 0)
            {
                monthEnd = now.Date.AddDays(1);
            }

            // Only orders whose status is exactly "Complete" or "Delivered" count. Each order is
            // placed by its actual delivery date when set, and by its order date otherwise. For
            // example, an order placed in one month and delivered in the next lands in the
            // delivery month.
            var orders = await _context.SalesOrders
                .Include(so => so.Items)
                .Where(so => so.OrganizationId == organizationId &&
                            (so.Status == "Complete" || so.Status == "Delivered"))
                .Where(so => so.ActualDeliveryDate != null
                    ? so.ActualDeliveryDate >= monthStart && so.ActualDeliveryDate < monthEnd
                    : so.OrderDate >= monthStart && so.OrderDate < monthEnd)
                .ToListAsync();

            // Revenue is `SubTotal`, the same figure that profit is measured against below.
            var revenue = orders.Sum(so => so.SubTotal);
            var profit = orders.Sum(so =>
            {
                // Cost multiplies each line's `UnitCost` by `QuantityOrdered`. For example, 3
                // units at 10 give 30.
                var cost = so.Items.Sum(item => item.UnitCost * item.QuantityOrdered);
                return so.SubTotal - cost;
            });

            trends.Add(new MonthlyRevenueTrend
            {
                Month = monthStart.ToString("MMM"),
                Year = monthStart.Year,
                Revenue = revenue,
                Profit = profit,
                Count = orders.Count
            });
        }

        return trends;
    }
}
