/*
 * Serves the JSON endpoints behind bundle template calculations: listing properties that carry
 * enabled calculations, building the property references an expression can use, evaluating
 * expressions, and saving calculations and property values. Items are addressed by template ID
 * plus an item index, meaning a position in the template's item list, and the calculation and
 * template services receive that same pair. Most actions first confirm the template belongs to the
 * organization returned by GetUserOrganizationId. Every path, errors included, returns a JSON
 * object with a success flag, so callers must inspect that flag rather than the HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Services;
using Flex.Filters;

namespace Flex.Controllers
{
    public partial class BundleTemplatesController : Controller
    {
        // GET: BundleTemplates/GetCalculatedProperties?id=1
        // Returns all properties that have calculations
        [HttpGet]
        public async Task<IActionResult> GetCalculatedProperties(int id)
        {
            // Any exception, including one from the organization lookup, is logged and returned as
            // success = false with the exception text rather than as an error status.
            try
            {
                // Load the template with its items, properties and calculations
                int orgId = await GetUserOrganizationId();
                // Despite its name, this variable holds the template entity. Filtering on
                // OrganizationId means another organization's template gives the same "not found"
                // answer as a missing ID.
                var templateId = await _context.BundleTemplates
                    .Include(t => t.Items)
                    .ThenInclude(i => i.Properties)
                    .ThenInclude(p => p.Calculations)
                    .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == orgId);

                // A null here covers both a missing template and one owned by another
                // organization.
                if (templateId == null)
                {
                    return Json(new { success = false, message = "Template not found" });
                }

                // Build list of calculations
                var calculatedProperties = new List<object>();

                // Enumerate each item in the template
                int index = 0;
                // Items are ordered by Id, and the index advances for every item, not only those
                // with calculations. So itemIndex is the item's position in Id order: for items
                // with Ids 5, 9 and 12 where only item 12 has a calculation, its entry reports
                // itemIndex 2.
                foreach (var item in templateId.Items.OrderBy(i => i.Id))
                {
                    // Each item has properties
                    var properties = item.Properties;

                    // Items whose Properties collection is null are treated as having no
                    // properties instead of throwing.
                    foreach (var property in properties ?? Enumerable.Empty<ItemProperty>())
                    {
                        // If the property has calculations, add them to the list
                        if (property.Calculations != null && property.Calculations.Any(c => c.IsEnabled))
                        {
                            // One entry is added per property, using the first enabled
                            // calculation's expression. Properties whose calculations are all
                            // disabled are skipped, and extra enabled calculations on one property
                            // are not reported.
                            calculatedProperties.Add(new
                            {
                                itemIndex = index,  // This is important for the calculation service
                                itemId = item.Id,
                                itemName = item.Name,
                                propertyName = property.PropertyName,
                                expression = property.Calculations.FirstOrDefault(c => c.IsEnabled)?.Expression,
                                currentValue = property.PropertyValue
                            });
                        }
                    }

                    // The increment sits outside the property loop so that items without
                    // properties still take up an index position.
                    index++; // Increment for the next item
                }

                // A template with no calculated properties still answers success = true with an
                // empty list.
                return Json(new { success = true, calculations = calculatedProperties });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving calculated properties: {Message}", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }

        // GET: BundleTemplates/GetTemplateProperties?templateId=1&itemIndex=0
        [HttpGet]
        public async Task<IActionResult> GetTemplateProperties(int templateId, int itemIndex)
        {
            // Failures anywhere in the lookup or list building come back as success = false with
            // the exception message.
            try
            {
                _logger.LogInformation($"GetTemplateProperties called with templateId: {templateId}, itemIndex: {itemIndex}");

                // OrgGuard: require user org claim
                int orgId = await GetUserOrganizationId();
                _logger.LogInformation($"User organization ID: {orgId}");

                // Start with org + template, then decide how to query children
                var template = await _context.BundleTemplates
                    .Include(t => t.Items)
                        .ThenInclude(i => i.Properties)
                    .Include(t => t.Items)
                        .ThenInclude(i => i.ParentTemplateItem)
                            .ThenInclude(p => p.Properties)
                    .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == orgId);

                // Templates from another organization are reported as not found, exactly like
                // missing ones.
                if (template == null)
                {
                    _logger.LogWarning($"Template with ID {templateId} not found");
                    return Json(new { success = false, message = "Template not found" });
                }

                _logger.LogInformation($"Found template: {template.Name} with {template.Items.Count} items");

                // No ordering is applied, so itemIndex selects by the order in which EF Core
                // materialised the Items collection.
                var itemsList = template.Items.ToList();
                // ElementAtOrDefault yields null for a negative or too-large index, for example
                // itemIndex 3 on a template with three items, which leads to the "not found" reply
                // below.
                var templateItem = itemsList.ElementAtOrDefault(itemIndex);

                if (templateItem == null)
                {
                    _logger.LogWarning($"Template item at index {itemIndex} not found");
                    return Json(new { success = false, message = "Item not found at specified index" });
                }

                _logger.LogInformation($"Found template item: {templateItem.Name} (ID: {templateItem.Id})");

                // Log properties for debugging
                if (templateItem.Properties != null)
                {
                    _logger.LogInformation($"Item has {templateItem.Properties.Count} properties");
                }

                // Get properties from this template item
                var currentProperties = new List<object>();
                // With a null Properties collection, the current-property list stays empty rather
                // than failing.
                if (templateItem.Properties != null)
                {
                    foreach (var prop in templateItem.Properties)
                    {
                        // Only a space triggers quoting. For example, "Unit Price" becomes "\"Unit
                        // Price\"" as its insert value, while "Qty" is inserted bare.
                        currentProperties.Add(new
                        {
                            name = prop.PropertyName,
                            // Format property names with spaces in quotes to avoid expression parsing issues
                            insertValue = prop.PropertyName.Contains(" ") ? $"\"{prop.PropertyName}\"" : prop.PropertyName
                        });
                    }
                }

                // Get properties from parent if there is one
                var parentProperties = new List<object>();
                // The parent is looked up among this template's own loaded items by ID. If
                // ParentTemplateItemId points outside this template, parentItem is null and no
                // parent properties are returned.
                if (templateItem.ParentTemplateItemId.HasValue)
                {
                    // For a parent property "Unit Price", the display name is Parent.Unit Price
                    // and the insert value is Parent."Unit Price".
                    var parentItem = itemsList.FirstOrDefault(i => i.Id == templateItem.ParentTemplateItemId);
                    if (parentItem?.Properties != null)
                    {
                        foreach (var prop in parentItem.Properties)
                        {
                            parentProperties.Add(new
                            {
                                name = $"Parent.{prop.PropertyName}",
                                insertValue = prop.PropertyName.Contains(" ") ? $"Parent.\"{prop.PropertyName}\"" : $"Parent.{prop.PropertyName}"
                            });
                        }
                    }
                }

                // Collect properties from child items, using Child["ItemName"].PropertyName path
                var childProperties = new List<object>();
                // Children are every item in this template whose ParentTemplateItemId equals this
                // item's Id. With several children, their properties are all flattened into one
                // list.
                var childItems = itemsList.Where(i => i.ParentTemplateItemId == templateItem.Id).ToList();

                foreach (var childItem in childItems)
                {
                    // The item name is always quoted inside the brackets, whatever it contains.
                    // For example, child "Frame" with property "Width" inserts
                    // Child["Frame"].Width and is displayed as Frame.Width.
                    if (childItem.Properties != null)
                    {
                        foreach (var prop in childItem.Properties)
                        {
                            // Use bracket notation for item names
                            childProperties.Add(new
                            {
                                name = $"{childItem.Name}.{prop.PropertyName}",
                                insertValue = prop.PropertyName.Contains(" ")
                                    ? $"Child[\"{childItem.Name}\"].\"{prop.PropertyName}\""
                                    : $"Child[\"{childItem.Name}\"].{prop.PropertyName}"
                            });
                        }
                    }
                }

                // Counts let the log show whether an empty editor list came from the data or from
                // a lookup failure above.
                _logger.LogInformation($"Returning properties: {currentProperties.Count} current properties, {parentProperties.Count} parent properties, {childProperties.Count} child properties");

                // Log current properties for debugging
                foreach (dynamic prop in currentProperties)
                {
                    // The list is typed as object, so dynamic is what lets the anonymous members
                    // name and insertValue be read here.
                    _logger.LogInformation($"Current property: {prop.name} = {prop.insertValue}");
                }

                // The three lists come back under their variable names: currentProperties,
                // parentProperties and childProperties.
                return Json(new
                {
                    success = true,
                    currentProperties,
                    parentProperties,
                    childProperties
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting template properties: {Message}", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }

        // POST: BundleTemplates/TestCalculation
        [HttpPost]
        public async Task<IActionResult> TestCalculation([FromBody] CalculationTestModel model)
        {
            // A null PropertyValues list becomes an empty dictionary. Duplicate or null names make
            // ToDictionary throw, and the catch below turns that into success = false with the
            // exception message.
            try
            {
                // Create a dictionary of property values for the test
                var propertyValues = model.PropertyValues?.ToDictionary(p => p.Name, p => p.Value) ?? new Dictionary<string, string>();

                // Evaluate the expression with the provided values
                var result = await _templateCalculationService.EvaluateTemplateExpressionAsync(
                    model.Expression,
                    model.PropertyName,
                    propertyValues
                );

                // The result is returned exactly as the calculation service produced it.
                return Json(new { success = true, result });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing calculation: {Message}", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }
        // POST: BundleTemplates/UpdateCalculations
        // This endpoint is called when property values change to update all calculated properties
        [HttpPost]
        public async Task<IActionResult> UpdateCalculations([FromBody] UpdateCalculationsViewModel model)
        {
            try
            {
                // Called when property values change, so this can run often for a single editing
                // session.
                _logger.LogInformation("Updating calculations for template ID {TemplateId}, item index {ItemIndex}",
                    model.TemplateId, model.ItemIndex);

                // An empty or missing value list is rejected before any database access or
                // organization lookup happens.
                if (model.PropertyValues == null || !model.PropertyValues.Any())
                {
                    _logger.LogWarning("No property values provided in UpdateCalculations request");
                    return Json(new { success = false, message = "No property values provided" });
                }

                // OrgGuard: ensure template belongs to user's organization
                {
                    // Only existence is checked with AnyAsync, so no template data is loaded. The
                    // service receives just the IDs and values.
                    int orgId = await GetUserOrganizationId();
                    bool hasAccess = await _context.BundleTemplates
                        .AnyAsync(t => t.Id == model.TemplateId && t.OrganizationId == orgId);
                    // A missing template and one belonging to another organization get the same
                    // reply.
                    if (!hasAccess)
                    {
                        return Json(new { success = false, message = "Template not found or access denied" });
                    }
                }

                // Process all calculated properties
                var result = await _templateCalculationService.EvaluateTemplateCalculationsAsync(
                    model.TemplateId,
                    model.ItemIndex,
                    model.PropertyValues
                );

                // Return the calculated values
                return Json(new { success = true, results = result });
            }
            catch (Exception ex)
            {
                // Exceptions from the calculation service end up here and are returned as success
                // = false with their message.
                _logger.LogError(ex, "Error in UpdateCalculations: {Message}", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }


        // POST: BundleTemplates/SaveCalculation
        [HttpPost]
        public async Task<IActionResult> SaveCalculation([FromBody] SaveCalculationViewModel model)
        {
            try
            {
                _logger.LogInformation("Saving calculation for template {TemplateId}, item index {ItemIndex}, property {PropertyName}",
                    model.TemplateId, model.ItemIndex, model.PropertyName);

                // Validate required fields
                if (string.IsNullOrWhiteSpace(model.Expression))
                {
                    // Whitespace-only expressions are rejected as well as null or empty ones,
                    // before any database work.
                    return Json(new { success = false, message = "Expression cannot be empty" });
                }

                // OrgGuard: ensure template belongs to user's organization
                {
                    int orgId = await GetUserOrganizationId();
                    bool hasAccess = await _context.BundleTemplates
                        .AnyAsync(t => t.Id == model.TemplateId && t.OrganizationId == orgId);
                    if (!hasAccess)
                    {
                        // The calculation is not saved when this check fails.
                        return Json(new { success = false, message = "Template not found or access denied" });
                    }
                }

                // Normalize expression before saving to avoid double quotes
                string normalizedExpression = model.Expression;
                // The loop repeats until no doubled quote remains, so any run of two or more
                // quotes collapses to one. For example, four quotes become two after one pass and
                // one after the next. An intended empty literal "" also ends up as a single quote.
                while (normalizedExpression.Contains("\"\""))
                {
                    normalizedExpression = normalizedExpression.Replace("\"\"", "\"");
                }

                // Log the raw and normalized expressions for debugging
                _logger.LogInformation("Original expression: {Expression}", model.Expression);
                // Logging both forms makes it visible when normalization changed what the client
                // sent.
                _logger.LogInformation("Normalized expression: {Expression}", normalizedExpression);

                // Save the calculation
                bool success = await _templateService.SavePropertyCalculationAsync(
                    model.TemplateId,
                    model.ItemIndex,
                    model.PropertyName,
                    normalizedExpression
                );

                // The save result is reported by the template service as a boolean. When it is
                // false, no evaluation is attempted.
                if (success)
                {
                    // Double-check that we can evaluate the saved expression
                    try
                    {
                        // If this lookup returns null, reading templateItem.Id throws. The inner
                        // catch below then reports success with a placeholder result.
                        var templateItem = await _templateService.GetTemplateItemByIndexAsync(
                            model.TemplateId,
                            model.ItemIndex);

                        // Get properties for calculation
                        var propValues = await _templateService.GetItemPropertyValuesAsync(templateItem.Id);

                        // Evaluate the expression to make sure it works
                        string result = await _templateCalculationService.EvaluateTemplateExpressionAsync(
                            normalizedExpression,
                            model.PropertyName,
                            propValues
                        );

                        // The check uses the values stored for the item, not client-supplied ones,
                        // so result reflects saved data.
                        return Json(new { success = true, result });
                    }
                    catch (Exception ex)
                    {
                        // The calculation stays saved even though it could not be evaluated. The
                        // caller sees success = true and the fixed text "Error calculating value"
                        // in place of a number.
                        _logger.LogError(ex, "Error evaluating expression after saving: {Error}", ex.Message);
                        // Still return success since we saved it, but include the error
                        return Json(new
                        {
                            success = true,
                            result = "Error calculating value"
                        });
                    }
                }

                // Reached only when the template service reports that the save did not happen.
                return Json(new { success = false, message = "Failed to save calculation" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving calculation: {Message}", ex.Message);
                return Json(new { success = false, message = ex.Message });
            }
        }

        // POST: BundleTemplates/SaveProperty
        [HttpPost]
        public async Task<IActionResult> SaveProperty([FromBody] SavePropertyRequest request)
        {
            try
            {
                // The item here is addressed by TemplateItemIndex, not an item ID.
                _logger.LogInformation("Saving bundle template property - TemplateId: {TemplateId}, ItemIndex: {ItemIndex}, PropertyName: {PropertyName}",
                    request.TemplateId, request.TemplateItemIndex, request.PropertyName);

                // A null TemplateId passes this test, because a lifted comparison with null is
                // false. It is then turned away by the lookup below, which matches no template for
                // a null ID.
                if (request.TemplateId <= 0 || string.IsNullOrEmpty(request.PropertyName))
                {
                    return Json(new { success = false, message = "Invalid template ID or property name" });
                }
                
                // OrgGuard: require user org claim
                int orgId = await GetUserOrganizationId();
                // Verify the template exists and user has access
                var template = await _context.BundleTemplates
                    .Include(t => t.Items)
                    .FirstOrDefaultAsync(t => t.Id == request.TemplateId && t.OrganizationId == orgId);

                // Missing and foreign templates give the same answer.
                if (template == null)
                {
                    return Json(new { success = false, message = "Template not found or access denied" });
                }

                // Both the template ID and the item index are required
                if (!request.TemplateId.HasValue || !request.TemplateItemIndex.HasValue)
                {
                    return Json(new { success = false, message = "Template ID and Template Item Index are required" });
                }

                // Look up the template item by its index
                var templateItem = await _templateService.GetTemplateItemByIndexAsync(request.TemplateId.Value, request.TemplateItemIndex.Value);
                // The Items loaded above serve only the access check. The item itself is resolved
                // by the template service from the index.
                if (templateItem == null)
                {
                    return Json(new { success = false, message = "Template item not found" });
                }

                // Begin a transaction to save the property
                using var transaction = await _context.Database.BeginTransactionAsync();
                // Errors from saving or committing inside this block roll back and return the
                // exception text. Errors before the transaction reach the outer catch, which hides
                // the detail.
                try
                {
                    // Update or create the property
                    var property = await _context.ItemProperties
                        .FirstOrDefaultAsync(p => p.BundleTemplateItemId == templateItem.Id &&
                                                  p.PropertyName == request.PropertyName);

                    // Properties are matched by template item ID plus exact property name, so each
                    // name exists at most once per item through this path and a new name adds a
                    // row.
                    if (property == null)
                    {
                        // ItemId is left null to mark a template-level property, and a null value
                        // is stored as an empty string.
                        property = new ItemProperty
                        {
                            BundleTemplateItemId = templateItem.Id,
                            ItemId = null, // This is a template property, not an item property
                            PropertyName = request.PropertyName,
                            PropertyValue = request.PropertyValue ?? string.Empty
                        };
                        // Id and RowVersion are only filled in after SaveChangesAsync, which is
                        // why the response is built after saving. A null RowVersion is sent as an
                        // empty Base64 string.
                        _context.ItemProperties.Add(property);
                        _logger.LogInformation("Created new property {PropertyName} for template item {ItemId}",
                            request.PropertyName, templateItem.Id);
                    }
                    else
                    {
                        // Changing an existing property replaces only its value. Its name and
                        // ownership stay as they were.
                        property.PropertyValue = request.PropertyValue ?? string.Empty;
                        _logger.LogInformation("Updated existing property {PropertyName} for template item {ItemId}",
                            request.PropertyName, templateItem.Id);
                    }

                    // Save changes to properties first
                    await _context.SaveChangesAsync();

                    // Now that the property is saved, we can commit the transaction
                    await transaction.CommitAsync();

                    // Return the updated property info
                    return Json(new
                    {
                        success = true,
                        propertyId = property.Id,
                        itemId = templateItem.Id,
                        rowVersion = Convert.ToBase64String(property.RowVersion ?? new byte[0])
                    });
                }
                catch (Exception ex)
                {
                    // Rollback undoes the insert or update, and the failure is returned as success
                    // = false with the exception message.
                    await transaction.RollbackAsync();
                    _logger.LogError(ex, "Error saving template property: {Error}", ex.Message);
                    return Json(new { success = false, message = ex.Message });
                }
            }
            catch (Exception ex)
            {
                // Unlike the inner catch, this reply hides the exception text behind a generic
                // message.
                _logger.LogError(ex, "Error processing SaveProperty request: {Error}", ex.Message);
                return Json(new { success = false, message = "An unexpected error occurred" });
            }
        }
    }
}
