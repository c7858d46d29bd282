/*
 * Manages item categories stored through the EF Core context: listing and loading them, resolving
 * each category's properties through its chain of parent categories, and copying those property
 * definitions with their default values onto items and item templates. GetEffectivePropertiesAsync
 * is the shared core, and the apply methods, the dropdown lookup and both name checks act on its
 * merged list. The apply methods load the target with its properties, then add, update or skip
 * each property by name, then save once. ApplyCategoryToItemAsync also records the category link
 * before it applies defaults.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public class CategoryService : ICategoryService
    {
        /// <summary>
        /// A single context is shared by every method, and each SaveChangesAsync call writes all
        /// changes tracked on it, not only those made by the calling method.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<CategoryService> _logger;

        public CategoryService(ApplicationDbContext context, ILogger<CategoryService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Returns only the given organization's categories, sorted by Name; an organization with
        /// none yields an empty list rather than null.
        /// </summary>
        public async Task<List<ItemCategory>> GetCategoriesAsync(int organizationId)
        {
            return await _context.ItemCategories
                .Where(c => c.OrganizationId == organizationId)
                .OrderBy(c => c.Name)
                .ToListAsync();
        }

        /// <summary>
        /// Loads one category with its own properties and both directions of the hierarchy, one
        /// level deep; returns null when the id does not exist.
        /// </summary>
        public async Task<ItemCategory> GetCategoryByIdAsync(int categoryId)
        {
            return await _context.ItemCategories
                .Include(c => c.Properties)
                .Include(c => c.ParentCategory)
                .Include(c => c.ChildCategories)
                .FirstOrDefaultAsync(c => c.Id == categoryId);
        }

        /// <summary>
        /// Resolves the properties a category ends up with by walking up its parents recursively,
        /// with one query per level. Names are keyed case-sensitively, and a name defined nearer
        /// the starting category hides the same name further up. Example: the child defines Color
        /// and the parent defines Color and Size, so the result holds the child's Color and the
        /// parent's Size, sorted by DisplayOrder.
        /// </summary>
        public async Task<List<CategoryProperty>> GetEffectivePropertiesAsync(int categoryId)
        {
            var category = await _context.ItemCategories
                .Include(c => c.Properties)
                .FirstOrDefaultAsync(c => c.Id == categoryId);

            if (category == null)
            {
                // An unknown id yields an empty list, so a parent id that points at a missing row
                // adds nothing to the child's result.
                return new List<CategoryProperty>();
            }

            // Start with direct properties
            var effectiveProperties = new Dictionary<string, CategoryProperty>();
            foreach (var property in category.Properties)
            {
                // Indexer assignment rather than Add: if one category holds two properties with
                // the same name, the later one replaces the earlier without an exception.
                effectiveProperties[property.PropertyName] = property;
            }

            // Then add properties from parent categories
            if (category.ParentCategoryId.HasValue)
            {
                // The recursive call returns the parent's already merged list, so grandparent
                // properties arrive here already filtered by the parent's own definitions.
                var parentProperties = await GetEffectivePropertiesAsync(category.ParentCategoryId.Value);
                foreach (var property in parentProperties)
                {
                    // Keeps the closer definition; the parent's copy is used only when no nearer
                    // category named the property.
                    if (!effectiveProperties.ContainsKey(property.PropertyName))
                    {
                        effectiveProperties[property.PropertyName] = property;
                    }
                }
            }

            // Ordering happens after merging, so properties from different levels interleave by
            // DisplayOrder instead of being grouped by level.
            return effectiveProperties.Values.OrderBy(p => p.DisplayOrder).ToList();
        }

        /// <summary>
        /// Links the category to the item and then fills in property defaults. A missing item or
        /// category raises ArgumentException before anything changes. The link is saved only when
        /// absent, so calling this twice adds one association, but the defaults are applied on
        /// every call.
        /// </summary>
        public async Task ApplyCategoryToItemAsync(int itemId, int categoryId, bool overrideExisting = false)
        {
            var item = await _context.Items
                .Include(i => i.Properties)
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            if (item == null)
            {
                throw new ArgumentException($"Item with ID {itemId} not found");
            }

            var category = await _context.ItemCategories
                .FirstOrDefaultAsync(c => c.Id == categoryId);

            if (category == null)
            {
                throw new ArgumentException($"Category with ID {categoryId} not found");
            }

            // Add category to item if not already assigned
            if (!item.Categories.Any(c => c.Id == categoryId))
            {
                item.Categories.Add(category);
                // Saved on its own, before the defaults are applied, so the link persists even if
                // the property step later throws.
                await _context.SaveChangesAsync();
            }

            // Looks the item up again by id through the same context and performs the property
            // merge, which issues its own save.
            await ApplyPropertyDefaultsAsync(itemId, categoryId, overrideExisting);
        }

        /// <summary>
        /// Copies the category's effective properties onto an item, matching item properties by
        /// exact name. Missing properties are added with the default. An existing one is
        /// overwritten when overrideExisting is set, when the category property is required and the
        /// item's value is null or empty, or when the category property has
        /// OverridesParentProperty. Anything else is left alone. Example: with overrideExisting
        /// false, an existing optional Size of "L" is skipped, while a required Weight holding ""
        /// receives the default.
        /// </summary>
        public async Task ApplyPropertyDefaultsAsync(int itemId, int categoryId, bool overrideExisting = false)
        {
            var item = await _context.Items
                .Include(i => i.Properties)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            if (item == null)
            {
                throw new ArgumentException($"Item with ID {itemId} not found");
            }

            // An unknown category gives an empty list here, so the loop adds nothing and only the
            // final save runs.
            var effectiveProperties = await GetEffectivePropertiesAsync(categoryId);
            
            _logger.LogInformation("Applying defaults for {Count} category properties to item {ItemId}", 
                effectiveProperties.Count, itemId);
            
            // These counters feed only the summary log entry and have no effect on what is saved.
            int added = 0;
            int updated = 0;
            int skipped = 0;

            foreach (var categoryProperty in effectiveProperties)
            {
                // Check if item already has this property
                var existingProperty = item.Properties.FirstOrDefault(
                    p => p.PropertyName == categoryProperty.PropertyName);

                if (existingProperty == null)
                {
                    // Add new property with default value
                    _logger.LogInformation(
                        "Adding property {PropertyName} with default value {DefaultValue}, DataType={DataType}",
                        categoryProperty.PropertyName, 
                        categoryProperty.DefaultValue, 
                        categoryProperty.DataType);
                        
                    // A null DefaultValue is stored as an empty string, so the new property never
                    // holds null; DataType and Options are copied so the item keeps the category's
                    // definition.
                    var newProperty = new ItemProperty
                    {
                        PropertyName = categoryProperty.PropertyName,
                        PropertyValue = categoryProperty.DefaultValue ?? string.Empty,
                        ItemId = itemId,
                        DataType = categoryProperty.DataType,
                        Options = categoryProperty.Options
                    };

                    // Added through the loaded navigation collection, which the context inserts as
                    // a new row on the final save.
                    item.Properties.Add(newProperty);
                    added++;
                }
                else if (overrideExisting || 
                    (categoryProperty.IsRequired && string.IsNullOrEmpty(existingProperty.PropertyValue)) ||
                    categoryProperty.OverridesParentProperty)
                {
                    // Update existing property value
                    _logger.LogInformation(
                        "Updating property {PropertyName} with default value {DefaultValue}, DataType={DataType}",
                        categoryProperty.PropertyName, 
                        categoryProperty.DefaultValue, 
                        categoryProperty.DataType);
                        
                    // Overwriting replaces DataType and Options as well as the value, keeping the
                    // item property in line with the category definition.
                    existingProperty.PropertyValue = categoryProperty.DefaultValue ?? string.Empty;
                    existingProperty.DataType = categoryProperty.DataType;
                    existingProperty.Options = categoryProperty.Options;
                    updated++;
                }
                else
                {
                    // Skip - item already has a value for this property
                    _logger.LogInformation(
                        "Skipping property {PropertyName}, existing value={ExistingValue}, DataType={DataType}",
                        categoryProperty.PropertyName, 
                        existingProperty.PropertyValue,
                        categoryProperty.DataType);
                        
                    skipped++;
                }
            }

            _logger.LogInformation(
                "Category default application complete: {Added} added, {Updated} updated, {Skipped} skipped",
                added, updated, skipped);
                
            // Save all changes at once
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the root category followed by all its descendants in depth-first order, with
        /// each parent directly before its subtree. Example: root R has children A and B, and A has
        /// child C, which gives R, A, C, B; siblings come in the order the collection or query
        /// supplies them. An unknown root id gives an empty list.
        /// </summary>
        public async Task<List<ItemCategory>> GetCategoryHierarchyAsync(int rootCategoryId)
        {
            // Get the root category
            var rootCategory = await _context.ItemCategories
                .Include(c => c.ChildCategories)
                .FirstOrDefaultAsync(c => c.Id == rootCategoryId);

            if (rootCategory == null)
            {
                return new List<ItemCategory>();
            }

            var result = new List<ItemCategory> { rootCategory };
            
            // Recursively load categories
            await AddChildCategoriesAsync(rootCategory, result);
            
            return result;
        }
        
        /// <summary>
        /// Appends each child to result and recurses into it before moving to the next sibling.
        /// When the navigation collection is null or empty, it queries by ParentCategoryId instead,
        /// so a leaf category still costs one query that returns nothing.
        /// </summary>
        private async Task AddChildCategoriesAsync(ItemCategory parent, List<ItemCategory> result)
        {
            // If we don't have child categories loaded, load them
            if (parent.ChildCategories == null || !parent.ChildCategories.Any())
            {
                var children = await _context.ItemCategories
                    .Where(c => c.ParentCategoryId == parent.Id)
                    .ToListAsync();
                    
                foreach (var child in children)
                {
                    result.Add(child);
                    await AddChildCategoriesAsync(child, result);
                }
            }
            else
            {
                // Children already loaded
                foreach (var child in parent.ChildCategories)
                {
                    result.Add(child);
                    await AddChildCategoriesAsync(child, result);
                }
            }
        }

        /// <summary>
        /// Maps each dropdown property among the category's effective properties to its list of
        /// choices, parsed from the comma-separated Options text. Properties without usable options
        /// are left out entirely rather than mapped to an empty list.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetDropdownPropertiesAsync(int categoryId)
        {
            _logger.LogInformation("Getting dropdown properties for category {CategoryId}", categoryId);
            
            var properties = await GetEffectivePropertiesAsync(categoryId);
            // Filtering happens after inheritance is resolved, so a dropdown defined only on an
            // ancestor is included unless a nearer category redefines that name with another type.
            var dropdownProperties = properties.Where(p => p.DataType == PropertyDataType.Dropdown).ToList();
            
            _logger.LogInformation("Found {Count} dropdown properties for category {CategoryId}", 
                dropdownProperties.Count, categoryId);
                
            var result = new Dictionary<string, List<string>>();

            foreach (var property in dropdownProperties)
            {
                _logger.LogInformation("Processing dropdown property {PropertyName}, DataType={DataType}, Options={Options}",
                    property.PropertyName, property.DataType, property.Options);
                    
                if (string.IsNullOrWhiteSpace(property.Options))
                {
                    _logger.LogWarning("Skipping dropdown property {PropertyName} because it has no options defined", 
                        property.PropertyName);
                    continue;
                }
                
                // Split by comma and filter out empty values
                var options = property.Options
                    .Split(',')
                    .Select(o => o.Trim())
                    .Where(o => !string.IsNullOrWhiteSpace(o))
                    .ToList();
                
                // Example: Options " Red, ,Blue," splits into four pieces, which are trimmed, and
                // the two blanks are dropped, leaving Red and Blue. A value made only of commas
                // passes the whitespace check above but ends here with no options.
                if (options.Any())
                {
                    _logger.LogInformation("Adding dropdown property {PropertyName} with {Count} options: {Options}",
                        property.PropertyName, options.Count, string.Join(", ", options));
                        
                    // Keys cannot clash because the effective property names are already unique.
                    result[property.PropertyName] = options;
                }
                else
                {
                    _logger.LogWarning("No valid options found for dropdown property {PropertyName}", 
                        property.PropertyName);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Template counterpart of ApplyPropertyDefaultsAsync with a narrower update rule: an
        /// existing template property is overwritten only when the category marks it required and
        /// the template's value is null or empty. There is no override flag, and
        /// OverridesParentProperty is not consulted. A missing template is logged and raises
        /// ArgumentException before any change.
        /// </summary>
        public async Task ApplyPropertiesToItemTemplateAsync(int itemTemplateId, int categoryId)
        {
            _logger.LogInformation("Applying category properties to ItemTemplate ID {ItemTemplateId} from category {CategoryId}", 
                itemTemplateId, categoryId);
                
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .FirstOrDefaultAsync(it => it.Id == itemTemplateId);
                
            if (itemTemplate == null)
            {
                _logger.LogError("ItemTemplate with ID {ItemTemplateId} not found", itemTemplateId);
                throw new ArgumentException($"ItemTemplate with ID {itemTemplateId} not found");
            }
            
            var effectiveProperties = await GetEffectivePropertiesAsync(categoryId);
            
            _logger.LogInformation("Found {Count} category properties to apply to ItemTemplate {ItemTemplateId}", 
                effectiveProperties.Count, itemTemplateId);
                
            int added = 0;
            int updated = 0;
            int skipped = 0;
            
            foreach (var categoryProperty in effectiveProperties)
            {
                // Check if ItemTemplate already has this property
                var existingProperty = itemTemplate.Properties
                    .FirstOrDefault(p => p.PropertyName == categoryProperty.PropertyName);
                
                if (existingProperty == null)
                {
                    // Add new property with default value
                    _logger.LogInformation(
                        "Adding property {PropertyName} with default value {DefaultValue}, DataType={DataType}",
                        categoryProperty.PropertyName, 
                        categoryProperty.DefaultValue, 
                        categoryProperty.DataType);
                        
                    var newProperty = new ItemTemplateProperty
                    {
                        ItemTemplateId = itemTemplateId,
                        PropertyName = categoryProperty.PropertyName,
                        PropertyValue = categoryProperty.DefaultValue ?? string.Empty,
                        DataType = categoryProperty.DataType,
                        Options = categoryProperty.Options
                    };
                    
                    // Added through the context's set rather than the template's collection;
                    // ItemTemplateId links it to the template, and the final save inserts it.
                    _context.ItemTemplateProperties.Add(newProperty);
                    added++;
                }
                else if (categoryProperty.IsRequired && string.IsNullOrEmpty(existingProperty.PropertyValue))
                {
                    // Update existing property if it's required and empty
                    _logger.LogInformation(
                        "Updating property {PropertyName} with default value",
                        categoryProperty.PropertyName);
                        
                    existingProperty.PropertyValue = categoryProperty.DefaultValue ?? string.Empty;
                    existingProperty.DataType = categoryProperty.DataType;
                    existingProperty.Options = categoryProperty.Options;
                    updated++;
                }
                else
                {
                    // Skip - ItemTemplate already has a value or property is not required
                    _logger.LogInformation(
                        "Skipping property {PropertyName}, existing value={ExistingValue}",
                        categoryProperty.PropertyName, 
                        existingProperty.PropertyValue);
                        
                    skipped++;
                }
            }
            
            _logger.LogInformation(
                "Category property application to ItemTemplate complete: {Added} added, {Updated} updated, {Skipped} skipped",
                added, updated, skipped);
                
            // One save covers every add and update from the loop.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Checks if a specific property is derived from a category for the given item
        /// </summary>
        /// <param name="itemId">The ID of the item to check</param>
        /// <param name="propertyName">The name of the property to check</param>
        /// <returns>True if the property comes from a category, false otherwise</returns>
        public async Task<bool> IsPropertyCategoryDerivedAsync(int itemId, string propertyName)
        {
            // The name comparison below is exact and case-sensitive, unlike
            // GetCategoryPropertyNamesAsync, so a category defining Color does not match a lookup
            // for color.
            var item = await _context.Items
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            // A missing item and an item with no categories both return false, so the result does
            // not tell them apart.
            if (item == null || !item.Categories.Any())
            {
                return false;
            }

            // Check if any of the item's categories define this property
            foreach (var category in item.Categories)
            {
                // One inheritance-chain lookup per assigned category; the loop stops at the first match.
                if ((await GetEffectivePropertiesAsync(category.Id))
                    .Any(cp => cp.PropertyName == propertyName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets all property names from categories for a given item
        /// </summary>
        /// <param name="itemId">The ID of the item</param>
        /// <returns>A set of property names from all categories</returns>
        public async Task<HashSet<string>> GetCategoryPropertyNamesAsync(int itemId)
        {
            // A case-insensitive set, so Color from one category and color from another collapse
            // into one entry, and lookups in the returned set ignore case.
            var propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            var item = await _context.Items
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            // A missing item and an uncategorized item both return the empty set rather than null.
            if (item == null || !item.Categories.Any())
            {
                return propertyNames;
            }

            // Collect all property names from all categories
            foreach (var category in item.Categories)
            {
                // Each category resolves its own chain, so a shared ancestor is queried once for
                // every category that inherits from it; the set removes the repeated names.
                var categoryProperties = (await GetEffectivePropertiesAsync(category.Id))
                    .Select(cp => cp.PropertyName)
                    .ToList();
                
                foreach (var propertyName in categoryProperties)
                {
                    propertyNames.Add(propertyName);
                }
            }

            return propertyNames;
        }
    }
}
