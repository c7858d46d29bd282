/*
 * Builds the data behind an inventory item listing and its sub-unit and parent-item dialogs.
 * Filter options come from the organization's published templates, and categories are arranged
 * into a depth-first tree for display. Item cards combine a per-template item count from the
 * database with oversold quantities and sub-unit on-hand amounts from injected services, plus
 * price and cost parsed from template properties. The JSON endpoints first resolve the signed-in
 * user, then look up the parent template within that user's organization. Saving and disabling
 * sub-units is handed off to a separate configuration service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// Category options come only from templates that are not drafts and have no
        /// SubUnitParentTemplateSyncId. With unassignedOnly, templates with a template builder are
        /// also skipped. When no category ids are found, AvailableCategories keeps whatever default
        /// the view model gives it.
        /// </summary>
        private async Task<ItemFiltersViewModel> BuildFiltersForAllItems(int organizationId, bool unassignedOnly = false)
        {
            var filters = new ItemFiltersViewModel();

            var templatesQuery = _context.ItemTemplates
                .Where(it => it.OrganizationId == organizationId && !it.IsDraft && it.SubUnitParentTemplateSyncId == null);

            if (unassignedOnly)
                templatesQuery = templatesQuery.Where(it => it.TemplateBuilderId == null);

            // SelectMany flattens each template's category ids, and Distinct keeps a category
            // shared by several templates from appearing twice.
            var categoryIds = await templatesQuery
                .SelectMany(it => it.Categories.Select(c => c.Id))
                .Distinct()
                .ToListAsync();

            if (categoryIds.Any())
            {
                // Categories that carry a TemplateBuilderId are dropped even when a template
                // references them, so this list can be shorter than categoryIds.
                var allCategories = await _context.ItemCategories
                    .Where(c => categoryIds.Contains(c.Id) && c.TemplateBuilderId == null)
                    .Select(c => new CategoryFilterItem { Id = c.Id, Name = c.Name, ParentCategoryId = c.ParentCategoryId })
                    .ToListAsync();

                filters.AvailableCategories = SortCategoriesTreeOrder(allCategories);
            }

            return filters;
        }

        /// <summary>
        /// Sorts flat category list into tree order for display
        /// </summary>
        private static List<CategoryFilterItem> SortCategoriesTreeOrder(List<CategoryFilterItem> items)
        {
            // The id set lets a category whose parent is missing from the list be treated as a
            // root rather than disappearing from the tree.
            var lookup = new HashSet<int>(items.Select(c => c.Id));
            var childrenMap = new Dictionary<int, List<CategoryFilterItem>>();

            foreach (var item in items)
            {
                // Roots go under key -1. Example: A(1, no parent), B(2, parent 1), C(3, parent 9
                // not in list) gives {-1: [A, C], 1: [B]}.
                var parentKey = item.ParentCategoryId.HasValue && lookup.Contains(item.ParentCategoryId.Value)
                    ? item.ParentCategoryId.Value : -1;

                if (!childrenMap.ContainsKey(parentKey))
                    childrenMap[parentKey] = new List<CategoryFilterItem>();

                childrenMap[parentKey].Add(item);
            }

            // The loop runs over a snapshot of the keys while it replaces each sibling list with
            // its name-sorted copy.
            foreach (var key in childrenMap.Keys.ToList())
                childrenMap[key] = childrenMap[key].OrderBy(c => c.Name).ToList();

            var result = new List<CategoryFilterItem>();
            // This is a pre-order walk: each category is added and then immediately followed by
            // its own sorted descendants. With the example map, the walk from -1 adds A, then
            // descends into 1 to add B, then returns and adds C, giving A, B, C.
            void AddChildren(int parentId)
            {
                if (!childrenMap.TryGetValue(parentId, out var children)) return;
                foreach (var child in children)
                {
                    result.Add(child);
                    AddChildren(child.Id);
                }
            }

            AddChildren(-1);
            return result;
        }

        /// <summary>
        /// Only active vendors of the organization are returned, as id/name pairs sorted by name.
        /// </summary>
        private async Task<List<VendorFilterItem>> GetVendorFilterOptionsAsync(int organizationId)
        {
            return await _context.Vendors
                .Where(v => v.OrganizationId == organizationId && v.IsActive)
                .Select(v => new VendorFilterItem
                {
                    Id = v.Id,
                    Name = v.Name
                })
                .OrderBy(v => v.Name)
                .ToListAsync();
        }

        /// <summary>
        /// A template is returned when its count of non-deleted items minus its oversold quantity
        /// is zero or less. Example: 3 items with 4 oversold gives -1, so it is included. 5 items
        /// with 2 oversold gives 3, so it is not. The oversold service is given a query over every
        /// template id in the organization.
        /// </summary>
        private async Task<List<int>> GetOversoldOutOfStockTemplateIdsAsync(int organizationId)
        {
            var overbooked = (await _inventoryStockService.GetOversoldByTemplateAsync(organizationId,
                    _context.ItemTemplates.Where(t => t.OrganizationId == organizationId).Select(t => t.Id)))
                .Select(o => new { ItemTemplateId = o.Key, TotalOverbooked = o.Value })
                .Where(o => o.TotalOverbooked > 0)
                .ToList();
            // When nothing is oversold, an empty list is returned and the grouped count query is
            // skipped.
            if (!overbooked.Any()) return new();

            var overbookedTemplateIds = overbooked.Select(o => o.ItemTemplateId).Distinct().ToList();

            // This count covers non-deleted items at any location. It does not apply the job-site
            // exclusion that BuildItemCards uses.
            var currentCounts = await _context.Items
                .Where(it => it.TemplateId != null && overbookedTemplateIds.Contains(it.TemplateId.Value) && !it.IsDeleted)
                .GroupBy(it => it.TemplateId!.Value)
                .Select(g => new { TemplateId = g.Key, Count = g.Count() })
                .ToListAsync();
            // Templates with no items are absent from this map, and GetValueOrDefault then treats
            // their count as 0.
            var countByTemplate = currentCounts.ToDictionary(x => x.TemplateId, x => x.Count);

            var outOfStockTemplateIds = overbooked
                .Where(o => countByTemplate.GetValueOrDefault(o.ItemTemplateId, 0) - o.TotalOverbooked <= 0)
                .Select(o => o.ItemTemplateId)
                .Distinct()
                .ToList();

            return outOfStockTemplateIds;
        }

        /// <summary>
        /// Produces one card per template, in input order. The oversold and sub-unit maps are
        /// fetched once up front. Each template then costs one count query, and parent templates
        /// cost a second query for their child count.
        /// </summary>
        private async Task<List<ItemCardViewModel>> BuildItemCards(List<ItemTemplate> itemTemplates, int organizationId)
        {
            var cards = new List<ItemCardViewModel>();

            // Adjust per-template stock count by oversold quantity when the
            // organization allows negative inventory.
            var allowsNegative = await _inventoryStockService.AllowsNegativeInventoryAsync(organizationId);
            // Misc and parent templates are left out of both service lookups. When negative
            // inventory is not allowed, the empty dictionary makes the later subtraction remove
            // nothing.
            var oversold = allowsNegative
                ? await _inventoryStockService.GetOversoldByTemplateAsync(
                    organizationId,
                    itemTemplates.Where(t => !t.IsMiscItem && !t.IsParentTemplate).Select(t => t.Id))
                : new Dictionary<int, int>();

            // Sub-unit on-hand per parent template.
            var subUnitOnHand = await _subUnits.GetParentOnHandAsync(
                itemTemplates.Where(t => !t.IsMiscItem && !t.IsParentTemplate).Select(t => t.Id));

            foreach (var template in itemTemplates)
            {
                // Counts the template's non-deleted items that either have no location or sit at a
                // location whose type is not a job site.
                var stockCount = await _context.Items
                    .Include(i => i.Location)
                        .ThenInclude(l => l.LocationType)
                    .CountAsync(i => i.TemplateId == template.Id &&
                               !i.IsDeleted &&
                               (i.Location == null || !i.Location.LocationType.IsJobSite));  // Exclude job site items from inventory counts

                // Templates missing from the oversold map subtract 0.
                stockCount -= oversold.GetValueOrDefault(template.Id);

                // Sub-unit template: stockCount is the whole on-hand amount (at
                // least 1 when anything is left), -1 when negative, 0 otherwise.
                // The formatted remainder is surfaced separately for display.
                string? stockDisplay = null;
                bool stockIsNegative = false;
                // For sub-unit templates, the on-hand amount replaces both the database count and
                // the oversold adjustment. Examples: 2.5 floors to 2. 0.4 floors to 0 but Math.Max
                // raises it to 1, so a remaining fraction still counts as in stock. -0.5 becomes
                // -1, and 0 stays 0.
                if (subUnitOnHand.TryGetValue(template.Id, out var subOnHand))
                {
                    stockDisplay = SubUnitStockService.FormatOnHand(subOnHand);
                    stockIsNegative = subOnHand < 0;
                    stockCount = subOnHand > 0 ? Math.Max(1, (int)Math.Floor(subOnHand))
                               : subOnHand < 0 ? -1 : 0;
                }

                // A missing "Unit Price" property or an unparsable value leaves the price null,
                // and "Cost" is handled the same way. Parsing uses the current culture.
                var priceProperty = template.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
                decimal? price = priceProperty != null && decimal.TryParse(priceProperty.PropertyValue, out var parsedPrice)
                    ? parsedPrice : (decimal?)null;

                var costProperty = template.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
                decimal? cost = costProperty != null && decimal.TryParse(costProperty.PropertyValue, out var parsedCost)
                    ? parsedCost : (decimal?)null;

                // Only a positive count is InStock; zero or negative counts stay OutOfStock.
                var stockStatus = StockStatus.OutOfStock;
                if (stockCount > 0) stockStatus = StockStatus.InStock;

                // Takes the first four remaining properties in collection order. ToDictionary
                // throws if two of those four share a property name.
                var displayProps = template.Properties
                    .Where(p => p.PropertyName != "Cost" && p.PropertyName != "Unit Price")
                    .Take(4)
                    .ToDictionary(p => p.PropertyName, p => p.PropertyValue ?? "");

                // Build categories list
                var categories = BuildCategoryDisplayListSimple(template);

                // Get child count for parent items
                var childCount = 0;
                // Child count is the number of templates whose ParentTemplateId points at this
                // template.
                if (template.IsParentTemplate)
                {
                    childCount = await _context.ItemTemplates
                        .CountAsync(c => c.ParentTemplateId == template.Id);
                }

                cards.Add(new ItemCardViewModel
                {
                    Id = template.Id,
                    Name = template.Name,
                    Description = template.Description,
                    Price = price,
                    Cost = cost,
                    TemplateBuilderId = template.TemplateBuilderId,
                    TemplateBuilderName = template.TemplateBuilder?.Name,
                    StockCount = stockCount,
                    StockStatus = stockStatus,
                    Categories = categories,
                    DisplayProperties = displayProps,
                    CreatedAt = template.CreatedAt,
                    IsMiscItem = template.IsMiscItem,
                    IsParentTemplate = template.IsParentTemplate,
                    ChildCount = childCount,
                    StockDisplay = stockDisplay,
                    StockIsNegative = stockIsNegative,
                    SellByUnits = template.SellByUnits,
                    UnitsPerParent = template.UnitsPerParent,
                    UnitName = template.UnitName
                });
            }

            return cards;
        }

        /// <summary>
        /// The parent must belong to the user's organization. If it does not, the method still
        /// returns a normal JSON response with success false rather than a 404. The child is
        /// matched by SubUnitParentTemplateSyncId against the parent's SyncId with query filters
        /// ignored, so soft-deleted children can be found. Ordering by IsDeleted puts non-deleted
        /// ones first (false sorts before true), and ties go to the lowest Id.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetSubUnitConfig(int templateId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var parent = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == user.OrganizationId);
            if (parent == null) return Json(new { success = false, message = "Item not found" });

            var child = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Include(t => t.Properties)
                .Where(t => t.SubUnitParentTemplateSyncId == parent.SyncId && t.OrganizationId == parent.OrganizationId)
                .OrderBy(t => t.IsDeleted)
                .ThenBy(t => t.Id)
                .FirstOrDefaultAsync();

            decimal? unitPrice = null;
            // priceStr is null when there is no child or no "Unit Price" property.
            // decimal.TryParse then returns false and unitPrice stays null.
            var priceStr = child?.Properties?.FirstOrDefault(p => p.PropertyName == "Unit Price")?.PropertyValue;

            if (decimal.TryParse(priceStr, out var price))
                unitPrice = price;

            // With no child, the && short-circuits and the transfer query is never run.
            bool childHasTransfers = child != null &&
                await _context.LocationTransferItems.AnyAsync(ti => ti.ItemTemplateId == child.Id);

            return Json(new
            {
                success = true,
                sellByUnits = parent.SellByUnits,
                unitsPerParent = parent.UnitsPerParent,
                unitName = parent.UnitName,
                unitPrice,
                childName = child?.Name,
                childTemplateId = child?.Id,
                childHasTransfers,
                parentName = parent.Name
            });
        }

        /// <summary>
        /// Validation and persistence are left to _subUnitConfigService. The action only checks for
        /// a user and a non-null body, since a missing or unreadable body can bind as null. It then
        /// maps the service result onto the JSON shape.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveSubUnit([FromBody] SaveSubUnitRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();
            if (request == null) return Json(new { success = false, message = "Invalid request" });

            var result = await _subUnitConfigService.SaveSubUnitAsync(request, user);
            return result.Success
                ? Json(new { success = true, childTemplateId = result.ChildTemplateId })
                : Json(new { success = false, message = result.Message });
        }

        /// <summary>
        /// Follows the same pattern as SaveSubUnit, but a successful result returns no child id.
        /// </summary>
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> DisableSubUnit([FromBody] DisableSubUnitRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();
            if (request == null) return Json(new { success = false, message = "Invalid request" });

            var result = await _subUnitConfigService.DisableSubUnitAsync(request, user);
            return result.Success
                ? Json(new { success = true })
                : Json(new { success = false, message = result.Message });
        }

        /// <summary>
        /// Returns 404 with a JSON body unless the id is a parent template in the user's
        /// organization.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> GetParentModal(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Get parent template
            var parent = await _context.ItemTemplates
                .Include(t => t.Properties)
                .Include(t => t.Categories)
                .Include(t => t.Barcodes)
                .Include(t => t.TemplateBuilder)
                .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId && t.IsParentTemplate);

            if (parent == null) return NotFound(new { success = false, message = "Parent item not found" });

            // Get children
            var children = await _context.ItemTemplates
                .Where(t => t.ParentTemplateId == parent.Id)
                .Include(t => t.Properties)
                .Include(t => t.Categories)
                .Include(t => t.Category)
                .Include(t => t.TemplateBuilder)
                .OrderBy(t => t.Name)
                .ToListAsync();

            // Build cards for children
            var childCards = await BuildItemCards(children, user.OrganizationId);

            // The parent's properties omit "Cost" and "Unit Price", which matches how display
            // properties are filtered on the cards.
            return Json(new
            {
                success = true,
                parent = new
                {
                    id = parent.Id,
                    name = parent.Name,
                    description = parent.Description,
                    barcodes = parent.Barcodes.Select(b => new { id = b.Id, value = b.BarcodeValue, type = b.Type, isPrimary = b.IsPrimary }),
                    categories = parent.Categories.Select(c => new { id = c.Id, name = c.Name }),
                    properties = parent.Properties.Where(p => p.PropertyName != "Cost" && p.PropertyName != "Unit Price").Select(p => new { id = p.Id, name = p.PropertyName, value = p.PropertyValue })
                },
                children = childCards
            });
        }

        /// <summary>
        /// Suggestions come from the first SubUnitConfigs row, which holds a JSON array of name
        /// templates. In each template, {{parent}} and {{unit}} are replaced before the names are
        /// checked against existing templates.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SearchAssignableChildren(int parentId, string term, int? templateBuilderId = null, bool unassigned = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Get parent template's name to determine its base name
            var parentTemplate = await _context.ItemTemplates
                .FirstOrDefaultAsync(t => t.Id == parentId && t.OrganizationId == user.OrganizationId);

            // An unknown parent, or one from another organization, yields an empty list with a 200
            // status.
            if (parentTemplate == null)
                return Ok(new List<object>());

            // Build suggestions based on parent name
            var suggestions = new List<object>();
            var parentName = parentTemplate.Name.Trim();

            // Generate sub-unit name suggestions from static config
            var defaultUnitName = string.Equals(parentTemplate.UnitName, "pallet", StringComparison.OrdinalIgnoreCase)
                ? "pallet" : "single box";
            // FirstOrDefaultAsync has no ordering, so it takes whichever row the database returns
            // first. A JSON null becomes an empty list, and malformed JSON makes Deserialize
            // throw.
            var subUnitConfig = await _context.SubUnitConfigs.AsNoTracking().FirstOrDefaultAsync();
            var suggestionList = subUnitConfig != null
                ? (JsonSerializer.Deserialize<List<string>>(subUnitConfig.Suggestions) ?? new List<string>())
                        .Select(s => s.Replace("{{parent}}", parentName).Replace("{{unit}}", defaultUnitName))
                        .ToList()
                : new List<string>();

            // Try to find existing item matching each suggestion (non-blocking, informational only)
            foreach (var suggestion in suggestionList)
            {
                // The name match ignores case by lowering both sides. It only considers
                // non-deleted standalone templates, meaning ones that are neither parents nor
                // children. One query runs per suggestion.
                var existing = await _context.ItemTemplates
                    .Include(t => t.TemplateBuilder)
                    .FirstOrDefaultAsync(t => t.OrganizationId == user.OrganizationId && t.Name.ToLower() == suggestion.ToLower() && !t.IsParentTemplate && t.ParentTemplateId == null && !t.IsDeleted);

                // An id of 0 marks a suggestion with no existing template. exactMatch and exists
                // always carry the same value, and isBuilderDefault is always false.
                suggestions.Add(new
                {
                    id = existing?.Id ?? 0,
                    label = suggestion,
                    name = suggestion,
                    exactMatch = existing != null,
                    exists = existing != null,
                    isBuilderDefault = false,
                    builderName = existing?.TemplateBuilder?.Name
                });
            }

            return Ok(suggestions);
        }
    }
}
