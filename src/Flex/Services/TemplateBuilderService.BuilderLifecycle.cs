using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Service for managing Template Builder templates
/// </summary>
public class TemplateBuilderService : ITemplateBuilderService
{
    private readonly ApplicationDbContext _context;
    private readonly ILogger<TemplateBuilderService> _logger;

    public TemplateBuilderService(
        ApplicationDbContext context,
        ILogger<TemplateBuilderService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Creates a new Template Builder with an auto-created category
    /// </summary>
    public async Task<TemplateBuilder> CreateTemplateBuilderAsync(string name, string description, int organizationId)
    {
        // Create the category first
        var category = new ItemCategory
        {
            Name = name,
            Description = $"Auto-generated category for Template Builder: {name}",
            OrganizationId = organizationId,
            IsSystemCategory = false,
            CreatedAt = DateTime.UtcNow
        };

        _context.ItemCategories.Add(category);
        // This first save assigns category.Id, which the builder needs as its CategoryId.
        await _context.SaveChangesAsync();

        // Now create the template builder with the category reference
        var templateBuilder = new TemplateBuilder
        {
            Name = name,
            Description = description,
            OrganizationId = organizationId,
            CategoryId = category.Id,
            CreatedAt = DateTime.UtcNow
        };

        _context.TemplateBuilders.Add(templateBuilder);
        // This save assigns templateBuilder.Id, so the category's back-reference can only be set
        // afterwards.
        await _context.SaveChangesAsync();

        // Update category to reference the template builder
        category.TemplateBuilderId = templateBuilder.Id;
        // The third save links the category back to the builder. The two rows then point at each
        // other.
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Created Template Builder '{Name}' (ID: {Id}) with auto-created category (ID: {CategoryId}) for organization {OrgId}",
            name, templateBuilder.Id, category.Id, organizationId);

        return templateBuilder;
    }

    /// <summary>
    /// Updates an existing Template Builder
    /// </summary>
    public async Task<TemplateBuilder> UpdateTemplateBuilderAsync(int id, string name, string description, bool? adminOnlyCost = null, bool? adminOnlyPrice = null)
    {
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.Category)
            .FirstOrDefaultAsync(tb => tb.Id == id);

        // A missing id throws here rather than returning null, unlike Delete and Restore, which
        // return false.
        if (templateBuilder == null)
        {
            throw new ArgumentException($"Template Builder with ID {id} not found");
        }

        // The name is captured before it is overwritten so the category check below can compare
        // against it.
        var oldName = templateBuilder.Name;
        templateBuilder.Name = name;
        templateBuilder.Description = description;
        templateBuilder.UpdatedAt = DateTime.UtcNow;

        // Null leaves the flag unchanged; only a supplied value overwrites it.
        if (adminOnlyCost.HasValue)
            templateBuilder.AdminOnlyCost = adminOnlyCost.Value;
        if (adminOnlyPrice.HasValue)
            templateBuilder.AdminOnlyPrice = adminOnlyPrice.Value;

        // Update linked category if it still carries the old name
        if (templateBuilder.Category != null && templateBuilder.Category.Name == oldName)
        {
            templateBuilder.Category.Name = name;
            templateBuilder.Category.Description = $"Auto-generated category for Template Builder: {name}";
            templateBuilder.Category.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated Template Builder '{Name}' (ID: {Id})", name, id);

        return templateBuilder;
    }

    /// <summary>
    /// Soft deletes a Template Builder
    /// This will also soft delete the linked category
    /// </summary>
    public async Task<bool> DeleteTemplateBuilderAsync(int id)
    {
        // Global query filters apply here, so a row they hide is reported as not found.
        var templateBuilder = await _context.TemplateBuilders
            .Include(tb => tb.GeneratedTemplates)
            .FirstOrDefaultAsync(tb => tb.Id == id);

        if (templateBuilder == null)
        {
            return false;
        }

        // Soft delete the template builder
        templateBuilder.IsDeleted = true;
        templateBuilder.DeletedAt = DateTime.UtcNow;
        templateBuilder.UpdatedAt = DateTime.UtcNow;

        // Soft delete the linked category (auto-created)
        var linkedCategory = await _context.ItemCategories
            .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilder.Id);

        if (linkedCategory != null)
        {
            linkedCategory.IsDeleted = true;
        }

        // Generated templates and their items are left untouched
        foreach (var generatedTemplate in templateBuilder.GeneratedTemplates)
        {
            await _context.Items
                .AnyAsync(i => i.TemplateId == generatedTemplate.Id && !i.IsDeleted);
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Soft-deleted Template Builder (ID: {Id})", id);

        return true;
    }

