/*
 * Checks and then applies a change to a template-builder property's datatype.
 * ValidateDatatypeChangeAsync only reads: it loads the property with its options and builder,
 * collects calculation warnings, lists visible options whose values fail the new type along with
 * their cleaned forms, blocks the change if any option cleans to nothing, and counts the dependent
 * rows. ChangeDatatypeAsync writes inside one transaction in a fixed order: options and the
 * property first, then matching ItemTemplateProperties, then matching ItemProperties, saving after
 * each stage and committing at the end. Dependent rows are matched by builder id, organization id
 * and property name, with global query filters bypassed, in both methods. ChangeDatatypeAsync does
 * not call the validation method, so it does not stop on unfixable values.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class PropertyDatatypeChangeService : IPropertyDatatypeChangeService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<PropertyDatatypeChangeService> _logger;
    /// <summary>
    /// Supplies ValidateValue and CleanValueForDatatype; a null or empty cleaned value is treated
    /// throughout as "cannot be converted".
    /// </summary>
    private readonly IPropertyDatatypeValidationService _validationService;

    public PropertyDatatypeChangeService(
        ApplicationDbContext context,
        ILogger<PropertyDatatypeChangeService> logger,
        IPropertyDatatypeValidationService validationService)
    {
        _context = context;
        _logger = logger;
        _validationService = validationService;
    }

    /// <summary>
    /// Never saves anything. CanChange becomes false only for a missing property or an option that
    /// cannot be cleaned, and RequiresConfirmation is raised by calculation warnings or by any
    /// option needing cleanup.
    /// </summary>
    public async Task<DatatypeChangeValidationResult> ValidateDatatypeChangeAsync(int propertyId, PropertyDataType newDataType)
    {
        var result = new DatatypeChangeValidationResult { CanChange = true };

        // Load the property with all options
        var property = await _context.TemplateBuilderProperties
            .Include(p => p.Options)
            .Include(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(p => p.Id == propertyId);

        if (property == null)
        {
            result.CanChange = false;
            result.ErrorMessage = "Property not found.";
            return result;
        }

        // Returns before any counting, so the affected counts keep their initial values for a
        // same-type request.
        if (property.DataType == newDataType)
        {
            result.CanChange = true;
            return result; // No change needed
        }

        // Check for calculation conflicts
        var calcWarnings = await CheckCalculationConflictsAsync(property, newDataType);
        if (calcWarnings.Any())
        {
            result.HasCalculationConflicts = true;
            result.CalculationWarnings = calcWarnings;
            result.RequiresConfirmation = true;
        }

        // Validate options against new datatype
        foreach (var option in property.Options.Where(o => !o.IsHidden))
        {
            var validation = _validationService.ValidateValue(option.Value, newDataType);
            if (!validation.IsValid)
            {
                // With the shown validator, changing "12 kg" to Number gives a cleaned value of
                // "12" and invalid characters "kg", because the space is dropped as whitespace. A
                // value such as "abc" cleans to null and becomes unfixable. A blank option value
                // fails validation for every type and also cleans to null, so it blocks any
                // change.
                var cleanedValue = _validationService.CleanValueForDatatype(option.Value, newDataType);
                result.OptionsRequiringCleanup.Add(new OptionCleanupInfo
                {
                    OptionId = option.Id,
                    CurrentValue = option.Value,
                    CleanedValue = cleanedValue,
                    InvalidCharacters = validation.InvalidCharacters,
                    CanBeCleanedUp = !string.IsNullOrEmpty(cleanedValue)
                });
            }
        }

        // Check if any options cannot be cleaned up
        var unfixable = result.OptionsRequiringCleanup.Where(o => !o.CanBeCleanedUp).ToList();
        if (unfixable.Any())
        {
            result.CanChange = false;
            // Only the first unfixable option appears in the message, even when several are
            // unfixable.
            var example = unfixable.First();
            result.ErrorMessage = $"Cannot change datatype: Option '{example.CurrentValue}' would be empty after converting to {newDataType} (no valid {newDataType.ToString().ToLower()} characters found). Please manually update or remove this option first.";
            return result;
        }

        if (result.OptionsRequiringCleanup.Any())
        {
            result.RequiresConfirmation = true;
        }

        // Count affected items
        var templateBuilderId = property.TemplateBuilderId;
        var organizationId = property.TemplateBuilder.OrganizationId;
        var propertyName = property.PropertyName;

        // Global query filters are bypassed, so the organization and draft conditions written here
        // are the only scoping applied. Draft templates are not counted.
        result.AffectedItemTemplateCount = await _context.ItemTemplateProperties
            .IgnoreQueryFilters()
            .Where(itp => itp.ItemTemplate.TemplateBuilderId == templateBuilderId
                       && itp.ItemTemplate.OrganizationId == organizationId
                       && itp.PropertyName == propertyName
                       && !itp.ItemTemplate.IsDraft)
            .CountAsync();

        // Items with no template or with IsDeleted set are excluded from the count.
        result.AffectedInventoryItemCount = await _context.ItemProperties
            .IgnoreQueryFilters()
            .Where(ip => ip.Item.Template != null
                      && ip.Item.Template.TemplateBuilderId == templateBuilderId
                      && ip.Item.OrganizationId == organizationId
                      && ip.PropertyName == propertyName
                      && !ip.Item.IsDeleted)
            .CountAsync();

        return result;
    }

    /// <summary>
    /// Returns false only when the property is missing. With cleanupOptions false, only the
    /// DataType fields change and every stored value stays as it was.
    /// </summary>
    public async Task<bool> ChangeDatatypeAsync(int propertyId, PropertyDataType newDataType, bool cleanupOptions = true)
    {
        // The three SaveChangesAsync calls below become permanent only together at the commit, so
        // a failure in a later stage also undoes the property and option updates.
        using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            var property = await _context.TemplateBuilderProperties
                .Include(p => p.Options)
                .Include(p => p.TemplateBuilder)
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property == null)
            {
                _logger.LogWarning("Property {PropertyId} not found for datatype change", propertyId);
                return false;
            }

            var oldDataType = property.DataType;
            var templateBuilderId = property.TemplateBuilderId;
            var organizationId = property.TemplateBuilder.OrganizationId;
            var propertyName = property.PropertyName;

            // Update options if cleanup is enabled
            if (cleanupOptions)
            {
                // An invalid option whose cleaned value is null or empty is silently left
                // unchanged, whereas validation would have refused the change.
                foreach (var option in property.Options)
                {
                    var validation = _validationService.ValidateValue(option.Value, newDataType);
                    if (!validation.IsValid)
                    {
                        var cleanedValue = _validationService.CleanValueForDatatype(option.Value, newDataType);
                        if (!string.IsNullOrEmpty(cleanedValue))
                        {
                            var oldValue = option.Value;
                            option.Value = cleanedValue;
                            _logger.LogInformation(
                                "Cleaned option value from '{OldValue}' to '{NewValue}' for datatype change",
                                oldValue, cleanedValue);
                        }
                    }
                }
            }

            // Update the property datatype
            property.DataType = newDataType;

            // The first save writes the options and the property's new type before the dependent
            // rows are loaded.
            await _context.SaveChangesAsync();

            // Update all ItemTemplateProperties that reference this property
            var itemTemplateProperties = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Where(itp => itp.ItemTemplate.TemplateBuilderId == templateBuilderId
                           && itp.ItemTemplate.OrganizationId == organizationId
                           && itp.PropertyName == propertyName)
                .ToListAsync();

            foreach (var itp in itemTemplateProperties)
            {
                itp.DataType = newDataType;
                // Empty values are skipped because ValidateValue fails on blanks and cleaning
                // would return null anyway. DataType is set even when the value cannot be cleaned,
                // so such a value keeps its old text under the new type.
                if (cleanupOptions && !string.IsNullOrEmpty(itp.PropertyValue))
                {
                    var validation = _validationService.ValidateValue(itp.PropertyValue, newDataType);
                    if (!validation.IsValid)
                    {
                        var cleanedValue = _validationService.CleanValueForDatatype(itp.PropertyValue, newDataType);
                        if (!string.IsNullOrEmpty(cleanedValue))
                        {
                            itp.PropertyValue = cleanedValue;
                        }
                    }
                }
            }

            await _context.SaveChangesAsync();

            // Update all ItemProperties (inventory items) that reference this property
            var itemProperties = await _context.ItemProperties
                .IgnoreQueryFilters()
                .Where(ip => ip.Item.Template != null
                          && ip.Item.Template.TemplateBuilderId == templateBuilderId
                          && ip.Item.OrganizationId == organizationId
                          && ip.PropertyName == propertyName
                          && !ip.Item.IsDeleted)
                .ToListAsync();

            // Same rules as for the templates: the type always changes, and a value is replaced
            // only when its cleaned form is non-empty.
            foreach (var ip in itemProperties)
            {
                ip.DataType = newDataType;
                if (cleanupOptions && !string.IsNullOrEmpty(ip.PropertyValue))
                {
                    var validation = _validationService.ValidateValue(ip.PropertyValue, newDataType);
                    if (!validation.IsValid)
                    {
                        var cleanedValue = _validationService.CleanValueForDatatype(ip.PropertyValue, newDataType);
                        if (!string.IsNullOrEmpty(cleanedValue))
                        {
                            ip.PropertyValue = cleanedValue;
                        }
                    }
                }
            }

            await _context.SaveChangesAsync();

            // Reached only after all three stages have saved.
            await transaction.CommitAsync();

            // These counts are the rows loaded, including rows whose values did not need cleaning.
            _logger.LogInformation(
                "Changed datatype of property {PropertyId} from {OldType} to {NewType}. Updated {TemplateCount} item templates and {ItemCount} inventory items.",
                propertyId, oldDataType, newDataType, itemTemplateProperties.Count, itemProperties.Count);

            return true;
        }
        catch (Exception ex)
        {
            // The exception is rethrown after rollback, so callers see the failure itself rather
            // than a false result.
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Failed to change datatype for property {PropertyId}", propertyId);
            throw;
        }
    }

    /// <summary>
    /// Runs a query only when a Number property moves to another type; every other transition
    /// returns an empty list. References are matched through the referenced template property's
    /// name and its item template's builder id.
    /// </summary>
    private async Task<List<string>> CheckCalculationConflictsAsync(TemplateBuilderProperty property, PropertyDataType newDataType)
    {
        var warnings = new List<string>();

        // Check if this property is used in any calculations
        // If this property will no longer be a valid datatype for calculation inputs, warn the user
        if (property.DataType == PropertyDataType.Number && newDataType != PropertyDataType.Number)
        {
            var calculationReferences = await _context.CalculationPropertyReferences
                .Include(cpr => cpr.PropertyCalculation)
                    .ThenInclude(pc => pc.TemplateProperty)
                .Include(cpr => cpr.ReferencedTemplateProperty)
                .Where(cpr => cpr.ReferencedTemplateProperty != null 
                           && cpr.ReferencedTemplateProperty.PropertyName == property.PropertyName
                           && cpr.ReferencedTemplateProperty.ItemTemplate.TemplateBuilderId == property.TemplateBuilderId)
                .ToListAsync();

            if (calculationReferences.Any())
            {
                // The text shows at most three distinct calculation names, with a null calculation
                // shown as "Unknown".
                var affectedCalculations = calculationReferences
                    .Select(cpr => cpr.PropertyCalculation?.Name ?? "Unknown")
                    .Distinct()
                    .Take(3)
                    .ToList();

                var calcList = string.Join(", ", affectedCalculations);
                // The overflow count uses distinct calculation ids. For example, 5 distinct
                // calculations gives 5 - 3 = 2, producing "A, B, C and 2 more". With 2
                // calculations the result is -1, so no suffix is added.
                var additionalCount = calculationReferences.Select(c => c.PropertyCalculation?.Id).Distinct().Count() - 3;
                
                warnings.Add($"This property is used in calculations: {calcList}" + 
                    (additionalCount > 0 ? $" and {additionalCount} more" : "") +
                    ". Changing to a non-numeric type may cause calculation errors.");
            }
        }

        return warnings;
    }
}
