/*
 * Static helpers for the inventory controller that shape items, templates, locations and
 * categories into anonymous objects, select-list entries and view models for views and JSON
 * responses. Each helper reads only its arguments. The lookup dictionaries and sets are built by
 * the caller and passed in. BuildLocationOption gets its path from BuildLocationPath, and
 * BuildCategoryDisplay gets its source from GetCategorySource. Category sources are worked out
 * with fixed precedence rules: once in BuildItemComparison, once in GetCategorySource with the
 * same order, and once in BuildAssignedCategory with a different order.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Inventory;
using Flex.ViewModels.Items;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Compares an item with its template and returns an anonymous object holding sorted
        /// categories, a parsed price, any claims, and a comma-joined summary of differences. The
        /// summary is null when nothing differs.
        /// </summary>
        private static object BuildItemComparison(
            Item item,
            ItemTemplate template,
            HashSet<int> templateDirectCatIds,
            int? templateTbId,
            Dictionary<int, List<object>> perItemClaims)
        {
            var differences = new List<string>();
            if (item.IsNameOverwritten && template != null)
                differences.Add("Custom name");

            if (template != null)
            {
                var templateCatIds = template.Categories?.Select(c => c.Id).ToHashSet() ?? new HashSet<int>();
                var itemCatIds = item.Categories?.Select(c => c.Id).ToHashSet() ?? new HashSet<int>();
                // Checks both directions of the set difference, so extra and missing categories
                // both count. For example, template {1,2} against item {2,3} is flagged, while
                // {1,2} against {2,1} is not.
                if (itemCatIds.Except(templateCatIds).Any() || templateCatIds.Except(itemCatIds).Any())
                    differences.Add("Different categories");
            }

            if (template != null && item.Properties != null && template.Properties != null)
            {
                var tplProps = template.Properties.ToDictionary(p => p.PropertyName, p => p.PropertyValue);
                // Counts only item properties that are missing from the template or hold a
                // different value. Template properties the item lacks are not counted. For
                // example, template {Color:Red, Size:L} against item {Color:Blue, Weight:2} gives
                // "2 property differences".
                var propDiffs = item.Properties.Count(ip =>
                    !tplProps.TryGetValue(ip.PropertyName, out var tplValue) || ip.PropertyValue != tplValue);
                if (propDiffs > 0)
                    differences.Add($"{propDiffs} property difference{(propDiffs > 1 ? "s" : "")}");
            }

            decimal? price = null;
            // Uses the first property whose name case-insensitively matches any of the three price
            // spellings. A value that does not parse leaves price null.
            var priceProp = item.Properties?.FirstOrDefault(p =>
                p.PropertyName.Equals("Price", StringComparison.OrdinalIgnoreCase) ||
                p.PropertyName.Equals("UnitPrice", StringComparison.OrdinalIgnoreCase) ||
                p.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase));
            if (priceProp != null && decimal.TryParse(priceProp.PropertyValue, out var parsedPrice))
                price = parsedPrice;

            var invDirectCatIds = new HashSet<int>();
            // DirectCategoryIds holds a JSON array of ints. Any deserialization exception is
            // swallowed, which leaves the set empty.
            if (!string.IsNullOrEmpty(item.DirectCategoryIds))
            {
                try
                {
                    var ids = JsonSerializer.Deserialize<List<int>>(item.DirectCategoryIds);
                    if (ids != null)
                        invDirectCatIds = new HashSet<int>(ids);
                }
                catch
                {
                }
            }

            var categories = item.Categories?
                .Select(c =>
                {
                    string source;
                    // Precedence runs inventory-level direct ids, then template direct ids, then a
                    // category owned by the template's builder. After that the category is
                    // TBAssigned if the template has a builder, otherwise UserDefined.
                    if (invDirectCatIds.Contains(c.Id))
                        source = "InventoryLevel";
                    else if (templateDirectCatIds.Contains(c.Id))
                        source = "ItemLevel";
                    else if (c.TemplateBuilderId.HasValue && c.TemplateBuilderId == templateTbId)
                        source = "TBCategory";
                    else
                        source = templateTbId.HasValue ? "TBAssigned" : "UserDefined";
                    // Casting to dynamic lets the later lambdas read name and source. It also
                    // makes the List<dynamic> match the List<object> fallback used when
                    // item.Categories is null.
                    return (dynamic)new { name = c.Name, source };
                })
                .OrderBy(c => c.source == "TBCategory" ? 0
                    : c.source == "TBAssigned" ? 1
                    : c.source == "ItemLevel" ? 2
                    : c.source == "InventoryLevel" ? 3
                    : 4)
                .ThenBy(c => c.name)
                .ToList() ?? new List<object>();

            return new
            {
                id = item.Id,
                name = item.Name,
                categories,
                price,
                hasDifferences = differences.Any(),
                differences = differences.Any() ? string.Join(", ", differences) : null,
                claims = perItemClaims.ContainsKey(item.Id) ? perItemClaims[item.Id] : null
            };
        }

        /// <summary>
        /// Builds a "Root &gt; Child &gt; Leaf" path by walking parent links upward. A location
        /// with no lookup entry yields an empty string. Cached entries are only read here, never
        /// added.
        /// </summary>
        private static string BuildLocationPath(
            int id,
            Dictionary<int, string> locationPaths,
            Dictionary<int, (string Name, int? ParentLocationId)> orgLocationLookup)
        {
            if (locationPaths.TryGetValue(id, out var cached))
                return cached;

            var parts = new List<string>();
            var visited = new HashSet<int>();
            int? currentId = id;
            // The walk stops at a root, at an id missing from the lookup, or at an id already
            // visited, so a parent cycle cannot loop forever.
            while (currentId.HasValue && visited.Add(currentId.Value) &&
                   orgLocationLookup.TryGetValue(currentId.Value, out var loc))
            {
                // Prepending each name turns the upward walk into top-down order.
                // Shelf(3)→Room(2)→Building(1) becomes "Building > Room > Shelf".
                parts.Insert(0, loc.Name);
                currentId = loc.ParentLocationId;
            }
            return string.Join(" > ", parts);
        }

        private static object BuildLocationOption(
            Location l,
            Dictionary<int, string> locationPaths,
            Dictionary<int, (string Name, int? ParentLocationId)> orgLocationLookup)
        {
            return new
            {
                id = l.Id,
                name = l.Name,
                parentLocationId = l.ParentLocationId,
                path = BuildLocationPath(l.Id, locationPaths, orgLocationLookup),
                isTransportVehicle = l.LocationType != null && l.LocationType.IsTransportVehicle,
                isSystemLocation = l.IsSystemLocation,
                isNoLocation = l.IsSystemLocation && l.Name == "No Location",
                locationTypeName = l.LocationType?.Name
            };
        }

        /// <summary>
        /// Unlike GetCategorySource, this checks the builder match first and marks any system
        /// category TBAssigned before it considers direct ids.
        /// </summary>
        private static object BuildAssignedCategory(ItemTemplateCategoryAssignment a, int? tbId, HashSet<int> directCatIds)
        {
            string source;
            if (a.Category.TemplateBuilderId.HasValue && a.Category.TemplateBuilderId == tbId)
                source = "TBCategory";
            else if (a.Category.IsSystemCategory)
                source = "TBAssigned";
            else if (directCatIds.Contains(a.CategoryId))
                source = "ItemLevel";
            else
                source = "UserDefined";
            return new { name = a.Category.Name, source };
        }

        private static SelectListItem BuildParentItemOption(int id, string name, Item item)
        {
            return new SelectListItem
            {
                Value = id.ToString(),
                Text = name,
                Selected = item.ParentItemId.HasValue && item.ParentItemId.Value == id
            };
        }

        /// <summary>
        /// Same precedence as the category sorting in BuildItemComparison, returned as the enum:
        /// inventory-level ids win over item-level ids, then the builder match, then TBAssigned
        /// whenever tbId is set.
        /// </summary>
        private static CategorySource GetCategorySource(
            ItemCategory cat,
            HashSet<int> directCategoryIds,
            HashSet<int> itemLevelDirectCategoryIds,
            int? tbId)
        {
            if (directCategoryIds.Contains(cat.Id))
                return CategorySource.InventoryLevel;
            if (itemLevelDirectCategoryIds.Contains(cat.Id))
                return CategorySource.ItemLevel;
            if (cat.TemplateBuilderId.HasValue && cat.TemplateBuilderId == tbId)
                return CategorySource.TBCategory;
            if (tbId.HasValue)
                return CategorySource.TBAssigned;
            return CategorySource.UserDefined;
        }

        private static CategoryDisplayViewModel BuildCategoryDisplay(
            ItemCategory c,
            HashSet<int> directCategoryIds,
            HashSet<int> itemLevelDirectCategoryIds,
            int? tbId)
        {
            return new CategoryDisplayViewModel
            {
                Id = c.Id,
                Name = c.Name,
                IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
                Source = GetCategorySource(c, directCategoryIds, itemLevelDirectCategoryIds, tbId)
            };
        }

        /// <summary>
        /// Returns parent ids from nearest to farthest. For example, 5→3→1 gives [3,1]. The walk
        /// ends when a parent is absent from categoryDict, and an unknown categoryId gives an empty
        /// list.
        /// </summary>
        private static List<int> GetAncestorIds(int categoryId, Dictionary<int, ItemCategory> categoryDict)
        {
            var ancestors = new List<int>();
            var current = categoryDict.GetValueOrDefault(categoryId);
            while (current != null && current.ParentCategoryId.HasValue &&
                   categoryDict.ContainsKey(current.ParentCategoryId.Value))
            {
                ancestors.Add(current.ParentCategoryId.Value);
                current = categoryDict[current.ParentCategoryId.Value];
            }
            return ancestors;
        }
    }
}
