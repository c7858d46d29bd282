/*
 * Renames one property option's value and carries the rename into stored item template and
 * inventory item properties that held the old value, then rebuilds their generated names.
 * ValidateOptionValueChangeAsync only reads: it reports whether the rename is allowed and how many
 * template and item property rows currently match. ChangeOptionValueAsync repeats none of those
 * checks and does the writes inside one database transaction, in this order: the option, matching
 * template properties, template names, matching item properties, item names. Both private helpers
 * build a name by joining, in display order, the values of the builder's properties not excluded
 * from combinations. Every step shares one ApplicationDbContext, so tracked entities and saves
 * belong to the same transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Validation result for changing an option value
/// </summary>
public class OptionValueChangeValidationResult
{
    /// <summary>
    /// Starts true; the first failing check sets it to false and stops evaluation.
    /// </summary>
    public bool CanChange { get; set; }
    /// <summary>
    /// Has no initializer, so it stays null unless a check fails.
    /// </summary>
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Both values stay empty when the option is not found; NewValue is the trimmed input.
    /// </summary>
    public string OldValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    /// <summary>
    /// The two counts are filled only when every check passes, so they stay zero on failure or when
    /// the value is unchanged.
    /// </summary>
    public int AffectedItemTemplateCount { get; set; }
    public int AffectedInventoryItemCount { get; set; }
}

/// <summary>
/// Service for propagating option value changes through the system
/// </summary>
public class OptionValuePropagationService : IOptionValuePropagationService
{
    /// <summary>
    /// Shared by every method; in ChangeOptionValueAsync all reads and saves run inside its single
    /// transaction.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ILogger<OptionValuePropagationService> _logger;
    private readonly IPropertyDatatypeValidationService _validationService;

    public OptionValuePropagationService(
        ApplicationDbContext context,
        ILogger<OptionValuePropagationService> logger,
        IPropertyDatatypeValidationService validationService)
    {
        _context = context;
        _logger = logger;
        _validationService = validationService;
    }

    /// <summary>
    /// Checks run in a fixed order: option exists, value actually differs, no sibling duplicate,
    /// datatype valid, then counting. For example, old "Red" with input " red " trims to "red",
    /// matches ignoring case, and returns CanChange true with both counts zero. A null newValue
    /// throws on Trim.
    /// </summary>
    public async Task<OptionValueChangeValidationResult> ValidateOptionValueChangeAsync(int optionId, string newValue)
    {
        var result = new OptionValueChangeValidationResult { CanChange = true };

        // Get the option with its property
        var option = await _context.TemplateBuilderPropertyOptions
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.Options)
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(o => o.Id == optionId);

        if (option == null)
        {
            result.CanChange = false;
            result.ErrorMessage = "Option not found.";
            return result;
        }

        result.OldValue = option.Value;
        // Trimming happens before every comparison, so surrounding whitespace alone never counts
        // as a new value.
        result.NewValue = newValue.Trim();

        // Check if values are the same
        if (option.Value.Equals(result.NewValue, StringComparison.OrdinalIgnoreCase))
        {
            result.CanChange = true;
            return result; // No change needed
        }

        // Check for duplicate
        if (option.TemplateBuilderProperty.Options.Any(o => 
            o.Id != optionId && o.Value.Equals(result.NewValue, StringComparison.OrdinalIgnoreCase)))
        {
            // Siblings come from the ThenInclude on Options; the option itself is skipped by Id,
            // and matching ignores case.
            result.CanChange = false;
            result.ErrorMessage = $"Option '{result.NewValue}' already exists for this property.";
            return result;
        }

        // Validate against datatype
        var validation = _validationService.ValidateValue(result.NewValue, option.TemplateBuilderProperty.DataType);
        // The trimmed value is checked against the owning property's DataType.
        if (!validation.IsValid)
        {
            result.CanChange = false;
            result.ErrorMessage = validation.ErrorMessage;
            return result;
        }

        // Count affected item templates
        var templateBuilderId = option.TemplateBuilderProperty.TemplateBuilderId;
        // Relies on the TemplateBuilder ThenInclude above; without it this navigation would not be
        // loaded.
        var organizationId = option.TemplateBuilderProperty.TemplateBuilder.OrganizationId;
        var propertyName = option.TemplateBuilderProperty.PropertyName;
        var oldValue = option.Value;

        // IgnoreQueryFilters drops global filters, so scoping rests on the explicit builder,
        // organization and property-name conditions; draft templates are not counted.
        result.AffectedItemTemplateCount = await _context.ItemTemplateProperties
            .IgnoreQueryFilters()
            .Where(itp => 
                itp.ItemTemplate.TemplateBuilderId == templateBuilderId &&
                itp.ItemTemplate.OrganizationId == organizationId &&
                itp.PropertyName == propertyName &&
                itp.PropertyValue == oldValue &&
                !itp.ItemTemplate.IsDraft)
            .CountAsync();

        // Count affected inventory items
        result.AffectedInventoryItemCount = await _context.ItemProperties
            .IgnoreQueryFilters()
            .Where(ip => 
                ip.Item.Template != null &&
                ip.Item.Template.TemplateBuilderId == templateBuilderId &&
                ip.Item.OrganizationId == organizationId &&
                ip.PropertyName == propertyName &&
                ip.PropertyValue == oldValue &&
                !ip.Item.IsDeleted)
            .CountAsync();

        return result;
    }

    /// <summary>
    /// Returns false only when the option is missing and true after commit; any exception rolls
    /// everything back and is rethrown. Template properties marked overwritten are left untouched,
    /// and draft status is not checked here.
    /// </summary>
    public async Task<bool> ChangeOptionValueAsync(int optionId, string newValue)
    {
        // Use a transaction for this complex operation
        using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // Get the option within the transaction
            var option = await _context.TemplateBuilderPropertyOptions
                .Include(o => o.TemplateBuilderProperty)
                    .ThenInclude(p => p.TemplateBuilder)
                .FirstOrDefaultAsync(o => o.Id == optionId);

            if (option == null)
            {
                _logger.LogWarning("Option {OptionId} not found for value change", optionId);
                return false;
            }

            // Captured before the option is overwritten, because every later query finds rows by
            // this old value.
            var oldValue = option.Value;
            // Trimmed the same way as in validation so both methods compare the same string.
            var trimmedNewValue = newValue.Trim();
            var templateBuilderId = option.TemplateBuilderProperty.TemplateBuilderId;
            var organizationId = option.TemplateBuilderProperty.TemplateBuilder.OrganizationId;
            var propertyName = option.TemplateBuilderProperty.PropertyName;

            // Update the option value
            option.Value = trimmedNewValue;
            // Saved inside the transaction, so a failure in any later step also undoes this
            // change.
            await _context.SaveChangesAsync();

            // 1. Update ItemTemplateProperty records that match the old value
            var itemTemplateProperties = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Include(itp => itp.ItemTemplate)
                .Where(itp =>
                    itp.ItemTemplate.TemplateBuilderId == templateBuilderId &&
                    itp.ItemTemplate.OrganizationId == organizationId &&
                    itp.PropertyName == propertyName &&
                    itp.PropertyValue == oldValue &&
                    !itp.IsOverwritten)
                .ToListAsync();

            // Track affected templates for name regeneration
            var affectedTemplateIds = new HashSet<int>();

            // The set keeps each template once, however many of its rows matched.
            foreach (var itp in itemTemplateProperties)
            {
                itp.PropertyValue = trimmedNewValue;
                affectedTemplateIds.Add(itp.ItemTemplateId);
            }

            await _context.SaveChangesAsync();

            // 2. Regenerate ItemTemplate names for affected templates
            if (affectedTemplateIds.Any())
            {
                // Runs after the save above and reads the already updated values through the same
                // context.
                await RegenerateItemTemplateNamesAsync(affectedTemplateIds.ToList(), templateBuilderId);
            }

            // 3. Update ItemProperty records that match the old value
            var itemProperties = await _context.ItemProperties
                .IgnoreQueryFilters()
                .Include(ip => ip.Item)
                .Where(ip =>
                    ip.Item.Template != null &&
                    ip.Item.Template.TemplateBuilderId == templateBuilderId &&
                    ip.Item.OrganizationId == organizationId &&
                    ip.PropertyName == propertyName &&
                    ip.PropertyValue == oldValue &&
                    !ip.Item.IsDeleted)
                .ToListAsync();

            var affectedItemIds = new HashSet<int>();
            foreach (var ip in itemProperties)
            {
                ip.PropertyValue = trimmedNewValue;
                // Guards the navigation before reading its Id; rows without a loaded item still
                // get the new value.
                if (ip.Item != null)
                {
                    affectedItemIds.Add(ip.Item.Id);
                }
            }

            await _context.SaveChangesAsync();

            // 4. Regenerate inventory item names
            if (affectedItemIds.Any())
            {
                await RegenerateInventoryItemNamesAsync(affectedItemIds.ToList(), templateBuilderId);
            }

            // Commit happens only after all four steps succeed.
            await transaction.CommitAsync();

            // The logged counts are property rows changed, not distinct templates or items.
            _logger.LogInformation("Changed option value from '{OldValue}' to '{NewValue}' for option {OptionId}. " +
                "Updated {TemplateCount} item templates and {ItemCount} inventory items.",
                oldValue, trimmedNewValue, optionId, itemTemplateProperties.Count, itemProperties.Count);

            return true;
        }
        catch (Exception ex)
        {
            // Rollback comes before rethrow, so the caller sees the original exception with
            // nothing persisted.
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Failed to change option value for option {OptionId}", optionId);
            throw;
        }
    }

    /// <summary>
    /// Regenerate the auto-generated names for item templates
    /// </summary>
    private async Task RegenerateItemTemplateNamesAsync(List<int> templateIds, int templateBuilderId)
    {
        // Get the template builder to know which properties are name properties
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
            .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

        // A missing builder skips regeneration silently and leaves existing names as they are.
        if (templateBuilder == null) return;

        // For example, properties Color (order 1) and Size (order 2) plus an excluded Material
        // give the name order Color, Size.
        var nameProperties = templateBuilder.Properties
            .Where(p => !p.ExcludeFromCombinations)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => p.PropertyName)
            .ToList();

        // Get the affected templates with their properties
        var templates = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Include(it => it.Properties)
            .Where(it => templateIds.Contains(it.Id) && it.OrganizationId == templateBuilder.OrganizationId)
            .ToListAsync();

        // Templates are limited to the builder's organization even though global filters are
        // ignored.
        foreach (var template in templates)
        {
            var nameParts = new List<string>();
            
            foreach (var propName in nameProperties)
            {
                var prop = template.Properties
                    .FirstOrDefault(p => p.PropertyName == propName);
                
                // Missing or blank values are skipped, so Color "Red" with an empty Size yields
                // "Red" rather than "Red ".
                if (prop != null && !string.IsNullOrWhiteSpace(prop.PropertyValue))
                {
                    nameParts.Add(prop.PropertyValue);
                }
            }

            // When every value is blank the generated name is an empty string.
            var newAutoName = string.Join(" ", nameParts);
            
            // Update auto-generated name
            template.AutoGeneratedName = newAutoName;
            
            // Update display name if not overwritten
            if (!template.IsNameOverwritten)
            {
                template.Name = newAutoName;
            }
        }

        // One save writes all renamed templates together.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Regenerated auto-generated names for {Count} item templates", templates.Count);
    }

    /// <summary>
    /// Regenerate the auto-generated names for inventory items
    /// </summary>
    private async Task RegenerateInventoryItemNamesAsync(List<int> itemIds, int templateBuilderId)
    {
        // Get the template builder to know which properties are name properties
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
            .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

        // Same early exit as for templates: no builder means no renaming.
        if (templateBuilder == null) return;

        var nameProperties = templateBuilder.Properties
            .Where(p => !p.ExcludeFromCombinations)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => p.PropertyName)
            .ToList();

        // Get the affected inventory items with their properties
        var items = await _context.Items
            .Include(i => i.Properties)
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        // Unlike the template query, the item query keeps global filters and has no organization
        // condition, so only items visible through those filters are renamed.
        foreach (var item in items)
        {
            var nameParts = new List<string>();
            
            foreach (var propName in nameProperties)
            {
                var prop = item.Properties
                    .FirstOrDefault(p => p.PropertyName == propName);
                
                // Blank values are skipped here too, keeping single spaces between the joined
                // parts.
                if (prop != null && !string.IsNullOrWhiteSpace(prop.PropertyValue))
                {
                    nameParts.Add(prop.PropertyValue);
                }
            }

            var newAutoName = string.Join(" ", nameParts);
            
            // Update auto-generated name
            item.AutoGeneratedName = newAutoName;
            
            // Update display name if not overwritten
            if (!item.IsNameOverwritten)
            {
                // Only items whose name was not manually overwritten take the regenerated name.
                item.Name = newAutoName;
            }
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Regenerated auto-generated names for {Count} inventory items", items.Count);
    }
}
