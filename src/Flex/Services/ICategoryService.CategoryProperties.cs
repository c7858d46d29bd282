namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Flex.Models;

    /// <summary>
    /// Interface for category operations
    /// </summary>
    public interface ICategoryService
    {
        /// <summary>
        /// Gets all categories for an organization
        /// </summary>
        Task<List<ItemCategory>> GetCategoriesAsync(int organizationId);

        /// <summary>
        /// Gets a category by ID
        /// </summary>
        Task<ItemCategory> GetCategoryByIdAsync(int categoryId);

        /// <summary>
        /// Gets effective properties for a category, including inherited properties
        /// </summary>
        Task<List<CategoryProperty>> GetEffectivePropertiesAsync(int categoryId);

        /// <summary>
        /// Applies a category to an item
        /// </summary>
        Task ApplyCategoryToItemAsync(int itemId, int categoryId, bool overrideExisting = false);

        /// <summary>
        /// Applies default property values from a category to an item
        /// </summary>
        Task ApplyPropertyDefaultsAsync(int itemId, int categoryId, bool overrideExisting = false);

        /// <summary>
        /// Builds the category hierarchy from a root category
        /// </summary>
        Task<List<ItemCategory>> GetCategoryHierarchyAsync(int rootCategoryId);

        /// <summary>
        /// Gets all dropdown properties with their options for a category
        /// </summary>
        Task<Dictionary<string, List<string>>> GetDropdownPropertiesAsync(int categoryId);

        /// <summary>
        /// Applies category properties to an ItemTemplate
        /// </summary>
        Task ApplyPropertiesToItemTemplateAsync(int itemTemplateId, int categoryId);

        /// <summary>
        /// Checks if a property was derived from a category
        /// </summary>
        Task<bool> IsPropertyCategoryDerivedAsync(int itemId, string propertyName);

        /// <summary>
        /// Gets all property names that are category-derived for an item.
        /// Used to find which properties need to be synced after category changes.
        /// </summary>
        /// <param name="itemId">Item ID</param>
        /// <returns>Set of property names that are CategoryDerived</returns>
        Task<HashSet<string>> GetCategoryPropertyNamesAsync(int itemId);
    }
}
