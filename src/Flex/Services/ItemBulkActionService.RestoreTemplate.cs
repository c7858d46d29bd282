/*
 * Restores soft-deleted item templates, and copies item sub-trees under a new parent.
 * RestoreTemplateAsync makes the deactivated parent or children and their modifier groups live
 * again, then saves everything in one SaveChangesAsync call. If more confirmation is needed, it
 * returns early before changing anything. CopyChildComponents copies each component and its
 * descendants depth-first, saving after each new item so its generated Id can be recorded in the
 * caller's original-to-copy map. RestoreDescendantsRecursively clears IsDeleted down an item
 * hierarchy but does not save, so a later SaveChangesAsync on the same context must persist it.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    //=========================================================
    // RESTORE: Single, group-only, and group+cascade
    //=========================================================
    public partial class ItemBulkActionService
    {
        /// <summary>
        /// Recursively restore all deactivated descendants of a given parent.
        /// </summary>
        private async Task RestoreDescendantsRecursively(int parentId, string userId, int organizationId, CancellationToken ct = default)
        {
            // CRITICAL: Use IgnoreQueryFilters to find deactivated children
            // ParentItemId is a direct integer column - use it for hierarchy queries
            var deletedChildren = await _context.Items
                .IgnoreQueryFilters()
                .Where(i => i.ParentItemId == parentId &&
                            i.IsDeleted &&
                            i.OrganizationId == organizationId)
                .ToListAsync(ct);

            // Depth-first: each child is reactivated, and its own deleted subtree is handled
            // before the next sibling. Only children still marked deleted are visited, so a live
            // child ends that branch even if it has deleted descendants.
            foreach (var child in deletedChildren)
            {
                child.IsDeleted = false;
                child.UpdatedBy = userId;
                child.UpdatedAt = DateTime.UtcNow;

                // Recursively restore grandchildren
                await RestoreDescendantsRecursively(child.Id, userId, organizationId, ct);
            }
        }

        /// <summary>
        /// Returns one of three outcomes. It returns not-found, or asks for confirmation (cascade
        /// or parent restore), or reports success. Confirmation answers are returned before any
        /// entity is modified. The caller can repeat the call with the matching flag set to true.
        /// </summary>
        public async Task<RestoreTemplateResult> RestoreTemplateAsync(
            int id,
            bool cascadeChildren,
            bool restoreParent,
            ApplicationUser actor,
            CancellationToken ct = default)
        {
            var itemTemplate = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(it => it.Id == id &&
                                           it.OrganizationId == actor.OrganizationId &&
                                           it.IsDeleted);

            // Only a template that is currently deleted and belongs to the actor's organization
            // qualifies. Restoring an already-live template therefore reports not found.
            if (itemTemplate == null)
                return RestoreTemplateResult.NotFoundResult("Deactivated item not found");

            int restoredChildren = 0;
            bool restoredParent = false;
            // Starts with the requested template so its own modifier groups are restored too.
            // Restored children or the parent are appended later.
            var restoredIds = new List<int> { id };

            // If this is a group (parent), optionally restore deactivated children
            if (itemTemplate.IsParentTemplate)
            {
                var deletedChildren = await _context.ItemTemplates
                    .IgnoreQueryFilters()
                    .Where(t => t.ParentTemplateId == id && t.IsDeleted && t.OrganizationId == actor.OrganizationId)
                    .ToListAsync(ct);

                // A group with, for example, 3 deleted children and cascadeChildren false returns
                // RequiresCascade with count 3. A group with no deleted children is restored
                // alone, whatever the flag.
                if (deletedChildren.Count > 0 && !cascadeChildren)
                {
                    return RestoreTemplateResult.RequiresCascadeResult(
                        deletedChildren.Count,
                        $"This group has {deletedChildren.Count} deactivated item(s).");
                }

                // With cascade, the 3 children join restoredIds, giving 4 ids for the
                // modifier-group query. The success message then reads "Group and its 3 item(s)
                // restored successfully".
                foreach (var child in deletedChildren)
                {
                    child.IsDeleted = false;
                    child.UpdatedAt = DateTime.UtcNow;
                    restoredIds.Add(child.Id);
                }
                restoredChildren = deletedChildren.Count;
            }
            else if (itemTemplate.ParentTemplateId.HasValue)
            {
                // This is a child item — check if the parent group is also deactivated
                var parent = await _context.ItemTemplates
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(t => t.Id == itemTemplate.ParentTemplateId.Value
                                              && t.IsDeleted
                                              && t.OrganizationId == actor.OrganizationId);

                // A null parent means the parent is already live, or outside the organization. In
                // either case only the child itself is restored.
                if (parent != null)
                {
                    // Without restoreParent, the parent's name is returned so the caller can ask
                    // the user. Nothing has been modified at this point.
                    if (!restoreParent)
                    {
                        return RestoreTemplateResult.RequiresParentRestoreResult(
                            parent.Name,
                            $"This item belongs to the deactivated group \"{parent.Name}\".");
                    }

                    parent.IsDeleted = false;
                    parent.UpdatedAt = DateTime.UtcNow;
                    restoredParent = true;
                    restoredIds.Add(parent.Id);
                }
            }

            // Restore this item/group
            itemTemplate.IsDeleted = false;
            // The group and child branches are exclusive, so at most one of restoredChildren > 0
            // and restoredParent is set.
            itemTemplate.UpdatedAt = DateTime.UtcNow;

            // Restore modifier groups for all restored items. A group removed on its own had its
            // options removed with it, so only groups that still have a live option come back.
            var deletedMGs = await _context.ItemTemplateModifierGroups
                .IgnoreQueryFilters()
                .Where(g => g.IsDeleted && restoredIds.Contains(g.ItemTemplateId) && g.OrganizationId == actor.OrganizationId && g.Options.Any(o => !o.IsDeleted))
                .ToListAsync(ct);

            // Only the group rows are reactivated. Options that are still deleted stay deleted.
            foreach (var mg in deletedMGs)
                mg.IsDeleted = false;

            // Every change above is committed in this single call. An exception here leaves the
            // database without any part of the restore.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "User {UserId} restored item template {ItemTemplateId} ({ItemName}), " +
                "cascaded to {ChildCount} children, parent restored: {ParentRestored}",
                actor.Id, id, itemTemplate.Name, restoredChildren, restoredParent);

            // Picks the message from what was restored beyond the template itself.
            var message = restoredChildren > 0
                ? $"Group and its {restoredChildren} item(s) restored successfully"
                : restoredParent
                    ? "Item and its group restored successfully"
                    : "Item restored successfully";

            // The flag is true when anything beyond the requested template was restored.
            return RestoreTemplateResult.SucceededResult(message, restoredChildren > 0 || restoredParent);
        }

        //=========================================================
        // Helper Methods
        //=========================================================
        /// <summary>
        /// Copy child components recursively for a new parent.
        /// </summary>
        private async Task CopyChildComponents(
            List<Item> originalComponents,
            int newParentId,
            int organizationId,
            Dictionary<int, int> originalToCopyMapping,
            bool includeProperties = true,
            CancellationToken ct = default)
        {
            // Each listed component is reloaded from the database with categories, components and,
            // optionally, properties and their calculations. The passed-in object is used only for
            // its Id, and a row that no longer loads is skipped.
            foreach (var originalChild in originalComponents)
            {
                // Load the child's own components for recursive copying
                IQueryable<Item> componentsQuery = _context.Items
                    .Include(i => i.Categories);
                
                if (includeProperties)
                {
                    componentsQuery = componentsQuery
                        .Include(i => i.Properties)
                            .ThenInclude(p => p.Calculations);
                }
                
                var fullOriginalChild = await componentsQuery
                    .Include(i => i.Components)
                    .FirstOrDefaultAsync(i => i.Id == originalChild.Id);

                if (fullOriginalChild == null)
                    continue;

                // Parent's visible "#N" suffix (if any) is our FIRST preference —
                // keeps Item and its child sub-items visually tied together.
                var parentGroupNumber = await _context.Items
                    .Where(i => i.Id == newParentId)
                    .Select(i => i.Name)
                    .FirstOrDefaultAsync();

                // Stays 0 when the parent name has no "#" or the text after the last "#" is not an
                // integer. TryParse also writes 0 on failure.
                int extractedParentId = 0;
                if (parentGroupNumber != null &&
                    parentGroupNumber.Contains("#"))
                {
                    // For a parent named "Widget #7", the text after the last "#" is "7", giving
                    // 7.
                    var numberPart = parentGroupNumber.Substring(parentGroupNumber.LastIndexOf("#") + 1).Trim();
                    if (int.TryParse(numberPart, out extractedParentId))
                    {
                        _logger.LogInformation("Extracted parent number suffix: {Number}", extractedParentId);
                    }
                }

                // Get the base name (without any existing " #" suffix) of the
                // child being copied so we can append a fresh, per-parent "#N".
                string childBaseName = fullOriginalChild.Name;
                // Cuts at the last "#", so "Bolt #2" becomes "Bolt". Any text after it is dropped
                // even when it is not a number.
                if (childBaseName.Contains("#"))
                {
                    // Remove trailing "#N" suffix to get base name
                    childBaseName = childBaseName.Substring(0, childBaseName.LastIndexOf("#")).TrimEnd();
                }

                // Reuse the parent's number when one exists; otherwise count the
                // existing items under this base name and take the next number.
                int childIndex;
                // A parent number of 0 or below falls through to counting. Only a positive suffix
                // is reused.
                if (extractedParentId > 0)
                {
                    childIndex = extractedParentId;
                    _logger.LogInformation("Using parent's number {Number} for child component", childIndex);
                }
                else
                {
                    // Counts live items named exactly the base name or "base #…". With 2 such
                    // items, the copy gets number 3, and 1 is added to the count.
                    childIndex = await _context.Items
                        .Where(i => !i.IsDeleted &&
                               (i.Name == childBaseName || i.Name.StartsWith(childBaseName + " #")))
                        .CountAsync() + 1;
                }

                // Example: the parent is "Widget #7" and the child is "Bolt #2". The copy is then
                // named "Bolt #7".
                string newName = $"{childBaseName} #{childIndex}";

                _logger.LogInformation("Creating child copy with name '{Name}' (base: '{BaseName}', number: {Number})", newName, childBaseName, childIndex);
                // With includeProperties false, HasCalculatedProperties is forced to false,
                // because no properties are copied.
                var childCopy = new Item
                {
                    Name = newName,
                    Description = fullOriginalChild.Description,
                    LocationId = fullOriginalChild.LocationId,
                    ParentItemId = newParentId,
                    OrganizationId = organizationId,
                    TemplateId = fullOriginalChild.TemplateId,
                    HasCalculatedProperties = includeProperties && fullOriginalChild.HasCalculatedProperties,

                    AutoGeneratedName = fullOriginalChild.AutoGeneratedName,
                    IsNameOverwritten = fullOriginalChild.IsNameOverwritten,

                    DirectCategoryIds = fullOriginalChild.DirectCategoryIds,
                    DirectCategorySyncIds = fullOriginalChild.DirectCategorySyncIds,

                    RowVersion = BitConverter.GetBytes(0)
                };

                _context.Items.Add(childCopy);
                // Saved immediately so the database-generated Id exists. The Id is needed for the
                // mapping, for ItemId on copied properties, and as the parent id in the recursive
                // call.
                await _context.SaveChangesAsync(ct);

                // Map the original child ID to the copy ID in the mapping dictionary
                originalToCopyMapping.Add(fullOriginalChild.Id, childCopy.Id);

                // Copy category associations
                if (fullOriginalChild.Categories?.Any() == true)
                {
                    foreach (var cat in fullOriginalChild.Categories)
                    {
                        // The same category entities are linked to the copy. The categories
                        // themselves are not duplicated.
                        childCopy.Categories.Add(cat);
                    }
                    await _context.SaveChangesAsync(ct);
                }

                // Copy properties only if includeProperties is true
                if (includeProperties && fullOriginalChild.Properties?.Any() == true)
                {
                    foreach (var originalProperty in fullOriginalChild.Properties)
                    {
                        // Each property is recreated for the copy, carrying over its value, type,
                        // options and flags.
                        var newProperty = new ItemProperty
                        {
                            ItemId = childCopy.Id,
                            PropertyName = originalProperty.PropertyName,
                            PropertyValue = originalProperty.PropertyValue,
                            DataType = originalProperty.DataType,
                            Options = originalProperty.Options,
                            IsOverwritten = originalProperty.IsOverwritten,
                            IsLocalProperty = originalProperty.IsLocalProperty
                        };

                        _context.ItemProperties.Add(newProperty);

                        // Copy calculations for this property
                        if (originalProperty.Calculations?.Any() == true)
                        {
                            foreach (var originalCalc in originalProperty.Calculations)
                            {
                                // A new calculation is built for each original one, attached to
                                // the new property rather than the original. The whole property
                                // batch is saved once per item.
                                var newCalc = new PropertyCalculation
                                {
                                    Name = originalCalc.Name,
                                    Expression = originalCalc.Expression,
                                    Priority = originalCalc.Priority,
                                    IsEnabled = originalCalc.IsEnabled
                                };
                                newProperty.Calculations.Add(newCalc);
                            }
                        }
                    }
                    await _context.SaveChangesAsync(ct);
                }

                // Recursively copy child components of this copied child
                if (fullOriginalChild.Components?.Any() == true)
                {
                    // Recursion uses the copy's Id as the new parent. Grandchildren therefore take
                    // their "#N" suffix from this copy's name, such as "Bolt #7".
                    await CopyChildComponents(
                        fullOriginalChild.Components.ToList(),
                        childCopy.Id,
                        organizationId,
                        originalToCopyMapping,
                        includeProperties,
                        ct);
                }
            }
        }
    }
}
