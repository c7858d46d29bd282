/*
 * Saves and deletes property calculations, lists an item's properties and their dependencies as
 * JSON, and recomputes calculated property values. Each lookup filters on the signed-in user's
 * OrganizationId, so another organization's records behave as if they were missing. Save stores
 * the calculation first, then has _calculationService evaluate it and writes the result as a
 * string into the property's PropertyValue. UpdateCalculations evaluates properties in their
 * loaded order and saves after each one, while RefreshItemCalculations orders them by a name-based
 * dependency graph and saves once at the end. Entities loaded through _context are changed in
 * place and written by SaveChangesAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers;

public partial class CalculationsController : Controller
{
    /// <summary>
    /// Handles both create and edit. When a new calculation names no existing property, Save can
    /// create that property first.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save(CalculationEditorViewModel model)
    {
        // Map view model properties to entity properties
        model.ItemPropertyId = model.PropertyId;
        model.IsEnabled = model.Enabled;
        model.Name = model.PropertyName;

        // ASP.NET Core validates during model binding, before the action runs, so the assignments
        // above do not change the result of this check.
        if (!ModelState.IsValid)
        {
            // A posted CalculationId means the form came from the editor, so the view is "Edit";
            // otherwise it is "Create".
            return View(model.CalculationId.HasValue ? "Edit" : "Create", model);
        }

        try
        {
            // If no user is found, reading user.OrganizationId below throws, and the outer catch
            // re-shows the form with a general error.
            ApplicationUser user = await _userManager.GetUserAsync(User);
            // First, ensure the property exists
            Item item = await _context.Items
                .Include(i => i.Properties)
                    .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(i => i.Id == model.ItemId && i.OrganizationId == user.OrganizationId);

            // A wrong id and an item owned by another organization both give 404.
            if (item == null)
                return NotFound();

            // Only this item's properties are searched, so a PropertyId that belongs to another
            // item yields null.
            var property = item.Properties.FirstOrDefault(p => p.Id == model.PropertyId);

            // When a new calculation's PropertyId matches no property of this item, a new property
            // is created under PropertyName with a starting value of "0".
            if (property == null && !model.CalculationId.HasValue)
            {
                // Create new property if it doesn't exist
                property = new ItemProperty
                {
                    ItemId = item.Id,
                    PropertyName = model.PropertyName,
                    PropertyValue = "0" // Default value for calculated properties
                };
                // Saved at once so the new property has its key before the new calculation below
                // copies property.Id into ItemPropertyId.
                _context.ItemProperties.Add(property);
                await _context.SaveChangesAsync();
            }

            // Now handle the calculation
            PropertyCalculation? calculation;
            // Without a posted id the property's own calculation is edited: a property keeps one.
            var calculationId = model.CalculationId ?? property.Calculations.FirstOrDefault()?.Id;
            // When CalculationId was posted, the ?? above is never evaluated, so a null property
            // from the lookup is never dereferenced; property is then replaced by the loaded
            // calculation's own property.
            if (calculationId.HasValue)
            {
                // An edited calculation is loaded by its own id and organization check only. It
                // keeps its own property, which receives the result; only its expression, priority
                // and enabled flag change.
                calculation = await _context.PropertyCalculations
                    .Include(c => c.Property)
                        .ThenInclude(p => p.Item)
                    .FirstOrDefaultAsync(c => c.Id == calculationId.Value && c.Property.Item.OrganizationId == user.OrganizationId);

                if (calculation == null)
                    return NotFound();

                property = calculation.Property;
                calculation.Expression = model.Expression;
                calculation.Priority = model.Priority;
                calculation.IsEnabled = model.IsEnabled;
            }
            else
            {
                // A new calculation takes its Name from the property's PropertyName, not from the
                // posted name.
                calculation = new PropertyCalculation
                {
                    ItemPropertyId = property.Id,
                    Name = property.PropertyName,
                    Expression = model.Expression,
                    Priority = model.Priority,
                    IsEnabled = model.IsEnabled
                };
                _context.PropertyCalculations.Add(calculation);
            }

            // The calculation is stored before evaluation, so a failing evaluation below leaves it
            // saved and gives it an Id for the redirect.
            await _context.SaveChangesAsync();

            // Try to evaluate and store the result immediately
            try
            {
                // The numeric result is kept as text: for example, a result of 12.5 is stored as
                // "12.5" through ToString.
                var result = await _calculationService.EvaluateCalculationAsync(calculation);
                property.PropertyValue = result.ToString();
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Only the evaluation step is caught here; the property keeps its previous value.
                _logger.LogError(ex, "Error updating calculated value");
                // Don't fail the save operation, just log the error
            }

            _logger.LogInformation($"Saved calculation {calculation.Id} for property {property.PropertyName}");
            TempData["Message"] = "Calculation saved successfully";
            // A successful save always returns to the editor, even when immediate evaluation failed
            // and was only logged.
            return RedirectToAction(nameof(Edit), new { id = calculation.Id });
        }
        catch (Exception ex)
        {
            // Each earlier SaveChangesAsync is a separate commit, so a property created above
            // stays in the database even when a later step throws and the form is shown again.
            _logger.LogError(ex, "Error saving calculation");
            ModelState.AddModelError("", "An error occurred while saving the calculation");
            return View(model.CalculationId.HasValue ? "Edit" : "Create", model);
        }
    }

    /// <summary>
    /// The calculation is found through its property's item, so the same organization check applies
    /// as in Save.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        ApplicationUser user = await _userManager.GetUserAsync(User);
        var calculation = await _context.PropertyCalculations
            .Include(c => c.Property)
                .ThenInclude(p => p.Item)
            .FirstOrDefaultAsync(c => c.Id == id && c.Property.Item.OrganizationId == user.OrganizationId);

        if (calculation == null)
            return NotFound();

        try
        {
            // Only the calculation row is removed; its property and the last value written to it
            // stay.
            _context.PropertyCalculations.Remove(calculation);
            await _context.SaveChangesAsync();
            TempData["Message"] = "Calculation deleted successfully";
        }
        catch (Exception ex)
        {
            // A failed delete still redirects to the item page, and the error is shown through
            // TempData["Error"].
            _logger.LogError(ex, "Error deleting calculation");
            TempData["Error"] = "An error occurred while deleting the calculation";
        }

        // Back to the item whose property lost its calculation.
        return RedirectToAction("Details", "Inventory", new { id = calculation.Property.ItemId });
    }

    /// <summary>
    /// Errors are returned as JSON with success set to false rather than as an HTTP error status.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetProperties(int itemId)
    {
        try
        {
            ApplicationUser user = await _userManager.GetUserAsync(User);
            var item = await _context.Items
                .Include(i => i.Properties)
                .FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);

            if (item == null)
                return Json(new { success = false, error = "Item not found" });

            // Only id and name are sent. For example, an item with properties Weight and Cost
            // gives two entries shaped as { id, name }.
            var properties = item.Properties.Select(p => new { id = p.Id, name = p.PropertyName }).ToList();
            return Json(new { success = true, properties });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting properties");
            // The exception message is passed to the caller as the error text.
            return Json(new { success = false, error = ex.Message });
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetPropertyDependencies(int itemId, string propertyName)
    {
        try
        {
            // A null or empty name is rejected before any database or user lookup.
            if (string.IsNullOrEmpty(propertyName))
                return Json(new { success = false, error = "Property name is required" });

            ApplicationUser user = await _userManager.GetUserAsync(User);
            // The property is matched by exact name within the item, and the item's organization
            // must match the user's.
            var property = await _context.ItemProperties
                .FirstOrDefaultAsync(p => p.ItemId == itemId && p.PropertyName == propertyName && p.Item.OrganizationId == user.OrganizationId);

            if (property == null)
                return Json(new { success = false, error = "Property not found" });

            // The dependency list comes from _propertyService and is returned to the caller
            // unchanged.
            var dependencies = await _propertyService.GetPropertyDependenciesAsync(property);
            return Json(new { success = true, dependencies });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting property dependencies");
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// The item id is read from a JSON request body. The parent item's and components' properties
    /// are loaded into the same context as the item.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UpdateCalculations([FromBody] UpdateCalculationsViewModel model)
    {
        try
        {
            ApplicationUser user = await _userManager.GetUserAsync(User);
            var item = await _context.Items
                .Include(i => i.Properties)
                .ThenInclude(p => p.Calculations)
                .Include(i => i.ParentItem)
                    .ThenInclude(p => p.Properties)
                .Include(i => i.Components)
                    .ThenInclude(c => c.Properties)
                .FirstOrDefaultAsync(i => i.Id == model.ItemId && i.OrganizationId == user.OrganizationId);

            if (item == null)
                return Json(new { success = false, error = "Item not found" });

            var updatedProperties = new List<object>();
            
            // Process calculated properties
            if (item.Properties != null)
            {
                // Only properties with at least one calculation are visited, in the order the
                // collection holds them; no dependency ordering is applied here.
                foreach (var property in item.Properties.Where(p => p.Calculations != null && p.Calculations.Any()))
                {
                    try
                    {
                        // Only the first calculation is considered. If it is disabled, the
                        // property is skipped even when a later calculation is enabled, which
                        // RefreshItemCalculations would evaluate.
                        var calculation = property.Calculations.FirstOrDefault();
                        if (calculation != null && calculation.IsEnabled)
                        {
                            _logger.LogInformation($"Recalculating property {property.PropertyName} with expression: {calculation.Expression}");
                            
                            // This is a plain substring test used only for logging, so names such
                            // as "ParentWeight" or "Children" also match.
                            var hasParentChildRef = calculation.Expression.Contains("Parent") || calculation.Expression.Contains("Child");
                            if (hasParentChildRef)
                            {
                                _logger.LogInformation($"Expression for {property.PropertyName} contains Parent/Child refs - ensuring fresh evaluation");
                            }
                            
                            var result = await _calculationService.EvaluateCalculationAsync(calculation);
                            property.PropertyValue = result.ToString();
                            // Saving after each property means values already written are kept
                            // when a later property fails.
                            await _context.SaveChangesAsync();
                            
                            _logger.LogInformation($"Updated {property.PropertyName} = {property.PropertyValue}");
                            updatedProperties.Add(new { id = property.Id, propertyName = property.PropertyName, propertyValue = property.PropertyValue });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure skips only this property, and that property is left out of
                        // updatedProperties.
                        _logger.LogError(ex, "Error updating calculation for property {PropertyName}", property.PropertyName);
                    }
                }
            }

            return Json(new { success = true, updatedProperties });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating calculations");
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Loads the item as UpdateCalculations does, but evaluates properties in dependency order and
    /// commits every new value in one save at the end.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> RefreshItemCalculations(int itemId)
    {
        try
        {
            _logger.LogInformation($"RefreshItemCalculations called for item {itemId}");
            ApplicationUser user = await _userManager.GetUserAsync(User);
            var item = await _context.Items
                .Include(i => i.Properties)
                    .ThenInclude(p => p.Calculations)
                .Include(i => i.ParentItem)
                    .ThenInclude(p => p.Properties)
                .Include(i => i.Components)
                    .ThenInclude(c => c.Properties)
                .FirstOrDefaultAsync(i => i.Id == itemId && i.OrganizationId == user.OrganizationId);

            if (item == null)
            {
                _logger.LogWarning($"Item {itemId} not found in RefreshItemCalculations");
                return Json(new { success = false, error = "Item not found" });
            }

            var updatedProperties = new List<object>();
            
            // Process all calculated properties
            if (item.Properties != null)
            {
                // A property qualifies if any of its calculations is enabled, not just the first
                // one.
                var calculatedProperties = item.Properties
                    .Where(p => p.Calculations != null && p.Calculations.Any(c => c.IsEnabled))
                    .ToList();

                _logger.LogInformation($"Found {calculatedProperties.Count} calculated properties to refresh");

                // Create a dependency graph for calculations
                var propertyDependencies = new Dictionary<string, HashSet<string>>();
                
                // First pass: identify all dependencies
                var propertyExpressions = new Dictionary<string, string>();
                
                foreach (var property in calculatedProperties)
                {
                    // Both dictionaries are keyed by PropertyName, so when two properties share a
                    // name, the later one's expression and dependency set replace the earlier
                    // one's.
                    var calculation = property.Calculations.FirstOrDefault(c => c.IsEnabled);
                    if (calculation != null)
                    {
                        propertyDependencies[property.PropertyName] = new HashSet<string>();
                        propertyExpressions[property.PropertyName] = calculation.Expression;
                        
                        // Check which other properties this property depends on
                        foreach (var dependentProperty in calculatedProperties.Where(p => p.Id != property.Id))
                        {
                            // Any occurrence of another calculated property's name counts, quoted
                            // or not. For example, a property named Cost is treated as a
                            // dependency of an expression that mentions TotalCost. Properties
                            // without calculations are never added to the graph.
                            if (calculation.Expression.Contains($"\"{dependentProperty.PropertyName}\"") || 
                                calculation.Expression.Contains($"{dependentProperty.PropertyName}"))
                            {
                                propertyDependencies[property.PropertyName].Add(dependentProperty.PropertyName);
                                _logger.LogInformation($"Property {property.PropertyName} depends on {dependentProperty.PropertyName}");
                            }
                        }
                    }
                }
                
                // Sort properties by dependency order (topological sort)
                var processedProperties = new HashSet<string>();
                
                // Simple topological sort - process properties with no dependencies first
                while (calculatedProperties.Any(p => !processedProperties.Contains(p.PropertyName)))
                {
                    // A property is ready once all of its dependencies are processed. For example,
                    // if A depends on B and B has none, B is evaluated in the first round and A in
                    // the second.
                    var readyToProcess = calculatedProperties
                        .Where(p => !processedProperties.Contains(p.PropertyName) && 
                                (!propertyDependencies.ContainsKey(p.PropertyName) || 
                                 !propertyDependencies[p.PropertyName].Except(processedProperties).Any()))
                        .ToList();
                    
                    // If we couldn't find any properties to process, there's a circular dependency
                    if (!readyToProcess.Any())
                    {
                        _logger.LogWarning("Possible circular dependency detected, processing all remaining properties");
                        // In a cycle such as A depending on B and B on A, no property is ever
                        // ready, so all remaining properties are evaluated together in list order.
                        readyToProcess = calculatedProperties.Where(p => !processedProperties.Contains(p.PropertyName)).ToList();
                    }
                    
                    // Process the properties in dependency order
                    foreach (var property in readyToProcess)
                    {
                        try
                        {
                            // Each property here has an enabled calculation, because of the filter
                            // above. Therefore every property in a round reaches
                            // processedProperties, which lets the while loop end.
                            var calculation = property.Calculations.FirstOrDefault(c => c.IsEnabled);
                            if (calculation != null)
                            {
                                _logger.LogInformation($"Processing {property.PropertyName}, Expression: {calculation.Expression}");
                                
                                var result = await _calculationService.EvaluateCalculationAsync(calculation);
                                // The value is changed only in memory until the single save after
                                // the loop.
                                property.PropertyValue = result.ToString();
                                // Entries follow the evaluation order, so dependencies appear
                                // before the properties that use them.
                                updatedProperties.Add(new { id = property.Id, propertyName = property.PropertyName, propertyValue = property.PropertyValue });
                                
                                // Mark as processed
                                processedProperties.Add(property.PropertyName);
                                
                                _logger.LogInformation($"Updated {property.PropertyName} = {property.PropertyValue}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error recalculating property {PropertyName}", property.PropertyName);
                            // A failed property is still marked as processed so that properties
                            // depending on it get their turn instead of triggering the cycle
                            // fallback.
                            processedProperties.Add(property.PropertyName);
                        }
                    }
                }

                // If this save throws, none of the computed values are stored, and the outer catch
                // reports failure.
                await _context.SaveChangesAsync();
            }

            _logger.LogInformation($"Successfully refreshed {updatedProperties.Count} calculated properties");
            return Json(new { success = true, updatedProperties });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in RefreshItemCalculations");
            return Json(new { success = false, error = ex.Message });
        }
    }

}
