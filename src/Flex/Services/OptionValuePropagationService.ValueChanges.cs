/*
 * Renames one option of a template builder property and carries the new text into the stored
 * property values that held the old text. ValidateOptionValueChangeAsync is a read-only preview.
 * It rejects a missing option, a duplicate among sibling options or a value the datatype service
 * refuses, and otherwise counts the item templates and items that hold the old value.
 * ChangeOptionValueAsync does the rename inside one database transaction, in this order: the
 * option, then item template properties, then item properties. After each of the last two updates
 * it rewrites the generated names of the touched records through the two private regeneration
 * methods, which build names by the same rule.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Result of validating the impact of changing an option value
/// </summary>
public class OptionValueChangeValidationResult
{
    /// <summary>
    /// The validator starts CanChange as true and sets it to false together with ErrorMessage on
    /// each rejection; the two counts stay zero unless every check passes.
    /// </summary>
    public bool CanChange { get; set; }
    public string? ErrorMessage { get; set; }
    public string OldValue { get; set; } = string.Empty;
    public string NewValue { get; set; } = string.Empty;
    public int AffectedItemTemplateCount { get; set; }
    public int AffectedInventoryItemCount { get; set; }
}

/// <summary>
/// Service for propagating option value changes to linked properties across the system.
/// Handles updating item templates and inventory items when an option value is edited.
/// </summary>
public class OptionValuePropagationService : IOptionValuePropagationService
{
    /// <summary>
    /// This context is shared by every step, and ChangeOptionValueAsync opens its transaction on
    /// it, so the saves made in the regeneration methods also run inside that transaction.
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
    /// Validates that changing an option value won't cause issues with linked properties
    /// </summary>
    public async Task<OptionValueChangeValidationResult> ValidateOptionValueChangeAsync(int optionId, string newValue)
    {
        var result = new OptionValueChangeValidationResult
        {
            CanChange = true
        };

        // Get the current option with all its context
        var option = await _context.TemplateBuilderPropertyOptions
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.Options)
            .Include(o => o.TemplateBuilderProperty)
                .ThenInclude(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(o => o.Id == optionId);

        // A missing option returns with OldValue and NewValue still empty.
        if (option == null)
        {
            result.CanChange = false;
            result.ErrorMessage = "Option not found.";
            return result;
        }

        result.OldValue = option.Value;
        // Every later comparison uses the trimmed value, and ChangeOptionValueAsync stores the
        // trimmed value too; newValue itself must not be null, because Trim is called on it.
        result.NewValue = newValue.Trim();

        // Check if the new value is the same as the old (case-insensitive)
        if (option.Value.Equals(result.NewValue, StringComparison.OrdinalIgnoreCase))
        {
            // No change needed
            result.CanChange = true;
            // A case-only edit such as 'red' to 'Red' ends here with CanChange true and both
            // counts zero, although ChangeOptionValueAsync would still store the new casing.
            return result;
        }

        // Validate uniqueness against siblings
        var siblingOptions = option.TemplateBuilderProperty.Options;
        // The option's own row is skipped by Id, so its current value never counts as a clash; the
        // comparison ignores case, so 'Large' clashes with an existing 'large'.
        if (siblingOptions.Any(o => o.Id != optionId && o.Value.Equals(result.NewValue, StringComparison.OrdinalIgnoreCase)))
        {
            result.CanChange = false;
            result.ErrorMessage = $"Option '{result.NewValue}' already exists for this property.";
            return result;
        }

        // Validate datatype if applicable
        var validationResult = _validationService.ValidateValue(result.NewValue, option.TemplateBuilderProperty.DataType);
        // Acceptance is decided by the datatype service from the property's DataType, and its
        // error message is passed through unchanged.
        if (!validationResult.IsValid)
        {
            result.CanChange = false;
            result.ErrorMessage = validationResult.ErrorMessage;
            return result;
        }

        // Count affected item templates (those using this option's value)
        var templateBuilderId = option.TemplateBuilderProperty.TemplateBuilderId;
        var organizationId = option.TemplateBuilderProperty.TemplateBuilder.OrganizationId;
        var propertyName = option.TemplateBuilderProperty.PropertyName;
        var oldValue = option.Value;

        // Query filters are bypassed so rows hidden by the context's global filters are still
        // counted. This count leaves out draft templates but does not look at IsOverwritten, while
        // the update in ChangeOptionValueAsync does the reverse, so the preview and the update
        // select rows by different rules.
        var affectedTemplates = await _context.ItemTemplateProperties
            .IgnoreQueryFilters()
            .Where(itp => itp.ItemTemplate.TemplateBuilderId == templateBuilderId
                && itp.ItemTemplate.OrganizationId == organizationId
                && itp.PropertyName == propertyName
                && itp.PropertyValue == oldValue
                && !itp.ItemTemplate.IsDraft)
            .CountAsync();

        result.AffectedItemTemplateCount = affectedTemplates;

        // Count affected inventory items (those using this option's value)
        var affectedInventoryItems = await _context.ItemProperties
            .IgnoreQueryFilters()
            .Where(ip => ip.Item.Template != null
                && ip.Item.Template.TemplateBuilderId == templateBuilderId
                && ip.Item.OrganizationId == organizationId
                && ip.PropertyName == propertyName
                && ip.PropertyValue == oldValue
                && !ip.Item.IsDeleted)
            .CountAsync();

        // Items count only when they come from a template of the same builder and organization and
        // are not deleted; as with templates, the number is of matching property rows.
        result.AffectedInventoryItemCount = affectedInventoryItems;

        return result;
    }

    /// <summary>
    /// Changes an option value and propagates the change to all linked properties
    /// </summary>
    public async Task<bool> ChangeOptionValueAsync(int optionId, string newValue)
    {
        // Every save below, including those in the regeneration methods, happens inside this
        // transaction. The early return for a missing option disposes the transaction without a
        // commit, and nothing has been written by then. ChangeOptionValueAsync does not repeat the
        // uniqueness or datatype checks made in ValidateOptionValueChangeAsync.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // Step 1: Get the option with all its context
            var option = await _context.TemplateBuilderPropertyOptions
                .Include(o => o.TemplateBuilderProperty)
                    .ThenInclude(p => p.TemplateBuilder)
                .FirstOrDefaultAsync(o => o.Id == optionId);

            if (option == null)
            {
                _logger.LogWarning("Option {OptionId} not found for value change", optionId);
                return false;
            }

            // oldValue is captured before the option is overwritten because steps 3 and 5 find
            // their records by the old text.
            var oldValue = option.Value;
            var trimmedNewValue = newValue.Trim();
            var templateBuilderId = option.TemplateBuilderProperty.TemplateBuilderId;
            var organizationId = option.TemplateBuilderProperty.TemplateBuilder.OrganizationId;
            var propertyName = option.TemplateBuilderProperty.PropertyName;

            // Step 2: Update the TemplateBuilderPropertyOption
            option.Value = trimmedNewValue;
            // This save is part of the open transaction; it becomes permanent only at CommitAsync.
            await _context.SaveChangesAsync();

            // Step 3: Update ItemTemplateProperty records
            // Find all item templates using this option value (excluding overwritten values)
            var itemTemplateProperties = await _context.ItemTemplateProperties
                .IgnoreQueryFilters()
                .Include(itp => itp.ItemTemplate)
                .Where(itp => itp.ItemTemplate.TemplateBuilderId == templateBuilderId
                    && itp.ItemTemplate.OrganizationId == organizationId
                    && itp.PropertyName == propertyName
                    && itp.PropertyValue == oldValue
                    && !itp.IsOverwritten)
                .ToListAsync();

            // Template properties marked IsOverwritten keep their value. The set holds distinct
            // template ids, so a template with several matching rows is renamed once.
            var affectedTemplateIds = new HashSet<int>();

            foreach (var itp in itemTemplateProperties)
            {
                itp.PropertyValue = trimmedNewValue;
                affectedTemplateIds.Add(itp.ItemTemplateId);
            }

            // The new values are saved before regeneration, which reads the templates' properties
            // through this same context and so builds names from the updated values.
            await _context.SaveChangesAsync();

            // Step 4: Regenerate template names for affected item templates
            if (affectedTemplateIds.Any())
            {
                await RegenerateItemTemplateNamesAsync(affectedTemplateIds.ToList(), templateBuilderId);
            }

            // Step 5: Update ItemProperty records
            // Find all inventory items using this option value
            var itemProperties = await _context.ItemProperties
                .IgnoreQueryFilters()
                .Include(ip => ip.Item)
                .Where(ip => ip.Item.Template != null
                    && ip.Item.Template.TemplateBuilderId == templateBuilderId
                    && ip.Item.OrganizationId == organizationId
                    && ip.PropertyName == propertyName
                    && ip.PropertyValue == oldValue
                    && !ip.Item.IsDeleted)
                .ToListAsync();

            // Unlike step 3, item properties are matched without an IsOverwritten check, and rows
            // of deleted items are skipped.
            var affectedItemIds = new HashSet<int>();

            foreach (var ip in itemProperties)
            {
                ip.PropertyValue = trimmedNewValue;
                if (ip.Item != null)
                {
                    affectedItemIds.Add(ip.Item.Id);
                }
            }

            await _context.SaveChangesAsync();

            // Step 6: Regenerate inventory item names for affected items
            if (affectedItemIds.Any())
            {
                await RegenerateInventoryItemNamesAsync(affectedItemIds.ToList(), templateBuilderId);
            }

            // The commit comes after both regenerations. A failure in any step, including name
            // regeneration, therefore also rolls back the option rename.
            await transaction.CommitAsync();

            // The counts logged are changed property rows, not distinct templates or items.
            _logger.LogInformation(
                "Changed option value from '{OldValue}' to '{NewValue}' for option {OptionId}. Updated {TemplateCount} item templates and {ItemCount} inventory items.",
                oldValue, trimmedNewValue, optionId, itemTemplateProperties.Count, itemProperties.Count);

            return true;
        }
        catch (Exception ex)
        {
            // Rollback undoes every save made since BeginTransactionAsync, and the exception is
            // rethrown. The method returns false only for a missing option.
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Failed to change option value for option {OptionId}", optionId);
            throw;
        }
    }

    /// <summary>
    /// Regenerates auto-generated names for item templates after a property value change
    /// </summary>
    private async Task RegenerateItemTemplateNamesAsync(List<int> templateIds, int templateBuilderId)
    {
        // Load template builder to get property order
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
            .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

        // A missing builder leaves every name unchanged, and no error is raised.
        if (templateBuilder == null) return;

        // Name parts follow DisplayOrder among the properties not excluded from combinations; this
        // in-memory OrderBy keeps the order independent of how the Include loaded them.
        var nameProperties = templateBuilder.Properties
            .Where(p => !p.ExcludeFromCombinations)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => p.PropertyName)
            .ToList();

        // Get templates with their properties
        var templates = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Include(it => it.Properties)
            .Where(it => templateIds.Contains(it.Id) && it.OrganizationId == templateBuilder.OrganizationId)
            .ToListAsync();

        foreach (var template in templates)
        {
            var nameParts = new List<string>();

            foreach (var propName in nameProperties)
            {
                var prop = template.Properties.FirstOrDefault(p => p.PropertyName == propName);
                if (prop != null && !string.IsNullOrWhiteSpace(prop.PropertyValue))
                {
                    nameParts.Add(prop.PropertyValue);
                }
            }

            // With Color at order 1 holding 'Red' and Size at order 2 holding '', the name is
            // 'Red'. Blank or missing values are skipped rather than leaving extra spaces, and a
            // template with no usable values gets an empty name.
            var generatedName = string.Join(" ", nameParts);
            template.AutoGeneratedName = generatedName;

            // Only update display name if not manually overwritten
            if (!template.IsNameOverwritten)
            {
                template.Name = generatedName;
            }
        }

        // One save writes the names of all templates in the list.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Regenerated auto-generated names for {Count} item templates", templates.Count);
    }

    /// <summary>
    /// Regenerates auto-generated names for inventory items after a property value change
    /// </summary>
    private async Task RegenerateInventoryItemNamesAsync(List<int> itemIds, int templateBuilderId)
    {
        // Load template builder to get property order
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
            .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

        if (templateBuilder == null) return;

        var nameProperties = templateBuilder.Properties
            .Where(p => !p.ExcludeFromCombinations)
            .OrderBy(p => p.DisplayOrder)
            .Select(p => p.PropertyName)
            .ToList();

        // Get items with their properties
        var items = await _context.Items
            .Include(i => i.Properties)
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        // Items are picked by id alone, without IgnoreQueryFilters, so items hidden by the
        // context's filters are not renamed. Each name is built as for templates: non-blank values
        // in display order, joined by single spaces.
        foreach (var item in items)
        {
            var nameParts = new List<string>();

            foreach (var propName in nameProperties)
            {
                var prop = item.Properties.FirstOrDefault(p => p.PropertyName == propName);
                if (prop != null && !string.IsNullOrWhiteSpace(prop.PropertyValue))
                {
                    nameParts.Add(prop.PropertyValue);
                }
            }

            var generatedName = string.Join(" ", nameParts);
            item.AutoGeneratedName = generatedName;

            // Only update display name if not manually overwritten
            if (!item.IsNameOverwritten)
            {
                item.Name = generatedName;
            }
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Regenerated auto-generated names for {Count} inventory items", items.Count);
    }
}
