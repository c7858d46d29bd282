/*
 * Builds the stock-summary data for one organization from Entity Framework queries and stored
 * procedures run through `_syncService`. Loose job, sales-order and in-transit balance rows are
 * turned into per-item allocations by `InventoryStockService.ComputeAllocate` and subtracted from
 * on-hand quantities. In-stock items and synthetic stock-customisation items are merged into one
 * list, and items left with no stock are filtered out. `GetSummaryAsync` then groups that list by
 * the key from `build` and returns one row per group with codes, template codes, category values,
 * cost and a summed quantity. The `StockSummary` action renders the filtered list through the
 * shared Index view.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Hubs;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.SignalR;
using Flex.Core.Entities;
using Staging = Flex.Core.Entities.Items.Staging;
namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
	/// <summary>
	/// Needs a signed-in user whose organization id resolves, because `.Value` on a null id throws.
	/// An item is kept only when available plus slot-on-hand minus its loose allocation is at least
	/// 1. For example, available 3, slot 0 and allocated 3 gives 0, so the item is dropped.
	/// </summary>
	[HttpGet]
	public async Task<IActionResult> StockSummary(
        string? search, string? location, string? type,
        int page = 1, string? sortBy = null, string? sortDir = "asc")
    {
        var user  = (await _userManager.GetUserAsync(User))!;
        var orgId = GetUserOrgId(user)!.Value;

        // The job and sales-order pivots have different element types, so both are cast to object
        // before they are concatenated. Job rows come first.
        var jobLooseItems  = await LoadSplitJobLoosePivotsAsync(orgId);
        var soLooseItems   = await LoadSplitSOLoosePivotsAsync(orgId);
        var allLooseItems  = jobLooseItems.Cast<object>().Concat(soLooseItems.Cast<object>()).ToList();
        var summaryAllocate = InventoryStockService.ComputeAllocate(allLooseItems.Cast<object>().ToList());

        // Only items at the user's own location are loaded here. `GetSummaryListItemsAsync` does
        // not pass a location.
        var list = await _itemService.GetItemsAsync(orgId, user.LocationId, itemStatus: "In stock");
        list = list.Where(i =>
            (i.AvailableQuantity.GetValueOrDefault() + i.SlotOnHand.GetValueOrDefault()
             - summaryAllocate.GetValueOrDefault(i.ItemId)) >= 1).ToList();
			// Resolves the same organization id a second time. The rest of the view setup uses it.
			var orgId2 = GetUserOrgId(user)!.Value;
			ViewData["ItemTypeOptions"]       = ItemTypeOptions(orgId2);
			ViewData["SearchPlaceholderText"] = GetSearchPlaceholderText(orgId2);
			// Falls back to an empty string when the organization has no SEARCH_TYPE setup row.
			ViewData["SearchTypeRaw"] = await _context.Setups
				.Where(s => s.OrganizationId == orgId2 && s.SetupCode == "SEARCH_TYPE")
				.Select(s => s.InputValue).FirstOrDefaultAsync() ?? "";

			PopulateSetupDropdowns(orgId2);

			ViewData["ColorOptions"]    = await LoadColorOptionsAsync(orgId2);
			ViewData["IsFilterSidebar"] = true;
			ViewData["SidebarMode"]     = "stock-summary-list";
			ViewData["HideQtyColumns"]  = InventoryStockService.IsHideQtyColumns(_context, orgId);
        // Renders the shared "Index" view and sorts by "Dim1" when no sort column is given.
        return View("Index", _presenter.BuildViewModel(list, search, location, type,
            page, sortBy: sortBy ?? "Dim1", sortDir: sortDir));
    }

	/// <summary>
	/// Runs the same job-then-sales-order concatenation as the StockSummary action, so callers get
	/// one object list that `ComputeAllocate` accepts.
	/// </summary>
	private async Task<List<object>> GetSummaryLooseItemsAsync(int orgId) { var jobLooseItems = await LoadSplitJobLoosePivotsAsync(orgId); var soLooseItems = await LoadSplitSOLoosePivotsAsync(orgId); return jobLooseItems.Cast<object>().Concat(soLooseItems.Cast<object>()).ToList(); }
	/// <summary>
	/// Loads in-stock items for every location and merges the customisation items into them. It
	/// then keeps only items that still have stock: with qty columns hidden, free stock after loose
	/// allocation must be above zero. Otherwise, available and slot-on-hand must not both be zero.
	/// </summary>
	private async Task<List<Flex.Models.Item>> GetSummaryListItemsAsync(int orgId)
    {
        var items = await _itemService.GetItemsAsync(orgId, itemStatus: "In stock");

        var customisationAllocation = await LoadCustomisationAllocationAsync(orgId);
        var customisationItems = await GetStockCustomisationItemsAsync(orgId, customisationAllocation);
        // Each customisation item's quantity grows by its Dim7 column passed through
        // `AsInt().AtLeast(0)`. A missing ColumnValues or a missing Dim7 entry adds 0.
        customisationItems.ForEach(item => item.Quantity += item.ColumnValues?.GetValueOrDefault("Dim7")?.AsInt().AtLeast(0) ?? 0);
        // `ToDictionary` throws if the in-stock list holds the same ItemId twice.
        var byItemId = items.ToDictionary(item => item.ItemId);
        foreach (var customisationItem in customisationItems)
        {
            // When a customisation item shares an id with an in-stock item, its quantity is added
            // to that item and it is not appended. For example, stock 4 plus customisation 2 gives
            // one item with 6.
            if (byItemId.TryGetValue(customisationItem.ItemId, out var existingItem))
            {
                existingItem.Quantity += customisationItem.Quantity;
                continue;
            }

            items.Add(customisationItem);
        }

        var hideQty = InventoryStockService.IsHideQtyColumns(_context, orgId);
        var looseItems = await GetSummaryLooseItemsAsync(orgId);
        var summaryAllocate = InventoryStockService.ComputeAllocate(looseItems.Cast<object>().ToList());
        return items.Where(i => {
            // Items with `NoColorSizeTemplate` set and a non-empty Reference are always excluded,
            // whatever their quantity.
            if (i.NoColorSizeTemplate == true && !i.Reference.IsNullOrEmpty()) return false;
            if (hideQty)
                return i.AvailableQuantity.GetValueOrDefault() + i.SlotOnHand.GetValueOrDefault()
                    - summaryAllocate.GetValueOrDefault(i.ItemId) > 0;
            // Null quantities count as zero, so an item is dropped only when both values are null
            // or zero.
            return !(i.AvailableQuantity.GetValueOrDefault() == 0 && i.SlotOnHand.GetValueOrDefault() == 0);
        }).ToList();
    }

	/// <summary>
	/// Returns one tuple per group of items sharing the key from `build`. Loose rows are loaded
	/// only when `jobIds` is non-null. Without them, every allocation lookup yields 0 and no
	/// reserved-quantity override applies.
	/// </summary>
	private async Task<List<(
        string  Fingerprint,
        List<Item> Items,
        string? Code1, string? Code2,
        object?[] Templates,
        object?[] DimValues,
		decimal Cost,
        decimal Qty
    )>> GetSummaryAsync(int orgId, IEnumerable<int>? catIds, IEnumerable<int>? locIds = null, IEnumerable<int>? jobIds = null)
    {
        var hasLooseFilter = jobIds != null;
        var looseItems = new List<object>();
        if (hasLooseFilter)
        {
            looseItems = await GetSummaryLooseItemsAsync(orgId);
        }

        var items = await GetSummaryListItemsAsync(orgId);
        var defaultQuantityByItemId = items.ToDictionary(i => i.ItemId, i => i.Quantity);
        // Only when qty columns are shown does each loose row replace its item's default quantity
        // with ReservedQty, which is read through `dynamic`. A row type without ItemId or
        // ReservedQty throws at runtime, and an ItemId missing from the list adds a new entry.
        if (hasLooseFilter && !InventoryStockService.IsHideQtyColumns(_context, orgId))
        {
            foreach (dynamic loose in looseItems)
                defaultQuantityByItemId[loose.ItemId] = loose.ReservedQty;
        }

        var allocate = InventoryStockService.ComputeAllocate(looseItems.Cast<object>().ToList());

		// Keeps template-type categories whose IsTemplate is true or null. Only an explicit false
		// excludes a category.
		var validTemplateCategoryIds = await _context.Categories
            .Where(c => c.OrganizationId == orgId
                && c.CategoryType == "Template"
                && c.IsTemplate != false)
            .Select(c => c.CategoryId)
            .ToListAsync();
        var itemCategoryIds = await _context.ItemCategories
            .Where(vc => vc.OrganizationId == orgId
                && validTemplateCategoryIds.Contains(vc.CategoryId))
            .Select(vc => new { vc.ItemId, vc.CategoryId, vc.CategoryValue })
            .ToListAsync();

        var templateIds = items.Where(i => i.TemplateId != null).Select(i => i.TemplateId!.Value).Distinct().ToList();
        var templates = await _context.Items.Where(i => templateIds.Contains(i.ItemId)).ToDictionaryAsync(i => i.ItemId);

        var locIdList   = locIds?.ToList()   ?? [];

		// Builds a per-template map of its Color05, Color06, Size05 and Size06 values. The inner
		// `ToDictionary` throws if a template has the same property code twice.
		var templatePropMaps = (await _context.ItemProperties
			.Where(p => p.OrganizationId == orgId
				&& templateIds.Contains(p.ItemId)
				&& (p.PropertyCode == "Color05" || p.PropertyCode == "Color06"
				 || p.PropertyCode == "Size05"  || p.PropertyCode == "Size06"))
			.ToListAsync())
			.GroupBy(p => p.ItemId)
			.ToDictionary(g => g.Key, g => g.ToDictionary(p => p.PropertyCode, p => p.PropertyValue));

		foreach (var item in items)
        {
            // Items with no template, or whose template was not loaded, are skipped.
            if (item.TemplateId == null || !templates.TryGetValue(item.TemplateId.Value, out var template)) continue;
            InventoryStockService.EnsureDefaultCustomisationColors(item, template);
        }

		// An item without a template is looked up under key 0, which normally has no map, so a
		// null map is passed.
		bool isCustomization(Item i) =>
			InventoryStockService.IsCustomizedUnit(i, templatePropMaps.GetValueOrDefault(i.TemplateId ?? 0));

		// Templated items that are not customised load categories through their template id.
		// Untemplated or customised items are treated as unique and use their own id.
		var templateCatLoadIds = items.Where(i => i.TemplateId != null && !isCustomization(i)).Select(i => i.TemplateId!.Value).Distinct().ToList();
		var uniqueItemIds      = items.Where(i => i.TemplateId == null || isCustomization(i)).Select(i => i.ItemId).Distinct().ToList();
		var catIdList = catIds?.ToList()  ?? [];

		List<(int ItemId, int CategoryId, string CategoryValue)> cats;
		// With no category filter, the first `Where` keeps rows of untemplated items: the ternary
		// reduces to `templateCatIds.Contains`, because an empty `catIdList` contains nothing. The
		// second `Where` then keeps rows of unique items, or rows in categories whose IsTemplate
		// is true.
		if (catIdList.Count == 0)
		{
			var validCatIds    = await _context.Categories.Where(c => c.OrganizationId == orgId && c.IsTemplate == true).Select(c => c.CategoryId).ToListAsync();
			var templateCatIds = items.Where(i => i.TemplateId == null).Select(i => (int?)i.TemplateId ?? i.ItemId).Distinct().ToList();
			cats = itemCategoryIds
				.Where(c => templateCatIds.Contains(c.ItemId) && catIdList.Count == 0
					? true
					: catIdList.Contains(c.CategoryId))
				.Where(c => uniqueItemIds.Contains(c.ItemId)
				 || validCatIds.Contains(c.CategoryId))
				.Select(c => new { c.ItemId, c.CategoryId, c.CategoryValue })
				.ToList()
				.Select(c => check(c.ItemId, c.CategoryId, c.CategoryValue))
				.ToList();
		}
		else
		{
			// With a filter, only rows in the requested categories that belong to templates of
			// non-customised items are kept.
			cats = itemCategoryIds
				.Where(ix => (catIds == null || catIdList.Contains(ix.CategoryId)) && templateCatLoadIds.Contains(ix.ItemId))
				.Select(c => new { c.ItemId, c.CategoryId, c.CategoryValue })
				.ToList()
				.Select(c => check(c.ItemId, c.CategoryId, c.CategoryValue))
				.ToList();
		}

        var allItemIds = items.Select(i => i.ItemId).ToList();
        // Loads every property of the listed items keyed by (ItemId, code). A duplicate pair makes
        // `ToDictionaryAsync` throw.
        var itemProps  = await _context.ItemProperties.Where(p => allItemIds.Contains(p.ItemId) && p.OrganizationId == orgId).ToDictionaryAsync(p => (p.ItemId, p.PropertyCode), p => p.PropertyValue);

        // When no row matches, `FirstOrDefault` returns a default tuple whose CategoryValue is
        // null, which maps to "none".
        string itemCatValue(int itemId, int catId) => cats.FirstOrDefault(c => c.ItemId == itemId && c.CategoryId == catId).CategoryValue ?? "none";

        // Every item returned by `enetf` gets Customised set to true before grouping. The `!` only
        // silences the null warning.
        enetf(items, itemProps, itemCatValue)!.ToList().ForEach(c => c.Customised = true);

        return items
			.GroupBy(i => build(i, itemProps, itemCatValue))
			.Select(g =>
			{
				// The member with the largest Quantity supplies cost, codes and category values.
				// On ties the first in group order wins, because `OrderByDescending` is stable.
				var representative = g.OrderByDescending(i => i.Quantity).First();
				// Per member, the quantity comes from the reserved-quantity override when one
				// exists, else from the item. When qty columns are shown, only the free part (qty -
				// allocated) counts. For example, qty 10 with 4 allocated gives 6.
				var itemTotals = g.Select(i =>
				{
					var qty = defaultQuantityByItemId.GetValueOrDefault(i.ItemId, i.Quantity);
					var allocated = allocate.GetValueOrDefault(i.ItemId);
					var free = qty - allocated;
					// The `Sum` then clamps each member's free part at zero, so free values 6 and
					// -2 total 6. With qty columns hidden, raw quantities are summed without
					// clamping.
					return InventoryStockService.IsHideQtyColumns(_context, orgId) ? qty : free;
				}).Sum(qty => InventoryStockService.IsHideQtyColumns(_context, orgId) ? qty : Math.Max(0M, qty));
				// Lists the codes of all templates referenced by the whole item list, not just
				// this group. Ids whose template was not loaded fall back to the id as text.
				var templateCodes = templateIds.Select(id => (object?)(templates.GetValueOrDefault(id)?.ItemCode ?? id.ToString())).ToArray();
				// Holds one value per requested category id, in request order. It is empty when no
				// category filter was given.
				var dimValues = catIdList.Select(catId => (object?)itemCatValue(representative.ItemId, catId)).ToArray();
				var code1 = itemProps.GetValueOrDefault((representative.ItemId, "Code1"));
				var code2 = itemProps.GetValueOrDefault((representative.ItemId, "Code2"));
				return (
					Fingerprint: g.Key,
					Items: g.ToList(),
					Code1: code1,
					Code2: code2,
					Templates: templateCodes,
					DimValues: dimValues,
					Cost: representative.Cost,
					Qty: itemTotals
				);
			}).ToList();

		(int ItemId, int CategoryId, string CategoryValue) check(int itemId, int catId, string? val)
		{
			// A requested category, or no filter at all, keeps the value or "none". A value
			// outside the filter becomes "INVALID", and a missing one "none".
			if (catIdList.Count == 0 || catIdList.Contains(catId))
				return (itemId, catId, val ?? "none");
			else
				return (itemId, catId, val is not null
					? "INVALID" : "none");
		}
    }
    #region INTERNAL METHODS
    /// <summary>
    /// Maps each job balance row, then adds split quantities to each row whose lot is the split's
    /// shipping lot. The split's source or custom lot decides which of the two totals grows.
    /// </summary>
    private async Task<List<ga<int, int, int, int, int, string?, string?>>> LoadSplitJobLoosePivotsAsync(int orgId)
    {
        var result = await _syncService.ExecuteQueryAsync("usp_LooseItemBalanceJob",  0, [ 0, orgId ]);
        var list = result.Values.Select(r => new ga<int, int, int, int, int, string?, string?>
        {
            LotId       = r["lot_id"].AsInt(),
            ColorId     = r["color_id"].AsInt(),
            SizeId      = r["size_id"].AsInt(),
            ColorIndex  = r["color_index"].AsInt(),
            SizeIndex   = r["size_index"].AsInt(),
            TemplateId  = r["template_id"].AsInt(),
            Code1       = r["item_code1"].AsString(),
            Code2       = r["item_code2"].AsString(),
        }).ToList();

        // Any exception from the split query or loop is swallowed. The rows are returned with
        // whatever split totals were added before the failure.
        try
        {
            var splits = await _syncService.ExecuteQueryAsync("usp_LooseItemIssueSplitJob", 0, [ 0, orgId]);
            var splitMaps = splits.Values.Select(r => new
            {
                ShippingLotId  = r["shipping_lot_id"].AsInt(),
                SourceLotId    = r["source_lot_id"].AsInt(),
                CustomLotId    = r["custom_lot_id"].AsInt(),
                AllocatedQty   = r["allocated_quantity"].AsInt(),
            }).ToList();
            foreach (var row in list)
            {
                // Each row scans the whole split list. For example, a split with shipping lot 5,
                // source lot 5 and quantity 3 adds 3 to the SplittingSource of lot 5.
                foreach(var split in splitMaps.Where(m => m.ShippingLotId == row.LotId))
                {
                    if(split.SourceLotId == row.LotId)
                        row.SplittingSource += split.AllocatedQty;
                    else if(split.CustomLotId == row.LotId)
                        row.SplittingCustom += split.AllocatedQty;
                }
            }

        }
        catch { }
        return list;
    }

	/// <summary>
	/// Unlike the job version, split totals here are grouped by source lot (issued) and by custom
	/// lot (received) across all splits, whatever their shipping lot. In-transit balance rows are
	/// appended before projection.
	/// </summary>
	private async Task<List<md<int, int, int?, int, int, string?, string?>>> LoadSplitSOLoosePivotsAsync(int orgId)
	{
		var result = await _syncService.ExecuteQueryAsync("usp_LooseItemBalanceSO", 0, [0, orgId]);
		var rows = result.Values.Select(r => new
		{
			LotId       = r["lot_id"].AsInt(),
			ColorId     = r["color_id"].AsInt(),
			SizeId      = r["size_id"].AsInt(),
			ColorIndex  = r["color_index"].AsInt(),
			SizeIndex   = r["size_index"].AsInt(),
			TemplateId  = r["template_id"].AsInt(),
			Code1       = r["item_code1"].AsString(),
			Code2       = r["item_code2"].AsString(),
		}).ToList();

		// The maps start empty, so if the split query throws, every row gets 0 for both split
		// totals.
		Dictionary<int,int> splitMapIssued = [];
		Dictionary<int,int> splitMapReceived = [];
		try
		{
			var splits = await _syncService.ExecuteQueryAsync("usp_LooseItemIssueSplitSO",0, [0, orgId]);
			var splitMaps = splits.Values.Select(r => new
			{
				ShippingLotId  = r["shipping_lot_id"].AsInt(),
				SourceLotId    = r["source_lot_id"].AsInt(),
				CustomLotId    = r["custom_lot_id"].AsInt(),
				AllocatedQty   = r["allocated_quantity"].AsInt(),
			}).ToList();

			splitMapIssued = splitMaps
				.Where(m => m.SourceLotId != null)
				.GroupBy(m => m.SourceLotId ?? 0)
				.Select(g => new { g.Key, TotalIssued  = g.Sum(m => m.AllocatedQty) })
				.ToDictionary(x => x.Key, x => x.TotalIssued);
			splitMapReceived = splitMaps
				.Where(m => m.CustomLotId != null)
				.GroupBy(m => m.CustomLotId ?? 0)
				.Select(g => new { g.Key, TotalReceived  = g.Sum(m => m.AllocatedQty) })
				.ToDictionary(x => x.Key, x => x.TotalReceived);
		}
		catch { }

		var transitResult = await _syncService.ExecuteQueryAsync("usp_LooseItemBalanceStockTransit", 0, [0, orgId]);

		// The transit rows use the same property names, types and order as `rows`, so both share
		// one anonymous type and `AddRange` compiles.
		rows.AddRange(transitResult.Values.Select(r => new
		{
			LotId       = r["lot_id"].AsInt(),
			ColorId     = r["color_id"].AsInt(),
			SizeId      = r["size_id"].AsInt(),
			ColorIndex  = r["color_index"].AsInt(),
			SizeIndex   = r["size_index"].AsInt(),
			TemplateId  = r["template_id"].AsInt(),
			Code1       = r["item_code1"].AsString(),
			Code2       = r["item_code2"].AsString(),
		}).ToList());

		// `AsParallel` without `AsOrdered` does not keep the input row order in the result.
		return rows.AsParallel().Select(r => new md<int, int, int?, int, int, string?, string?>()
		{
			ColorId     = r.ColorId,
			SizeId      = r.SizeId,
			ColorIndex  = r.ColorIndex,
			SizeIndex   = r.SizeIndex,
			TemplateId  = r.TemplateId,
			Code1       = r.Code1,
			Code2       = r.Code2,
			SplittingSource = splitMapIssued.GetValueOrDefault(r.LotId),
			SplittingCustom = splitMapReceived.GetValueOrDefault(r.LotId),
		}).ToList();
	}

	/// <summary>
	/// Attaches to each sales-order loose row the item's lot with the highest on-hand quantity.
	/// Lots are limited to the organization location when one exists. An empty input returns before
	/// any database query.
	/// </summary>
	private async Task<List<object>> LoadLooseItemQtyFromSOAsync(int orgId)
	{
		var looseItems = await LoadSplitSOLoosePivotsAsync(orgId);
		if (looseItems.Count == 0)
			return looseItems.Cast<object>().ToList();

		var itemIds = looseItems.Select(i => i.ItemId).Distinct().ToList();
		var orgLocationId = await InventoryStockService.GetOrgLocationIdAsync(_context, orgId);
		var lotMap = await _context.StockLots
			.Where(l => l.OrganizationId == orgId && itemIds.Contains(l.ItemId))
			.Where(l => !orgLocationId.HasValue || l.LocationId == orgLocationId.Value)
			.GroupBy(l => l.ItemId)
			.Select(g => new { ItemId = g.Key, LotId = g.OrderByDescending(l => l.QuantityOnHand).Select(l => l.StockLotId).FirstOrDefault() })
			.ToDictionaryAsync(l => l.ItemId, l => l.LotId);

		// Compares case-insensitively via `ToUpperInvariant` against the four colour and size
		// property codes.
		static bool isPropertyRef(string? v) =>
			v.ToStringOrEmpty().ToUpperInvariant() is "COLOR05" or "COLOR06" or "SIZE05" or "SIZE06";

		// A property-reference code keeps the row's index. Any other code is parsed with
		// `AsInt().AtLeast(index)`. Items without a matching lot get LotId 0.
		return looseItems.Select(i => new
		{
			ItemId = i.ItemId,
			LotId = lotMap.GetValueOrDefault(i.ItemId),
			ColorIdx = isPropertyRef(i.ColorCode) ? i.ColorIndex : (i.ColorCode.AsInt().AtLeast(i.ColorIndex)),
			SizeIdx = isPropertyRef(i.SizeCode)  ? i.SizeIndex  : (i.SizeCode.AsInt().AtLeast(i.SizeIndex)),
			TemplateId = i.TemplateId,
			Code1 = i.Code1,
			Code2 = i.Code2
		}).ToList<object>();
	}
	/// <summary>
	/// Reads only row 0 of the balance procedure. When that row is missing or null, an empty map is
	/// returned, so every later `GetValueOrDefault` lookup yields 0.
	/// </summary>
	private async Task<Dictionary<string, decimal>> LoadCustomisationAllocationAsync(int orgId)
	{
		var result = await _syncService.ExecuteQueryAsync("usp_ItemCustomizationBalance", 0, [0, orgId]);
		if (!result.TryGetValue(0, out var row) || row == null)
			return [];

		// Each DefaultColor entry below copies its paired out or handle quantity only when its id
		// is among the parsed default colours; otherwise it is 0.
		var usedRo = InventoryStockService.ParseCustomisationDefaultColorIds(row.GetValueOrDefault("default_colors"));

		return new Dictionary<string, decimal>
		{
			["Color05"] = row.GetValueOrDefault("color05_out_quantity").AsDecimal(),
			["Color06"] = row.GetValueOrDefault("color06_out_quantity").AsDecimal(),
			["Slot88Handle"] = row.GetValueOrDefault("slot88_handle_quantity").AsDecimal(),
			["Slot96Handle"] = row.GetValueOrDefault("slot96_handle_quantity").AsDecimal(),
			["Color05Used_Ro"] = row.GetValueOrDefault("color05_used_qty").AsDecimal(),
			["Color06Used_Ro"] = row.GetValueOrDefault("color06_used_qty").AsDecimal(),
			["DefaultColor10106_Used_Ro"] = usedRo.Contains(10106) ? row.GetValueOrDefault("color05_out_quantity").AsDecimal() : 0m,
			["DefaultColor10107_Used_Ro"] = usedRo.Contains(10107) ? row.GetValueOrDefault("color06_out_quantity").AsDecimal() : 0m,
			["DefaultColor12179_Used_Ro"] = usedRo.Contains(12179) ? row.GetValueOrDefault("slot88_handle_quantity").AsDecimal() : 0m,
			["DefaultColor12180_Used_Ro"] = usedRo.Contains(12180) ? row.GetValueOrDefault("slot96_handle_quantity").AsDecimal() : 0m
		};
	}

	/// <summary>
	/// Builds one synthetic Item per active item whose IsStockCustomise property is exactly "True".
	/// Blocked items, and items whose DefaultItem points to an id no longer in the list, are
	/// removed first.
	/// </summary>
	private async Task<List<Item>> GetStockCustomisationItemsAsync(int orgId, Dictionary<string, decimal> availableAllocation)
	{
		var items = await _context.Items
			.Where(i => i.OrganizationId == orgId && i.Active == true)
			.Where(i => _context.ItemProperties.Any(p =>
				p.OrganizationId == orgId &&
				p.ItemId == i.ItemId &&
				p.PropertyCode == "IsStockCustomise" &&
				p.PropertyValue == "True"))
			.ToListAsync();

		var propsLookup = await _context.ItemProperties
			.Where(p => p.OrganizationId == orgId &&
			 (p.PropertyCode == "DefaultLocation"
			  || p.PropertyCode == "DefaultColor105" || p.PropertyCode == "DefaultColor106"
			  || p.PropertyCode == "Slot88HArd" || p.PropertyCode == "Slot96HArd"
			  || p.PropertyCode == "CanOut"
			  || p.PropertyCode == "DefaultItem"
			  || p.PropertyCode == "Color05" || p.PropertyCode == "Color06"
			  || p.PropertyCode == "Slot88Handle" || p.PropertyCode == "Slot96Handle"))
			.ToDictionaryAsync(p => (p.ItemId, p.PropertyCode), p => p.PropertyValue);

		items.RemoveAll(item => InventoryStockService.DetailVisibilityBlocked(item, propsLookup));
		items.RemoveAll(item =>
		{
			var defaultItemId = propsLookup.GetValueOrDefault((item.ItemId, "DefaultItem")).AsInt();
			return defaultItemId > 0 && !items.Any(cand => cand.ItemId == defaultItemId);
		});

		// The first pass resolves a plan with `requiredQty` 1 for every item. Any non-blank error
		// message is recorded, and the method throws once the second pass ends.
		var impossibleitemids = new List<(int ItemId, string Message)>();
		var result = new List<Item>();

		foreach (var item in items)
		{
			var itemId = item.ItemId;
			var plan = InventoryStockService.ResolveCustomisationPlan(_context, orgId, itemId, onlyAvailable: true, requiredQty: 1, availableAllocation: availableAllocation);
			var msg = plan.ErrorMessage;

			if (!string.IsNullOrWhiteSpace(msg))
			{
				impossibleitemids.Add((itemId, msg));
			}
		}

		foreach (var item in items)
		{
			var itemId = item.ItemId;
			// The organization location is looked up again for every item.
			var orgLocationId = InventoryStockService.GetOrgLocationId(_context, orgId);
			if (impossibleitemids.Any(imp => imp.ItemId == itemId))
				continue;

			// This plan supplies explicit source lots. When one is null, `downstreamLot` falls
			// back to the preferred lot for that code.
			var plan = InventoryStockService.ResolveCustomisationPlan(_context, orgId, itemId, onlyAvailable: true, availableAllocation: availableAllocation);
			var lotIdLookup = new Dictionary<string, int?>
			{
				["Color05"] = plan.SourceColor05,
				["Color06"] = plan.SourceColor06,
				["Slot88Handle"] = plan.SourceSlot88Handle,
				["Slot96Handle"] = plan.SourceSlot96Handle,
			};
			StockLot? downstreamLot(string code)
			{
				if (lotIdLookup.TryGetValue(code, out var explicitLotId) && explicitLotId.HasValue)
					return _context.StockLots.FirstOrDefault(l => l.StockLotId == explicitLotId.Value);

				return InventoryStockService.FindPreferredLot(_context, orgId, code, orgLocationId);
			}

			var color105Lot = downstreamLot("Color05");
			var color106Lot = downstreamLot("Color06");
			var slot88Lot = downstreamLot("Slot88Handle");
			var slot96Lot = downstreamLot("Slot96Handle");

			// Dim7 is the smaller of the lowest allocation and the lowest lot on-hand, and a
			// missing lot counts as 0. For example, allocations 5, 8, 6, 9 and on-hands 7, 3, 4,
			// 10 give "3".
			var columnValues = new Dictionary<string, string>
			{
				["Dim1"] = GetPropertyValue(propsLookup, itemId, "Color05"),
				["Dim2"] = GetPropertyValue(propsLookup, itemId, "Color06"),
				["Dim3"] = GetPropertyValue(propsLookup, itemId, "Slot88Handle"),
				["Dim4"] = GetPropertyValue(propsLookup, itemId, "Slot96Handle"),
				["Dim5"] = GetPropertyValue(propsLookup, itemId, "Slot88HArd"),
				["Dim6"] = GetPropertyValue(propsLookup, itemId, "Slot96HArd"),
				["Dim7"] = Math.Min(new[] { availableAllocation.GetValueOrDefault("Color05"), availableAllocation.GetValueOrDefault("Color06"), availableAllocation.GetValueOrDefault("Slot88Handle"), availableAllocation.GetValueOrDefault("Slot96Handle") }.Min(),
					new[] { color105Lot?.QuantityOnHand ?? 0, color106Lot?.QuantityOnHand ?? 0, slot88Lot?.QuantityOnHand ?? 0, slot96Lot?.QuantityOnHand ?? 0 }.Min()).ToString(),
			};

			// Loads all active items of the organization for each customisation item, then keeps
			// those whose DefaultItem equals this item's id. Without an ordering, which match
			// becomes the template is not fixed.
			var matchingTemplates = (await _context.Items
				.Where(i => i.OrganizationId == orgId
					&& i.Active == true)
				.ToListAsync())
				.Where(i => itemId.ToString() == propsLookup.GetValueOrDefault((i.ItemId, "DefaultItem")).AsInt().ToString())
				.ToList();

			var template = matchingTemplates.FirstOrDefault();
			// Every synthetic item's Quantity is the Color05 allocation, and a null Cost becomes
			// 0.
			result.Add(new Item
			{
				ItemId = itemId,
				ItemCode = item.ItemCode,
				ItemName = item.ItemName,
				Quantity = availableAllocation.GetValueOrDefault("Color05"),
				Cost = item.Cost ?? 0,
				TemplateId = template?.ItemId,
				ColumnValues = columnValues
			});
		}

		if(impossibleitemids.Count > 0)
		{
			var ids = impossibleitemids.Select(imp => imp.ItemId).ToList();
			var itemCodes = await _context.Items.Where(i => ids.Contains(i.ItemId)).ToDictionaryAsync(i => i.ItemId, i => i.ItemCode);
			var detailedErrors = string.Join(",",
				impossibleitemids.Select(imp =>
					$"{itemCodes.GetValueOrDefault(imp.ItemId) ?? imp.ItemId.ToString()} : {imp.Message}"
				)
			);
			// A single unresolvable item discards all results. The message joins "code : message"
			// pairs with commas and uses the id when no code is found.
			throw new Exception(detailedErrors);
		}

		return result;
	}


	/// <summary>
	/// Returns an empty string when the item lacks the property.
	/// </summary>
	private static string GetPropertyValue(Dictionary<(int ItemId, string PropertyCode), string> props, int itemId, string propertyCode) =>
		props.GetValueOrDefault((itemId, propertyCode)) ?? "";
		

	#endregion

	/// <summary>
	/// Maps each custom-order row and returns the list, its count and two fixed zeros. A null
	/// StoreLocationId or SourceJobOrderId value stays null.
	/// </summary>
	private async Task<(List<object>, int, int, int)> LoadLooseCustomOrderItemsAsync(int orgId)
	{
		var rows = await _syncService.ExecuteQueryAsync("usp_LooseCustomOrderItems", 0, [ 0, orgId ]);

		var soItems = rows.Values.Select(r => new
		{
			ItemId            = r["ItemId"].AsInt(),
			QtyOrdered        = r["QtyOrdered"].AsInt(),
			QtyFormulated     = r["QtyFormulated"].AsInt(),
			StoreLocationId   = r["StoreLocationId"]?.AsInt(),
			SourceJobOrderId  = r["SourceJobOrderId"]?.AsInt(),
			PrefLocations     = r["PrefLocations"].AsString(),
		}).ToList();

		return (soItems.Cast<object>().ToList(), soItems.Count, 0, 0);
	}
}
