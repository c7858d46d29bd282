/*
 * Declares three ways of creating items: from a template, as inventory items, and as a bulk
 * inventory batch. Each takes the acting user and an optional cancellation token.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public interface IItemMaterializationService
    {
        Task<CreateItemsFromTemplateResult> CreateItemsFromTemplateAsync(CreateItemsFromTemplateRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<CreateInventoryItemsResult> CreateInventoryItemsAsync(CreateInventoryItemsRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<BulkCreateInventoryResult> BulkCreateInventoryAsync(BulkCreateInventoryRequest request, ApplicationUser actor, CancellationToken ct = default);
    }
}
