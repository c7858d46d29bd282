/*
 * Manages the named, typed properties of a template builder, stored through an Entity Framework
 * Core context: it adds, edits, hard and soft deletes, restores, reads and reorders them. Each
 * writing method loads the rows it needs, changes the tracked entities in memory, commits them
 * with one SaveChangesAsync call and then logs the change. Adding and renaming reject a name that
 * another property of the same builder already uses, ignoring letter case. DisplayOrder sets the
 * order in which reads return properties.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

public class TemplateBuilderPropertyService : ITemplateBuilderPropertyService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<TemplateBuilderPropertyService> _logger;

    public TemplateBuilderPropertyService(
        ApplicationDbContext context,
        ILogger<TemplateBuilderPropertyService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TemplateBuilderProperty> AddPropertyAsync(int templateBuilderId, string propertyName, PropertyDataType dataType, int? displayOrder = null, string? defaultValue = null)
    {
        // Properties are loaded with the builder so the duplicate check and the next display order
        // are both computed in memory from the builder's current rows.
        var tb = await _context.TemplateBuilders
            .Include(tb => tb.Properties)
            .FirstOrDefaultAsync(tb => tb.Id == templateBuilderId);

        if (tb == null)
        {
            throw new ArgumentException($"Template Builder with ID {templateBuilderId} not found");
        }

        // Check for duplicate property name
        if (tb.Properties.Any(p => p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Property '{propertyName}' already exists on this Template Builder");
        }

        // Determine display order
        var order = displayOrder ?? (tb.Properties.Any() ? tb.Properties.Max(p => p.DisplayOrder) + 1 : 0);

        var property = new TemplateBuilderProperty
        {
            TemplateBuilderId = templateBuilderId,
            PropertyName = propertyName,
            DataType = dataType,
            DisplayOrder = order,
            DefaultValue = defaultValue,
            CreatedAt = DateTime.UtcNow
        };

        _context.TemplateBuilderProperties.Add(property);
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Added property '{PropertyName}' to Template Builder (ID: {TBId})",
            propertyName,
            templateBuilderId);

        return property;
    }

    public async Task<TemplateBuilderProperty> UpdatePropertyAsync(int propertyId, string? propertyName = null, PropertyDataType? dataType = null, bool? excludeFromName = null, bool? excludeFromCombinations = null, string? defaultValue = null)
    {
        // The owning builder and its sibling properties are loaded so that a rename can be checked
        // against the other names in memory.
        var property = await _context.TemplateBuilderProperties
            .Include(p => p.TemplateBuilder)
            .ThenInclude(tb => tb.Properties)
            .FirstOrDefaultAsync(p => p.Id == propertyId);

        if (property == null)
        {
            throw new ArgumentException($"Property with ID {propertyId} not found");
        }

        // Update poco properties
        if (propertyName != null && !propertyName.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase))
        {
            // Check for duplicate property name (excluding this property)
            if (property.TemplateBuilder.Properties.Any(p => p.Id != propertyId && p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"Property '{propertyName}' already exists on this Template Builder");
            }
            // This is reached only when the new name differs from the current one by more than
            // letter case, so a case-only change such as "size" to "Size" leaves the stored name
            // as it was.
            property.PropertyName = propertyName;
        }

        // From here on, each argument left null keeps the stored value. DefaultValue can be
        // replaced, for example by an empty string, but never reset to null through this method.
        if (dataType.HasValue)
        {
            property.DataType = dataType.Value;
        }

        if (excludeFromName.HasValue)
        {
            property.ExcludeFromName = excludeFromName.Value;
        }

        if (excludeFromCombinations.HasValue)
        {
            property.ExcludeFromCombinations = excludeFromCombinations.Value;
        }

        if (defaultValue != null)
        {
            property.DefaultValue = defaultValue;
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated property (ID: {PropertyId})", propertyId);

        return property;
    }

    public async Task<bool> DeletePropertyAsync(int propertyId)
    {
        // Options are loaded so they are tracked with the property when it is removed. What
        // happens to their rows depends on how that relationship is configured.
        var property = await _context.TemplateBuilderProperties
            .Include(p => p.Options)
            .FirstOrDefaultAsync(p => p.Id == propertyId);

        if (property == null)
        {
            // A missing ID returns false rather than throwing, unlike the add and update methods.
            return false;
        }

        _context.TemplateBuilderProperties.Remove(property);
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Deleted property (ID: {PropertyId}) and its options",
            propertyId);

        return true;
    }

    public async Task<(bool Success, int AffectedCount)> SoftDeletePropertyAsync(int propertyId)
    {
        var property = await _context.TemplateBuilderProperties
            .Include(p => p.TemplateBuilder)
            .FirstOrDefaultAsync(p => p.Id == propertyId);

        if (property == null)
        {
            return (false, 0);
        }

        // Count affected items (those with values for this property)
        var affectedCount = await _context.ItemTemplates
            .IgnoreQueryFilters()
            .Where(t => t.TemplateBuilderId == property.TemplateBuilderId &&
                        t.OrganizationId == property.TemplateBuilder.OrganizationId)
            .SelectMany(t => t.Properties)
            .Where(p => p.PropertyName == property.PropertyName)
            .CountAsync();

        // Soft delete the property
        property.IsDeleted = true;
        // The count above runs before the flag is set and bypasses global query filters. It takes
        // every item template of this builder and organization and counts their property rows
        // whose name matches this one, as compared by the database.
        property.DeletedAt = DateTime.UtcNow;

        // Only the flag and timestamp change; the row and the item values counted above stay in
        // place.
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Soft-deleted property (ID: {PropertyId}, Name: {PropertyName})",
            propertyId,
            property.PropertyName);

        return (true, affectedCount);
    }

    public async Task<bool> RestorePropertyAsync(int propertyId, int? organizationId = null)
    {
        // Query filters are bypassed so a soft-deleted row can be found, and only rows already
        // marked deleted match. When organizationId is given, the builder must belong to that
        // organization, so a property of another organization returns false. When it is null, any
        // organization matches.
        var property = await _context.TemplateBuilderProperties
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.Id == propertyId && p.IsDeleted &&
                (!organizationId.HasValue || p.TemplateBuilder.OrganizationId == organizationId.Value));

        if (property == null)
        {
            return false;
        }

        property.IsDeleted = false;
        property.DeletedAt = null;

        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Restored property (ID: {PropertyId}, Name: {PropertyName})",
            propertyId,
            property.PropertyName);

        return true;
    }

    public async Task<TemplateBuilderProperty?> GetPropertyAsync(int propertyId)
    {
        // A filtered include returns the options sorted by their own DisplayOrder. An unknown ID
        // gives null.
        return await _context.TemplateBuilderProperties
            .Include(p => p.Options.OrderBy(o => o.DisplayOrder))
            .FirstOrDefaultAsync(p => p.Id == propertyId);
    }

    public async Task<List<TemplateBuilderProperty>> GetPropertiesAsync(int templateBuilderId)
    {
        return await _context.TemplateBuilderProperties
            .Where(p => p.TemplateBuilderId == templateBuilderId)
            .Include(p => p.Options.OrderBy(o => o.DisplayOrder))
            .OrderBy(p => p.DisplayOrder)
            .ToListAsync();
    }

    public async Task ReorderPropertiesAsync(int templateBuilderId, List<int> orderedPropertyIds)
    {
        // All of the builder's properties are loaded and tracked so the new indexes can be set in
        // memory and saved together.
        var properties = await _context.TemplateBuilderProperties
            .Where(p => p.TemplateBuilderId == templateBuilderId)
            .ToListAsync();

        var propertyIds = properties.Select(p => p.Id).ToHashSet();

        // Every given ID must belong to this builder, or nothing is changed. The list may leave
        // some properties out; those keep their old DisplayOrder, which can then equal a newly
        // assigned index.
        if (!orderedPropertyIds.All(id => propertyIds.Contains(id)))
        {
            throw new ArgumentException("One or more property IDs do not belong to this Template Builder");
        }

        for (var i = 0; i < orderedPropertyIds.Count; i++)
        {
            var property = properties.First(p => p.Id == orderedPropertyIds[i]);
            // The position in the list becomes the order: [7, 3] gives property 7 order 0 and
            // property 3 order 1. An ID listed twice ends up with its later index.
            property.DisplayOrder = i;
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Reordered properties for Template Builder (ID: {TBId})", templateBuilderId);
    }
}
