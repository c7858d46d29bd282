/*
 * Builds the inventory page's AJAX data from one shared query pipeline. StockItems gives the
 * organization's base query, and FilterByLocation, FilterByBuilders and FilterByTemplateProperties
 * narrow it while it is still an IQueryable, so the database does the filtering. The card search
 * then counts items per template in the database, loads those templates, and applies price and
 * cost ranges, search, the stock filter and paging in memory. The two option methods reduce the
 * filtered items to distinct template ids and read categories, vendors or property values for
 * those templates. The stock table starts from BuildItemStockViewModelAsync and trims that result
 * afterwards.
 */
using Flex.Models;
using Flex.ViewModels.Inventory;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The inventory page's AJAX parts: the all-items card search, the filter panel's options, the
/// location tree and the stock table of one template. All count stock items: live items of the
/// organization that are not inside a bundle and not at a job site.
/// </summary>
public partial class InventoryViewModelBuilder
{
    public async Task<ConsolidatedInventoryIndexViewModel> BuildAllItemsCardSearchViewModelAsync(
        ApplicationUser user, string? search, List<int>? locationIds, List<int>? categoryIds, List<int>? templateBuilderIds,
        bool showUnassigned, Dictionary<string, string>? propertyFilters, decimal? minPrice, decimal? maxPrice,
        decimal? minCost, decimal? maxCost, List<int>? vendorIds, string? stockFilter, bool locationFilterWasPresent,
        int page = 1, int pageSize = 50)
    {
        var orgId = user.OrganizationId;
        // FilterByLocation applies only when locationFilterWasPresent is set and the list is not
        // null. A present but empty list keeps no items, because no location id is contained in
        // it.
        var items = FilterByLocation(StockItems(orgId), locationIds, locationFilterWasPresent);
        items = FilterByBuilders(items, templateBuilderIds, showUnassigned);
        items = FilterByTemplateProperties(items, categoryIds, propertyFilters);
        if (vendorIds?.Count > 0)
        {
            // An id of -1 in the vendor list also keeps items with no template, no import job or
            // no vendor. Any other id keeps items whose template's import job has that vendor.
            var withoutVendor = vendorIds.Contains(-1);
            items = items.Where(i => (i.Template != null && i.Template.ImportJob != null && i.Template.ImportJob.VendorId != null
                    && vendorIds.Contains(i.Template.ImportJob.VendorId.Value))
                || (withoutVendor && (i.Template == null || i.Template.ImportJob == null || i.Template.ImportJob.VendorId == null)));
        }

        // All items without a template land in one group with a null key. That group becomes the
        // unassigned count further down.
        var counts = await items.GroupBy(i => i.TemplateId).Select(g => new { TemplateId = g.Key, Count = g.Count() }).ToListAsync();
        var templateIds = counts.Where(c => c.TemplateId.HasValue).Select(c => c.TemplateId!.Value).ToList();
        // IgnoreQueryFilters drops the context's global filters for this load, so the organization
        // check is written out again here.
        var templates = await _context.ItemTemplates.IgnoreQueryFilters()
            .Include(t => t.TemplateBuilder).Include(t => t.Categories).Include(t => t.Barcodes).Include(t => t.Properties)
            .Where(t => templateIds.Contains(t.Id) && t.OrganizationId == orgId)
            .ToListAsync();

        // Price and cost live as template properties ("Unit Price", "Cost"); a range drops
        // templates whose value is missing or not a number.
        templates = templates.Where(t => InRange(t, "Unit Price", minPrice, maxPrice) && InRange(t, "Cost", minCost, maxCost)).ToList();
        // counts.First always finds a match, because every loaded template id came from counts.
        var rows = templates.Select(t => new InventoryIndexRowViewModel
        {
            ItemTemplateId = t.Id,
            ItemName = t.Name,
            TemplateBuilderName = t.TemplateBuilder?.Name,
            PrimaryBarcode = t.PrimaryBarcode,
            InventoryCount = counts.First(c => c.TemplateId == t.Id).Count,
            Categories = t.Categories.Select(c => new CategoryViewModel { Id = c.Id, Name = c.Name, IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue }).OrderBy(c => c.Name).ToList()
        }).ToList();

        var unassignedCount = counts.Where(c => !c.TemplateId.HasValue).Sum(c => c.Count);
        // The price and cost ranges run in memory on templates, and the category and property
        // filters require a template. The unassigned row is left out whenever any of these filters
        // is set.
        var templateFiltersSet = categoryIds?.Count > 0 || propertyFilters?.Count > 0 || minPrice.HasValue || maxPrice.HasValue
            || minCost.HasValue || maxCost.HasValue;
        if (unassignedCount > 0 && !templateFiltersSet)
            rows.Add(new InventoryIndexRowViewModel { ItemName = "Unassigned Items", InventoryCount = unassignedCount });

        // Search runs after the unassigned row is added, so a term such as "unassigned" can match
        // that row. A row with no barcode is searched as an empty string.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            rows = rows.Where(r => r.ItemName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (r.PrimaryBarcode ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Every row here has stock, so "out" leaves none and "in" keeps all.
        if (stockFilter == "out") rows.Clear();

        // Sorting on the bool puts false first, so the unassigned row goes after the named rows.
        rows = rows.OrderBy(r => r.IsUnassigned).ThenBy(r => r.ItemName).ToList();
        // For example, page 0 becomes 1 and pageSize 500 becomes 200. Page 3 with size 50 skips
        // 100 rows. The totals below count every row, not just the returned page.
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 1, 200);
        return new ConsolidatedInventoryIndexViewModel
        {
            Rows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            TotalItemCount = rows.Count,
            TotalInventoryCount = rows.Sum(r => r.InventoryCount),
            UnassignedCount = unassignedCount,
            CurrentPage = page,
            PageSize = pageSize
        };
    }

    public async Task<object> GetInventoryFilterOptionsAsync(ApplicationUser user, List<int>? templateBuilderIds, bool showUnassigned, List<int>? locationIds)
    {
        // Here a non-null locationIds alone counts as a present filter, so an empty list yields no
        // options.
        var items = FilterByLocation(StockItems(user.OrganizationId), locationIds, locationIds != null);
        items = FilterByBuilders(items, templateBuilderIds, showUnassigned);
        var templateIds = await items.Where(i => i.TemplateId.HasValue).Select(i => i.TemplateId!.Value).Distinct().ToListAsync();

        // Each category's count is the number of matching templates that carry it, grouped by id
        // and name.
        var categories = await _context.ItemTemplates
            .Where(t => templateIds.Contains(t.Id))
            .SelectMany(t => t.Categories)
            .GroupBy(c => new { c.Id, c.Name })
            .Select(g => new { id = g.Key.Id, name = g.Key.Name, count = g.Count() })
            .OrderBy(c => c.name)
            .ToListAsync();
        // A vendor is listed only if it belongs to the organization and is the vendor of an import
        // job behind one of the matching templates.
        var vendors = await _context.Vendors
            .Where(v => v.OrganizationId == user.OrganizationId
                && _context.ItemTemplates.Any(t => templateIds.Contains(t.Id) && t.ImportJob != null && t.ImportJob.VendorId == v.Id))
            .OrderBy(v => v.Name)
            .Select(v => new { id = v.Id, name = v.Name })
            .ToListAsync();
        // The lowercase anonymous member names are the keys the caller receives after
        // serialization.
        return new { categories, vendors, templateCount = templateIds.Count };
    }

    public async Task<List<LocationTreeNodeViewModel>> BuildLocationTreeViewModelAsync(ApplicationUser user)
    {
        // Builds the full index view in "location" mode and returns only its tree.
        var index = await BuildIndexViewModelAsync(user, "location", null, null, null, null);
        return index.LocationTree;
    }

    public async Task<object> GetInventoryPropertyOptionsAsync(ApplicationUser user, int? templateBuilderId, bool showUnassigned, List<int>? locationIds)
    {
        // Unlike the filter options, a location filter applies here only when the list is
        // non-empty. The single builder id becomes a one-element list.
        var items = FilterByLocation(StockItems(user.OrganizationId), locationIds, locationIds?.Count > 0);
        items = FilterByBuilders(items, templateBuilderId.HasValue ? new List<int> { templateBuilderId.Value } : null, showUnassigned);
        var templateIds = await items.Where(i => i.TemplateId.HasValue).Select(i => i.TemplateId!.Value).Distinct().ToListAsync();

        // Null and empty values are skipped, and Distinct removes repeated name and value pairs in
        // the database before grouping.
        var values = await _context.ItemTemplateProperties
            .Where(p => templateIds.Contains(p.ItemTemplateId) && p.PropertyValue != null && p.PropertyValue != "")
            .Select(p => new { p.PropertyName, p.PropertyValue })
            .Distinct()
            .ToListAsync();
        // Each property name becomes one entry listing its distinct values, with names and values
        // sorted.
        return values
            .GroupBy(v => v.PropertyName)
            .OrderBy(g => g.Key)
            .Select(g => new { name = g.Key, values = g.Select(v => v.PropertyValue).OrderBy(v => v).ToList() })
            .ToList();
    }

    public async Task<ItemStockViewModel> BuildItemsStockViewModelAsync(ApplicationUser user, int? itemTemplateId, List<int>? locationIds,
        List<int>? categoryIds, Dictionary<string, string>? propertyFilters, bool locationFilterWasPresent)
    {
        var vm = await BuildItemStockViewModelAsync(user, itemTemplateId);
        if (locationFilterWasPresent)
            vm.LocationGroups = vm.LocationGroups.Where(g => g.LocationId.HasValue && locationIds!.Contains(g.LocationId.Value)).ToList();

        // Category and property filters narrow the rows to items that carry them.
        if (categoryIds?.Count > 0 || propertyFilters?.Count > 0)
        {
            // These filters test the item's own categories and properties, whereas the card search
            // tests the template's.
            var itemIds = vm.LocationGroups.SelectMany(g => g.Items).Select(r => r.ItemId).ToList();
            var matching = _context.Items.Where(i => itemIds.Contains(i.Id));
            if (categoryIds?.Count > 0)
                matching = matching.Where(i => i.Categories.Any(c => categoryIds.Contains(c.Id)));
            // Each property pair adds one more condition, so an item must match all pairs.
            foreach (var (name, value) in propertyFilters ?? new())
                matching = matching.Where(i => i.Properties.Any(p => p.PropertyName == name && p.PropertyValue == value));
            var keep = (await matching.Select(i => i.Id).ToListAsync()).ToHashSet();
            foreach (var group in vm.LocationGroups)
            {
                group.Items = group.Items.Where(r => keep.Contains(r.ItemId)).ToList();
                // ItemCount is reset to the kept rows so that the group and page totals stay
                // consistent.
                group.ItemCount = group.Items.Count;
            }
            vm.LocationGroups = vm.LocationGroups.Where(g => g.Items.Count > 0).ToList();
        }
        // The total is recomputed from the groups even when no filter ran.
        vm.TotalInventoryCount = vm.LocationGroups.Sum(g => g.ItemCount);
        return vm;
    }

    /// <summary>
    /// Items with no location, or whose location has no type, count as stock.
    /// </summary>
    private IQueryable<Item> StockItems(int orgId) => _context.Items
        .Where(i => !i.IsDeleted && i.OrganizationId == orgId && i.BundleId == null
            && (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite));

    private static IQueryable<Item> FilterByLocation(IQueryable<Item> items, List<int>? locationIds, bool filterPresent) =>
        filterPresent && locationIds != null
            ? items.Where(i => i.LocationId.HasValue && locationIds.Contains(i.LocationId.Value))
            : items;

    /// <summary>
    /// Selected builders keep items whose template belongs to one of them; "unassigned" keeps items
    /// with no template or a template outside every builder; both together keep either.
    /// </summary>
    private static IQueryable<Item> FilterByBuilders(IQueryable<Item> items, List<int>? templateBuilderIds, bool showUnassigned)
    {
        var ids = templateBuilderIds ?? new List<int>();
        if (ids.Count == 0 && !showUnassigned) return items;
        // For example, ids [4] with showUnassigned keeps an item whose template has builder 4, and
        // an item with no template. An item whose template has builder 7 is dropped.
        return items.Where(i =>
            (i.Template != null && i.Template.TemplateBuilderId != null && ids.Contains(i.Template.TemplateBuilderId.Value))
            || (showUnassigned && (i.Template == null || i.Template.TemplateBuilderId == null)));
    }

    private static IQueryable<Item> FilterByTemplateProperties(IQueryable<Item> items, List<int>? categoryIds, Dictionary<string, string>? propertyFilters)
    {
        if (categoryIds?.Count > 0)
            items = items.Where(i => i.Template != null && i.Template.Categories.Any(c => categoryIds.Contains(c.Id)));
        // Each property pair adds a condition, so a template must carry every name and value pair
        // exactly.
        foreach (var (name, value) in propertyFilters ?? new())
            items = items.Where(i => i.Template != null && i.Template.Properties.Any(p => p.PropertyName == name && p.PropertyValue == value));
        return items;
    }

    /// <summary>
    /// When neither bound is set, the template passes even without the property. Otherwise the
    /// value must parse with invariant culture: "1,250.00" with min 1000 passes, but "$12" fails
    /// NumberStyles.Number and drops the template.
    /// </summary>
    private static bool InRange(ItemTemplate template, string propertyName, decimal? min, decimal? max)
    {
        if (!min.HasValue && !max.HasValue) return true;
        var raw = template.Properties?.FirstOrDefault(p => p.PropertyName == propertyName)?.PropertyValue;
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            && (!min.HasValue || value >= min.Value) && (!max.HasValue || value <= max.Value);
    }
}
