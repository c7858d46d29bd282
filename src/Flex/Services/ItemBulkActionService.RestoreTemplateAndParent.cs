using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class ItemBulkActionService : IItemBulkActionService
    {
        #region Restore (undo for deactivate / delete)

        /// <summary>
        /// Restores an item template that was deactivated (IsDeleted = true).
        ///
        /// Group (parent) behavior:
        ///   - If the target is the PARENT group: restoring it automatically restores
        ///     all of its children (they were cascade-deactivated with it). The caller
        ///     must confirm this cascade (cascadeChildren = true) if it would affect
        ///     more than one item; otherwise a confirmation result is returned.
        ///   - If the target is a CHILD and its parent is still deactivated: the result
        ///     tells the caller to ask whether to also restore the parent, and the call
        ///     is re-made with restoreParent = true to bring the group back too.
        ///   - A standalone item (no parent, no children) is restored directly.
        /// </summary>
        public async Task<RestoreTemplateResult> RestoreTemplateAsync(int id, bool cascadeChildren, bool restoreParent, ApplicationUser actor, CancellationToken ct = default)
        {
            // Skip global filters so we can find the item even while it is deactivated
            var itemTemplate = await _context.ItemTemplates.IgnoreQueryFilters()
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == actor.OrganizationId && it.IsDeleted);
            // Only an item that is still deleted and belongs to the actor's organization matches,
            // so restoring an active item or another tenant's item both report not found.
            if (itemTemplate == null)
            {
                return RestoreTemplateResult.NotFoundResult("Deactivated item not found");
            }

            int restoredChildren = 0;
            bool restoredParent = false;
            // Holds the target plus every child or parent restored with it, so the modifier-link
            // query below reinstates links for all of them in one pass.
            var restoredIds = new List<int> { id };

            if (itemTemplate.IsParentTemplate)
            {
                // Group being restored → bring its children back with it
                var children = await _context.ItemTemplates.IgnoreQueryFilters()
                    .Where(t => t.ParentTemplateId == id && t.IsDeleted && t.OrganizationId == actor.OrganizationId)
                    .ToListAsync(ct);

                // Nothing has been saved yet, so returning here leaves the group and its children
                // untouched until the caller repeats the call with cascadeChildren = true. A group
                // with no deleted children is restored without asking.
                if (children.Count > 0 && !cascadeChildren)
                {
                    return RestoreTemplateResult.RequiresCascadeResult(children.Count,
                        $"This group has {children.Count} deactivated item(s).");
                }

                foreach (var child in children)
                {
                    child.IsDeleted = false;
                    child.UpdatedAt = DateTime.UtcNow;
                    restoredIds.Add(child.Id);
                }
                restoredChildren = children.Count;
            }
            else if (itemTemplate.ParentTemplateId.HasValue)
            {
                var parent = await _context.ItemTemplates.IgnoreQueryFilters()
                    .FirstOrDefaultAsync(t => t.Id == itemTemplate.ParentTemplateId.Value && t.IsDeleted && t.OrganizationId == actor.OrganizationId);

                if (parent != null)
                {
                    // Nothing has been saved yet; the caller repeats the call with restoreParent =
                    // true. A parent that is already active, or not found for this organization,
                    // never triggers this prompt.
                    if (!restoreParent)
                    {
                        return RestoreTemplateResult.RequiresParentRestoreResult(parent.Name,
                            $"This item belongs to the deactivated group \"{parent.Name}\".");
                    }
                    parent.IsDeleted = false;
                    parent.UpdatedAt = DateTime.UtcNow;
                    restoredParent = true;
                    restoredIds.Add(parent.Id);
                }
            }

            itemTemplate.IsDeleted = false;
            itemTemplate.UpdatedAt = DateTime.UtcNow;

            // Restore the modifier-group links that were removed by the delete.
            var modifierLinks = await _context.ItemTemplateModifierGroups.IgnoreQueryFilters()
                .Where(g => g.IsDeleted && restoredIds.Contains(g.ItemTemplateId) && g.OrganizationId == actor.OrganizationId && g.Options.Any(o => !o.IsDeleted))
                .ToListAsync(ct);
            // A link deleted on its own before the item was had its options deleted with it, so
            // only links that still have a live option are reinstated.
            foreach (var link in modifierLinks)
            {
                link.IsDeleted = false;
            }

            // A single save commits the item, its children or parent, and its links together.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "User {UserId} restored item template {ItemTemplateId} ({ItemName}), cascaded to {ChildCount} children, parent restored: {ParentRestored}",
                actor.Id, id, itemTemplate.Name, restoredChildren, restoredParent);

            // The second argument is true only when more than the target item came back.
            return RestoreTemplateResult.SucceededResult(restoredChildren > 0
                ? $"Group and its {restoredChildren} item(s) restored successfully"
                : restoredParent ? "Item and its group restored successfully" : "Item restored successfully",
                restoredChildren > 0 || restoredParent);
        }

        #endregion
    }
}