    /// <summary>
    /// Restores a soft-deleted Template Builder for the specified organization (or any if not specified)
    /// </summary>
    public async Task<bool> RestoreTemplateBuilderAsync(int id, int? organizationId = null)
    {
        // Query filters are bypassed so soft-deleted rows can be found. A null organizationId
        // matches a builder in any organization.
        var templateBuilder = await _context.TemplateBuilders
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(tb => tb.Id == id && (!organizationId.HasValue || tb.OrganizationId == organizationId.Value));

        // False means no row matched the id and organization. The caller cannot tell those two
        // cases apart.
        if (templateBuilder == null)
        {
            return false;
        }

        templateBuilder.IsDeleted = false;
        templateBuilder.DeletedAt = null;
        templateBuilder.UpdatedAt = DateTime.UtcNow;

        // Restore the linked category (auto-created) - must match organization
        var linkedCategory = await _context.ItemCategories
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilder.Id && c.OrganizationId == templateBuilder.OrganizationId);

        if (linkedCategory != null)
        {
            linkedCategory.IsDeleted = false;
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Restored Template Builder (ID: {Id})", id);

        return true;
    }

    /// <summary>
    /// Gets a Template Builder by ID
    /// </summary>
    public async Task<TemplateBuilder?> GetTemplateBuilderAsync(int id, bool includeDeleted = false)
    {
        var query = _context.TemplateBuilders.AsQueryable();

        if (includeDeleted)
        {
            query = query.IgnoreQueryFilters();
        }

        return await query.FirstOrDefaultAsync(tb => tb.Id == id);
    }

    /// <summary>
    /// Gets a Template Builder by ID with all related data
    /// </summary>
    public async Task<TemplateBuilder?> GetTemplateBuilderWithDetailsAsync(int id, bool includeDeleted = false)
    {
        var query = _context.TemplateBuilders
            .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
                .ThenInclude(p => p.Options.OrderBy(o => o.DisplayOrder))
                    .ThenInclude(o => o.OptionCategories)
                        .ThenInclude(oc => oc.Category)
            .Include(tb => tb.GlobalCategories)
                .ThenInclude(gc => gc.Category)
            .Include(tb => tb.Category)
            .AsQueryable();

        // IgnoreQueryFilters applies to the whole query, including the included collections, not
        // just the root builder.
        if (includeDeleted)
        {
            query = query.IgnoreQueryFilters();
        }

        return await query.FirstOrDefaultAsync(tb => tb.Id == id);
    }

    /// <summary>
    /// Gets all Template Builders for an organization
    /// </summary>
    public async Task<List<TemplateBuilder>> GetTemplateBuildersByOrganizationAsync(int organizationId, bool includeDeleted = false)
    {
        // Results are sorted by Name. Without includeDeleted, the global filters still apply on
        // top of the organization match.
        var query = _context.TemplateBuilders
            .Where(tb => tb.OrganizationId == organizationId)
            .OrderBy(tb => tb.Name)
            .AsQueryable();

        if (includeDeleted)
        {
            query = query.IgnoreQueryFilters();
        }

        return await query.ToListAsync();
    }

    /// <summary>
    /// Gets soft deleted Template Builders for an organization
    /// </summary>
    public async Task<List<TemplateBuilder>> GetDeletedTemplateBuildersAsync(int organizationId)
    {
        // Filters are bypassed and IsDeleted is tested explicitly. The oldest deletion comes
        // first.
        return await _context.TemplateBuilders
            .IgnoreQueryFilters()
            .Where(tb => tb.OrganizationId == organizationId && tb.IsDeleted)
            .OrderBy(tb => tb.DeletedAt)
            .ToListAsync();
    }

    /// <summary>
    /// Updates the last used pricing for a Template Builder
    /// </summary>
    public async Task UpdateLastUsedPricingAsync(int id, decimal? cost, decimal? price)
    {
        // FindAsync returns an already-tracked instance when one exists and only queries the
        // database otherwise.
        var templateBuilder = await _context.TemplateBuilders.FindAsync(id);

        if (templateBuilder == null)
        {
            throw new ArgumentException($"Template Builder with ID {id} not found");
        }

        // Each null argument leaves its stored value unchanged. UpdatedAt is stamped even when
        // both are null.
        if (cost.HasValue)
            templateBuilder.LastUsedCost = cost.Value;

        if (price.HasValue)
            templateBuilder.LastUsedPrice = price.Value;

        templateBuilder.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Gets generated item count for a Template Builder
    /// </summary>
    public async Task<int> GetGeneratedItemCountAsync(int templateBuilderId)
    {
        // This counts ItemTemplate rows linked to the builder, not items. Global query filters on
        // ItemTemplates still apply.
        return await _context.ItemTemplates
            .CountAsync(t => t.TemplateBuilderId == templateBuilderId);
    }
}
