/*
 * Declares category writes, each attributed to an acting user, covering create, update, delete,
 * hierarchy moves, global-category links, bulk assignment to inventory items, and adding or
 * removing categories on an item template.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services;

public interface ICategoryManagementService
{
    Task<CategoryWriteResult> CreateAsync(CategoryWriteInput input, ApplicationUser actor, CancellationToken ct = default);
    Task<CategoryWriteResult> UpdateAsync(int categoryId, CategoryWriteInput input, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Parent changes arrive as one batch, so several moves are submitted in a single call.
    /// </summary>
    Task<CategoryHierarchyResult> UpdateHierarchyAsync(IEnumerable<CategoryParentChange> changes, ApplicationUser actor, CancellationToken ct = default);
    Task<int> UpdateGlobalCategoriesAsync(IEnumerable<GlobalCategoryLinkChange> changes, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// strict is off unless the caller passes it.
    /// </summary>
    Task<CategoryWriteResult> DeleteAsync(int categoryId, ApplicationUser actor, bool strict = false, CancellationToken ct = default);
    Task<int?> AssignToInventoryItemsAsync(int categoryId, IEnumerable<int> itemIds, bool overrideExistingProperties, ApplicationUser actor, CancellationToken ct = default);
    /// <summary>
    /// Unlike the writes, this read takes an organization id instead of an actor.
    /// </summary>
    Task<ItemCategorySet> GetItemCategoriesAsync(int itemTemplateId, int organizationId, CancellationToken ct = default);
    Task<ItemCategoryAssignResult> AddToItemAsync(int itemTemplateId, int categoryId, ApplicationUser actor, CancellationToken ct = default);
    Task<ItemCategoryAssignResult> RemoveFromItemAsync(int itemTemplateId, int categoryId, ApplicationUser actor, CancellationToken ct = default);
}
