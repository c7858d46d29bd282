using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Keeps each template builder paired with its own item category. Create, rename, soft delete
    /// and restore change both rows together.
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
        /// Creates a new Template Builder and automatically creates a matching Item Category
        /// </summary>
        public async Task<TemplateBuilder> CreateTemplateBuilderAsync(string name, string description, int organizationId)
        {
            // First, create the category for this template builder
            var category = new ItemCategory
            {
                Name = name,
                Description = $"Auto-generated category for Template Builder: {name}",
                OrganizationId = organizationId,
                IsSystemCategory = false,
                CreatedAt = DateTime.UtcNow
            };
            _context.ItemCategories.Add(category);
            await _context.SaveChangesAsync();

            // Then create the template builder
            var templateBuilder = new TemplateBuilder
            {
                Name = name,
                Description = description,
                OrganizationId = organizationId,
                CategoryId = category.Id,
                CreatedAt = DateTime.UtcNow
            };
            // Saving the builder produces its Id. The back-link on the category below needs that
            // Id, so it takes a third save.
            _context.TemplateBuilders.Add(templateBuilder);
            await _context.SaveChangesAsync();

            // Link the category back to the template builder
            category.TemplateBuilderId = templateBuilder.Id;
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Created Template Builder '{Name}' (ID: {Id}) with auto-created category (ID: {CategoryId}) for organization {OrgId}",
                name, templateBuilder.Id, category.Id, organizationId);

            return templateBuilder;
        }

        /// <summary>
        /// Updates a Template Builder and its linked category
        /// </summary>
        public async Task<TemplateBuilder> UpdateTemplateBuilderAsync(int id, string name, string description, bool? adminOnlyCost = null, bool? adminOnlyPrice = null)
        {
            var templateBuilder = await _context.TemplateBuilders
                .Include(tb => tb.Category)
                .FirstOrDefaultAsync(tb => tb.Id == id);

            // A missing builder is an error here, while delete and restore report it by returning
            // false.
            if (templateBuilder == null)
                throw new ArgumentException($"Template Builder with ID {id} not found");

            var oldName = templateBuilder.Name;

            // Update the template builder
            templateBuilder.Name = name;
            templateBuilder.Description = description;
            templateBuilder.UpdatedAt = DateTime.UtcNow;

            // Update admin-only fields if provided (null keeps current value)
            if (adminOnlyCost.HasValue)
                templateBuilder.AdminOnlyCost = adminOnlyCost.Value;
            if (adminOnlyPrice.HasValue)
                templateBuilder.AdminOnlyPrice = adminOnlyPrice.Value;

            // Update the linked category name if it matches the old template builder name
            // This keeps the auto-generated category in sync with the template builder
            if (templateBuilder.Category != null && templateBuilder.Category.Name == oldName)
            {
                templateBuilder.Category.Name = name;
                templateBuilder.Category.Description = $"Auto-generated category for Template Builder: {name}";
                templateBuilder.Category.UpdatedAt = DateTime.UtcNow;
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Updated Template Builder '{Name}' (ID: {Id})",
                name, id);

            return templateBuilder;
        }

        /// <summary>
        /// Soft deletes a Template Builder (marks as deleted)
        /// Also soft-deletes the associated auto-created category
        /// </summary>
        public async Task<bool> DeleteTemplateBuilderAsync(int id)
        {
            var templateBuilder = await _context.TemplateBuilders
                .Include(tb => tb.GeneratedTemplates)
                .FirstOrDefaultAsync(tb => tb.Id == id);

            if (templateBuilder == null)
                return false;

            // Soft delete the template builder
            templateBuilder.IsDeleted = true;
            templateBuilder.DeletedAt = DateTime.UtcNow;
            templateBuilder.UpdatedAt = DateTime.UtcNow;

            // Also soft-delete the auto-created category (regardless of generated items)
            // This handles both: when there ARE generated templates AND when there are NO templates yet
            var relatedCategory = await _context.ItemCategories
                .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilder.Id);
            if (relatedCategory != null)
            {
                // DeletedAt is set only on the builder. The category gets just the flag.
                relatedCategory.IsDeleted = true;
            }

            // Already-generated templates and their linked items stay intact and operational.
            foreach (var generatedTemplate in templateBuilder.GeneratedTemplates)
            {
                await _context.Items
                    .AnyAsync(i => i.TemplateId == generatedTemplate.Id && !i.IsDeleted);
            }

            // The builder and category flags are saved in one call.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Soft-deleted Template Builder (ID: {Id})",
                id);

            return true;
        }

        /// <summary>
        /// Restores a soft-deleted Template Builder
        /// </summary>
        public async Task<bool> RestoreTemplateBuilderAsync(int id, int? organizationId = null)
        {
            // Query filters are ignored so a soft-deleted builder can be found. A null
            // organizationId matches any organization.
            var templateBuilder = await _context.TemplateBuilders
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(tb => tb.Id == id && (!organizationId.HasValue || tb.OrganizationId == organizationId.Value));

            if (templateBuilder == null)
                return false;

            // Restore the template builder
            templateBuilder.IsDeleted = false;
            templateBuilder.DeletedAt = null;
            templateBuilder.UpdatedAt = DateTime.UtcNow;

            // Also restore the associated auto-created category
            var relatedCategory = await _context.ItemCategories
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilder.Id && c.OrganizationId == templateBuilder.OrganizationId);
            if (relatedCategory != null)
            {
                relatedCategory.IsDeleted = false;
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Restored Template Builder (ID: {Id})",
                id);

            return true;
        }

        /// <summary>
        /// Gets a Template Builder by ID
        /// </summary>
        public async Task<TemplateBuilder?> GetTemplateBuilderAsync(int id, bool includeDeleted = false)
        {
            var query = _context.TemplateBuilders.AsQueryable();
            // Ignoring query filters here removes every global filter on the query, not only the
            // deleted-row one.
            if (includeDeleted)
                query = query.IgnoreQueryFilters();

            return await query.FirstOrDefaultAsync(tb => tb.Id == id);
        }

        /// <summary>
        /// Gets a Template Builder with all details (used for editing)
        /// </summary>
        public async Task<TemplateBuilder?> GetTemplateBuilderWithDetailsAsync(int id, bool includeDeleted = false)
        {
            // Properties and their options load in DisplayOrder, so editors see them in their
            // configured order.
            var query = _context.TemplateBuilders
                .Include(tb => tb.Category)
                .Include(tb => tb.Properties.OrderBy(p => p.DisplayOrder))
                    .ThenInclude(p => p.Options.OrderBy(o => o.DisplayOrder))
                        .ThenInclude(o => o.OptionCategories)
                            .ThenInclude(oc => oc.Category)
                .Include(tb => tb.GlobalCategories)
                    .ThenInclude(gc => gc.Category)
                .AsQueryable();

            if (includeDeleted)
                query = query.IgnoreQueryFilters();

            return await query.FirstOrDefaultAsync(tb => tb.Id == id);
        }

        /// <summary>
        /// Gets all Template Builders for an organization
        /// </summary>
        public async Task<List<TemplateBuilder>> GetTemplateBuildersByOrganizationAsync(int organizationId, bool includeDeleted = false)
        {
            var query = _context.TemplateBuilders
                .Where(tb => tb.OrganizationId == organizationId)
                .OrderBy(tb => tb.Name)
                .AsQueryable();

            // IgnoreQueryFilters applies to the whole query even though it is added after Where
            // and OrderBy. The organization filter still holds.
            if (includeDeleted)
                query = query.IgnoreQueryFilters();

            return await query.ToListAsync();
        }

        /// <summary>
        /// Gets soft-deleted Template Builders for an organization
        /// </summary>
        public async Task<List<TemplateBuilder>> GetDeletedTemplateBuildersAsync(int organizationId)
        {
            // Oldest deletions come first.
            return await _context.TemplateBuilders
                .IgnoreQueryFilters()
                .Where(tb => tb.OrganizationId == organizationId && tb.IsDeleted)
                .OrderBy(tb => tb.DeletedAt)
                .ToListAsync();
        }

        /// <summary>
        /// Updates the last used cost/price for a Template Builder (convenience feature)
        /// </summary>
        public async Task UpdateLastUsedPricingAsync(int id, decimal? cost, decimal? price)
        {
            var templateBuilder = await _context.TemplateBuilders.FindAsync(id);
            if (templateBuilder == null)
                throw new ArgumentException($"Template Builder with ID {id} not found");

            // A null argument leaves that last-used value unchanged. UpdatedAt is stamped even
            // when both are null.
            if (cost.HasValue)
                templateBuilder.LastUsedCost = cost.Value;
            if (price.HasValue)
                templateBuilder.LastUsedPrice = price.Value;

            templateBuilder.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Gets the count of ItemTemplates created from this Template Builder
        /// </summary>
        public async Task<int> GetGeneratedItemCountAsync(int templateBuilderId)
        {
            return await _context.ItemTemplates
                .CountAsync(t => t.TemplateBuilderId == templateBuilderId);
        }
    }
}
