/*
 * Serves and post-processes the dropdown-typed category properties of bundle template items.
 * GetBundleItemCategoryProperties returns a category's effective properties as JSON, but only when
 * the category belongs to the current user's organization. ProcessDropdownPropertySubmission runs
 * on a bound InstantiateBundleViewModel and removes ModelState entries for metadata fields and for
 * non-required dropdown properties, and it turns their null values into empty strings.
 * PopulateDropdownPropertyOptions flags dropdown properties on each item and writes their required
 * flag and parsed option list into ViewData, keyed by item and property index. All three methods
 * find an item's category by loading the BundleTemplateItem whose Id equals the item's Id. They
 * then ask _categoryService for the category's effective properties and match those properties by
 * name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Flex.Services;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using System.Text.Json;
using Flex.Filters;

namespace Flex.Controllers
{
    public partial class BundleTemplatesController : Controller
    {
        /// <summary>
        /// Gets the properties for a specific category to use for bundle template items
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetBundleItemCategoryProperties(int categoryId)
        {
            // Any exception, including one from the organization lookup, is caught and returned as
            // a JSON body with success false and the exception message, so callers must read the
            // success flag rather than rely on an error status.
            try
            {
                _logger.LogInformation("GetBundleItemCategoryProperties called with categoryId: {CategoryId}", categoryId);
                // Get organization ID of the current user
                var organizationId = await GetUserOrganizationId();
                
                _logger.LogInformation("User organization ID: {OrganizationId}", organizationId);
                
                // Retrieve the category
                var category = await _context.ItemCategories
                    .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == organizationId);
                
                // The query filters on both Id and OrganizationId, so a category from another
                // organization gets the same answer as one that does not exist.
                if (category == null)
                {
                    _logger.LogWarning("Category {CategoryId} not found or doesn't belong to organization {OrganizationId}", 
                        categoryId, organizationId);
                    return Json(new { success = false, message = "Category not found or doesn't belong to your organization" });
                }
                
                _logger.LogInformation("Found category: {CategoryName} (ID: {CategoryId})", category.Name, category.Id);
                
                // Get all effective properties (own and inherited) of the category
                var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(categoryId);
                
                _logger.LogInformation("Retrieved {PropertyCount} properties for category {CategoryId}", 
                    effectiveProperties.Count, categoryId);
                
                // The projection uses camelCase names for the client, converts the DataType enum
                // to its name, and passes Options through as the raw stored string, unlike
                // PopulateDropdownPropertyOptions, which parses it.
                var propertiesList = effectiveProperties.Select(p => new { 
                    propertyName = p.PropertyName,
                    defaultValue = p.DefaultValue,
                    dataType = p.DataType.ToString(),
                    isRequired = p.IsRequired,
                    options = p.Options
                }).ToList();
                
                _logger.LogInformation("Returning {PropertyCount} properties for category {CategoryId}", 
                    propertiesList.Count, categoryId);

                // Every returned property is logged one by one at information level.
                foreach (var prop in propertiesList)
                {
                    _logger.LogInformation("Category property: {PropertyName} = {DefaultValue} ({DataType})", 
                        prop.propertyName, prop.defaultValue, prop.dataType);
                }
                
                return Json(new { success = true, properties = propertiesList });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting bundle template item category properties for category {CategoryId}", categoryId);
                return Json(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Removes ModelState entries so that metadata fields and optional dropdown values do not
        /// count against validity. It does this in two passes: one walks the view model, and one
        /// walks every remaining ModelState key.
        /// </summary>
        private async Task ProcessDropdownPropertySubmission(InstantiateBundleViewModel viewModel)
        {
            // With a null view model or null Items, nothing is touched, including the metadata
            // keys.
            if (viewModel?.Items == null)
                return;
            
            // IMPORTANT: Remove ModelState errors for metadata properties that shouldn't be in the model
            var metadataPropertyErrors = ModelState.Keys.Where(k => 
                k.Contains("IsRequired")).ToList();
            
            // The keys are copied with ToList first because removing entries while enumerating
            // ModelState.Keys would change the collection under the loop. This match is broader
            // than the later ".IsRequired" check, because any key containing "IsRequired" goes.
            foreach (var key in metadataPropertyErrors)
            {
                ModelState.Remove(key);
                _logger.LogInformation("Removed model state error for metadata property: {Key}", key);
            }
                
            // Process each item's properties
            foreach (var item in viewModel.Items)
            {
                // Items without properties are skipped here. Their keys can still be pruned by the
                // second pass.
                if (item.Properties == null) continue;
                
                // First, determine the item's category and properties
                var templateItem = await _context.BundleTemplateItems
                    .Include(ti => ti.Category)
                    .ThenInclude(c => c.Properties)
                    .FirstOrDefaultAsync(ti => ti.Id == item.Id);
                
                // If no template item matches item.Id, or it has no category, this item keeps all
                // its errors in this pass.
                if (templateItem?.Category != null)
                {
                    // Get effective properties using the category service
                    var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(templateItem.Category.Id);
                    // Only Dropdown-typed properties are considered, so errors on other data types
                    // are never removed here.
                    var dropdownProperties = effectiveProperties.Where(cp => cp.DataType == PropertyDataType.Dropdown).ToList();
                    
                    // Now process each property value
                    foreach (var prop in item.Properties)
                    {
                        // Find matching property in the dropdown properties list
                        var matchingProperty = dropdownProperties.FirstOrDefault(vp => 
                            string.Equals(vp.PropertyName, prop.PropertyName, StringComparison.OrdinalIgnoreCase));
                        
                        // Required dropdown properties keep their validation errors, and only
                        // optional ones are relaxed.
                        if (matchingProperty != null && !matchingProperty.IsRequired)
                        {
                            // For non-required dropdown properties, remove the validation errors
                            // and trust the value that was bound
                            
                            // Full path to this property for ModelState cleanup
                            var propertyValuePath = $"Items[{viewModel.Items.IndexOf(item)}].Properties[{item.Properties.IndexOf(prop)}].PropertyValue";
                            // The paths mirror the binder's indexed names, for example item 1,
                            // property 2 gives "Items[1].Properties[2].PropertyValue" and
                            // "Items[1].Properties[2].Value". Both forms are tried because either
                            // field name may carry the error.
                            var valuePath = $"Items[{viewModel.Items.IndexOf(item)}].Properties[{item.Properties.IndexOf(prop)}].Value"; 
                            
                            // Remove validation errors for optional dropdown properties
                            if (ModelState.ContainsKey(propertyValuePath))
                            {
                                ModelState.Remove(propertyValuePath);
                                _logger.LogInformation("Removed model state error for {Path}", propertyValuePath);
                            }
                            
                            if (ModelState.ContainsKey(valuePath))
                            {
                                ModelState.Remove(valuePath);
                                _logger.LogInformation("Removed model state error for {Path}", valuePath);
                            }
                            
                            _logger.LogInformation("Handling non-required dropdown property {PropName} with value '{PropValue}'", 
                                prop.PropertyName, prop.PropertyValue);
                                
                            // If the value is empty, make sure to set it to an empty string, not null
                            if (string.IsNullOrEmpty(prop.PropertyValue))
                            {
                                // Only null or empty values reach this point, so the effect is to
                                // replace null with an empty string.
                                prop.PropertyValue = string.Empty;
                                _logger.LogInformation("Empty value for non-required dropdown property {PropName} - using empty string", 
                                    prop.PropertyName);
                            }
                        }
                    }
                }
            }
            
            // Additional check to remove validation errors related to metadata properties
            var allModelErrorKeys = ModelState.Keys.ToList();
            // The second pass works over a snapshot of every key. It catches entries the first
            // pass did not reach, and it reloads the template item and effective properties for
            // each matching key.
            foreach (var key in allModelErrorKeys)
            {
                // Remove any model state errors that are for fields with '.IsRequired' or '.IsDropdownProperty' in their name
                if (key.Contains(".IsRequired") || key.Contains(".IsDropdownProperty"))
                {
                    ModelState.Remove(key);
                    _logger.LogInformation("Removed model state error for metadata field: {Key}", key);
                    continue;
                }

                // Also remove specific errors
                var propertyMatch = Regex.Match(key, @"Items\[(\d+)\]\.Properties\[(\d+)\]\.(PropertyValue|Value)");
                // The pattern is not anchored, so it also matches keys that carry a prefix before
                // "Items[". On success there are always four groups: the whole match plus the
                // three captures.
                if (propertyMatch.Success && propertyMatch.Groups.Count >= 4)
                {
                    int itemIndex = int.Parse(propertyMatch.Groups[1].Value);
                    int propIndex = int.Parse(propertyMatch.Groups[2].Value);
                    
                    // Keys whose indices fall outside the current Items or Properties lists are
                    // left in ModelState.
                    if (itemIndex < viewModel.Items.Count && propIndex < viewModel.Items[itemIndex].Properties.Count)
                    {
                        var item = viewModel.Items[itemIndex];
                        var property = item.Properties[propIndex];
                        
                        // Find the template item to get category information
                        var templateItem = await _context.BundleTemplateItems
                            .Include(ti => ti.Category)
                            .ThenInclude(c => c.Properties)
                            .FirstOrDefaultAsync(ti => ti.Id == item.Id);
                        
                        if (templateItem?.Category != null)
                        {
                            // Use category service to get effective properties
                            var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(templateItem.Category.Id);
                            // This applies the same rule as the first pass in a single lookup: the
                            // property must be a Dropdown and must have the same name, ignoring
                            // case.
                            var categoryProperty = effectiveProperties.FirstOrDefault(cp => 
                                cp.DataType == PropertyDataType.Dropdown && 
                                string.Equals(cp.PropertyName, property.PropertyName, StringComparison.OrdinalIgnoreCase));
                            
                            // If this is a non-required dropdown property, remove any validation errors
                            if (categoryProperty != null && !categoryProperty.IsRequired)
                            {
                                // The matched key is removed whether it ended in PropertyValue or
                                // Value.
                                ModelState.Remove(key);
                                _logger.LogInformation("Removed model state error for non-required dropdown property: {Key}", key);
                            }
                        }
                    }
                }
            }
        }

        // Helper method to populate dropdown property options
        private async Task PopulateDropdownPropertyOptions(InstantiateBundleViewModel viewModel)
        {
            // Without items there is nothing to populate, and ViewData stays unchanged.
            if (viewModel == null || viewModel.Items == null) return;
            
            // Index loops are used instead of foreach because i and j form the ViewData keys the
            // view reads.
            for (int i = 0; i < viewModel.Items.Count; i++)
            {
                var item = viewModel.Items[i];
                
                // Get the item's template first to find its category
                var templateItem = await _context.BundleTemplateItems
                    .Include(ti => ti.Category)
                    .ThenInclude(c => c.Properties)
                    .FirstOrDefaultAsync(ti => ti.Id == item.Id);
                
                // Items whose template item or category cannot be found get no dropdown flags and
                // no ViewData entries.
                if (templateItem != null && templateItem.Category != null)
                {
                    // Get ALL effective properties for the category (own + inherited) using the category service
                    var effectiveProperties = await _categoryService.GetEffectivePropertiesAsync(templateItem.Category.Id);
                    var dropdownProperties = effectiveProperties.Where(cp => cp.DataType == PropertyDataType.Dropdown).ToList();
                    _logger.LogInformation("Found {Count} dropdown properties for item {ItemIndex} (ID: {ItemId})", 
                        dropdownProperties.Count, i, item.Id);
                    
                    // Match items to properties by name instead of ID
                    for (int j = 0; j < (item.Properties?.Count ?? 0); j++)
                    {
                        var property = item.Properties[j];
                        // If several dropdown properties share a name, ignoring case, the first
                        // one in the service's order wins.
                        var categoryProperty = dropdownProperties.FirstOrDefault(vp => 
                            vp.PropertyName.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase));
                        
                        if (categoryProperty != null)
                        {
                            _logger.LogInformation("Property {PropName} is a dropdown property with options: {Options}", 
                                property.PropertyName, categoryProperty.Options);
                                
                            // For item 0, property 3, the entries are "IsRequiredProperty_0_3" and
                            // "DropdownOptions_0_3". The flags are also set on the bound property
                            // objects themselves.
                            property.IsDropdownProperty = true;
                            // Set required flag from category 
                            property.IsRequired = categoryProperty.IsRequired;
                            
                            // Store the property required status directly in ViewData
                            ViewData[$"IsRequiredProperty_{i}_{j}"] = categoryProperty.IsRequired;
                            
                            // Deserialize the options
                            List<string> options = new List<string>();
                            // Null or empty Options still store an empty list under the
                            // DropdownOptions key.
                            if (!string.IsNullOrEmpty(categoryProperty.Options))
                            {
                                try
                                {
                                    // Options are stored as a JSON array in the database
                                    if (categoryProperty.Options.StartsWith("[") && categoryProperty.Options.EndsWith("]"))
                                    {
                                        // A bracketed value is read as a JSON string array, for
                                        // example ["S","M"] gives two options, S and M. Anything
                                        // else is split on commas and trimmed, so "S, M ,L" gives
                                        // S, M and L, and "a,,b" keeps an empty middle entry.
                                        options = System.Text.Json.JsonSerializer.Deserialize<List<string>>(categoryProperty.Options);
                                    }
                                    else
                                    {
                                        // Fallback to comma-separated simple string format
                                        options = categoryProperty.Options.Split(',')
                                            .Select(o => o.Trim())
                                            .ToList();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A malformed value is logged and replaced by an empty list,
                                    // so the page still renders with no options instead of
                                    // failing.
                                    _logger.LogError(ex, "Error parsing dropdown property options: {Options}", categoryProperty.Options);
                                    // Fallback to empty list in case of parsing error
                                    options = new List<string>();
                                }
                            }
                            
                            // Store this in the ViewData instead of directly in the property
                            ViewData[$"DropdownOptions_{i}_{j}"] = options;
                        }
                    }
                }
            }
        }
    }
}
