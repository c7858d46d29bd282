/*
 * Finds an organization's item templates that are not linked to a template builder, are not drafts
 * and are not sub-unit children, and links chosen ones to a builder. Assignment maps each item's
 * properties onto the builder's properties, by an explicit mapping or a case-insensitive name
 * match, and adds missing option values. It then rebuilds the item's category links from builder
 * categories, option categories, the item's own earlier categories and the ancestors returned for
 * them, saving all item edits in one transaction. Creating a builder from items first gathers the
 * distinct values of each property name across the items. It then makes one property per name with
 * sorted options, and finally runs the same assignment on the given IDs.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Flex.Services
{
    public class UnassignedItemService : IUnassignedItemService
    {
        /// <summary>
        /// Item templates and categories are read and changed through this context directly, while
        /// builders, properties, options and ancestor lookups go through the injected services.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ITemplateBuilderService _templateBuilderService;
        private readonly ITemplateBuilderPropertyService _propertyService;
        private readonly ITemplateBuilderOptionService _optionService;
        private readonly ICategoryPropagationService _categoryPropagationService;
        private readonly ILogger<UnassignedItemService> _logger;

        public UnassignedItemService(
            ApplicationDbContext context,
            ITemplateBuilderService templateBuilderService,
            ITemplateBuilderPropertyService propertyService,
            ITemplateBuilderOptionService optionService,
            ICategoryPropagationService categoryPropagationService,
            ILogger<UnassignedItemService> logger)
        {
            _context = context;
            _templateBuilderService = templateBuilderService;
            _propertyService = propertyService;
            _optionService = optionService;
            _categoryPropagationService = categoryPropagationService;
            _logger = logger;
        }

        /// <summary>
        /// Unassigned here means in the organization, with no builder, not a draft and not a
        /// sub-unit child of another template; each result comes with its properties and primary
        /// category, sorted by name.
        /// </summary>
        public async Task<List<ItemTemplate>> GetUnassignedItemsAsync(int organizationId)
        {
            return await _context.ItemTemplates
                .Where(t => t.OrganizationId == organizationId
                    && t.TemplateBuilderId == null
                    && !t.IsDraft
                    && t.SubUnitParentTemplateSyncId == null)
                .Include(t => t.Properties)
                .Include(t => t.Category)
                .OrderBy(t => t.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Uses the same four conditions as the list query, so the count equals that list's length
        /// only while the two filters are kept identical.
        /// </summary>
        public async Task<int> GetUnassignedItemCountAsync(int organizationId)
        {
            return await _context.ItemTemplates
                .CountAsync(t => t.OrganizationId == organizationId
                    && t.TemplateBuilderId == null
                    && !t.IsDraft
                    && t.SubUnitParentTemplateSyncId == null);
        }

        /// <summary>
        /// Reports problems in the returned AssignmentResult instead of throwing. A missing builder
        /// or no matching IDs end early with one error, and per-item problems are counted as
        /// skipped. Any exception rolls back the transaction and is recorded as an error. IDs that
        /// match no row are dropped silently, so assigned plus skipped can be fewer than the IDs
        /// passed.
        /// </summary>
        public async Task<AssignmentResult> AssignToTemplateBuilderAsync(
            List<int> itemTemplateIds,
            int templateBuilderId,
            PropertyMapping? propertyMappings = null)
        {
            var result = new AssignmentResult();

            // Verify Template Builder exists
            var templateBuilder = await _templateBuilderService.GetTemplateBuilderWithDetailsAsync(templateBuilderId);
            if (templateBuilder == null)
            {
                result.Errors.Add($"Template Builder with ID {templateBuilderId} not found");
                return result;
            }

            // Fetch item templates
            var itemTemplates = await _context.ItemTemplates
                .Where(t => itemTemplateIds.Contains(t.Id))
                .Include(t => t.Properties)
                .Include(t => t.Categories)
                .Include(t => t.Category)
                .ToListAsync();

            if (itemTemplates.Count == 0)
            {
                result.Errors.Add("No valid ItemTemplates found");
                return result;
            }

            // Use transaction for atomic operation
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                foreach (var item in itemTemplates)
                {
                    // Skip if already assigned
                    if (item.TemplateBuilderId != null)
                    {
                        result.SkippedCount++;
                        result.Warnings.Add($"Item '{item.Name}' is already assigned to a Template Builder");
                        continue;
                    }

                    // Skip if different organization (shouldn't happen, but safety check)
                    if (item.OrganizationId != templateBuilder.OrganizationId)
                    {
                        // Unlike the already-assigned case, this goes into Errors rather than
                        // Warnings.
                        result.SkippedCount++;
                        result.Errors.Add($"Item '{item.Name}' belongs to a different organization");
                        continue;
                    }

                    // Remap local properties to TB properties
                    foreach (var itemProperty in item.Properties)
                    {
                        // Skip reserved pricing properties
                        if (IsReservedPricingProperty(itemProperty.PropertyName))
                            continue;

                        // Find matching TB property
                        int? tbPropertyId = null;
                        // An explicit mapping wins over any name match. A mapped ID that is not
                        // among the builder's properties makes the First call below throw, which
                        // lands in the catch block and rolls back the whole assignment.
                        if (propertyMappings != null && propertyMappings.TryGetValue(itemProperty.PropertyName, out var mappedId))
                        {
                            tbPropertyId = mappedId;
                        }
                        else
                        {
                            // Auto-match by name (case-insensitive)
                            var matchedProperty = templateBuilder.Properties
                                .FirstOrDefault(p => p.PropertyName.Equals(itemProperty.PropertyName, StringComparison.OrdinalIgnoreCase));

                            // Example: item property 'color' matches builder property 'Color'; if
                            // several builder properties differ only in case, the first one is
                            // taken.
                            tbPropertyId = matchedProperty?.Id;
                        }

                        // If no match, keep as local property
                        if (tbPropertyId == null)
                        {
                            // Unmatched properties stay on the item flagged as local and are not
                            // added to the builder.
                            itemProperty.IsLocalProperty = true;
                            continue;
                        }

                        // Match found - check if option exists in TB property
                        var tbProperty = templateBuilder.Properties.First(p => p.Id == tbPropertyId.Value);
                        // Values also match case-insensitively: item value 'red' reuses an
                        // existing option 'Red', so no new option is created.
                        var existingOption = tbProperty.Options
                            .FirstOrDefault(o => o.Value.Equals(itemProperty.PropertyValue, StringComparison.OrdinalIgnoreCase));

                        // If option doesn't exist, create it
                        if (existingOption == null && !string.IsNullOrWhiteSpace(itemProperty.PropertyValue))
                        {
                            // Blank values never become options, but the property is still marked
                            // as inherited below.
                            await _optionService.AddOptionAsync(tbPropertyId.Value, itemProperty.PropertyValue);
                            result.NewOptionsAdded.Add($"{tbProperty.PropertyName}: {itemProperty.PropertyValue}");
                            _logger.LogInformation("Added new option '{Value}' to property '{Property}' during item assignment",
                                itemProperty.PropertyValue, tbProperty.PropertyName);
                        }

                        // Mark as inherited from the TB property
                        itemProperty.IsLocalProperty = false;
                    }

                    // Handle category propagation for assigned items
                    // Items are visible in tree structure at TB categories + all ancestors + their own direct categories
                    var tbCategoryIds = new HashSet<int>();

                    // Add category linked to the Template Builder if set
                    var templateBuilderCategory = await _context.ItemCategories
                        .FirstOrDefaultAsync(c => c.TemplateBuilderId == templateBuilderId);
                    // Only the first category linked to this builder is taken into account.
                    if (templateBuilderCategory != null)
                    {
                        tbCategoryIds.Add(templateBuilderCategory.Id);
                    }

                    // Add direct GlobalCategories (applied to all items)
                    if (templateBuilder.GlobalCategories != null)
                    {
                        foreach (var gc in templateBuilder.GlobalCategories)
                            tbCategoryIds.Add(gc.CategoryId);
                    }

                    // Preserve property option category mappings (item can see branches under these categories)
                    foreach (var itemProperty in item.Properties)
                    {
                        // Matches by name again rather than through the mapping above, so a
                        // property mapped explicitly to a differently named builder property adds
                        // no option categories here.
                        var tbProperty = templateBuilder.Properties
                            .FirstOrDefault(p => p.PropertyName.Equals(itemProperty.PropertyName, StringComparison.OrdinalIgnoreCase));
                        if (tbProperty != null)
                        {
                            var matchedOption = tbProperty.Options
                                .FirstOrDefault(o => o.Value.Equals(itemProperty.PropertyValue, StringComparison.OrdinalIgnoreCase));
                            if (matchedOption?.OptionCategories != null)
                            {
                                foreach (var optionCategory in matchedOption.OptionCategories)
                                    tbCategoryIds.Add(optionCategory.CategoryId);
                            }
                        }
                    }

                    // Preserve item's own direct categories (item was visible there before)
                    var existingDirectCategoryIds = new HashSet<int>(item.Categories.Select(c => c.Id));
                    // The primary CategoryId counts as one of the item's own categories; the set
                    // would ignore a duplicate in any case.
                    if (item.CategoryId.HasValue && !existingDirectCategoryIds.Contains(item.CategoryId.Value))
                        existingDirectCategoryIds.Add(item.CategoryId.Value);

                    // Direct categories = items own categories that are NOT under TB
                    var directCategoryIds = existingDirectCategoryIds.Where(id => !tbCategoryIds.Contains(id)).ToList();
                    // Example: an item in categories {3, 7} with builder categories {3, 5} stores
                    // "[7]"; when every own category is also a builder category, null is stored
                    // instead of an empty array.
                    item.DirectCategoryIds = directCategoryIds.Any() ? System.Text.Json.JsonSerializer.Serialize(directCategoryIds) : null;

                    // Update TemplateBuilderId
                    item.TemplateBuilderId = templateBuilderId;

                    // Sync AutoGeneratedName with Name (for BOM item matching)
                    if (string.IsNullOrEmpty(item.AutoGeneratedName))
                    {
                        item.AutoGeneratedName = item.Name;
                    }

                    // Update CategoryId if TB has one
                    if (templateBuilder.CategoryId.HasValue)
                    {
                        // When the builder has no category, the item keeps its previous primary
                        // category.
                        item.CategoryId = templateBuilder.CategoryId;
                    }

                    // Recalculate categories from TB categories + direct categories
                    var allCategoryIds = new HashSet<int>(tbCategoryIds);
                    // Every category the item had before is in either the builder set or the
                    // direct list, so the union still contains them all.
                    allCategoryIds.UnionWith(directCategoryIds);

                    // Add ancestor categories for tree visibility
                    var ancestorIds = await _categoryPropagationService.GetAncestorCategoryIdsAsync(allCategoryIds.ToList());
                    // Whatever IDs the propagation service returns are merged in, and the set
                    // drops duplicates.
                    allCategoryIds.UnionWith(ancestorIds);

                    // Only IDs that exist as category rows end up linked to the item.
                    var categories = await _context.ItemCategories
                        .Where(c => allCategoryIds.Contains(c.Id))
                        .ToListAsync();

                    // Update Categories navigation collection
                    item.Categories.Clear();
                    // The collection was cleared just before, so the item's links become exactly
                    // the loaded set.
                    foreach (var category in categories)
                    {
                        item.Categories.Add(category);
                    }

                    result.AssignedCount++;
                }

                // Item changes are written by this single save after the loop, so a failure on any
                // item leaves no item edits committed.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                _logger.LogInformation("Assigned {Count} items to Template Builder (ID: {TBId}), added {NewOptions} new options",
                    result.AssignedCount, templateBuilderId, result.NewOptionsAdded.Count);
            }
            catch (Exception ex)
            {
                // AssignedCount and NewOptionsAdded keep what was counted before the failure, even
                // though the item changes are rolled back.
                await transaction.RollbackAsync();
                result.Errors.Add($"Assignment failed: {ex.Message}");
                _logger.LogError(ex, "Failed to assign items to Template Builder (ID: {TBId})", templateBuilderId);
            }

            return result;
        }

        /// <summary>
        /// Unlike assignment, this throws. ArgumentException is thrown when no ID belongs to the
        /// organization, and InvalidOperationException when the follow-up assignment reports
        /// failure. A builder already created by that point is not removed by this method.
        /// </summary>
        public async Task<TemplateBuilder> CreateTemplateBuilderFromItemsAsync(
            List<int> itemTemplateIds,
            string name,
            string description,
            int organizationId)
        {
            // Get the items to base the Template Builder on
            var itemTemplates = await _context.ItemTemplates
                .Where(t => itemTemplateIds.Contains(t.Id) && t.OrganizationId == organizationId)
                .Include(t => t.Properties)
                .ToListAsync();

            if (itemTemplates.Count == 0)
            {
                throw new ArgumentException("No valid ItemTemplates found for the given IDs");
            }

            // Analyze all properties and their values
            var propertyAnalysis = await AnalyzeItemPropertiesAsync(itemTemplates.Select(t => t.Id).ToList());

            // Create the base Template Builder
            var templateBuilder = await _templateBuilderService.CreateTemplateBuilderAsync(name, description, organizationId);

            // Create properties and options based on analysis
            var displayOrder = 0;
            // Properties are created in key order, and reserved names are skipped before
            // displayOrder increments. Example: Cost, Length, Width gives Length order 0 and Width
            // order 1.
            foreach (var (propertyName, values) in propertyAnalysis.OrderBy(p => p.Key))
            {
                // Skip reserved pricing properties
                if (IsReservedPricingProperty(propertyName))
                    continue;

                // Determine data type (check if all values are numeric)
                var dataType = PropertyDataType.Text;
                // Parsing uses decimal.TryParse with the current culture. Example: {"10", "2.5"}
                // gives Number, {"10", "M8"} gives Text; a property whose values were all blank
                // has an empty set, for which All is true, so it becomes Number.
                if (values.All(v => decimal.TryParse(v, out _)))
                {
                    dataType = PropertyDataType.Number;
                }

                // Create the property
                var property = await _propertyService.AddPropertyAsync(
                    templateBuilder.Id,
                    propertyName,
                    dataType,
                    displayOrder++);

                // Create options for each unique value
                var optionOrder = 0;
                // Values sort as strings even for Number properties, so "10" comes before "9" in
                // option order.
                foreach (var value in values.OrderBy(v => v))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        await _optionService.AddOptionAsync(property.Id, value, optionOrder++);
                    }
                }
            }

            // Auto-assign the items to the new Template Builder
            var assignment = await AssignToTemplateBuilderAsync(itemTemplateIds, templateBuilder.Id);
            if (!assignment.Success)
                throw new InvalidOperationException(string.Join("; ", assignment.Errors));

            _logger.LogInformation(
                "Created Template Builder '{Name}' (ID: {TBId}) from {Count} items with {PropCount} properties",
                name, templateBuilder.Id, itemTemplates.Count, propertyAnalysis.Count);

            // Reloads the builder so the returned object includes the properties and options
            // created above, falling back to the bare builder if the reload finds nothing.
            return await _templateBuilderService.GetTemplateBuilderWithDetailsAsync(templateBuilder.Id) ?? templateBuilder;
        }

        /// <summary>
        /// Groups property names case-insensitively, keeping the spelling seen first as the key,
        /// and deduplicates values the same way. A name whose values are all blank still gets an
        /// empty set. Example: 'Color'='Red' on one item and 'color'='red' on another give {Color:
        /// {Red}}. Which spelling comes first depends on query order, since no ordering is applied.
        /// </summary>
        public async Task<Dictionary<string, HashSet<string>>> AnalyzeItemPropertiesAsync(List<int> itemTemplateIds)
        {
            var analysis = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            var items = await _context.ItemTemplates
                .Where(t => itemTemplateIds.Contains(t.Id))
                .Include(t => t.Properties)
                .ToListAsync();

            foreach (var item in items)
            {
                foreach (var prop in item.Properties)
                {
                    if (!analysis.ContainsKey(prop.PropertyName))
                    {
                        analysis[prop.PropertyName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }

                    if (!string.IsNullOrWhiteSpace(prop.PropertyValue))
                    {
                        analysis[prop.PropertyName].Add(prop.PropertyValue);
                    }
                }
            }

            return analysis;
        }

        /// <summary>
        /// Only these four exact names count, compared case-insensitively; 'Cost Price' or 'Unit
        /// Cost ' with a trailing space is not reserved.
        /// </summary>
        private static bool IsReservedPricingProperty(string propertyName)
        {
            return propertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) ||
                   propertyName.Equals("Price", StringComparison.OrdinalIgnoreCase) ||
                   propertyName.Equals("Unit Cost", StringComparison.OrdinalIgnoreCase) ||
                   propertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase);
        }
    }
}
