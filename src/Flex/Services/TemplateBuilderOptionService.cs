/*
 * Manages the selectable values (options) attached to a template builder property and stores them
 * through ApplicationDbContext. Adding or changing a value first checks that it is unique among
 * the property's options, ignoring case, and then asks the datatype validation service whether it
 * fits the property's DataType; either failure throws InvalidOperationException. Hide, unhide and
 * delete only flip IsHidden, so rows stay in the database and GetOptionsAsync leaves them out
 * unless asked. Add appends to the display order and reordering rewrites it from 0 upward. Each
 * method that changes data saves at once.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing template builder property options
    /// </summary>
    public class TemplateBuilderOptionService : ITemplateBuilderOptionService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<TemplateBuilderOptionService> _logger;
        /// <summary>
        /// Used by AddOptionAsync, UpdateOptionAsync and ValidateOptionValueAsync.
        /// </summary>
        private readonly IPropertyDatatypeValidationService _validationService;

        public TemplateBuilderOptionService(
            ApplicationDbContext context,
            ILogger<TemplateBuilderOptionService> logger,
            IPropertyDatatypeValidationService validationService)
        {
            _context = context;
            _logger = logger;
            _validationService = validationService;
        }

        /// <summary>
        /// Add an option to a property
        /// </summary>
        public async Task<TemplateBuilderPropertyOption> AddOptionAsync(
            int propertyId,
            string value,
            int? displayOrder = null)
        {
            // Options are loaded eagerly because the duplicate check and the next display order
            // are worked out in memory. Hidden options are included, so a hidden value still
            // blocks adding the same text again.
            var property = await _context.TemplateBuilderProperties
                .Include(p => p.Options)
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property == null)
            {
                // A missing property throws here, while the hide and unhide methods report a
                // missing option by returning false.
                throw new ArgumentException($"Property with ID {propertyId} not found");
            }

            // Check if option already exists
            if (property.Options.Any(o => o.Value.Equals(value, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"Option '{value}' already exists for this property");
            }

            // Validate value against datatype
            var validationResult = _validationService.ValidateValue(value, property.DataType);
            // This runs after the duplicate check, so a value that is both a duplicate and invalid
            // is reported as a duplicate.
            if (!validationResult.IsValid)
            {
                throw new InvalidOperationException(validationResult.ErrorMessage);
            }

            // Determine display order
            int order = displayOrder ?? (property.Options.Any() 
                ? property.Options.Max(o => o.DisplayOrder) + 1 
                : 0);

            // A caller-supplied displayOrder is used as given and is not compared with existing
            // orders. Otherwise the order is max + 1: existing orders 0, 1 and 4 give 5, and a
            // property with no options gives 0.
            var option = new TemplateBuilderPropertyOption
            {
                TemplateBuilderPropertyId = propertyId,
                Value = value,
                DisplayOrder = order,
                CreatedAt = DateTime.UtcNow
            };

            _context.TemplateBuilderPropertyOptions.Add(option);
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "Added option '{Value}' to property (ID: {PropertyId})",
                value, propertyId);

            return option;
        }

        /// <summary>
        /// Update an option
        /// </summary>
        public async Task<TemplateBuilderPropertyOption> UpdateOptionAsync(
            int optionId,
            string? value = null)
        {
            // ThenInclude loads the sibling options so the duplicate check below can see them.
            var option = await _context.TemplateBuilderPropertyOptions
                .Include(o => o.TemplateBuilderProperty)
                    .ThenInclude(p => p.Options)
                .FirstOrDefaultAsync(o => o.Id == optionId);

            if (option == null)
            {
                throw new ArgumentException($"Option with ID {optionId} not found");
            }

            // A null value leaves the option unchanged. A value that differs from the current one
            // only by case also skips this block, so "red" stays stored as "red" when "Red" is
            // passed.
            if (value != null && !value.Equals(option.Value, StringComparison.OrdinalIgnoreCase))
            {
                // Check for duplicate
                if (option.TemplateBuilderProperty.Options.Any(o => 
                    o.Id != optionId && o.Value.Equals(value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException($"Option '{value}' already exists for this property");
                }

                // Validate against datatype
                var validationResult = _validationService.ValidateValue(value, option.TemplateBuilderProperty.DataType);
                if (!validationResult.IsValid)
                {
                    throw new InvalidOperationException(validationResult.ErrorMessage);
                }

                option.Value = value;
            }

            // When nothing was assigned, there are no tracked changes to write.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Updated option (ID: {OptionId})", optionId);

            return option;
        }

        /// <summary>
        /// Hide an option
        /// </summary>
        public async Task<bool> HideOptionAsync(int optionId)
        {
            // FindAsync returns an entity the context already tracks before it queries the
            // database.
            var option = await _context.TemplateBuilderPropertyOptions.FindAsync(optionId);
            if (option == null)
            {
                return false;
            }

            // Hiding an option that is already hidden still saves and returns true.
            option.IsHidden = true;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Hidden option (ID: {OptionId})", optionId);

            return true;
        }

        /// <summary>
        /// Unhide an option
        /// </summary>
        public async Task<bool> UnhideOptionAsync(int optionId)
        {
            var option = await _context.TemplateBuilderPropertyOptions.FindAsync(optionId);
            if (option == null)
            {
                return false;
            }

            // Unhiding makes the option appear again in GetOptionsAsync with its earlier
            // DisplayOrder.
            option.IsHidden = false;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Unhidden option (ID: {OptionId})", optionId);

            return true;
        }

        /// <summary>
        /// Delete an option (soft delete by hiding)
        /// </summary>
        public async Task<bool> DeleteOptionAsync(int optionId)
        {
            // Use soft delete (hide) for safety
            return await HideOptionAsync(optionId);
        }

        /// <summary>
        /// Get option with categories
        /// </summary>
        public async Task<TemplateBuilderPropertyOption?> GetOptionAsync(int optionId)
        {
            // Categories are reached through the join entities, so each OptionCategories entry has
            // its Category filled in. The result is null when the Id does not exist.
            return await _context.TemplateBuilderPropertyOptions
                .Include(o => o.OptionCategories)
                    .ThenInclude(oc => oc.Category)
                .FirstOrDefaultAsync(o => o.Id == optionId);
        }

        /// <summary>
        /// Get options for a property
        /// </summary>
        public async Task<List<TemplateBuilderPropertyOption>> GetOptionsAsync(
            int propertyId,
            bool includeHidden = false)
        {
            var query = _context.TemplateBuilderPropertyOptions
                .Where(o => o.TemplateBuilderPropertyId == propertyId);

            // Hidden options are left out by default.
            if (!includeHidden)
            {
                query = query.Where(o => !o.IsHidden);
            }

            // Options sharing a DisplayOrder, such as one given explicitly in AddOptionAsync, come
            // back in no defined relative order.
            return await query
                .OrderBy(o => o.DisplayOrder)
                .ToListAsync();
        }

        /// <summary>
        /// Reorder options
        /// </summary>
        public async Task ReorderOptionsAsync(int propertyId, List<int> orderedOptionIds)
        {
            // All options of the property are loaded, hidden ones included, so hidden options can
            // be reordered too.
            var options = await _context.TemplateBuilderPropertyOptions
                .Where(o => o.TemplateBuilderPropertyId == propertyId)
                .ToListAsync();

            var optionIds = options.Select(o => o.Id).ToHashSet();
            // This only checks that each listed Id belongs to the property; it does not require
            // every option to be listed. With options 3, 5 and 7 and the list [7, 3], option 7
            // gets 0, option 3 gets 1, and option 5 keeps its old order. An empty list passes and
            // changes nothing.
            if (!orderedOptionIds.All(id => optionIds.Contains(id)))
            {
                throw new ArgumentException("One or more option IDs do not belong to this property");
            }

            for (int i = 0; i < orderedOptionIds.Count; i++)
            {
                // First cannot fail here because the check above proved that each Id is present.
                // If an Id is listed twice, its later position wins.
                var option = options.First(o => o.Id == orderedOptionIds[i]);
                option.DisplayOrder = i;
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Reordered options for property (ID: {PropertyId})", propertyId);
        }

        /// <summary>
        /// Assign categories to an option
        /// </summary>
        public async Task AssignCategoriesToOptionAsync(int optionId, List<int> categoryIds)
        {
            // The existing links are loaded so that RemoveRange below can remove them.
            var option = await _context.TemplateBuilderPropertyOptions
                .Include(o => o.OptionCategories)
                .FirstOrDefaultAsync(o => o.Id == optionId);

            if (option == null)
            {
                throw new ArgumentException($"Option with ID {optionId} not found");
            }

            // Remove existing category assignments
            _context.TemplateBuilderPropertyOptionCategories.RemoveRange(option.OptionCategories);

            // Add new category assignments
            foreach (var categoryId in categoryIds.Distinct())
            {
                // Verify category exists
                var categoryExists = await _context.ItemCategories.AnyAsync(c => c.Id == categoryId);
                // An unknown category is skipped with a warning instead of failing the whole
                // assignment. Each category is checked with its own query.
                if (!categoryExists)
                {
                    _logger.LogWarning("Category with ID {CategoryId} not found, skipping", categoryId);
                    continue;
                }

                // Distinct above keeps duplicate Ids from creating duplicate link rows.
                option.OptionCategories.Add(new TemplateBuilderPropertyOptionCategory
                {
                    TemplateBuilderPropertyOptionId = optionId,
                    CategoryId = categoryId
                });
            }

            // Removing the old links and adding the new ones are written in this one save, so the
            // old set is replaced as a whole.
            await _context.SaveChangesAsync();

            // The count logged is the number of Ids requested, including duplicates and skipped
            // Ids, not the number of links created.
            _logger.LogInformation(
                "Assigned {Count} categories to option (ID: {OptionId})",
                categoryIds.Count, optionId);
        }

        /// <summary>
        /// Get categories assigned to an option
        /// </summary>
        public async Task<List<ItemCategory>> GetOptionCategoriesAsync(int optionId)
        {
            // This projects the join rows to their Category. An unknown option Id gives an empty
            // list.
            return await _context.TemplateBuilderPropertyOptionCategories
                .Where(oc => oc.TemplateBuilderPropertyOptionId == optionId)
                .Select(oc => oc.Category)
                .ToListAsync();
        }

        /// <summary>
        /// Validate an option value against property datatype
        /// </summary>
        public async Task<DatatypeValidationResult> ValidateOptionValueAsync(int propertyId, string value)
        {
            var property = await _context.TemplateBuilderProperties
                .FirstOrDefaultAsync(p => p.Id == propertyId);

            if (property == null)
            {
                // Unlike AddOptionAsync, a missing property is returned as a failed result instead
                // of being thrown.
                return DatatypeValidationResult.Failure($"Property with ID {propertyId} not found");
            }

            // Only the datatype is checked here; the duplicate check that AddOptionAsync makes is
            // not repeated.
            return _validationService.ValidateValue(value, property.DataType);
        }
    }
}
