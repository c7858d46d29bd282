using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    /// Bulk-lifecycle operations on the item/template catalog: stock-guarded bulk
    /// deactivation (per-template transaction), the single-template deactivate
    /// peer (the peer was unguarded; both now share DeactivateTemplateAsync), and
    /// copy. Templates are now soft-deleted (IsActive = false) rather than
    /// hard-deleted so invoices/jobs that reference them still resolve.
    /// </summary>
    public interface IItemBulkActionService
    {
        /// <summary>
        /// Deactivates the selected action templates per-template and resumably,
        /// each in its own transaction, skipping per-template guard blocks.
        /// </summary>
        Task<BulkDeactivateResult> BulkDeactivateAsync(
            BulkDeactivateRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Single-template deactivate
        /// peer: now delegates to the SAME engine
        /// as bulk (DeactivateTemplateAsync) — guards before cascade, honest
        /// DescendantsUnchanged. Behavior change: the legacy unguarded
        /// single path now refuses inventory-stocked parents (no more orphaned
        /// stock), matching the peer endpoint.
        /// </summary>
        Task<DeactivateTemplateResult> DeactivateAsync(
            int id, bool cascadeChildren, ApplicationUser actor, CancellationToken ct = default);

        // ========== COPY ITEM ==========

        Task<CopyItemResult> CopyAsync(CopyItemRequest request, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>Quick-copy back-compat peer: request is
        /// Templates-native (TemplateId). JSON envelope.</summary>
        Task<CopyAjaxResult> CopyAjaxAsync(CopyItemAjaxRequest request, ApplicationUser actor, CancellationToken ct = default);

        // ========== RESTORE INACTIVE ==========

        /// <summary>
        /// Restores ONE inactive flat item. RestoreDescendants cascades through
        /// item-hierarchy descendants that were inactive when this one was
        /// deactivated (skip-reason "Already active").
        /// </summary>
        Task<RestoreItemResult> RestoreItemAsync(
            int id, bool restoreDescendants, ApplicationUser actor, CancellationToken ct = default);

        /// <summary>
        /// Restores ONE deactivated action template. CascadeChildren also restores
        /// template descendants that were inactive when this one was deactivated.
        /// RestoreParent (when CascadeChildren and this template has a parent)
        /// additionally restores the parent plus its template ancestor chain and
        /// every item of each — so a parent deactivate → children restore returns
        /// the structure to exactly where it was.
        /// </summary>
        Task<RestoreTemplateResult> RestoreTemplateAsync(
            int id, bool cascadeChildren, bool restoreParent, ApplicationUser actor,
            CancellationToken ct = default);
    }
}
