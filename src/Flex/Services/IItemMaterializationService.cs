using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Materialization of templates into concrete item rows, and the inventory
    /// quantities that back them: bulk creation from a template's
    /// ItemHierarchy/PropertyOptions, single-shot creation with optional initial
    /// inventory, and bulk inventory adjustment.
    /// </summary>
    public interface IItemMaterializationService
    {
        /// <summary>
        /// Creates `Items` instances from a template by iterating its ItemHierarchy and PropertyOptions.
        /// </summary>
        /// <param name="request">Template materialization request</param>
        /// <param name="actor">The user performing the operation</param>
        /// <param name="ct">Cancellation token</param>
        /// <returns>Result containing Ok flag and created item ids</returns>
        Task<CreateItemsFromTemplateResult> CreateItemsFromTemplateAsync(CreateItemsFromTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Any initial stock created here counts as a stock change and must reach the ledger
        /// through IInventoryAdjustmentService.
        /// </summary>
        Task<CreateInventoryItemsResult> CreateInventoryItemsAsync(CreateInventoryItemsRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Bulk stock changes go through IInventoryAdjustmentService, never by inserting
        /// InventoryQuantities rows directly.
        /// </summary>
        Task<BulkCreateInventoryResult> BulkCreateInventoryAsync(BulkCreateInventoryRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
