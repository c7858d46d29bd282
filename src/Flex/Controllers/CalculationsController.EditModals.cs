using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.ViewModels;
using Flex.Data;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers;

/// <summary>
/// Controller for handling property calculation operations.
/// </summary>
public partial class CalculationsController : Controller
{
    /// <summary>
    /// Sort all property lists in the viewmodel according to usability order
    /// </summary>
    private void SortPropertiesByUsability(CalculationEditorViewModel viewModel)
    {
        // Sort current properties (properties from the calculation's defining item)
        viewModel.CurrentProperties = viewModel.CurrentProperties
            .OrderBy(p => GetCalculationPropertySortOrder(p))
            .ThenBy(p => p.DisplayName)
            .ToList();

        // Sort parent properties (direct parent)
        viewModel.ParentProperties = viewModel.ParentProperties
            .OrderBy(p => GetCalculationPropertySortOrder(p))
            .ThenBy(p => p.DisplayName)
            .ToList();

        // Sort multi-generational parent properties
        viewModel.MultiGenParentProperties = viewModel.MultiGenParentProperties
            .OrderBy(p => ExtractGenerationFromDisplayName(p.DisplayName))
            .ThenBy(p => GetCalculationPropertySortOrder(p))
            .ThenBy(p => p.DisplayName)
            .ToList();

        // Sort child properties
        viewModel.ChildProperties = viewModel.ChildProperties
            .OrderBy(p => GetCalculationPropertySortOrder(p))
            .ThenBy(p => p.ItemName)
            .ThenBy(p => p.DisplayName)
            .ToList();

        // Sort multi-generational child properties
        viewModel.MultiGenChildProperties = viewModel.MultiGenChildProperties
            .OrderBy(p => ExtractGenerationFromDisplayName(p.DisplayName))
            .ThenBy(p => GetCalculationPropertySortOrder(p))
            .ThenBy(p => p.ItemName)
            .ThenBy(p => p.DisplayName)
            .ToList();
    }

    /// <summary>
    /// Gets the sort order for a calculation property based on usability priority
    /// Lower numbers = higher priority (number type first)
    /// </summary>
    private int GetCalculationPropertySortOrder(CalculationPropertyReference property)
    {
        // Priority 1: Number type properties (true decimal/integer type or calculated values)
        if (property.IsNumeric && !property.IsCategoryProperty)
            return 0;

        // Priority 2: Non-category properties (text, date, boolean)
        if (!property.IsNumeric && !property.IsCategoryProperty && 
            property.ReferencedProperty?.DataType != PropertyDataType.Category)
            return 1;

        // Priority 3: Category properties (without sub-properties)
        if (property.ReferencedProperty?.DataType == PropertyDataType.Category)
            return 2;

        // Priority 4: Category sub-properties (shown under category headers)
        if (property.IsCategoryProperty)
            return 3;

        // This is reached only when a property fails every rule above, for example when IsNumeric
        // is true and IsCategoryProperty is false but the referenced type is Category is never
        // true here. Such properties are listed last.
        return 4; // Fallback
    }

    /// <summary>
    /// Extracts the generation number from a display name like "Biblia{5}.Temporalidad_END"
    /// Returns 1 if no generation marker is found
    /// </summary>
    private int ExtractGenerationFromDisplayName(string displayName)
    {
        var match = System.Text.RegularExpressions.Regex.Match(displayName, @"\{(\d+)\}");
        // A display name with no {n} marker counts as generation 1, so it sorts with direct
        // parents. For example, "Shelf{3}.Width" gives 3 and "Shelf.Width" gives 1. Only the first
        // marker is read.
        return match.Success ? int.Parse(match.Groups[1].Value) : 1;
    }

