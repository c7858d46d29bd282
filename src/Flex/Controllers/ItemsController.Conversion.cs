/*
 * Gathers the data a client needs to map one item template's properties onto one template
 * builder's properties before converting the item, with both records scoped to the signed-in
 * user's organization. The single GET action loads the item and the non-deleted builder with their
 * properties and options, then counts the live inventory items that use the template. It suggests
 * pairings between item and builder properties whose names match ignoring case, and also matches
 * the item's stored value to a visible option. Cost and Unit Price are left out of the mapping and
 * returned as parsed decimals instead.
 */
using System.Text.Json;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    /// <summary>
    /// Partial class containing Item to Template Builder conversion functionality.
    /// Includes property mapping operations.
    /// </summary>
    public partial class ItemsController
    {
        /// <summary>
        /// Get property mapping data for converting an Item to Template Builder
        /// Returns Item properties and TB properties with smart matching suggestions
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetPropertyMappingData(int itemTemplateId, int templateBuilderId)
        {
            // The user is resolved first because both lookups filter on the user's OrganizationId,
            // so an item or builder from another organization gets the same NotFound as a missing
            // one.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Load the Item template with properties
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .Include(it => it.Categories)
                .FirstOrDefaultAsync(it => it.Id == itemTemplateId && it.OrganizationId == user.OrganizationId);

            if (itemTemplate == null)
            {
                return NotFound(new { success = false, message = "Item not found" });
            }

            // An item template already linked to a builder cannot be converted again, so the
            // request stops here before the builder is loaded.
            if (itemTemplate.TemplateBuilderId.HasValue)
            {
                return BadRequest(new { success = false, message = "Item is already assigned to a Template Builder" });
            }

            // Load the TemplateBuilder with properties and options
            var templateBuilder = await _context.TemplateBuilders
                .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
                    .ThenInclude(p => p.Options)
                        .ThenInclude(o => o.OptionCategories)
                .Include(tb => tb.GlobalCategories)
                .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId && tb.OrganizationId == user.OrganizationId && !tb.IsDeleted);

            // Soft-deleted builders are excluded in the query, so a deleted builder id also ends
            // up here.
            if (templateBuilder == null)
            {
                return NotFound(new { success = false, message = "Template Builder not found" });
            }

            // Count affected inventory items
            var affectedInventoryCount = await _context.Items
                .CountAsync(i => i.TemplateId == itemTemplateId && !i.IsDeleted);

            // Build Item properties list (excluding Cost and Unit Price which are static)
            var itemProperties = itemTemplate.Properties
                .Where(p => p.PropertyName != "Cost" && p.PropertyName != "Unit Price")
                .Select(p => new ItemPropertyForMapping
                {
                    Id = p.Id,
                    PropertyName = p.PropertyName,
                    PropertyValue = p.PropertyValue,
                    DataType = p.DataType.ToString(),
                    IsLocalProperty = p.IsLocalProperty
                })
                .ToList();

            // Build TB properties list (excluding hidden options)
            var tbProperties = templateBuilder.Properties.Select(p => new TBPropertyForMapping
            {
                Id = p.Id,
                PropertyName = p.PropertyName,
                DataType = p.DataType.ToString(),
                DisplayOrder = p.DisplayOrder,
                ExcludeFromCombinations = p.ExcludeFromCombinations,
                Options = p.Options
                    .Where(o => !o.IsHidden)
                    .Select(o => new TBPropertyOptionForMapping
                    {
                        Id = o.Id,
                        Value = o.Value,
                        IsHidden = o.IsHidden,
                        CategoryIds = o.OptionCategories.Select(oc => oc.CategoryId).ToList()
                    }).ToList()
            }).ToList();

            // Generate smart suggestions based on property name matching
            var suggestions = new List<PropertyMappingSuggestion>();
            // Only exact, case-insensitive name matches become suggestions, and an item property
            // with no same-named builder property gets none, so Suggestions can be shorter than
            // ItemProperties. Because FirstOrDefault runs over properties in DisplayOrder, the
            // first of any case-variant duplicates wins. Example: item property "color" with value
            // "Red" pairs with builder property "Color", and a visible option "red" on it is
            // recorded as the matched option.
            foreach (var itemProp in itemProperties)
            {
                // Try to find exact name match
                var exactMatch = tbProperties.FirstOrDefault(tp =>
                    tp.PropertyName.Equals(itemProp.PropertyName, StringComparison.OrdinalIgnoreCase));

                if (exactMatch != null)
                {
                    var suggestion = new PropertyMappingSuggestion
                    {
                        ItemPropertyId = itemProp.Id,
                        ItemPropertyName = itemProp.PropertyName,
                        TBPropertyId = exactMatch.Id,
                        TBPropertyName = exactMatch.PropertyName,
                        Confidence = "high"
                    };

                    // Try to match the option value if exists
                    if (!string.IsNullOrEmpty(itemProp.PropertyValue))
                    {
                        // Hidden options were filtered out above, so a value that matches only a
                        // hidden option leaves MatchedOptionId unset while the suggestion keeps
                        // its high confidence.
                        var matchedOption = exactMatch.Options.FirstOrDefault(o =>
                            o.Value.Equals(itemProp.PropertyValue, StringComparison.OrdinalIgnoreCase));

                        if (matchedOption != null)
                        {
                            suggestion.MatchedOptionId = matchedOption.Id;
                            suggestion.MatchedOptionValue = matchedOption.Value;
                        }
                    }

                    suggestions.Add(suggestion);
                }
            }

            // Parse static property values
            decimal? currentCost = null;
            decimal? currentUnitPrice = null;

            // These lookups, like the exclusion filter above, compare names exactly and
            // case-sensitively, unlike the name matching for suggestions. A value that fails
            // decimal.TryParse under the current culture, such as empty text, leaves the figure
            // null instead of failing the request.
            var costProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
            if (costProp != null && decimal.TryParse(costProp.PropertyValue, out var costValue))
            {
                currentCost = costValue;
            }

            var unitPriceProp = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
            if (unitPriceProp != null && decimal.TryParse(unitPriceProp.PropertyValue, out var unitPriceValue))
            {
                currentUnitPrice = unitPriceValue;
            }

            // AffectedInventoryCount is the number of non-deleted inventory items whose TemplateId
            // is this item template, which tells the client how many items the conversion would
            // touch.
            var viewModel = new PropertyMappingViewModel
            {
                ItemTemplateId = itemTemplateId,
                ItemName = itemTemplate.Name,
                TemplateBuilderId = templateBuilderId,
                TemplateBuilderName = templateBuilder.Name,
                ItemProperties = itemProperties,
                TBProperties = tbProperties,
                Suggestions = suggestions,
                AffectedInventoryCount = affectedInventoryCount,
                CurrentCost = currentCost,
                CurrentUnitPrice = currentUnitPrice
            };

            // Failures return an error status with success false and a message, while success
            // wraps the view model under data, so a client should check both the status and the
            // flag.
            return Json(new { success = true, data = viewModel });
        }
    }
}
