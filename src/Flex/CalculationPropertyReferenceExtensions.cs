/*
 * Attaches to each calculation property reference the effective property names of every category
 * on its referenced item, by loading the item with its categories through the context and asking
 * the category service about each category. The list overload groups references by item so each
 * item is loaded once. The single-reference overload delegates to it, while the item-ID overload
 * ignores the reference's own property. For large sets, GetCategoryPropertyCacheAsync fetches all
 * items in one query, and WithCategoryData then assigns names from that dictionary without
 * touching the database.
 */
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;

/// <summary>
/// Extension methods for CalculationPropertyReference to populate category properties
/// </summary>
public static class CalculationPropertyReferenceExtensions
{
    /// <summary>
    /// Populate category properties for multiple references efficiently
    /// </summary>
    public static async Task<List<CalculationPropertyReference>> WithCategoryDataAsync(
        this List<CalculationPropertyReference> references,
        ICategoryService categoryService,
        ApplicationDbContext context)
    {
        // Group references by item ID
        var itemGroups = references
            .Where(r => r.ReferencedProperty?.ItemId.HasValue == true)
            .GroupBy(r => r.ReferencedProperty.ItemId.Value)
            .ToList();

        // Cache category properties
        var categoryPropertyCache = new Dictionary<int, List<string>>();

        // References whose ReferencedProperty or ItemId is null fall out of the grouping, so their
        // ItemCategoryPropertyNames keeps whatever it held. Each group costs one item query plus
        // one service call per category.
        foreach (var itemGroup in itemGroups)
        {
            var itemId = itemGroup.Key;
            
            // Load item with categories
            var item = await context.Items
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == itemId);

            // Names from all categories are concatenated without removing duplicates: categories A
            // (Width, Height) and B (Height, Color) give Width, Height, Height, Color. An item
            // that is not found yields an empty list.
            var categoryPropertyNames = new List<string>();
            if (item?.Categories != null)
            {
                foreach (var category in item.Categories)
                {
                    var effectiveProperties = await categoryService.GetEffectivePropertiesAsync(category.Id);
                    categoryPropertyNames.AddRange(effectiveProperties.Select(p => p.PropertyName));
                }
            }

            categoryPropertyCache[itemId] = categoryPropertyNames;

            // Set category data for all references for this item
            foreach (var reference in itemGroup)
            {
                // Every reference in the group receives the same list instance, so a change to one
                // reference's list shows in all of them.
                reference.ItemCategoryPropertyNames = categoryPropertyNames;
            }
        }

        return references;
    }

    /// <summary>
    /// Populate category properties for a single reference
    /// </summary>
    public static async Task<CalculationPropertyReference> WithCategoryDataAsync(
        this CalculationPropertyReference reference,
        ICategoryService categoryService,
        ApplicationDbContext context)
    {
        // Wraps the reference in a one-element list to reuse the grouping path; a reference with
        // no item ID comes back unchanged.
        await new List<CalculationPropertyReference> { reference }.WithCategoryDataAsync(categoryService, context);
        return reference;
    }

    /// <summary>
    /// Populate category properties for a reference with a known item ID
    /// </summary>
    public static async Task<CalculationPropertyReference> WithCategoryDataAsync(
        this CalculationPropertyReference reference,
        ICategoryService categoryService,
        ApplicationDbContext context,
        int itemId)
    {
        // Load item with categories
        var item = await context.Items
            .Include(i => i.Categories)
            .FirstOrDefaultAsync(i => i.Id == itemId);

        // The given itemId is used as is, and the reference's ReferencedProperty is never
        // consulted. Names are concatenated as in the list overload, duplicates included.
        var categoryPropertyNames = new List<string>();
        if (item?.Categories != null)
        {
            foreach (var category in item.Categories)
            {
                var effectiveProperties = await categoryService.GetEffectivePropertiesAsync(category.Id);
                categoryPropertyNames.AddRange(effectiveProperties.Select(p => p.PropertyName));
            }
        }

        reference.ItemCategoryPropertyNames = categoryPropertyNames;
        return reference;
    }

    /// <summary>
    /// Batch load category properties for multiple items
    /// </summary>
    public static async Task<Dictionary<int, List<string>>> GetCategoryPropertyCacheAsync(
        this IEnumerable<int> itemIds,
        ICategoryService categoryService,
        ApplicationDbContext context)
    {
        var cache = new Dictionary<int, List<string>>();
        
        // A single query loads every requested item, and IDs with no matching item get no
        // dictionary entry.
        var items = await context.Items
            .Include(i => i.Categories)
            .Where(i => itemIds.Contains(i.Id))
            .ToListAsync();

        foreach (var item in items)
        {
            var categoryPropertyNames = new List<string>();
            if (item.Categories != null)
            {
                foreach (var category in item.Categories)
                {
                    var effectiveProperties = await categoryService.GetEffectivePropertiesAsync(category.Id);
                    categoryPropertyNames.AddRange(effectiveProperties.Select(p => p.PropertyName));
                }
            }
            cache[item.Id] = categoryPropertyNames;
        }

        return cache;
    }

    /// <summary>
    /// Set category properties from a cache dictionary
    /// </summary>
    public static CalculationPropertyReference WithCategoryData(
        this CalculationPropertyReference reference,
        Dictionary<int, List<string>> categoryCache,
        int itemId)
    {
        // An ID missing from the cache, such as one whose item was not found, gets a new empty
        // list rather than staying unset. A hit shares the cached list instance with every other
        // reference assigned from the same entry.
        if (categoryCache.TryGetValue(itemId, out var categoryProperties))
        {
            reference.ItemCategoryPropertyNames = categoryProperties;
        }
        else
        {
            reference.ItemCategoryPropertyNames = new List<string>();
        }

        return reference;
    }
}
