/*
 * Declares category queries and application: listing an organization's categories, reading a
 * hierarchy and effective or dropdown properties, applying a category or its defaults to an item
 * or template, and checking which item properties come from categories.
 */
using Flex.Models;

namespace Flex.Services
{
    public interface ICategoryService
    {
        Task<List<ItemCategory>> GetCategoriesAsync(int organizationId);
        Task<ItemCategory> GetCategoryByIdAsync(int categoryId);
        Task<List<CategoryProperty>> GetEffectivePropertiesAsync(int categoryId);
        /// <summary>
        /// overrideExisting is false unless passed.
        /// </summary>
        Task ApplyCategoryToItemAsync(int itemId, int categoryId, bool overrideExisting = false);
        Task ApplyPropertyDefaultsAsync(int itemId, int categoryId, bool overrideExisting = false);
        Task<List<ItemCategory>> GetCategoryHierarchyAsync(int rootCategoryId);
        Task<Dictionary<string, List<string>>> GetDropdownPropertiesAsync(int categoryId);
        Task ApplyPropertiesToItemTemplateAsync(int itemTemplateId, int categoryId);
        Task<bool> IsPropertyCategoryDerivedAsync(int itemId, string propertyName);
        Task<HashSet<string>> GetCategoryPropertyNamesAsync(int itemId);
    }
}
