using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;

/// <summary>
/// Extension methods for loading category data needed for property autocomplete.
/// </summary>
public static class CalculationPropertyReferenceExtensions
{
    /// <summary>
    /// Loads category property names for ItemProperty references.
    /// This data is needed for autocomplete to show properties from item categories.
    /// </summary>
    public static async Task<List<CalculationPropertyReference>> WithCategoryDataAsync(
        this List<CalculationPropertyReference> references,
        ICategoryService categoryService,
        ApplicationDbContext context)
    {
        // Group by item to avoid loading the same item multiple times
        var itemGroups = references
            .Where(r => r.ReferencedProperty?.ItemId != null)
            .GroupBy(r => r.ReferencedProperty!.ItemId!.Value)
            .ToList();

        // Filled for each item but never read or returned; callers only see the lists assigned to
        // the references.
        var categoryPropertyCache = new Dictionary<int, List<string>>();

        foreach (var itemGroup in itemGroups)
        {
            var itemId = itemGroup.Key;
            // One query per distinct item, not per reference, so ten references to the same item
            // cost one lookup.
            var item = await context.Items
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            var categoryPropertyNames = new List<string>();
            // A missing item or one with no categories gives an empty list rather than null, so
            // autocomplete code can enumerate without checks.
            if (item?.Categories != null)
            {
                foreach (var ic in item.Categories)
                {
                    var categoryProperties = await categoryService.GetEffectivePropertiesAsync(ic.Id);
                    // Names from several categories are appended in order without de-duplication,
                    // so a property shared by two categories appears twice.
                    categoryPropertyNames.AddRange(categoryProperties.Select(p => p.PropertyName));
                }
            }

            categoryPropertyCache[itemId] = categoryPropertyNames;

            // Assign to all references for this item
            foreach (var reference in itemGroup)
            {
                // Every reference in the group gets the same list instance; changing it through
                // one reference changes it for all.
                reference.ItemCategoryPropertyNames = categoryPropertyNames;
            }
        }

        // References without an item id keep whatever ItemCategoryPropertyNames they already had.
        return references;
    }

    /// <summary>
    /// Loads category property data for a single reference.
    /// </summary>
    public static async Task<CalculationPropertyReference> WithCategoryDataAsync(
        this CalculationPropertyReference reference,
        ICategoryService categoryService,
        ApplicationDbContext context)
    {
        // Wraps the single reference so the grouping logic and its empty-list rules stay in one
        // place.
        var references = new List<CalculationPropertyReference> { reference };
        await references.WithCategoryDataAsync(categoryService, context);
        return reference;
    }

    /// <summary>
    /// Loads category property data for a reference using the item ID directly.
    /// Useful when loading from database before constructing the reference.
    /// </summary>
    public static async Task<CalculationPropertyReference> WithCategoryDataAsync(
        this CalculationPropertyReference reference,
        ICategoryService categoryService,
        ApplicationDbContext context,
        int itemId)
    {
        // Uses the supplied id even if the reference points at a different item.
        var item = await context.Items
            .Include(i => i.Categories)
            .FirstOrDefaultAsync(i => i.Id == itemId);

        var categoryPropertyNames = new List<string>();
        if (item?.Categories != null)
        {
            foreach (var ic in item.Categories)
            {
                var categoryProperties = await categoryService.GetEffectivePropertiesAsync(ic.Id);
                categoryPropertyNames.AddRange(categoryProperties.Select(p => p.PropertyName));
            }
        }

        reference.ItemCategoryPropertyNames = categoryPropertyNames;
        return reference;
    }

    /// <summary>
    /// Pre-loads category property cache for multiple item IDs.
    /// Returns a dictionary that can be used with WithCategoryData without DB queries.
    /// </summary>
    public static async Task<Dictionary<int, List<string>>> GetCategoryPropertyCacheAsync(
        this IEnumerable<int> itemIds,
        ICategoryService categoryService,
        ApplicationDbContext context)
    {
        var cache = new Dictionary<int, List<string>>();

        // The id sequence is translated into one IN query; ids with no matching row simply get no
        // cache entry.
        var items = await context.Items
            .Include(i => i.Categories)
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        foreach (var item in items)
        {
            var categoryPropertyNames = new List<string>();
            if (item.Categories != null)
            {
                foreach (var ic in item.Categories)
                {
                    var categoryProperties = await categoryService.GetEffectivePropertiesAsync(ic.Id);
                    categoryPropertyNames.AddRange(categoryProperties.Select(p => p.PropertyName));
                }
            }

            // Keyed by item id; each id appears once because the query returns each item once.
            cache[item.Id] = categoryPropertyNames;
        }

        return cache;
    }

    /// <summary>
    /// Fast version that uses pre-loaded cache - no DB queries.
    /// </summary>
    public static CalculationPropertyReference WithCategoryData(
        this CalculationPropertyReference reference,
        Dictionary<int, List<string>> categoryCache,
        int itemId)
    {
        // An id absent from the cache, including one that did not exist in the database, yields an
        // empty list instead of null.
        if (categoryCache.TryGetValue(itemId, out var propertyNames))
        {
            // Shares the cached list, so later changes to it show through every reference that
            // received it.
            reference.ItemCategoryPropertyNames = propertyNames;
        }
        else
        {
            reference.ItemCategoryPropertyNames = new List<string>();
        }
        return reference;
    }
}
