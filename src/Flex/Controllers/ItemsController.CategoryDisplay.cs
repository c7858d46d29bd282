/*
 * Builds category lists for item-template views. One method labels each of a template's categories
 * with where it came from, loading the template builder's global and option categories from the
 * database to decide. The other flattens a parent/child category list into a depth-ordered
 * selection list, working only from the list and selected IDs it is passed.
 */
using System.Web;
using Flex.Controllers;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using Document = QuestPDF.Fluent.Document;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// Builds the category display list for an item template. Each entry carries
        /// its <see cref="CategorySource"/>: where the category actually came from.
        /// </summary>
        private async Task<List<CategoryDisplayItem>> BuildCategoryDisplayListForItemTemplate(ItemTemplate itemTemplate)
        {
            var categories = new List<CategoryDisplayItem>();

            // With no category collection, this falls back to the single Category field and
            // returns an empty list if that is null too. That category counts as TBCategory when
            // it has a TemplateBuilderId.
            if (itemTemplate.Categories == null || !itemTemplate.Categories.Any())
            {
                if (itemTemplate.Category != null)
                    categories.Add(new CategoryDisplayItem
                    {
                        Id = itemTemplate.Category.Id,
                        Name = itemTemplate.Category.Name,
                        IsTemplateBuilderCategory = itemTemplate.Category.TemplateBuilderId.HasValue,
                        Source = itemTemplate.Category.TemplateBuilderId.HasValue
                            ? CategorySource.TBCategory
                            : CategorySource.UserDefined
                    });
                return categories;
            }

            var directCategoryIds = new HashSet<int>();
            if (!string.IsNullOrEmpty(itemTemplate.DirectCategoryIds))
            {
                // Malformed JSON is swallowed and leaves the set empty, so no category is then
                // classed ItemLevel. For example, "[3,7]" gives the set {3,7}.
                try
                {
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<List<int>>(itemTemplate.DirectCategoryIds);
                    if (parsed != null) directCategoryIds = new HashSet<int>(parsed);
                }
                catch { }
            }

            var tbCategoryIds = new HashSet<int>();
            int? tbOwnCategoryId = null;

            if (itemTemplate.TemplateBuilderId.HasValue)
            {
                // Loads the global categories and each property option's categories in the same
                // query, so the loop below can map chosen values to categories without further
                // queries.
                var tb = await _context.TemplateBuilders
                    .Include(t => t.GlobalCategories)
                    .Include(t => t.Properties)
                        .ThenInclude(p => p.Options)
                            .ThenInclude(o => o.OptionCategories)
                    .FirstOrDefaultAsync(t => t.Id == itemTemplate.TemplateBuilderId.Value);

                if (tb != null)
                {
                    tbOwnCategoryId = tb.CategoryId;
                    foreach (var gc in tb.GlobalCategories)
                        tbCategoryIds.Add(gc.CategoryId);
                    // A template property counts only when its name matches a builder property and
                    // its value equals one of that property's option Values. The matched option's
                    // categories are then treated as builder-assigned, and other properties are
                    // skipped.
                    foreach (var itProp in itemTemplate.Properties ?? new List<ItemTemplateProperty>())
                    {
                        var tbProp = tb.Properties.FirstOrDefault(p => p.PropertyName == itProp.PropertyName);
                        if (tbProp == null) continue;
                        var matchedOption = tbProp.Options.FirstOrDefault(o => o.Value == itProp.PropertyValue);
                        if (matchedOption == null) continue;
                        foreach (var oc in matchedOption.OptionCategories)
                            tbCategoryIds.Add(oc.CategoryId);
                    }
                }
            }

            foreach (var cat in itemTemplate.Categories)
            {
                // Precedence order: the builder's own category, or a category tied to this same
                // builder, is TBCategory. Next come builder global or option categories as
                // TBAssigned, then IDs from DirectCategoryIds as ItemLevel, and anything else is
                // UserDefined. For example, category 7 found in both option categories and the
                // direct IDs becomes TBAssigned.
                var source = (tbOwnCategoryId.HasValue && cat.Id == tbOwnCategoryId.Value)
                             || (cat.TemplateBuilderId == itemTemplate.TemplateBuilderId && itemTemplate.TemplateBuilderId.HasValue)
                    ? CategorySource.TBCategory
                    : tbCategoryIds.Contains(cat.Id)
                        ? CategorySource.TBAssigned
                        : directCategoryIds.Contains(cat.Id)
                            ? CategorySource.ItemLevel
                            : CategorySource.UserDefined;
                categories.Add(new CategoryDisplayItem
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    IsTemplateBuilderCategory = cat.TemplateBuilderId.HasValue,
                    Source = source
                });
            }

            // DisplayOrder is never assigned in this method, so the sort depends on that
            // property's own value and then Name. The single-category fallback above returns
            // without sorting.
            return categories.OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToList();
        }

        private List<CategorySelectionViewModel> BuildHierarchicalCategoryListForItems(
            List<ItemCategory> allCategories,
            HashSet<int> selectedIds)
        {
            var result = new List<CategorySelectionViewModel>();
            // ToDictionary throws if two categories share an Id.
            var categoryDict = allCategories.ToDictionary(c => c.Id);
            // Only categories with no parent start a branch, so one whose parent is missing from
            // the list never appears.
            var rootCategories = allCategories.Where(c => c.ParentCategoryId == null).OrderBy(c => c.Name).ToList();

            // Depth-first, parent before children, so the flat result reads as an indented tree.
            // Roots get Level 0, plus one per step down; root A with child B gives A at 0, then B
            // at 1.
            void AddCategoryRecursive(ItemCategory category, int level)
            {
                result.Add(new CategorySelectionViewModel
                {
                    Id = category.Id,
                    Name = category.Name,
                    IsSelected = selectedIds.Contains(category.Id),
                    ParentId = category.ParentCategoryId,
                    Level = level
                });

                // Scans the whole list for every node, so the work grows with the square of the
                // category count.
                var children = allCategories.Where(c => c.ParentCategoryId == category.Id).OrderBy(c => c.Name);
                foreach (var child in children)
                {
                    AddCategoryRecursive(child, level + 1);
                }
            }

            foreach (var root in rootCategories)
            {
                AddCategoryRecursive(root, 0);
            }

            return result;
        }
    }
}
