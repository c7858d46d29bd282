using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Requests;

namespace Flex.Controllers;

[Authorize(Policy = "ManageInventory")]
public partial class CalculationsController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<CalculationsController> _logger;
    private readonly ICalculationService _calculationService;
    private readonly ICategoryService _categoryService;
    private readonly IPropertyService _propertyService;
    private readonly IDependencyService _dependencyService;
    private readonly IActionHistoryService _actionHistoryService;
    private readonly UserManager<ApplicationUser> _userManager;

    public CalculationsController(
        ApplicationDbContext context,
        ILogger<CalculationsController> logger,
        ICalculationService calculationService,
        ICategoryService categoryService,
        IPropertyService propertyService,
        IDependencyService dependencyService,
        IActionHistoryService actionHistoryService,
        UserManager<ApplicationUser> userManager)
    {
        _context = context;
        _logger = logger;
        _calculationService = calculationService;
        _categoryService = categoryService;
        _propertyService = propertyService;
        _dependencyService = dependencyService;
        _actionHistoryService = actionHistoryService;
        _userManager = userManager;
    }

    /// <summary>
    /// Generate CalculationEditorViewModel for a local calculation using template (ItemTemplateProperty) context.
    /// </summary>
    private async Task<CalculationEditorViewModel> GenerateTemplateCalculationViewModel(PropertyCalculation calculation, int templateId)
    {
        // The editor shows the display form of the stored expression built by the calculation
        // service, not the raw Expression text.
        var brackettedExpression = await _calculationService.BuildDisplayExpressionAsync(calculation);
        var viewModel = new CalculationEditorViewModel
        {
            CalculationId = calculation.Id,
            Id = calculation.Id,
            ItemId = templateId,
            PropertyId = calculation.ItemTemplatePropertyId ?? 0,
            ItemTemplatePropertyId = calculation.ItemTemplatePropertyId ?? 0,
            Name = calculation.TemplateProperty.PropertyName,
            PropertyName = calculation.TemplateProperty.PropertyName,
            Expression = brackettedExpression,
            Priority = calculation.Priority,
            Enabled = calculation.IsEnabled,
            IsEnabled = calculation.IsEnabled,
            IsTemplateMode = true, // Flag to indicate template mode
            Items = new List<object>()
        };

        // Load template properties for the modal dropdown
        viewModel = await LoadTemplatePropertiesAsync(viewModel, templateId);

        return viewModel;
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> SaveCalculationById([FromBody] SaveCalculationByIdRequest request)
    {
        try
        {
            // Load the calculation - handle both user items and templates
            var calculation = await LoadCalculationWithReferencesAsync(request.CalculationId);

            if (calculation == null)
            {
                return Json(new { success = false, error = "Calculation not found" });
            }

            // Store original expression for default name comparison
            var originalExpression = calculation.Expression;

            // Handle deletion if expression is null or empty
            if (string.IsNullOrWhiteSpace(request.ExpressionTemplate))
            {
                // The original expression is passed so the delete can compare it to the default
                // name.
                return await deleteCalculation(calculation, request.AutoSave, originalExpression);
            }

            // Validate expression format
            var formatValidation = ValidateExpressionFormat(request.ExpressionTemplate);
            if (formatValidation != null)
            {
                return formatValidation;
            }

            // Record update action history for the calculation
            await RecordExpressionActionAsync(calculation, originalExpression, request.ExpressionTemplate);

            // Validate expression - skip validation only when explicitly disabled
            var skipValidation = request.IsEnabled == false;
            if (!skipValidation)
            {
                var validationResult = await ValidateExpressionAsync(calculation, request.ExpressionTemplate, request.AutoSave);
                if (validationResult != null)
                {
                    return validationResult;
                }
            }

            // Update properties
            await SaveCalculationChangesAsync(calculation, request);

            // Execute the calculation and return any error result
            var executionResult = await ExecuteCalculationAsync(calculation);
            if (executionResult != null)
            {
                return executionResult;
            }

            // After successful save and execution, rebuild dependencies
            await RebuildCalculationDependenciesAsync(calculation.Id);

            return Json(new { success = true, calculationId = calculation.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving calculation");
            // Any failure comes back as HTTP 200 with success=false and the exception message, so
            // the client must check the flag.
            return Json(new { success = false, error = ex.Message });
        }
    }

    private async Task<CalculationEditorViewModel> LoadAvailablePropertiesAsync(CalculationEditorViewModel viewModel)
    {
        // Errors are logged and swallowed, so the editor opens with whatever lists were filled
        // before the failure.
        try
        {
            var itemId = viewModel.ItemId;
            _logger.LogInformation($"Loading available properties for item {itemId}");

            // Load the current item with its properties
            var currentItem = await _context.Items
                .Where(i => !i.IsDeleted && i.Id == itemId && i.Properties != null)
                .Include(i => i.Properties)
                .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            if (currentItem == null)
            {
                _logger.LogWarning($"Item {itemId} not found");
                return viewModel;
            }

            // Add current item properties (exclude the property being calculated)
            if (currentItem.Properties != null)
            {
                foreach (var prop in currentItem.Properties)
                {
                    // Exclusion is by name, not id, so any property sharing the calculated
                    // property's name is also hidden.
                    if (prop.PropertyName != viewModel.PropertyName)
                    {
                        // Check if this property is already used in the calculation
                        var existingReference = viewModel.CalculationId.HasValue
                            ? await _context.CalculationPropertyReferences
                                .FirstOrDefaultAsync(r => r.PropertyCalculationId == viewModel.CalculationId &&
                                                       r.ReferencedPropertyId == prop.Id &&
                                                       r.Direction == PropertyReferenceDirection.Self)
                            : null;

                        var reference = new CalculationPropertyReference
                        {
                            Id = existingReference?.Id ?? Guid.NewGuid(),
                            ItemName = string.Empty,
                            DisplayName = prop.PropertyName,
                            ReferencedPropertyId = prop.Id,
                            ReferencedProperty = prop,
                            CurrentValue = prop.PropertyValue ?? string.Empty,
                            IsSaved = existingReference != null,
                            Generation = 1,
                            HierarchyPath = string.Empty,
                            IsNumeric = prop.DataType == PropertyDataType.Number,
                            Direction = PropertyReferenceDirection.Self
                        };
                        await reference.WithCategoryDataAsync(_categoryService, _context);

                        viewModel.CurrentProperties.Add(reference);
                    }
                }
            }

            // Load parent properties recursively (all ancestors)
            await LoadParentPropertiesRecursiveAsync(itemId, viewModel, generation: 1, maxGenerations: 10);

            // Load child properties recursively (all descendants)
            await LoadChildPropertiesRecursiveAsync(itemId, viewModel, generation: 1, maxGenerations: 20);

            // Sort properties by usability - most usable first
            SortPropertiesByUsability(viewModel);

            _logger.LogInformation($"Loaded properties for calculation modal: {viewModel.CurrentProperties.Count} current, {viewModel.ParentProperties.Count} parent, {viewModel.ChildProperties.Count} child, {viewModel.MultiGenParentProperties.Count} multi-gen parent, {viewModel.MultiGenChildProperties.Count} multi-gen child");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading available properties");
        }

        // Filter out properties that would create circular dependencies
        await FilterPropertiesForCalculationAsync(viewModel);

        return viewModel;
    }

    /// <summary>
    /// Load properties for a local calculation using template context
    /// </summary>
    /// <param name="viewModel">The calculation view model to populate</param>
    /// <param name="templateId">The template ID to load properties from</param>
    /// <returns>Populated view model with template properties</returns>
    private async Task<CalculationEditorViewModel> LoadTemplatePropertiesAsync(CalculationEditorViewModel viewModel, int templateId)
    {
        try
        {
            _logger.LogInformation($"Loading properties for template {templateId}");

            // Load the template with its properties using proper EF includes (no string includes)
            var template = await _context.ItemTemplates
                .Include(t => t.Properties)
                .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(t => t.Id == templateId);

            if (template == null)
            {
                _logger.LogWarning($"Template {templateId} not found");
                return viewModel;
            }

            _logger.LogInformation($"Found template '{template.Name}' with {template.Properties?.Count ?? 0} properties");

            // Add template properties (exclude the property being calculated)
            if (template.Properties != null && template.Properties.Any())
            {
                foreach (var prop in template.Properties)
                {
                    if (prop != null)
                    {
                        _logger.LogDebug($"Processing property '{prop.PropertyName}' - DataType: {prop.DataType}, Value: '{prop.PropertyValue}'");

                        // Self-exclusion is by name, matching the item-mode loader.
                        if (prop.PropertyName == viewModel.PropertyName)
                        {
                            _logger.LogDebug("Skipping self-reference: " + prop.PropertyName);
                        }
                        else
                        {
                            // Check if property is already used in the calculation
                            var existingReference = viewModel.CalculationId.HasValue
                                ? await _context.CalculationPropertyReferences
                                    .FirstOrDefaultAsync(r => r.PropertyCalculationId == viewModel.CalculationId &&
                                                           r.ReferencedTemplatePropertyId == prop.Id &&
                                                           r.Direction == PropertyReferenceDirection.Self)
                                : null;

                            var reference = new CalculationPropertyReference
                            {
                                Id = existingReference?.Id ?? Guid.NewGuid(),

                                ItemName = template.Name,
                                DisplayName = prop.PropertyName,
                                ReferencedTemplatePropertyId = prop.Id,
                                // Do not set ReferencedPropertyId for template context
                                IsSaved = existingReference != null,
                                Generation = 1,
                                HierarchyPath = string.Empty,
                                IsNumeric = prop.DataType == PropertyDataType.Number,
                                Direction = PropertyReferenceDirection.Self,
                                CurrentValue = prop.PropertyValue ?? string.Empty,
                                IsFromCategory = false  // Templates don't have category inheritance
                            };

                            // Template properties don't have inheritance
                            viewModel.CurrentProperties.Add(reference);
                            _logger.LogDebug($"Added property reference: {prop.PropertyName} (IsNumeric: {reference.IsNumeric})");
                        }
                    }
                }
            }

            // Sort properties to show numeric with values first
            viewModel.CurrentProperties = viewModel.CurrentProperties
                .OrderByDescending(p => p.IsNumeric && !string.IsNullOrEmpty(p.CurrentValue))
                .ThenByDescending(p => p.IsNumeric)
                .ThenBy(p => p.DisplayName)
                .ToList();

            _logger.LogInformation($"Loaded {viewModel.CurrentProperties.Count} properties for template. " +
                $"Usable (numeric with values): {viewModel.CurrentProperties.Count(p => p.IsNumeric && !string.IsNullOrEmpty(p.CurrentValue))}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading template properties");
        }

        return viewModel;
    }

    /// <summary>
    /// Filter properties to prevent circular dependencies
    /// </summary>
    /// <param name="viewModel">The calculation view model to filter</param>
    private async Task FilterPropertiesForCalculationAsync(CalculationEditorViewModel viewModel)
    {
        // PropertyId is taken as an item property id. For template view models it holds the
        // ItemTemplatePropertyId, or 0, so the lookup runs against whatever item property shares
        // that number.
        var circularDependencyPropertyIds = await GetCircularDependencyPropertyIdsAsync(viewModel.PropertyId);

        _logger.LogInformation($"Found {circularDependencyPropertyIds.Count} properties that would create circular dependencies for property {viewModel.PropertyId}");

        // Filter all property collections to exclude circular dependency properties
        viewModel.CurrentProperties = viewModel.CurrentProperties
            .Where(p => p.ReferencedPropertyId == null || !circularDependencyPropertyIds.Contains(p.ReferencedPropertyId.Value))
            .ToList();

        viewModel.ParentProperties = viewModel.ParentProperties
            .Where(p => p.ReferencedPropertyId == null || !circularDependencyPropertyIds.Contains(p.ReferencedPropertyId.Value))
            .ToList();

        viewModel.MultiGenParentProperties = viewModel.MultiGenParentProperties
            .Where(p => p.ReferencedPropertyId == null || !circularDependencyPropertyIds.Contains(p.ReferencedPropertyId.Value))
            .ToList();

        viewModel.ChildProperties = viewModel.ChildProperties
            .Where(p => p.ReferencedPropertyId == null || !circularDependencyPropertyIds.Contains(p.ReferencedPropertyId.Value))
            .ToList();

        viewModel.MultiGenChildProperties = viewModel.MultiGenChildProperties
            .Where(p => p.ReferencedPropertyId == null || !circularDependencyPropertyIds.Contains(p.ReferencedPropertyId.Value))
            .ToList();

        _logger.LogInformation($"Filtered properties for calculation modal: {viewModel.CurrentProperties.Count} current, {viewModel.ParentProperties.Count} parent, {viewModel.ChildProperties.Count} child, {viewModel.MultiGenParentProperties.Count} multi-gen parent, {viewModel.MultiGenChildProperties.Count} multi-gen child");
    }

    /// <summary>
    /// Get all property IDs that would create circular dependencies if used in calculations for the target property
    /// </summary>
    /// <param name="currentPropertyId">The property ID to check dependencies for</param>
    /// <param name="visited">Built-in HashSet for tracking visited properties</param>
    /// <returns>HashSet of property IDs that would create circular dependencies</returns>
    private async Task<HashSet<int>> GetCircularDependencyPropertyIdsAsync(int currentPropertyId, HashSet<int>? visited = null)
    {
        // Initialize visited set if not provided (initial call)
        if (visited == null)
        {
            visited = new HashSet<int>();
        }

        // If we've already visited this property, we've found a cycle
        if (visited.Contains(currentPropertyId))
        {
            // On re-entry this returns the shared set itself, not a copy, so the caller's
            // UnionWith merges it into itself.
            return visited; // Return all visited properties as they form the cycle
        }

        // Add current property to visited set
        visited.Add(currentPropertyId);

        // Find all calculations that reference this property
        var referencingCalculations = await _context.CalculationPropertyReferences
            .Include(r => r.PropertyCalculation) // Include calculation to get ItemPropertyId
            .Where(r => r.ReferencedPropertyId == currentPropertyId && r.PropertyCalculation.IsEnabled)
            .Select(r => r.PropertyCalculation.ItemPropertyId)
            .Distinct()
            .ToListAsync();

        // For each calculation that references our current property,
        // check if it would create a cycle if our property used it
        foreach (var referencingPropertyId in referencingCalculations)
        {
            // A reference whose calculation has no ItemPropertyId (a template calculation) has no
            // item property to follow and is skipped.
            if (referencingPropertyId.HasValue && !visited.Contains(referencingPropertyId.Value))
            {
                // Recursively check the referencing property with the shared visited set
                var dependentVisited = await GetCircularDependencyPropertyIdsAsync(referencingPropertyId.Value, visited);

                // Merge the results back into our visited set
                visited.UnionWith(dependentVisited);
            }
        }

        // Return the visited set, excluding the original property ID
        var result = new HashSet<int>(visited);
        // Only the starting property is removed here. Each recursive call returns a copy without
        // its own id, but the caller's UnionWith restores it because the set is shared. The
        // top-level result is therefore every property reachable through enabled calculations that
        // reference it, minus the target itself.
        result.Remove(currentPropertyId);
        return result;
    }

    private async Task LoadChildPropertiesRecursiveAsync(int itemId, CalculationEditorViewModel viewModel, int generation, int maxGenerations = 20, int? rootItemId = default)
    {
        // This stops once generation exceeds maxGenerations. With the default 20, generation 20 is
        // loaded and 21 is not. Parent links are not checked for cycles, so this cap is what ends
        // the recursion.
        if (generation > maxGenerations)
            return;

        // OPTIMIZED: Single database query to get all child items for current item
        var childItems = await _context.Items
            .Include(i => i.Properties)
            .Where(i => i.ParentItemId == itemId)
            .ToListAsync();

        if (!childItems.Any())
            return;

        // Process each child item
        foreach (var childItem in childItems)
        {
            if (childItem.Properties != null)
            {
                foreach (var prop in childItem.Properties)
                {
                    // Check if this property is already used in the calculation
                    var existingReference = viewModel.CalculationId.HasValue
                        ? await _context.CalculationPropertyReferences
                            .FirstOrDefaultAsync(r => r.PropertyCalculationId == viewModel.CalculationId &&
                                                   r.ReferencedPropertyId == prop.Id &&
                                                   r.Direction == PropertyReferenceDirection.Child)
                        : null;

                    // Build hierarchy path from current item down to child item  
                    var rootItem = rootItemId ?? itemId;

                    var hierarchyPath = await BuildHierarchyPath(rootItem, childItem.Id, PropertyReferenceDirection.Child);


                    var propertyReference = new CalculationPropertyReference
                    {
                        Id = existingReference?.Id ?? Guid.NewGuid(),
                        DisplayName = generation == 1 ? childItem.Name + "." + prop.PropertyName : hierarchyPath + "." + prop.PropertyName,
                        ReferencedPropertyId = prop.Id,
                        ReferencedProperty = prop,
                        CurrentValue = prop.PropertyValue ?? string.Empty,
                        IsSaved = existingReference != null,
                        Generation = generation,
                        Direction = PropertyReferenceDirection.Child,
                        IsNumeric = prop.DataType == PropertyDataType.Number
                    };

                    propertyReference.HierarchyPath = hierarchyPath;
                    propertyReference.ItemName = childItem.Name;

                    // Populate category properties using the new WithCategoryDataAsync method
                    await propertyReference.WithCategoryDataAsync(_categoryService, _context, childItem.Id);

                    if (generation == 1)
                    {
                        viewModel.ChildProperties.Add(propertyReference);
                    }
                    else
                    {
                        viewModel.MultiGenChildProperties.Add(propertyReference);
                    }
                }

                // Recursively load grandchildren
                await LoadChildPropertiesRecursiveAsync(childItem.Id, viewModel, generation + 1, maxGenerations, rootItemId ?? itemId);
            }
        }
    }
}
