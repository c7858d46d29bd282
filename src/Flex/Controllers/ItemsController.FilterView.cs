using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        #region Item Browse

        /// <summary>
        /// Expands location IDs to include all descendant business locations.
        /// Fetches only the Id and ParentLocationId columns (no full entity loading).
        /// </summary>
        private async Task<List<int>> ExpandLocationDescendants(int orgId, List<int> locationIds)
        {
            // Loads every location of the organisation once so the tree walk runs in memory
            // instead of issuing one query per level.
            var allLocations = await _context.Locations
                .Where(l => l.OrganizationId == orgId)
                .Select(l => new { l.Id, l.ParentLocationId })
                .ToListAsync();

            // Build a children lookup: parentLocationId → list of child location IDs
            var childrenLookup = allLocations
                .Where(l => l.ParentLocationId.HasValue)
                .GroupBy(l => l.ParentLocationId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

            // Seeds both the result and the walk with the requested IDs, so the result always
            // contains them even when they have no children or do not belong to orgId; duplicates
            // in the input collapse here.
            var expanded = new HashSet<int>(locationIds);
            var queue = new Queue<int>(locationIds);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                if (childrenLookup.TryGetValue(currentId, out var children))
                {
                    foreach (var childId in children)
                    {
                        // Add returns false for an ID already seen, so each location is queued at
                        // most once and a cycle in the parent links cannot loop forever.
                        if (expanded.Add(childId))
                        {
                            queue.Enqueue(childId);
                        }
                    }
                }
            }

            // Order is the set's enumeration order, not tree order; an empty input gives an empty
            // list.
            return expanded.ToList();
        }

        public async Task<ItemFiltersViewModel> GetView(int templateBuilderId)
        {
            var model = new ItemFiltersViewModel();

            // A builder of another organization is treated like an unknown one.
            var user = await _userManager.GetUserAsync(User);
            if (user == null || !await _context.TemplateBuilders.AnyAsync(t => t.Id == templateBuilderId && t.OrganizationId == user.OrganizationId))
                return model;

            // The filtered Include loads only visible options, so hidden values never reach the
            // filter lists.
            var propertyFilters = await _context.TemplateBuilderProperties
                .Include(p => p.Options.Where(o => !o.IsHidden))
                .Where(p => p.TemplateBuilderId == templateBuilderId)
                .OrderBy(p => p.DisplayOrder)
                .ToListAsync();

            foreach (var filter in propertyFilters)
            {
                model.PropertyFilters.Add(new PropertyFilterViewModel
                {
                    PropertyName = filter.PropertyName,
                    Options = filter.Options
                        .OrderBy(o => o.DisplayOrder)
                        .Select(o => o.Value)
                        .ToList()
                });
            }

            // The builder's own category and its global categories are left out of the available
            // categories.
            var excludeIds = new HashSet<int>();
            
            // Check if there is a parent builder's category to exclude,
            // depending on if the category is linked to the builder, or the builder properties
            var templateBuilder = await _context.TemplateBuilders
                .Include(t => t.GlobalCategories)
                .FirstOrDefaultAsync(t => t.Id == templateBuilderId);

            // First, exclude the builder's own category
            if(templateBuilder?.CategoryId != null)
            {
                excludeIds.Add(templateBuilder.CategoryId.Value);
            }
            
            // Then if the builder has global categories, exclude all of those
            if(templateBuilder?.GlobalCategories != null)
            {
                // do the same for these categories
                foreach (var cat in templateBuilder.GlobalCategories) 
                    excludeIds.Add(cat.CategoryId);
            }

            List<int> propertyCategoryIds = await _context.TemplateBuilderPropertyOptionCategories
                .Where(poc => poc.TemplateBuilderPropertyOption.TemplateBuilderProperty.TemplateBuilderId == templateBuilderId)
                .Select(poc => poc.CategoryId)
                .Distinct()
                .ToListAsync();

            // Draft templates are skipped, so categories used only by drafts are not offered.
            List<int> templateCategoryIds = await _context.ItemTemplates
                .Where(it => it.TemplateBuilderId == templateBuilderId && !it.IsDraft)
                .SelectMany(it => it.Categories.Select(c => c.Id))
                .Distinct()
                .ToListAsync();

            // Example: property categories {3,5}, template categories {5,8}, excluded {8} gives
            // {3,5}.
            var allCategoryIds = propertyCategoryIds.Union(templateCategoryIds).Distinct().Where(id => !excludeIds.Contains(id)).ToList();
            // Skips the category query entirely when no IDs remain, leaving AvailableCategories at
            // its default.
            if (allCategoryIds.Any())
            {
                model.AvailableCategories = await _context.ItemCategories
                        .Where(c => allCategoryIds.Contains(c.Id))
                        .OrderBy(c => c.Name)
                        .Select(c => new CategoryFilterItem
                        {
                            Id = c.Id,
                            Name = c.Name
                        })
                        .ToListAsync();
            }

            // An unknown templateBuilderId, or one of another organization, yields empty property
            // filters and no categories rather than an error.
            return model;
        }

        #endregion
    }
}