    /// <summary>
    /// Recursively loads parent properties from multiple generations
    /// Stops at 10 generations to prevent infinite loops in circular hierarchies
    /// </summary>
    private async Task LoadParentPropertiesRecursiveAsync(int itemId, CalculationEditorViewModel viewModel, int generation, int maxGenerations = 10, int? rootItemId = null)
    {
        // This depth limit is the only guard against a ParentItemId cycle, because each call
        // follows one parent link and recurses with no record of visited items. If the first call
        // passes generation 1, at most maxGenerations ancestor levels are read.
        if (generation > maxGenerations)
        {
            return;
        }

        // Only the parent id is projected here. The parent is then loaded separately with its
        // Properties included.
        var parentItemId = await _context.Items
            .Where(i => i.Id == itemId)
            .Select(i => i.ParentItemId)
            .FirstOrDefaultAsync();

        // The top of the hierarchy has no parent, which ends the recursion normally.
        if (!parentItemId.HasValue)
        {
            return; // No more parents
        }

        // Load parent item
        var parentItem = await _context.Items
            .Include(i => i.Properties)
            .FirstOrDefaultAsync(i => i.Id == parentItemId.Value);

        // A missing parent row ends the walk. Ancestors above it are not visited.
        if (parentItem?.Properties == null)
        {
            return;
        }

        // Add parent properties for this generation
        foreach (var p in parentItem.Properties)
        {
            // Check if this property reference already exists for this calculation
            var existingReference = viewModel.CalculationId.HasValue
                ? await _context.CalculationPropertyReferences
                    .FirstOrDefaultAsync(r =>
                        r.PropertyCalculationId == viewModel.CalculationId.Value &&
                        r.ReferencedPropertyId == p.Id &&
                        r.Direction == PropertyReferenceDirection.Parent)
                : null;

            // Build hierarchy path from root item to current parent
            // Root item is the starting point (self-reference item), not a parent
            var rootId = rootItemId ?? itemId;
            // The path always runs from the starting item to this parent, whatever generation is
            // being loaded. It depends only on parentItem, so every property of the same parent
            // gets the same path.
            var hierarchyPath = await BuildHierarchyPath(rootId, parentItem.Id, PropertyReferenceDirection.Parent);

            var propertyReference = new CalculationPropertyReference
            {
                Id = existingReference?.Id ?? Guid.NewGuid(),
                DisplayName = generation == 1 ? $"{parentItem.Name}.{p.PropertyName}" : $"{hierarchyPath}.{p.PropertyName}",
                ReferencedPropertyId = p.Id,
                ReferencedProperty = p,
                CurrentValue = p.PropertyValue ?? string.Empty,
                IsSaved = existingReference != null,
                Generation = generation,
                Direction = PropertyReferenceDirection.Parent,
                IsNumeric = p.DataType == PropertyDataType.Number,
                HierarchyPath = hierarchyPath,
                ItemName = parentItem.Name
            };

            // Use reusable category extension method
            await propertyReference.WithCategoryDataAsync(_categoryService, _context, parentItem.Id);

            // Add to appropriate list (generation 1 = direct parent, generation > 1 = multi-gen)
            if (generation == 1)
            {
                // Insertion order does not matter here, because SortPropertiesByUsability reorders
                // the lists afterwards.
                viewModel.ParentProperties.Add(propertyReference);
            }
            else
            {
                // These names carry the hierarchy path, and the multi-generation sort reads the
                // generation back from it.
                viewModel.MultiGenParentProperties.Add(propertyReference);
            }
        }

        // Recursively load next generation, passing the same root item ID
        await LoadParentPropertiesRecursiveAsync(parentItemId.Value, viewModel, generation + 1, maxGenerations, rootItemId ?? itemId);
    }

    /// <summary>
    /// Displays the calculation editor modal for editing a property calculation.
    /// Creates a new calculation if none exists for the property.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> EditCalculationModal(int propertyId)
    {
        // A signed-in principal with no matching user record is treated as unauthenticated.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Check if calculation exists for this property
        var calculation = await _context.PropertyCalculations
            .Include(c => c.Property)
            .ThenInclude(p => p!.Item)
            .FirstOrDefaultAsync(c => c.ItemPropertyId == propertyId);

        // Verify organization ownership if calculation exists
        if (calculation != null && calculation.Property?.Item?.OrganizationId != user.OrganizationId)
        {
            // An unknown calculation and one owned by another organization both return NotFound,
            // so a caller cannot tell whether the id exists elsewhere.
            return NotFound();
        }

        // If no calculation exists, create a draft one
        if (calculation == null)
        {
            // Filtering by organization inside the query means a property from another
            // organization looks the same as a missing one.
            var property = await _context.ItemProperties
                .FirstOrDefaultAsync(p => p.Id == propertyId && p.Item.OrganizationId == user.OrganizationId);

            if (property == null)
            {
                return NotFound();
            }

            // The draft has an empty name and expression and is enabled. It is saved straight
            // away, so opening the modal for a property with no calculation always persists a new
            // row.
            var newCalculation = new PropertyCalculation
            {
                ItemPropertyId = propertyId,
                Name = string.Empty,
                Expression = string.Empty,
                Priority = 0,
                IsEnabled = true
            };

            // Automatically convert property to Number type when creating a calculation
            // Calculations always produce numeric results, so the property must be numeric
            if (property != null && property.DataType != PropertyDataType.Number)
            {
                // The old type is logged before it is overwritten below.
                _logger.LogInformation(
                    "Changing property {PropertyName} from {OldType} to Number because a calculation is being created for it",
                    property.PropertyName, property.DataType);
                // The property is tracked by the context, so this type change is written by the
                // SaveChangesAsync call below, together with the new calculation.
                property.DataType = PropertyDataType.Number;
            }

            _context.PropertyCalculations.Add(newCalculation);
            // Saving must come before the reload so that newCalculation.Id holds its stored key.
            // The reload then loads Property and Item, which the view model needs for organization
            // data.
            await _context.SaveChangesAsync();

            // Reload with relations
            var newId = newCalculation.Id;
            // Reloading by the new Id loads the navigation properties that a newly added entity
            // does not have populated.
            calculation = await _context.PropertyCalculations
                .Include(c => c.Property)
                .ThenInclude(p => p!.Item)
                .FirstOrDefaultAsync(c => c.Id == newId);
        }

        // Generate view model with all available properties
        var viewModel = await LoadAvailableItemsAsync(calculation!);
        // Return partial view for modal (no layout)
        return PartialView("~/Views/Inventory/Edit/Properties/CalculationModal/_CalculationModalPartial.cshtml", viewModel);
    }

