namespace Flex.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Flex.Models;

    /// <summary>
    /// Result of a category propagation operation.
    /// </summary>
    public class CategoryPropagationResult
    {
        /// <summary>
        /// When false, ErrorMessage carries the reason and AffectedCount should not be relied on.
        /// </summary>
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int AffectedCount { get; set; }
        public string ItemName { get; set; }
        /// <summary>
        /// Ancestor sets are captured before and after a move so callers can invalidate caches for
        /// both the old and the new branch; both start empty rather than null.
        /// </summary>
        public HashSet<int> OldCategoryAncestorIds { get; set; } = new();
        /// <summary>
        /// Filled from the category hierarchy after the change; an empty set means no ancestors
        /// were found.
        /// </summary>
        public HashSet<int> NewCategoryAncestorIds { get; set; } = new();
    }

    /// <summary>
    /// Result of previewing what would happen if categories are changed/removed.
    /// </summary>
    public class CategoryRemovalPreviewResult
    {
        /// <summary>
        /// Categories that would be removed from the template (direct source = false after removal).
        /// </summary>
        public List<Category> CategoriesToRemove { get; set; } = new();
        
        /// <summary>
        /// Categories that would remain (propagating from other sources).
        /// </summary>
        public List<Category> CategoriesStaying { get; set; } = new();
        
        /// <summary>
        /// Categories that would be added.
        /// </summary>
        public List<Category> CategoriesToAdd { get; set; } = new();
        
        /// <summary>
        /// Item templates that would be affected by changing to these categories.
        /// </summary>
        public List<ItemTemplate> AffectedChildTemplates { get; set; } = new();
    }

    /// <summary>
    /// Represents a source of a category for an item template.
    /// </summary>
    public class CategorySourceInfo
    {
        /// <summary>
        /// One entry per category and source pair, so a category reached from several sources
        /// appears several times.
        /// </summary>
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string CategoryPath { get; set; }
        
        /// <summary>
        /// The source of this category: Manual, TemplateBuilder, ItemTemplate, Item, or BarcodeItem.
        /// </summary>
        public string SourceType { get; set; }
        
        /// <summary>
        /// Null when the source is Manual, since no entity then supplies the category.
        /// </summary>
        public int? SourceId { get; set; }
        public string SourceName { get; set; }
        public string SourceDetail { get; set; }
    }

    /// <summary>
    /// Service that handles automatic propagation of category changes through the entity hierarchy:
    /// Builder → ItemTemplate → Item
    /// </summary>
    public interface ICategoryPropagationService
    {
        /// <summary>
        /// Syncs effective categories from a TemplateBuilder to all its child ItemTemplates.
        /// Should be called when a TemplateBuilder is saved with category changes.
        /// </summary>
        /// <param name="templateBuilderId">The TemplateBuilder ID</param>
        /// <returns>Result with BFS-computed ancestor IDs for cache invalidation</returns>
        Task<CategoryPropagationResult> SyncTemplateBulderCategoriesToItemTemplatesAsync(int templateBuilderId);
        
        /// <summary>
        /// Syncs an ItemTemplate's category to all its child Items.
        /// Should be called when an ItemTemplate is saved with a category change.
        /// </summary>
        /// <param name="itemTemplateId">The ItemTemplate ID</param>
        /// <returns>Result with BFS-computed ancestor IDs for cache invalidation</returns>
        Task<CategoryPropagationResult> SyncItemTemplateCategoryToItemsAsync(int itemTemplateId);
        
        /// <summary>
        /// Recalculates an ItemTemplate's effective categories from its current source
        /// and propagates the change to all child Items.
        /// Used when a Template Builder is removed from the chain.
        /// </summary>
        /// <param name="itemTemplateId">The ItemTemplate ID</param>
        /// <returns>True if category was changed</returns>
        Task<bool> RecalculateItemTemplateCategoriesAsync(int itemTemplateId);
        
        /// <summary>
        /// Propagates a category hierarchy change downstream through the entity chain.
        /// When a category's parent changes (or category is removed), this propagates
        /// that change to ItemTemplates and Items that use that category.
        /// Only updates entities that were using ancestor categories of the changed category.
        /// </summary>
        /// <param name="organizationId">Organization ID</param>
        /// <param name="changedCategoryId">The category that was moved or removed</param>
        /// <returns>Result with BFS-computed ancestor IDs for cache invalidation</returns>
        Task<CategoryPropagationResult> PropagateHierarchyChangeAsync(int organizationId, int changedCategoryId);
        
        /// <summary>
        /// Recalculates categories for ALL TemplateBuilders, ItemTemplates, and Items
        /// in an organization. Used as a safeguard after deletion operations to ensure
        /// categories are properly propagated when entity chains are broken.
        /// </summary>
        /// <param name="organizationId">Organization ID</param>
        /// <returns>Result with count of affected entities</returns>
        Task<CategoryPropagationResult> RecalculateAllCategoriesForOrganizationAsync(int organizationId);
        
        /// <summary>
        /// Gets all ancestor category IDs for a given category using BFS on the 
        /// current (in-memory) category hierarchy. Use this BEFORE a category move
        /// to capture old ancestors, and AFTER to capture new ancestors.
        /// </summary>
        /// <param name="categoryId">Category to get ancestors for</param>
        /// <returns>Set of ancestor category IDs</returns>
        Task<HashSet<int>> GetAncestorCategoryIdsAsync(int categoryId);
        
        /// <summary>
        /// Gets all ancestor category IDs for multiple categories. Convenience overload.
        /// </summary>
        Task<HashSet<int>> GetAncestorCategoryIdsAsync(IEnumerable<int> categoryIds);
        
        /// <summary>
        /// Previews what would happen if the specified categories were removed or changed.
        /// Used to show a warning dialog before implementing changes.
        /// </summary>
        /// <param name="templateBuilderId">The TemplateBuilder being edited</param>
        /// <param name="optionId">The option being edited (null for template level)</param>
        /// <param name="currentCategoryIds">Current category IDs in the UI</param>
        /// <param name="newCategoryIds">New category IDs in the UI</param>
        /// <returns>Preview result with categories that would change</returns>
        Task<CategoryRemovalPreviewResult> PreviewCategoryRemovalAsync(
            int templateBuilderId, 
            int? optionId, 
            List<int> currentCategoryIds, 
            List<int> newCategoryIds);
        
        /// <summary>
        /// Gets all sources for categories on an ItemTemplate.
        /// Returns information about which builders/options contribute each category.
        /// </summary>
        /// <param name="itemTemplateId">The ItemTemplate ID</param>
        /// <returns>List of category sources</returns>
        Task<List<CategorySourceInfo>> GetCategorySourcesForItemTemplateAsync(int itemTemplateId);
    }
}
