using System.Linq;
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Service for managing category propagation from Template Builders to Item Templates and Items.
/// When a Template Builder's categories change, they propagate down to linked Item Templates,
/// which then update their linked Items.
/// </summary>
public interface ICategoryPropagationService
{
    /// <summary>
    /// Propagate all Template Builder categories to all linked Item Templates.
    /// </summary>
    Task<CategoryPropagationResult> SyncTemplateBulderCategoriesToItemTemplatesAsync(int templateBuilderId);

    /// <summary>
    /// Propagate an Item Template's categories to all its linked items.
    /// </summary>
    Task<CategoryPropagationResult> SyncItemTemplateCategoryToItemsAsync(int itemTemplateId);

    /// <summary>
    /// Recalculate which categories from Template Builders apply to an Item Template based on selections.
    /// </summary>
    Task<bool> RecalculateItemTemplateCategoriesAsync(int itemTemplateId);

    /// <summary>
    /// Handle category hierarchy changes (parent-child moves).
    /// </summary>
    Task<CategoryPropagationResult> PropagateHierarchyChangeAsync(int organizationId, int changedCategoryId);

    /// <summary>
    /// Recalculate all category assignments for a complete hierarchy.
    /// </summary>
    Task<CategoryPropagationResult> RecalculateAllCategoriesForOrganizationAsync(int organizationId);

    /// <summary>
    /// Get all ancestor category IDs for a category.
    /// </summary>
    Task<HashSet<int>> GetAncestorCategoryIdsAsync(int categoryId);

    /// <summary>
    /// Get all ancestor category IDs for multiple categories.
    /// </summary>
    Task<HashSet<int>> GetAncestorCategoryIdsAsync(IEnumerable<int> categoryIds);

    /// <summary>
    /// Preview what will happen when removing categories from a Template Builder.
    /// </summary>
    Task<CategoryRemovalPreviewResult> PreviewCategoryRemovalAsync(
        int templateBuilderId, 
        int? optionId, 
        List<int> currentCategoryIds, 
        List<int> newCategoryIds);

    /// <summary>
    /// Get the "source" categories - which Template Builder options contribute categories to an Item Template.
    /// </summary>
    Task<List<CategorySourceInfo>> GetCategorySourcesForItemTemplateAsync(int itemTemplateId);
}
