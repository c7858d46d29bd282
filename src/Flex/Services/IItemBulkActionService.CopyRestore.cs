/*
 * Declares bulk deactivation, copy and restore of items. Each returns its own result type and
 * takes the acting user plus a cancellation token that callers may omit.
 */
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    public interface IItemBulkActionService
    {
        Task<BulkDeactivateResult> BulkDeactivateAsync(BulkDeactivateRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<CopyItemResult> CopyAsync(CopyItemRequest request, ApplicationUser actor, CancellationToken ct = default);
        Task<CopyAjaxResult> CopyAjaxAsync(CopyItemAjaxRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Item restore has one scope flag; template restore, below, has two.
        /// </summary>
        Task<RestoreItemResult> RestoreItemAsync(int id, bool restoreDescendants, ApplicationUser actor, CancellationToken ct = default);
        Task<RestoreTemplateResult> RestoreTemplateAsync(int id, bool cascadeChildren, bool restoreParent, ApplicationUser actor, CancellationToken ct = default);
    }
}
