/*
 * Shows one item template belonging to the signed-in user's organization and, on a POST carrying a
 * different category id, first moves the template to that category. The template and its
 * properties with their calculations are loaded only when the template's organization matches the
 * user's, so an id from another organization gives NotFound. After a category switch, the category
 * service applies that category's properties and the template is reloaded so the view sees them.
 * Each property then becomes a view model that marks whether it is a dropdown, collects its
 * options from category data, and lists the properties whose calculations reference it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Transactions;
using Flex.ApiModels;
using Flex.Controllers.Api;
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// The antiforgery check applies to POST and other unsafe methods, while GET requests
        /// arrive without a token; that is why the category change below also requires the request
        /// to be a POST.
        /// </summary>
        [AutoValidateAntiforgeryToken]
        public async Task<IActionResult> Details(int id, int? categoryId = null)
        {
            var user = await _userManager.GetUserAsync(User);
            // Properties and their Calculations are both included because the view-model loop
            // reads each property's calculations.
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                    .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

            if (itemTemplate == null)
            {
                return NotFound();
            }

            // If category is changed through a validated POST, update the item template
            if (HttpMethods.IsPost(Request.Method) && categoryId.HasValue && itemTemplate.CategoryId != categoryId.Value)
            {
                // The target category must exist in the user's own organization; an unknown or
                // foreign id returns NotFound before anything is saved.
                var categoryExists = await _context.ItemCategories
                    .AnyAsync(c => c.Id == categoryId.Value && c.OrganizationId == user.OrganizationId);

                if (!categoryExists)
                {
                    return NotFound();
                }

                _logger.LogInformation("Category change requested from {OldCategoryId} to {NewCategoryId}",
                    itemTemplate.CategoryId, categoryId.Value);

                // The new category id is stored in its own SaveChangesAsync call, before the
                // category's properties are applied to the template.
                itemTemplate.CategoryId = categoryId.Value;
                await _context.SaveChangesAsync();

                // Apply new category properties to item template
                await _categoryService.ApplyPropertiesToItemTemplateAsync(itemTemplate.Id, categoryId.Value);

                // Reload the item template to get the updated properties
                itemTemplate = await _context.ItemTemplates
                    .Include(it => it.Properties)
                        .ThenInclude(p => p.Calculations)
                    .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

                _logger.LogInformation("Category changed and properties applied");
            }

            // Only non-system categories of the organization are offered, sorted by name, with the
            // template's current category preselected; if the template sits in a system category,
            // that id is not among the options.
            ViewBag.Categories = new SelectList(await _context.ItemCategories
                .Where(c => c.OrganizationId == user.OrganizationId && !c.IsSystemCategory)
                .OrderBy(c => c.Name)
                .ToListAsync(), "Id", "Name", itemTemplate.CategoryId);

            // Get dropdown properties including variable properties from category
            var categoryDropdownProperties = new Dictionary<string, List<string>>();
            // Keyed by PropertyName; if two effective properties share a name, the later one
            // overwrites the earlier one in the loop below.
            var categoryProperties = new Dictionary<string, CategoryProperty>();
            
            // Without a category, both dictionaries stay empty, so a property counts as a dropdown
            // only through its own DataType.
            if (itemTemplate.CategoryId.HasValue)
            {
                // Get variable properties (Dropdown type but no predefined options)
                categoryDropdownProperties = await _categoryService.GetDropdownPropertiesAsync(itemTemplate.CategoryId.Value);
                _logger.LogInformation("Retrieved {Count} variable properties for category {CategoryId}", 
                    categoryDropdownProperties.Count, itemTemplate.CategoryId.Value);
                
                // Get all properties from category for dataType checking
                var properties = await _categoryService.GetEffectivePropertiesAsync(itemTemplate.CategoryId.Value);
                foreach (var prop in properties)
                {
                    categoryProperties[prop.PropertyName] = prop;
                }
                
                // If category was changed, show a success message
                if (categoryId.HasValue && itemTemplate.CategoryId == categoryId.Value)
                {
                    // This is set whenever the request's categoryId equals the template's category
                    // at this point, which holds after a successful change.
                    TempData["SuccessMessage"] = "Category changed and properties updated successfully.";
                }
            }
            
            // Store in ViewBag
            ViewBag.VariableProperties = categoryDropdownProperties;
            ViewBag.CategoryProperties = categoryProperties;
            
            // Convert properties with calculations
            var propertyViewModels = new List<ItemPropertyViewModel>();
            
            foreach (var property in itemTemplate.Properties)
            {
                // The expression is not evaluated here; the text only shows the expression of the
                // calculation with the lowest Priority. With priorities 2 and 1, the Priority 1
                // expression is shown.
                string calculatedValue = null;
                if (property.Calculations.Any())
                {
                    var calculation = property.Calculations
                        .OrderBy(c => c.Priority)
                        .First();
                    
                    calculatedValue = $"[Expression: {calculation.Expression}]";
                }
                
                // Determine if this property is a dropdown based on dataType
                var isInDropdownProperties = property.DataType == PropertyDataType.Dropdown;
                
                // Check if this property is a variable dropdown
                if (!isInDropdownProperties && categoryDropdownProperties.ContainsKey(property.PropertyName))
                {
                    // Dropdown status is decided in order: the property's own DataType, then
                    // presence among the category's variable properties, then the matching
                    // category property's DataType. For example, a text property named like a
                    // Dropdown category property still becomes a dropdown.
                    isInDropdownProperties = true;
                }
                
                // Check category properties
                if (!isInDropdownProperties && categoryProperties.TryGetValue(property.PropertyName, out var catProp))
                {
                    isInDropdownProperties = catProp.DataType == PropertyDataType.Dropdown;
                }
                
                // If the property is a dropdown, try to get dropdown options from category
                var dropdownOptions = isInDropdownProperties ? new List<string>() : null;
                
                // First try to get variable options from category variable properties
                if (isInDropdownProperties && dropdownOptions != null)
                {
                    // Options from variable properties take precedence; the category property's
                    // Options string is used only when that source yields no entries.
                    if (categoryDropdownProperties.TryGetValue(property.PropertyName, out var options))
                    {
                        dropdownOptions.AddRange(options);
                        _logger.LogInformation("Property {PropertyName} has {Count} variable options from category variable properties", 
                            property.PropertyName, dropdownOptions.Count);
                    }
                    
                    // If still no options, try category properties
                    if (dropdownOptions.Count == 0 && categoryProperties.TryGetValue(property.PropertyName, out var catProp1) 
                        && !string.IsNullOrEmpty(catProp1.Options))
                    {
                        // "Red, Blue,,Green" becomes Red, Blue and Green. Empty entries are
                        // removed before trimming, so an entry made only of spaces survives the
                        // split and becomes an empty string.
                        dropdownOptions = catProp1.Options.Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(o => o.Trim()).ToList();
                            
                        _logger.LogInformation("Property {PropertyName} has {Count} variable options from category property", 
                            property.PropertyName, dropdownOptions.Count);
                    }
                }
                
                // Calculation is the first calculation in collection order, which need not be the
                // lowest-Priority one used for CalculatedValue. IsFromCategory is true whenever
                // the name matches any effective category property.
                propertyViewModels.Add(new ItemPropertyViewModel
                {
                    Id = property.Id,
                    PropertyName = property.PropertyName,
                    PropertyValue = property.PropertyValue,
                    HasCalculation = property.Calculations.Any(),
                    CalculatedValue = calculatedValue,
                    Calculation = property.Calculations.FirstOrDefault(),
                    IsDropdownProperty = isInDropdownProperties,
                    DropdownOptions = dropdownOptions,
                    DataType = property.DataType,
                    Options = property.Options,
                    IsFromCategory = categoryProperties.ContainsKey(property.PropertyName),
                    IsOverwritten = property.IsOverwritten
                });
            }

            // Fetch relationships for each property
            var references = await _context.CalculationPropertyReferences
                .Include(r => r.PropertyCalculation)
                    .ThenInclude(c => c.TemplateProperty)
                .Where(r =>
                    r.ReferencedTemplatePropertyId != null &&
                    itemTemplate.Properties.Select(p => p.Id).Contains(r.ReferencedTemplatePropertyId.Value))
                .ToListAsync();

            // Assign dependencies
            foreach (var prop in propertyViewModels)
            {
                if (prop.Id != null)
                {
                    // From the references that point at this property, those whose calculation
                    // belongs to the property itself are skipped, and the owning property names
                    // are deduplicated. If the calculation of "Total" references "Price", then
                    // Price's Dependencies is ["Total"].
                    var dependencies = references
                        .Where(r => r.ReferencedTemplatePropertyId == prop.Id && r.PropertyCalculation?.ItemTemplatePropertyId != prop.Id)
                        .Select(r => r.PropertyCalculation?.TemplateProperty?.PropertyName)
                        .Where(n => n != null)
                        .Distinct()
                        .ToList();

                    prop.Dependencies = dependencies;
                }
            }


            // RowVersion is copied from the loaded entity. After a category change this is the
            // value from the reload, taken after both the save and the property update.
            var viewModel = new ItemTemplateViewModel
            {
                Id = itemTemplate.Id,
                Name = itemTemplate.Name,
                Description = itemTemplate.Description,
                CategoryId = itemTemplate.CategoryId,
                Properties = propertyViewModels,
                RowVersion = itemTemplate.RowVersion
            };

            return View(viewModel);
        }
    }
}
