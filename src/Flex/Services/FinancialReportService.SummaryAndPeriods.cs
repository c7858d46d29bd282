/*
 * Builds financial reporting figures for one organization. The summary takes period rows supplied
 * by the caller, adds an expense breakdown and a comparison against an equal-length earlier range,
 * then values current inventory. The inventory report loads every item of the organization once
 * and derives counts, per-location groups and values in memory. Both paths value an item by
 * reading its "Cost" property through GetItemTotalCost, so they price items the same way. The
 * period helpers share one set of period-type strings and fall back to monthly for any other
 * value.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class FinancialReportService : IFinancialReportService
{
    /// <summary>
    /// Category costs come from the expense breakdown, but gross profit subtracts the
    /// TotalAttributedCosts of periodData. TotalExpenses and GrossProfit can therefore rest on
    /// different cost figures.
    /// </summary>
    private async Task<FinancialSummary> CalculateSummaryAsync(int organizationId, DateTime startDate, DateTime endDate,
        List<FinancialPeriodData> periodData, bool counterSalesMode)
    {
        var summary = new FinancialSummary();

        // Get expense breakdown
        var expenseBreakdown = await GetExpenseBreakdownAsync(organizationId, startDate, endDate);
        // Categories are matched by exact, case-sensitive text. A missing category yields 0, and
        // if a category appears twice only its first entry counts.
        summary.MaterialCosts = expenseBreakdown.FirstOrDefault(e => e.Category == "Material Costs")?.Amount ?? 0;
        summary.ShippingCosts = expenseBreakdown.FirstOrDefault(e => e.Category == "Shipping Costs")?.Amount ?? 0;
        summary.LaborCosts = expenseBreakdown.FirstOrDefault(e => e.Category == "Labor Costs")?.Amount ?? 0;
        summary.CustomCharges = expenseBreakdown.FirstOrDefault(e => e.Category == "Custom Charges")?.Amount ?? 0;
        
        // Store total expenses (Material + Shipping + Labor + Custom Charges)
        summary.TotalExpenses = summary.MaterialCosts + summary.ShippingCosts + summary.LaborCosts + summary.CustomCharges;

        // Revenue summary
        summary.TotalCollectedRevenue = periodData.Sum(p => p.CollectedRevenue);
        // Revenue totals simply add the supplied rows, so an empty periodData gives 0 for both
        // totals.
        summary.TotalOutstandingRevenue = periodData.Sum(p => p.OutstandingRevenue);

        // Profit calculation
        var totalCosts = periodData.Sum(p => p.TotalAttributedCosts);
        summary.GrossProfit = summary.TotalCollectedRevenue - totalCosts;
        // The check for revenue above zero avoids dividing by zero. With 2000 collected and 1500
        // of costs, profit is 500 and the margin is 500 / 2000 * 100 = 25.
        summary.GrossMarginPercent = summary.TotalCollectedRevenue > 0
            ? (summary.GrossProfit / summary.TotalCollectedRevenue) * 100
            : 0;

        // Losses
        summary.TotalLosses = periodData.Sum(p => p.TotalLosses);

        // Previous period comparison (same duration, shifted back)
        var periodDuration = endDate - startDate;
        // The earlier range ends exactly at startDate and has the same length. For a 30-day range,
        // it starts 30 days before startDate and stops where the current range begins.
        var previousStart = startDate - periodDuration;
        var previousEnd = startDate;

        // The earlier range is always grouped by "month", whatever grouping produced periodData.
        // Only sums of the returned rows are used here.
        var previousPeriodData = await GetPeriodDataCoreAsync(organizationId, previousStart, previousEnd, "month", counterSalesMode);
        summary.PreviousPeriodExpenses = previousPeriodData.Sum(p => p.TotalExpenses);
        summary.PreviousPeriodRevenue = previousPeriodData.Sum(p => p.CollectedRevenue);
        var previousTotalCosts = previousPeriodData.Sum(p => p.TotalAttributedCosts);
        summary.PreviousPeriodProfit = summary.PreviousPeriodRevenue - previousTotalCosts;

        // Current inventory value
        var standaloneItems = await _context.Items
            .Include(i => i.Properties)
            .Include(i => i.Location)
                .ThenInclude(l => l.LocationType)
            .Where(i => i.OrganizationId == organizationId && !i.IsDeleted
                && i.BundleId == null
                && (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite))
            .ToListAsync();

        // A bundled item is placed by its bundle's location, not its own, and only counts when its
        // bundle is active and not deleted. The two queries split on BundleId being null or set,
        // so no item appears in both lists.
        var bundledItems = await _context.Items
            .Include(i => i.Properties)
            .Include(i => i.Bundle)
                .ThenInclude(b => b.Location)
                    .ThenInclude(l => l.LocationType)
            .Where(i => i.OrganizationId == organizationId && !i.IsDeleted
                && i.BundleId != null && i.Bundle != null && !i.Bundle.IsDeleted && i.Bundle.IsActive
                && (i.Bundle.Location == null || i.Bundle.Location.LocationType == null || !i.Bundle.Location.LocationType.IsJobSite))
            .ToListAsync();

        var inventoryItems = standaloneItems.Concat(bundledItems).ToList();

        summary.CurrentInventoryCount = inventoryItems.Count;
        // An item with no readable cost adds 0 but still raises CurrentInventoryCount.
        summary.CurrentInventoryValue = inventoryItems.Sum(i => GetItemTotalCost(i));

        return summary;
    }

    /// <summary>
    /// Takes the first property named "Cost", ignoring case. Null Properties, a missing property,
    /// or text that decimal.TryParse rejects under the current culture all give 0.
    /// </summary>
    private static decimal GetItemCost(Item item)
    {
        var costProp = item.Properties?.FirstOrDefault(p =>
            p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase));
        return decimal.TryParse(costProp?.PropertyValue, out var cost) ? cost : 0;
    }

    /// <summary>
    /// Works like GetItemCost but reads the "Shipping Cost" property instead.
    /// </summary>
    private static decimal GetItemShippingCost(Item item)
    {
        var shippingCostProp = item.Properties?.FirstOrDefault(p =>
            p.PropertyName.Equals("Shipping Cost", StringComparison.OrdinalIgnoreCase));
        return decimal.TryParse(shippingCostProp?.PropertyValue, out var shipping) ? shipping : 0;
    }

    /// <summary>
    /// An item's value is its Cost property alone; shipping cost is not added.
    /// </summary>
    private static decimal GetItemTotalCost(Item item)
    {
        return GetItemCost(item) ;
    }

    /// <summary>
    /// Get a comprehensive inventory value report for an organization.
    /// 
    /// Reports inventory separately by:
    /// - Location (job-site locations with their LocationType name)
    /// - Standalone items grouped by location
    /// - Active bundles with their location and item count
    ///
    /// Inventory value covers standalone items not at a job site and items in
    /// active bundles that are not at a job site.
    /// </summary>
    public async Task<object> GetInventoryValueReport(int organizationId)
    {
        // Get all items with related data
        var items = await _context.Items
            .Include(i => i.Location)
                .ThenInclude(l => l!.LocationType)
            .Include(i => i.Properties)
            .Include(i => i.Bundle)
                .ThenInclude(b => b!.Location)
                    .ThenInclude(l => l!.LocationType)
            .Where(i => i.OrganizationId == organizationId)
            .ToListAsync();

        // === ITEM-BASED COUNTS ===
        var totalItems = items.Count;
        // The load includes deleted items, so every count after TotalItems filters on IsDeleted
        // itself.
        var deletedItems = items.Count(i => i.IsDeleted);
        var activeItems = items.Count(i => !i.IsDeleted);
        var itemsInBundles = items.Count(i => !i.IsDeleted && i.BundleId.HasValue);
        var standaloneItems = items.Count(i => !i.IsDeleted && !i.BundleId.HasValue);
        
        // Standalone items at non-job-site locations or with no location
        var standaloneNotAtJobSites = items.Count(i => 
            !i.IsDeleted && 
            !i.BundleId.HasValue && 
            (i.Location?.LocationType?.IsJobSite != true));
        
        // Items in active bundles that are not at a job site
        var bundleItemsNotAtJobSites = items.Count(i => 
            !i.IsDeleted && 
            i.BundleId.HasValue &&
            i.Bundle != null && !i.Bundle.IsDeleted && i.Bundle.IsActive &&
            (i.Bundle.Location?.LocationType?.IsJobSite != true));
        
        // Items at job sites, standalone and via their bundle
        var itemsByLocationType = items.Count(i => 
            !i.IsDeleted && !i.BundleId.HasValue && i.Location?.LocationType?.IsJobSite == true);
        // This bundle count ignores whether the bundle is active or deleted, while the matching
        // count away from job sites requires an active, undeleted bundle. Items in inactive
        // bundles away from job sites fall into neither bundle count.
        var itemsByBundleJobSite = items.Count(i => 
            !i.IsDeleted && i.BundleId.HasValue && 
            i.Bundle?.Location?.LocationType?.IsJobSite == true);
        
        // Items with no location are also included in standaloneNotAtJobSites, because their null
        // location makes the job-site test fail.
        var itemsWithNoLocation = items.Count(i => 
            !i.IsDeleted && !i.BundleId.HasValue && i.Location == null);

        // === LOCATION LOOKUP ===
        var locations = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == organizationId && l.LocationType != null && l.LocationType.IsJobSite)
            .Select(l => new
            {
                l.Id,
                l.Name,
                LocationTypeName = l.LocationType!.Name
            })
            .ToListAsync();

        // === BREAKDOWN: Standalone Items by Location ===
        var itemsByLocationBreakdown = items
            .Where(i => !i.IsDeleted && !i.BundleId.HasValue)
            .GroupBy(i => i.Location?.Name ?? "No Location")
            .Select(g => new
            {
                LocationName = g.Key,
                Count = g.Count(),
                IsJobSite = g.First().Location?.LocationType?.IsJobSite ?? false,
                TotalCost = g.Sum(i => GetItemTotalCost(i))
            })
            .OrderByDescending(x => x.Count)
            .ToList();

        // === BUNDLE STATISTICS ===
        var bundles = await _context.Bundles
            .Include(b => b.Location)
                .ThenInclude(l => l!.LocationType)
            .Include(b => b.Items)
            .Where(b => b.OrganizationId == organizationId && !b.IsDeleted && b.IsActive)
            .Select(b => new
            {
                BundleName = b.Name,
                LocationName = b.Location!.Name,
                IsJobSite = b.Location.LocationType != null && b.Location.LocationType.IsJobSite,
                ItemCount = b.Items.Count(i => !i.IsDeleted)
            })
            .ToListAsync();

        // === PROPERTY-BASED COUNTS ===
        var propertiesWithCost = items.Count(i => !i.IsDeleted && GetItemCost(i) > 0);
        
        // This count uses the same filters as the two value sums below, so ExpectedInventoryCount
        // covers exactly the items those sums price.
        var expectedInventoryCount = standaloneNotAtJobSites + bundleItemsNotAtJobSites;

        // === VALUE CALCULATIONS ===
        var standaloneValueNotAtJobSites = items
            .Where(i => !i.IsDeleted && !i.BundleId.HasValue && 
                        (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite))
            .Sum(i => GetItemTotalCost(i));

        // The filter mirrors the bundledItems query in CalculateSummaryAsync. At the same moment,
        // StandaloneTotalValue plus BundleTotalValue equals the summary's CurrentInventoryValue.
        var bundleItemsValueNotAtJobSites = items
            .Where(i => !i.IsDeleted && i.BundleId.HasValue && 
                        i.Bundle != null && !i.Bundle.IsDeleted && i.Bundle.IsActive &&
                        (i.Bundle.Location == null || i.Bundle.Location.LocationType == null || !i.Bundle.Location.LocationType.IsJobSite))
            .Sum(i => GetItemTotalCost(i));

        // TotalCurrentValue and ExpectedInventoryValue are the same sum, reported under two names.
        return new
        {
            TotalItems = totalItems,
            DeletedItems = deletedItems,
            ActiveItems = activeItems,
            ItemsInBundles = itemsInBundles,
            StandaloneItems = standaloneItems,
            StandaloneAtJobSites = itemsByLocationType,
            StandaloneNotAtJobSites = standaloneNotAtJobSites,
            BundleItemsAtJobSites = itemsByBundleJobSite,
            BundleItemsNotAtJobSites = bundleItemsNotAtJobSites,
            StandaloneWithNoLocation = itemsWithNoLocation,
            PropertiesWithCost = propertiesWithCost,
            StandaloneTotalValue = standaloneValueNotAtJobSites,
            BundleTotalValue = bundleItemsValueNotAtJobSites,
            TotalCurrentValue = standaloneValueNotAtJobSites + bundleItemsValueNotAtJobSites,
            ExpectedInventoryCount = expectedInventoryCount,
            ExpectedInventoryValue = standaloneValueNotAtJobSites + bundleItemsValueNotAtJobSites,
            LocationStatistics = locations,
            ItemsByLocationBreakdown = itemsByLocationBreakdown,
            BundleStatistics = bundles,
            Explanation = "ExpectedInventoryCount = StandaloneNotAtJobSites + BundleItemsNotAtJobSites (all items not at job sites, including items inside bundles)"
        };
    }

    /// <summary>
    /// Casting to bool? lets an organization with no settings row be told apart from one whose
    /// setting is false.
    /// </summary>
    private async Task<bool> IsCounterSalesModeAsync(int organizationId)
    {
        var settings = await _context.OrganizationSettings
            .AsNoTracking()
            .Where(s => s.OrganizationId == organizationId)
            .Select(s => (bool?)s.CounterSalesMode)
            .FirstOrDefaultAsync();

        // When several rows match, the first one the query returns is used.
        return settings ?? true; // Default true (Counter Sales Mode = Enabled by default)
    }

    /// <summary>
    /// The first start is moved back to a period boundary, so the first period can begin before
    /// startDate. Starts are then added until one reaches endDate, and a start equal to endDate is
    /// excluded. The result is empty only when the aligned first start is already at or after
    /// endDate.
    /// </summary>
    private static List<DateTime> GeneratePeriodStarts(DateTime startDate, DateTime endDate, string periodType)
    {
        var periods = new List<DateTime>();
        DateTime current;

        switch (periodType)
        {
            case "week":
                // DayOfWeek counts Sunday as 0, so weeks begin on Sunday. The time of day of
                // startDate is kept here, while the other cases reset to midnight on the first of
                // a month.
                current = startDate.AddDays(-(int)startDate.DayOfWeek);
                break;
            case "quarter":
                // The start month moves back to the first month of its quarter. For month 5, (5 -
                // 1) / 3 * 3 + 1 gives 4, so the period starts in April.
                current = new DateTime(startDate.Year, ((startDate.Month - 1) / 3) * 3 + 1, 1);
                break;
            case "year":
                current = new DateTime(startDate.Year, 1, 1);
                break;
            default: // month
                current = new DateTime(startDate.Year, startDate.Month, 1);
                break;
        }

        while (current < endDate)
        {
            periods.Add(current);
            // Any unrecognised type steps monthly, which matches the monthly alignment of the
            // default case above.
            current = periodType switch
            {
                "week" => current.AddDays(7),
                "month" => current.AddMonths(1),
                "quarter" => current.AddMonths(3),
                "year" => current.AddYears(1),
                _ => current.AddMonths(1)
            };
        }

        return periods;
    }

    /// <summary>
    /// The end is the start of the next period, so consecutive periods share a boundary instant.
    /// </summary>
    private static DateTime GetPeriodEnd(DateTime periodStart, string periodType)
    {
        return periodType switch
        {
            "week" => periodStart.AddDays(7),
            "month" => periodStart.AddMonths(1),
            "quarter" => periodStart.AddMonths(3),
            "year" => periodStart.AddYears(1),
            _ => periodStart.AddMonths(1)
        };
    }

    private static string GetPeriodLabel(DateTime periodStart, string periodType)
    {
        // For quarters, month 7 gives (7 - 1) / 3 + 1 = 3, so the label is "Q3". Month names
        // follow the current culture.
        return periodType switch
        {
            "week" => $"Week of {periodStart:MMM dd}",
            "month" => periodStart.ToString("MMM yyyy"),
            "quarter" => $"Q{((periodStart.Month - 1) / 3) + 1} {periodStart.Year}",
            "year" => periodStart.Year.ToString(),
            _ => periodStart.ToString("MMM yyyy")
        };
    }
}
