using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Service for generating financial reports that track inventory costs
/// across locations, bundles, and item properties.
/// </summary>
public partial class FinancialReportService : IFinancialReportService
{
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
        // deletedItems + activeItems always equals totalItems.
        var deletedItems = items.Count(i => i.IsDeleted);
        var activeItems = items.Count(i => !i.IsDeleted);
        // Every active item is either bundled or standalone, so itemsInBundles + standaloneItems
        // equals activeItems.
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
        // Unlike the not-at-job-site bundle count, this ignores whether the bundle is active or
        // deleted. So at-job-site plus not-at-job-site bundle items may be fewer or more than
        // itemsInBundles.
        var itemsByBundleJobSite = items.Count(i => 
            !i.IsDeleted && i.BundleId.HasValue && 
            i.Bundle?.Location?.LocationType?.IsJobSite == true);
        
        // These items are also included in standaloneNotAtJobSites, since a null location never
        // counts as a job site.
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
        
        // The count filters mirror the value filters below, so this count and
        // ExpectedInventoryValue cover the same items. A bundled item whose bundle is inactive,
        // deleted or not loaded is in neither.
        var expectedInventoryCount = standaloneNotAtJobSites + bundleItemsNotAtJobSites;

        // === VALUE CALCULATIONS ===
        var standaloneValueNotAtJobSites = items
            .Where(i => !i.IsDeleted && !i.BundleId.HasValue && 
                        (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite))
            .Sum(i => GetItemTotalCost(i));

        // This filter must stay in step with bundleItemsNotAtJobSites. A missing bundle location
        // or location type counts as not at a job site, the same as the null-propagating check
        // there.
        var bundleItemsValueNotAtJobSites = items
            .Where(i => !i.IsDeleted && i.BundleId.HasValue && 
                        i.Bundle != null && !i.Bundle.IsDeleted && i.Bundle.IsActive &&
                        (i.Bundle.Location == null || i.Bundle.Location.LocationType == null || !i.Bundle.Location.LocationType.IsJobSite))
            .Sum(i => GetItemTotalCost(i));

        // ExpectedInventoryValue and TotalCurrentValue are the same sum. The property names here
        // are the shape callers receive.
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
    /// Get monthly invoice trends for an organization.
    /// Groups invoices by month with counts per status and summed amounts.
    /// </summary>
    public async Task<List<MonthlyInvoiceTrend>> GetMonthlyInvoiceTrend(
        int organizationId,
        int months = 12)
    {
        // The window starts at this exact instant, not at a month boundary, so the oldest month is
        // partial. Run mid-month with months = 12, only the second half of that month a year ago
        // is counted. With months = 0 only invoices from now on are included.
        var startDate = DateTime.UtcNow.AddMonths(-months);

        // Invoices dated exactly at the Unix epoch are taken regardless of the window and re-dated
        // to now, so they always fall into the current month's group.
        var invoices = await _context.Invoices
            .Where(i => i.OrganizationId == organizationId && !i.IsDeleted && 
                       (i.InvoiceDate >= startDate || i.InvoiceDate == DateTime.UnixEpoch))
            .Select(i => new
            {
                i.Id,
                Date = i.InvoiceDate == DateTime.UnixEpoch ? DateTime.UtcNow : i.InvoiceDate,
                IsTaxable = true,
                VendorId = i.VendorId,
                CustomerId = i.CustomerId,
                Status = i.Status,
                Subtotal = i.Total - i.TaxAmount,
                i.TaxAmount
            })
            .ToListAsync();

        // Group by month and calculate trend
        var monthlyTrend = invoices
            .GroupBy(i => new { i.Date.Year, i.Date.Month })
            .Select(g =>
                new MonthlyInvoiceTrend(
                    g.Key.Year,
                    g.Key.Month,
                    g.Count(i => i.Status == InvoiceStatus.Draft),
                    g.Count(i => i.Status == InvoiceStatus.Completed),
                    g.Count(i => i.Status == InvoiceStatus.Void),
                    g.Sum(i => i.Subtotal),
                    g.Sum(i => i.TaxAmount),
                    g.Sum(i => i.Subtotal) + g.Sum(i => i.TaxAmount)
                )
            )
            .OrderBy(m => m.Year)
            .ThenBy(m => m.Month)
            .ToList();

        // Sorted oldest first. Months without invoices have no entry rather than a zero row.
        return monthlyTrend;
    }
}
