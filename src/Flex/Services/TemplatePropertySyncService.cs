using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public class TemplatePropertySyncService : ITemplatePropertySyncService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<TemplatePropertySyncService> _logger;

    public TemplatePropertySyncService(
        ApplicationDbContext context,
        ILogger<TemplatePropertySyncService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TemplatePropertySnapshot> CreateTemplateSnapshotAsync(int templateId)
    {
        var template = await _context.ItemTemplates
            .Include(t => t.Properties)
                .ThenInclude(p => p.Calculations)
                    .ThenInclude(c => c.PropertyReferences)
                        .ThenInclude(r => r.ReferencedTemplateProperty)
            .FirstOrDefaultAsync(t => t.Id == templateId);

        if (template == null)
        {
            return new TemplatePropertySnapshot { TemplateId = templateId };
        }

        return new TemplatePropertySnapshot
        {
            TemplateId = templateId,
            Properties = template.Properties.Select(p => new TemplatePropertyState
            {
                Id = p.Id,
                PropertyName = p.PropertyName,
                PropertyValue = p.PropertyValue,
                DataType = p.DataType,
                Options = p.Options,
                HasCalculation = p.Calculations?.Any() ?? false,
                // Kept with each reference id replaced by the referenced property's name, the form
                // an item's copy of the calculation is compared in.
                CalculationExpression = WithReferenceNames(p.Calculations?.FirstOrDefault(),
                    r => r.ReferencedTemplateProperty?.PropertyName)
            }).ToList()
        };
    }

    public async Task<int> SyncPropertiesToItemsAsync(
        int templateId,
        int organizationId,
        TemplatePropertySnapshot? previousTemplateState = null)
    {
        _logger.LogInformation("Starting property sync from template {TemplateId} to items", templateId);

        // Get the current template with all its properties and calculations
        var template = await _context.ItemTemplates
            .Include(t => t.Properties)
                .ThenInclude(p => p.Calculations)
                    .ThenInclude(c => c.PropertyReferences)
                        .ThenInclude(r => r.ReferencedTemplateProperty)
            .FirstOrDefaultAsync(t => t.Id == templateId && t.OrganizationId == organizationId);

        if (template == null)
        {
            _logger.LogWarning("Template {TemplateId} not found", templateId);
            return 0;
        }

        // Get all items using this template
        var items = await _context.Items
            .Include(i => i.Properties)
                .ThenInclude(p => p.Calculations)
                    .ThenInclude(c => c.PropertyReferences)
            .Where(i => i.TemplateId == templateId && i.OrganizationId == organizationId && !i.IsDeleted)
            .ToListAsync();

        _logger.LogInformation("Found {ItemCount} items to sync from template {TemplateId}", items.Count, templateId);

        if (items.Count == 0)
        {
            return 0;
        }

        int updatedCount = 0;

        foreach (var item in items)
        {
            bool itemModified = false;

            // Handle deleted template properties
            itemModified |= await HandlePropertyDeletionsAsync(item, template, previousTemplateState);

            // Handle new template properties (add to items that don't have them)
            itemModified |= await HandleNewPropertiesAsync(item, template);

            // Handle updated properties
            itemModified |= await HandlePropertyUpdatesAsync(item, template, previousTemplateState);

            if (itemModified)
            {
                updatedCount++;
            }
        }

        // One final save covers changes not already saved by the calculation helpers. Those
        // helpers save part-way through, so the run is not a single unit.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Completed property sync: {UpdatedCount} items updated from template {TemplateId}",
            updatedCount, templateId);

        return updatedCount;
    }

    private async Task<bool> HandlePropertyDeletionsAsync(
        Item item,
        ItemTemplate template,
        TemplatePropertySnapshot? previousState)
    {
        // Without an earlier snapshot there is no way to tell which properties the template lost,
        // so nothing is deleted.
        if (previousState == null)
        {
            return false;
        }

        bool anyDeleted = false;

        // Names are matched case-insensitively throughout, so "Weight" on the template and
        // "weight" on an item count as the same property.
        var currentTemplatePropertyNames = template.Properties.Select(p => p.PropertyName.ToLower()).ToHashSet();
        var deletedTemplatePropertyNames = previousState.Properties
            .Where(p => !currentTemplatePropertyNames.Contains(p.PropertyName.ToLower()))
            .Select(p => p.PropertyName.ToLower())
            .ToList();

        if (!deletedTemplatePropertyNames.Any())
        {
            return false;
        }

        // Find properties to delete, but check for dependencies first
        var propertiesToDelete = item.Properties
            .Where(p => deletedTemplatePropertyNames.Contains(p.PropertyName.ToLower()))
            .ToList();

        foreach (var propToDelete in propertiesToDelete)
        {
            // Check if this property is referenced by other calculations on this item
            var isReferenced = await IsPropertyReferencedByOthersAsync(propToDelete, item);
            // A property that another property's calculation on this item still uses is kept, and
            // the skip is only logged. Its name may then linger on the item after it has gone from
            // the template.
            if (isReferenced)
            {
                _logger.LogWarning(
                    "Cannot delete property '{PropertyName}' from item {ItemId} - it is referenced by other calculations",
                    propToDelete.PropertyName, item.Id);
                continue;
            }

            // Delete calculations attached to this property first
            if (propToDelete.Calculations != null && propToDelete.Calculations.Any())
            {
                // ToList takes a copy, because removing entities can change the navigation
                // collection while it is being looped over.
                foreach (var calc in propToDelete.Calculations.ToList())
                {
                    // Remove calculation references first
                    if (calc.PropertyReferences != null)
                    {
                        // References are removed before their calculation, and calculations before
                        // their property, so no row is left pointing at a deleted parent.
                        _context.CalculationPropertyReferences.RemoveRange(calc.PropertyReferences);
                    }
                    _context.PropertyCalculations.Remove(calc);
                }
            }

            _context.ItemProperties.Remove(propToDelete);
            anyDeleted = true;
            _logger.LogDebug("Deleted property '{PropertyName}' from item {ItemId}", propToDelete.PropertyName, item.Id);
        }

        return anyDeleted;
    }

    private async Task<bool> IsPropertyReferencedByOthersAsync(ItemProperty property, Item item)
    {
        // Only calculations on this item's other properties count. A reference from a calculation
        // on the property itself does not block deletion.
        var otherPropertyIds = item.Properties
            .Where(p => p.Id != property.Id)
            .Select(p => p.Id)
            .ToList();

        // This queries the database, so references added in this run but not yet saved are not
        // seen.
        return await _context.CalculationPropertyReferences
            .Where(r => r.PropertyCalculation.ItemPropertyId.HasValue &&
                       otherPropertyIds.Contains(r.PropertyCalculation.ItemPropertyId.Value) &&
                       r.ReferencedPropertyId == property.Id)
            .AnyAsync();
    }

    private async Task<bool> HandlePropertyUpdatesAsync(
        Item item,
        ItemTemplate template,
        TemplatePropertySnapshot? previousState)
    {
        bool anyUpdated = false;

        foreach (var templateProperty in template.Properties)
        {
            var itemProperty = item.Properties.FirstOrDefault(p =>
                p.PropertyName.ToLower() == templateProperty.PropertyName.ToLower());

            if (itemProperty == null)
            {
                continue;
            }

            // Null when there is no snapshot or the property is new since the snapshot. Either way
            // the value is left alone and calculations are not removed or rewritten.
            var previousProp = previousState?.Properties
                .FirstOrDefault(p => p.PropertyName.ToLower() == templateProperty.PropertyName.ToLower());

            // Check if template property value changed and item property still matches old value
            // (meaning user hasn't customized it)
            if (ShouldUpdatePropertyValue(itemProperty, templateProperty, previousProp))
            {
                // Only update value if no calculation (calculations have their own values)
                if (templateProperty.Calculations?.FirstOrDefault() == null)
                {
                    itemProperty.PropertyValue = templateProperty.PropertyValue;
                    anyUpdated = true;
                    _logger.LogDebug("Updated property '{PropertyName}' value on item {ItemId}",
                        itemProperty.PropertyName, item.Id);
                }
            }

            // Update data type and options
            if (itemProperty.DataType != templateProperty.DataType ||
                itemProperty.Options != templateProperty.Options)
            {
                itemProperty.DataType = templateProperty.DataType;
                itemProperty.Options = templateProperty.Options;
                anyUpdated = true;
            }

            // Handle calculation changes
            var calcUpdated = await HandleCalculationUpdateAsync(
                itemProperty, templateProperty, previousProp, item);
            anyUpdated |= calcUpdated;
        }

        return anyUpdated;
    }

    private bool ShouldUpdatePropertyValue(
        ItemProperty itemProperty,
        ItemTemplateProperty templateProperty,
        TemplatePropertyState? previousState)
    {
        if (previousState == null)
        {
            // With no earlier state, overwriting could discard a value the user set on purpose.
            return false;  // Can't determine if user modified - don't overwrite
        }

        // Normalize for comparison - treat null and empty as equal
        var itemValue = itemProperty.PropertyValue ?? string.Empty;
        var previousValue = previousState.PropertyValue ?? string.Empty;

        // Item property still matches old template value = user hasn't customized it
        return itemValue.Equals(previousValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// The calculation's expression with each reference's braced id replaced by the name of the
    /// property it references. Items carry their own reference ids, so a template expression and an
    /// item's copy of it are equal only in this form.
    /// </summary>
    private static string? WithReferenceNames(PropertyCalculation? calc, Func<CalculationPropertyReference, string?> nameOf)
    {
        var expression = calc?.Expression;
        foreach (var reference in calc?.PropertyReferences ?? [])
        {
            expression = expression?.Replace($"{{{reference.Id}}}", $"{{{nameOf(reference)?.ToLower()}}}");
        }
        return expression;
    }

    private async Task<bool> HandleCalculationUpdateAsync(
        ItemProperty itemProperty,
        ItemTemplateProperty templateProperty,
        TemplatePropertyState? previousState,
        Item item)
    {
        // Only the first calculation on each side is compared. Further calculations on a property
        // are not synced.
        var templateCalc = templateProperty.Calculations?.FirstOrDefault();
        var itemCalc = itemProperty.Calculations?.FirstOrDefault();

        if (templateCalc == null && itemCalc == null)
        {
            return false;
        }

        // The template calculation is added even when the item has no earlier state to check
        // against.
        if (templateCalc != null && itemCalc == null)
        {
            // Add new calculation
            await AddCalculationToItemPropertyAsync(itemProperty, templateCalc, item);
            return true;
        }

        // Here the item has a calculation; it is compared with the snapshot by referenced property names.
        var itemExpression = WithReferenceNames(itemCalc,
            r => item.Properties.FirstOrDefault(p => p.Id == r.ReferencedPropertyId)?.PropertyName);

        // The item calculation is removed only if its expression still equals the earlier template
        // expression, references compared by property name, so calculations the user edited are kept.
        if (templateCalc == null && itemCalc != null)
        {
            // Remove calculation only if it matches the previous template state
            if (previousState?.HasCalculation == true &&
                previousState.CalculationExpression == itemExpression)
            {
                // Remove calculation references first
                if (itemCalc.PropertyReferences != null)
                {
                    _context.CalculationPropertyReferences.RemoveRange(itemCalc.PropertyReferences);
                }
                _context.PropertyCalculations.Remove(itemCalc);
                return true;
            }
            return false;
        }

        // Update existing calculation
        if (previousState?.HasCalculation == true &&
            previousState.CalculationExpression == itemExpression)
        {
            itemCalc.Expression = templateCalc!.Expression;
            itemCalc.Name = templateCalc.Name;
            itemCalc.IsEnabled = templateCalc.IsEnabled;
            itemCalc.UpdatedAt = DateTime.UtcNow;

            // Update references if needed
            await UpdateCalculationReferencesAsync(itemCalc, templateCalc, item);
            return true;
        }

        return false;
    }

    private async Task AddCalculationToItemPropertyAsync(
        ItemProperty itemProperty,
        PropertyCalculation templateCalc,
        Item item)
    {
        // If the template calc has no property references, just copy the expression
        if (templateCalc.PropertyReferences == null || !templateCalc.PropertyReferences.Any())
        {
            var newCalc = new PropertyCalculation
            {
                ItemPropertyId = itemProperty.Id,
                Name = templateCalc.Name,
                Expression = templateCalc.Expression,
                Priority = templateCalc.Priority,
                IsEnabled = templateCalc.IsEnabled,
                CreatedAt = DateTime.UtcNow,
                PropertyReferences = new List<CalculationPropertyReference>()
            };
            _context.PropertyCalculations.Add(newCalc);

            // Add to the item property's calculations collection
            await _context.SaveChangesAsync();
            itemProperty.Calculations ??= new List<PropertyCalculation>();
            itemProperty.Calculations.Add(newCalc);
            _logger.LogDebug("Added calculation (no property refs) to property '{PropertyName}' with expression '{Expression}'",
                itemProperty.PropertyName, templateCalc.Expression);
            return;
        }

        // Map template property IDs to item property IDs in the expression
        var propertyIdMap = new Dictionary<Guid, Guid>(); // Maps template reference ID -> new reference ID
        var newReferences = new List<CalculationPropertyReference>();
        var newExpression = templateCalc.Expression;

        foreach (var templateRef in templateCalc.PropertyReferences)
        {
            // Find the corresponding property on the item by loading the referenced property
            var templatePropertyName = templateRef.ReferencedTemplateProperty?.PropertyName;
            // A reference whose template property is not loaded is skipped, and its id stays
            // unmapped in the expression.
            if (string.IsNullOrEmpty(templatePropertyName))
            {
                _logger.LogWarning("Template reference {RefId} has no ReferencedTemplateProperty loaded",
                    templateRef.Id);
                continue;
            }

            var itemProperty_ref = item.Properties
                .FirstOrDefault(p => p.PropertyName.Equals(templatePropertyName, StringComparison.OrdinalIgnoreCase));

            if (itemProperty_ref != null)
            {
                // Generate a new GUID for this reference
                var newRefId = Guid.NewGuid();
                propertyIdMap[templateRef.Id] = newRefId;

                newReferences.Add(new CalculationPropertyReference
                {
                    Id = newRefId,
                    ReferencedPropertyId = itemProperty_ref.Id,
                    Direction = templateRef.Direction,
                    OrderIndex = templateRef.OrderIndex
                });
            }
            else
            {
                _logger.LogWarning("Could not find item property '{PropertyName}' for calculation reference", templatePropertyName);
            }
        }

        // Replace template GUIDs with item-specific GUIDs in the expression
        foreach (var mapping in propertyIdMap)
        {
            // Template reference ids appear in the expression wrapped in braces, so only the
            // braced form is rewritten. Example: a template ref with id A mapped to new id B turns
            // "{A} * 2" into "{B} * 2". A template ref whose property is missing on the item keeps
            // its template id in the expression.
            newExpression = newExpression?.Replace($"{{{mapping.Key}}}", $"{{{mapping.Value}}}");
        }

        var itemCalc = new PropertyCalculation
        {
            ItemPropertyId = itemProperty.Id,
            Name = templateCalc.Name,
            Expression = newExpression,
            Priority = templateCalc.Priority,
            IsEnabled = templateCalc.IsEnabled,
            CreatedAt = DateTime.UtcNow,
            PropertyReferences = new List<CalculationPropertyReference>()
        };

        // Save the calculation first to get its ID
        _context.PropertyCalculations.Add(itemCalc);
        // The calculation is saved on its own so its generated Id exists before the references
        // point at it through PropertyCalculationId.
        await _context.SaveChangesAsync();

        // Now add the references with the generated calculation ID
        foreach (var reference in newReferences)
        {
            reference.PropertyCalculationId = itemCalc.Id;
            _context.CalculationPropertyReferences.Add(reference);
        }

        // Save the references
        await _context.SaveChangesAsync();

        // Add to the item property's calculations collection
        itemProperty.Calculations ??= new List<PropertyCalculation>();
        itemProperty.Calculations.Add(itemCalc);

        _logger.LogDebug("Added calculation to property '{PropertyName}' with {RefCount} references, expression: '{Expression}'",
            itemProperty.PropertyName, newReferences.Count, newExpression);
    }

    private async Task UpdateCalculationReferencesAsync(
        PropertyCalculation itemCalc,
        PropertyCalculation templateCalc,
        Item item)
    {
        // Remove old references
        if (itemCalc.PropertyReferences != null)
        {
            _context.CalculationPropertyReferences.RemoveRange(itemCalc.PropertyReferences);
        }

        // Save the removal of old references first
        await _context.SaveChangesAsync();

        // If no references in template, just update expression
        if (templateCalc.PropertyReferences == null || !templateCalc.PropertyReferences.Any())
        {
            // The old references are already gone here, so the calculation is left with none.
            itemCalc.Expression = templateCalc.Expression;
            return;
        }

        // Map template property IDs to item property IDs
        var propertyIdMap = new Dictionary<Guid, Guid>(); // Maps template reference ID -> new reference ID
        var newReferences = new List<CalculationPropertyReference>();
        var newExpression = templateCalc.Expression;

        foreach (var templateRef in templateCalc.PropertyReferences)
        {
            // Find the corresponding property on the item by loading the referenced property
            var templatePropertyName = templateRef.ReferencedTemplateProperty?.PropertyName;
            if (string.IsNullOrEmpty(templatePropertyName))
            {
                continue;
            }

            var itemProperty = item.Properties
                .FirstOrDefault(p => p.PropertyName.Equals(templatePropertyName, StringComparison.OrdinalIgnoreCase));

            if (itemProperty != null)
            {
                var newRefId = Guid.NewGuid();
                propertyIdMap[templateRef.Id] = newRefId;

                newReferences.Add(new CalculationPropertyReference
                {
                    Id = newRefId,
                    PropertyCalculationId = itemCalc.Id,
                    ReferencedPropertyId = itemProperty.Id,
                    Direction = templateRef.Direction,
                    OrderIndex = templateRef.OrderIndex
                });
            }
        }

        // Replace template GUIDs with item-specific GUIDs in the expression
        foreach (var mapping in propertyIdMap)
        {
            // Same braced-id rewrite as when a calculation is added; ids of references that found
            // no matching item property stay as they were in the expression.
            newExpression = newExpression?.Replace($"{{{mapping.Key}}}", $"{{{mapping.Value}}}");
        }

        itemCalc.Expression = newExpression;

        // Add new references (already linked to calculation via PropertyCalculationId)
        foreach (var reference in newReferences)
        {
            _context.CalculationPropertyReferences.Add(reference);
        }

        await _context.SaveChangesAsync();
    }

    private async Task<bool> HandleNewPropertiesAsync(Item item, ItemTemplate template)
    {
        bool anyAdded = false;

        // Get existing property names (case-insensitive)
        var existingPropertyNames = item.Properties
            .Select(p => p.PropertyName.ToLower())
            .ToHashSet();

        // Collect new properties to add with their calculations
        var newPropertiesWithCalcs = new List<(ItemProperty ItemProp, PropertyCalculation Calc)>();

        // Find template properties that the item doesn't have yet
        foreach (var templateProperty in template.Properties)
        {
            if (!existingPropertyNames.Contains(templateProperty.PropertyName.ToLower()))
            {
                var templateCalc = templateProperty.Calculations?.FirstOrDefault();
                var newProperty = new ItemProperty
                {
                    ItemId = item.Id,
                    PropertyName = templateProperty.PropertyName,
                    PropertyValue = templateCalc != null ? "0" : templateProperty.PropertyValue,
                    DataType = templateProperty.DataType,
                    Options = templateProperty.Options,
                    Calculations = new List<PropertyCalculation>()
                };

                _context.ItemProperties.Add(newProperty);
                // Adding to the item's own collection lets calculations added below find this
                // property by name when they build references to it.
                item.Properties.Add(newProperty);
                anyAdded = true;

                if (templateCalc != null)
                {
                    newPropertiesWithCalcs.Add((newProperty, templateCalc));
                }

                _logger.LogDebug("Added new property '{PropertyName}' to item {ItemId}",
                    newProperty.PropertyName, item.Id);
            }
        }

        // Save the new properties first so they have IDs
        if (anyAdded)
        {
            // New properties have no Id until saved, and the calculations added below need
            // ItemPropertyId and ReferencedPropertyId. Skipped when nothing was added, so an item
            // with no new properties causes no extra save.
            await _context.SaveChangesAsync();
        }

        // Now add calculations to the newly created properties
        foreach (var (itemProp, templateCalc) in newPropertiesWithCalcs)
        {
            await AddCalculationToItemPropertyAsync(itemProp, templateCalc, item);
        }

        return anyAdded;
    }
}
