/*
 * Builds the edit-form view model for a standard item. It loads dropdown and effective category
 * properties, merges them with the item's stored and template properties into property rows, and
 * builds parent-item and category select lists scoped to the user's organization. It then splits
 * the item's categories into directly chosen ones, read from a JSON list of IDs on the item, and
 * template-derived ones, orders the latter by their link to the item's template builder, and packs
 * everything into one EditItemViewModel. Only the item's first category drives property and
 * dropdown loading.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Inventory;
using Flex.ViewModels.Items;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewInventory")]
    public partial class InventoryController : Controller
    {
        /// <summary>
        /// Null Categories or Template on the item are tolerated and treated as no category and no
        /// template, so the form still builds for an uncategorized item.
        /// </summary>
        private async Task<EditItemViewModel?> LoadStandardEditViewModelAsync(ApplicationUser user, Item item)
        {
            // Load dropdown properties (locations/parents)
            var dropDownProperties =
                await this.LoadDropdownPropertiesAsync(item.Categories?.FirstOrDefault()?.Id);

            // Load category properties (all properties for this category - anchored + standard)
            var categoryProperties = await this._categoryService.GetEffectivePropertiesAsync((item.Categories?.FirstOrDefault()?.Id).GetValueOrDefault());

            // With no category, GetValueOrDefault passes 0 to the category service. ToDictionary
            // throws if two effective properties share a PropertyName, so names must be unique per
            // category.
            var categoryPropertyLookup = categoryProperties.ToDictionary(
                catProp => catProp.PropertyName,
                catProp => catProp
            );

            // Load both Item.Properties and parent template JSON in single call
            var templateProperties = GetTemplateProperties(item);
            // The item ID is passed so rows can be built for this specific item alongside its
            // stored and template values.
            var propertyRowViewModelList = await GetPropertyRowViewModelListAsync(item.Properties, categoryPropertyLookup, dropDownProperties, templateProperties, item.Id);
            // Excluding the item itself and all its descendants keeps the dropdown from offering a
            // parent that would make the item an ancestor of itself.
            var descendantIds = await GetAllDescendantIds(item.Id, user.OrganizationId);
            var parentItems = await _context.Items
                .Where(i => i.OrganizationId == user.OrganizationId && i.Id != item.Id && !descendantIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Name })
                .OrderBy(i => i.Name)
                .ToListAsync();
            // "-1" is the sentinel for no parent and is pre-selected when the item has no
            // ParentItemId.
            var parentItemsList = new List<SelectListItem> { new SelectListItem { Value = "-1", Text = "None", Selected = item.ParentItemId == null } };
            parentItemsList.AddRange(parentItems.Select(i => new SelectListItem { Value = i.Id.ToString(), Text = i.Name }));
            var noneCategoryItems = new List<ItemCategory>
            {
                new ItemCategory { Id = -1, Name = "None" }
            };
            // System categories are left out so they never appear as a selectable primary
            // category.
            var categories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();

            // The "None" entry with Id -1 is prepended, and the selected value is the item's first
            // category ID, or null when there is none.
            var categorySelectList = new SelectList(
                noneCategoryItems.Concat(categories),
                "Id",
                "Name",
                item.Categories?.FirstOrDefault()?.Id);

            noneCategoryItems = null;
            // FindAsync is only called when a location is set, so items without one carry a null
            // Location.
            var location = item.LocationId.HasValue
                ? await _context.Locations.FindAsync(item.LocationId.Value)
                : null;

            if (location != null)
            {
                // The full hierarchical path is assigned onto the loaded location entity so the
                // view can show it without walking parents.
                location.Path = await _locationPathHelper.GetFullPathAsync(location.Id);
            }

            // Parse stored direct category IDs from the item
            var directCategoryIds = new HashSet<int>();
            // The stored value is a JSON array of ints, for example "[3,7]" becomes {3,7}.
            // Malformed JSON or a literal "null" leaves the set empty instead of failing the page.
            if (!string.IsNullOrEmpty(item.DirectCategoryIds))
            {
                try
                {
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<List<int>>(item.DirectCategoryIds);
                    if (parsed != null)
                        directCategoryIds = new HashSet<int>(parsed);
                }
                catch { /* Fall back to empty */ }
            }

            // Determine IDs of template-derived categories for lazy-loading in the view
            var allCategoryIds = item.Categories?.Select(c => c.Id).ToHashSet() ?? new HashSet<int>();
            // Anything on the item that was not chosen directly counts as template-derived, for
            // example categories {3,5,7} with direct {3} give {5,7}.
            var templateDerivedCategoryIds = allCategoryIds.Except(directCategoryIds).ToHashSet();

            // Determine which of the direct categories come from the item's own template
            // (i.e., were added when the item was created/reset from a template, not manually by the user)
            var itemLevelDirectCategoryIds = new HashSet<int>();
            if (!string.IsNullOrEmpty(item.Template?.DirectCategoryIds))
            {
                try
                {
                    var parsedTemplateCatIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(item.Template.DirectCategoryIds);
                    if (parsedTemplateCatIds != null)
                        itemLevelDirectCategoryIds = new HashSet<int>(parsedTemplateCatIds);
                }
                catch { /* Fall back to empty */ }
            }

            // Drives ordering below: order 0 for categories built by the same template builder as
            // the item's template, 1 for categories with no builder, 2 for other builders, then by
            // name. When tbId is null no category gets 0.
            var tbId = item.Template?.TemplateBuilderId;

            // Get all user's categories for dropdown list (exclude system categories)
            var allUserCategories = await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync();

            // Map template-derived categories to display ViewModels
            var templateDerivedCategories = allUserCategories
                .Where(c => templateDerivedCategoryIds.Contains(c.Id))
                .Select(c => new CategoryDisplayViewModel
                {
                    Id = c.Id,
                    Name = c.Name,
                    IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
                    Source = CategorySource.TBCategory,
                    DisplayOrder = (c.TemplateBuilderId.HasValue && c.TemplateBuilderId == tbId) ? 0 :
                                   c.TemplateBuilderId.HasValue ? 2 : 1
                })
                .OrderBy(c => c.DisplayOrder)
                .ThenBy(c => c.Name)
                .ToList();

            // Map direct categories to display ViewModels for the read-only display area
            var directCategories = allUserCategories
                .Where(c => directCategoryIds.Contains(c.Id))
                .Select(c => new CategoryDisplayViewModel
                {
                    Id = c.Id,
                    Name = c.Name,
                    IsTemplateBuilderCategory = c.TemplateBuilderId.HasValue,
                    Source = CategorySource.InventoryLevel
                })
                .OrderBy(c => c.Name)
                .ToList();

            // Build hierarchical category dropdown (exclude directly selected categories)
            var availableCategories = this.BuildHierarchicalCategoryList(allUserCategories, directCategoryIds);

            // The display lists only contain categories found in the user's non-system categories,
            // while DirectCategoryIds carries every parsed ID as stored. RowVersion is copied so
            // the form can send it back with the edit.
            var editItemViewModel = new EditItemViewModel
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description,
                ParentItemId = item.ParentItemId,
                CategoryId = item.Categories?.FirstOrDefault()?.Id,
                Location = location,
                OrganizationId = item.OrganizationId,
                Properties = propertyRowViewModelList,
                ParentItems = new SelectList(parentItemsList, "Value", "Text", item.ParentItemId?.ToString() ?? ""),
                Categories = categorySelectList,
                CategoryProperties = categoryPropertyLookup,
                DropdownProperties = dropDownProperties,
                RowVersion = item.RowVersion,
                TemplateDerivedCategories = templateDerivedCategories,
                DirectCategories = directCategories,
                AvailableCategories = availableCategories,
                DirectCategoryIds = directCategoryIds.ToList()
            };

            return editItemViewModel;
        }
    }
}