    /// <summary>
    /// Displays the calculation editor modal for editing a template property calculation.
    /// Creates a new calculation if none exists for the template property.
    /// </summary>
    public async Task<IActionResult> EditCalculationModalForTemplate(int templatePropertyId, int templateId)
    {
        // Unlike EditCalculationModal, this action carries no policy attribute of its own. Only
        // the user lookup and the template organization check below apply.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Verify user has access to the template
        var templateExists = await _context.ItemTemplates
            .AnyAsync(t => t.Id == templateId && t.OrganizationId == user.OrganizationId);

        // The template is checked first. Later lookups also filter by organization, so a template
        // property from another organization still returns NotFound.
        if (!templateExists)
        {
            return NotFound();
        }

        // Check if calculation exists for this template property
        var calculation = await _context.PropertyCalculations
            .Include(c => c.TemplateProperty)
            .ThenInclude(tp => tp!.ItemTemplate)
            .FirstOrDefaultAsync(c => c.ItemTemplatePropertyId == templatePropertyId);

        // Verify organization ownership if calculation exists
        if (calculation != null && calculation.TemplateProperty?.ItemTemplate?.OrganizationId != user.OrganizationId)
        {
            return NotFound();
        }

        // If no calculation exists, create a draft one
        if (calculation == null)
        {
            // ItemTemplate is included so the organization filter and the reload have the template
            // available.
            var templateProperty = await _context.ItemTemplateProperties
                .Include(tp => tp.ItemTemplate)
                .FirstOrDefaultAsync(tp => tp.Id == templatePropertyId &&
                                           tp.ItemTemplate.OrganizationId == user.OrganizationId);

            if (templateProperty == null)
            {
                return NotFound();
            }

            var newCalculation = new PropertyCalculation
            {
                ItemTemplatePropertyId = templatePropertyId,
                Name = string.Empty,
                Expression = string.Empty,
                Priority = 0,
                IsEnabled = true
            };

            // Automatically convert property to Number type when creating a calculation
            // Calculations always produce numeric results, so the property must be numeric
            if (templateProperty != null && templateProperty.DataType != PropertyDataType.Number)
            {
                _logger.LogInformation(
                    "Changing template property {PropertyName} from {OldType} to Number because a calculation is being created for it",
                    templateProperty.PropertyName, templateProperty.DataType);
                // This type change is saved with the new calculation by the SaveChangesAsync call
                // below.
                templateProperty.DataType = PropertyDataType.Number;
            }

            _context.PropertyCalculations.Add(newCalculation);
            await _context.SaveChangesAsync();

            // Reload with relations
            calculation = await _context.PropertyCalculations
                .Include(c => c.TemplateProperty)
                .ThenInclude(tp => tp!.ItemTemplate)
                .FirstOrDefaultAsync(c => c.Id == newCalculation.Id);
        }

        // This check covers a reload that finds nothing after the insert. The view model needs a
        // loaded calculation.
        if (calculation == null)
        {
            _logger.LogError("Failed to load calculation for template property {Id}", templatePropertyId);
            return StatusCode(500, "Failed to load calculation");
        }

        // templateId is passed in as given. Only its organization was checked above, not whether
        // it owns this template property.
        var viewModel = await GenerateTemplateCalculationViewModel(calculation, templateId);
        return PartialView("~/Views/Inventory/Edit/Properties/CalculationModal/_CalculationModalPartial.cshtml", viewModel);
    }

    public async Task<IActionResult> Edit(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Check if calculation exists with organization filtering
        var calculation = await _context.PropertyCalculations
            .Include(c => c.Property)
            .ThenInclude(p => p!.Item)
            .FirstOrDefaultAsync(c => c.Id == id);

        // Verify organization ownership
        if (calculation != null && calculation.Property?.Item?.OrganizationId != user.OrganizationId)
        {
            return NotFound();
        }

        // If no calculation exists, create a draft one
        if (calculation == null)
        {
            // If no calculation has this id, the same id is then looked up as an item property id:
            // its calculation is opened, or a draft tied to that property is made (one per property).
            var propertyExists = await _context.ItemProperties
                .AnyAsync(p => p.Id == id && p.Item.OrganizationId == user.OrganizationId);

            if (!propertyExists)
            {
                return NotFound();
            }

            calculation = await _context.PropertyCalculations.FirstOrDefaultAsync(c => c.ItemPropertyId == id) ?? new PropertyCalculation
            {
                ItemPropertyId = id,
                Name = string.Empty,
                Expression = string.Empty,
                Priority = 0,
                IsEnabled = true
            };

            if (calculation.Id == 0) _context.PropertyCalculations.Add(calculation);
            // Unlike the modal actions, only the draft's property is loaded (the view model reads
            // its name), and the property's data type is left unchanged.
            await _context.SaveChangesAsync();
            await _context.Entry(calculation).Reference(c => c.Property).LoadAsync();
        }

        // Generate view model with all available properties
        var viewModel = await LoadAvailableItemsAsync(calculation);
        // A full view with its layout is returned here, not the modal partial.
        return View(viewModel);
    }

}
