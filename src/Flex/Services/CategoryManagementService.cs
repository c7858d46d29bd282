/*
 * Creates, edits, re-parents and deletes an organization's item categories, links ordinary
 * categories to Template Builders, and adds or removes categories on item templates, returning
 * result objects instead of throwing for rule failures. The target category, template, item or
 * Template Builder is looked up within the acting user's organization. The Strict flag on inputs
 * turns on the tighter rules: length limits, sibling-name uniqueness, rejecting Template Builder
 * parents and treating the system category as absent. All work goes through one shared
 * ApplicationDbContext, with each query awaited in turn. After a parent link changes, the
 * propagation service recalculates the whole organization, and after global links change it syncs
 * each affected Template Builder; deletion is a soft delete run in one transaction that reassigns,
 * flags or clears the rows that refer to the category.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;

namespace Flex.Services
{
    /// <summary>
    ///     Web-independent category CRUD + assignment. JSON responses and action results are
    ///     composed by the callers.
    /// </summary>
    public sealed class CategoryManagementService : ICategoryManagementService
    {
        // Validation ---------------------------------------------------------

        public const int NameMaxLength = 100;
        /// <summary>
        /// Both limits apply only to strict writes and are measured on trimmed text; the messages
        /// in ValidateName and ValidateDescription spell out 100 and 2000 literally, so changing a
        /// limit means changing its message too.
        /// </summary>
        public const int DescriptionMaxLength = 2000;

        /// <summary>
        /// The one context shared by every method here; entities loaded through it stay tracked
        /// until a save, which several methods rely on when they batch edits.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ICategoryService _categoryService;
        /// <summary>
        /// Recalculates derived category data after parent links change, resolves ancestors when
        /// global links are added, and syncs Template Builders afterwards.
        /// </summary>
        private readonly ICategoryPropagationService _propagation;
        private readonly IDefaultCategoryService _defaultCategory;
        /// <summary>
        /// Persists the final direct-category list of an item template for ChangeItemAsync.
        /// </summary>
        private readonly IItemEditService _itemEdit;

        public CategoryManagementService(
            ApplicationDbContext context,
            ICategoryService categoryService,
            ICategoryPropagationService propagation,
            IDefaultCategoryService defaultCategory,
            IItemEditService itemEdit)
        {
            _context = context;
            _categoryService = categoryService;
            _propagation = propagation;
            _defaultCategory = defaultCategory;
            _itemEdit = itemEdit;
        }

        /// <summary>
        /// Validates the name and description, resolves the optional parent within the organization
        /// and, in strict mode, rejects a duplicate sibling name before inserting; the returned
        /// Level is the new category's depth, so a top-level category reports 0.
        /// </summary>
        public async Task<CategoryWriteResult> CreateAsync(CategoryWriteInput input, ApplicationUser actor, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(input);
            int orgId = actor.OrganizationId;
            // The name is trimmed once and that trimmed value is both validated and stored, so "
            // Tools " is saved as "Tools".
            string? trimmed = input.Name?.Trim();

            CategoryWriteResult? nameFailure = ValidateName(trimmed, input.Strict);
            if (nameFailure != null) return nameFailure;

            CategoryWriteResult? descFailure = ValidateDescription(input.Description, input.Strict);
            if (descFailure != null) return descFailure;

            ItemCategory? parent = null;
            // The parent must be in the same organization and must not be the system category; a
            // strict write also refuses a Template Builder-generated parent. Either miss reports
            // InvalidParent rather than NotFound.
            if (input.ParentCategoryId is int requestedParentId)
            {
                parent = await _context.ItemCategories.FirstOrDefaultAsync(
                    c => c.Id == requestedParentId && c.OrganizationId == orgId && !c.IsSystemCategory, ct);
                if (parent == null || (input.Strict && parent.TemplateBuilderId != null))
                    return InvalidParent();
            }

            // trimmed is non-null here because ValidateName has already rejected null or empty
            // names. A null parent id checks uniqueness among top-level categories.
            if (input.Strict && await SiblingNameTakenAsync(orgId, parent?.Id, trimmed!, null, ct))
            {
                return CategoryWriteResult.Conflict(
                    CategoryWriteProblem.DuplicateName,
                    "A category with this name already exists under the same parent.",
                    "name");
            }

            // Description handling differs by mode: strict turns a blank description into null,
            // while non-strict keeps the trimmed text, so "   " is stored as an empty string. The
            // parent's SyncId is copied alongside its id.
            var category = new ItemCategory
            {
                Name = trimmed!,
                Description = input.Strict ? NullIfBlank(input.Description) : input.Description?.Trim(),
                ParentCategoryId = parent?.Id,
                ParentCategorySyncId = parent?.SyncId,
                OrganizationId = orgId,
                CreatedAt = DateTime.UtcNow
            };
            _context.ItemCategories.Add(category);
            // LevelAsync runs after the save and walks upward from the parent, one query per
            // ancestor.
            await _context.SaveChangesAsync(ct);

            return new CategoryWriteResult
            {
                Status = CategoryWriteStatus.Ok,
                Category = category,
                Level = await LevelAsync(category.ParentCategoryId, ct)
            };
        }

        /// <summary>
        /// Applies name, description and parent edits to one local category. System and generated
        /// categories are refused, a new parent is checked for cycles against the organization's
        /// current tree, and an actual change of parent triggers an organization-wide recalculation
        /// reported through HierarchyChanged.
        /// </summary>
        public async Task<CategoryWriteResult> UpdateAsync(int categoryId, CategoryWriteInput input, ApplicationUser actor, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(input);
            int orgId = actor.OrganizationId;

            ItemCategory? category = await _context.ItemCategories.FirstOrDefaultAsync(
                c => c.Id == categoryId && c.OrganizationId == orgId, ct);
            // Only strict writes hide the system category (they treat it as nonexistent);
            // either way, never edit one locally.
            if (category == null || (input.Strict && category.IsSystemCategory))
                return CategoryWriteResult.NotFound();
            // Reached only in non-strict mode, where the system category is found but reported as
            // Invalid instead of NotFound.
            if (category.IsSystemCategory)
            {
                return CategoryWriteResult.Invalid(
                    CategoryWriteProblem.SystemCategory, "System categories cannot be edited.", "id");
            }
            // Generated categories belong to their Template Builder and are refused in both modes.
            if (category.TemplateBuilderId != null)
            {
                return CategoryWriteResult.Invalid(
                    CategoryWriteProblem.TemplateBuilderCategory,
                    "Cannot edit Template Builder-generated categories directly",
                    "id");
            }

            string? trimmed = null;
            // A strict update may omit Name to keep the current one; a non-strict update must
            // always send a name, because ValidateName fails on null.
            if (!input.Strict || input.Name != null)
            {
                trimmed = input.Name?.Trim();
                CategoryWriteResult? nameFailure = ValidateName(trimmed, input.Strict);
                if (nameFailure != null) return nameFailure;
            }

            CategoryWriteResult? descFailure = ValidateDescription(input.Description, input.Strict);
            if (descFailure != null) return descFailure;

            // Setting the parent to null clears it.
            int? targetParentId = input.SetParent ? input.ParentCategoryId : category.ParentCategoryId;
            // parent stays null both when the parent is cleared and when no parent change was
            // requested, which is why the later assignment is guarded by SetParent.
            ItemCategory? parent = null;
            if (input.SetParent && input.ParentCategoryId is int requestedParent)
            {
                // Self-parenting is rejected before any query runs.
                if (requestedParent == category.Id) return Circular();
                parent = await _context.ItemCategories.FirstOrDefaultAsync(
                    c => c.Id == requestedParent && c.OrganizationId == orgId && !c.IsSystemCategory, ct);
                if (parent == null || (input.Strict && parent.TemplateBuilderId != null))
                    return InvalidParent();

                // The whole id→parent map is loaded once so the descendant walk runs in memory.
                // Example: with 2 under 1 and 3 under 2, moving 1 under 3 finds 3 among 1's
                // descendants and returns Circular.
                Dictionary<int, int?> all = await ParentMapAsync(orgId, ct);
                if (DescendantIds(category.Id, all).Contains(parent.Id)) return Circular();
            }

            // The comparison ignores case, so renaming "tools" to "Tools" counts as unchanged: the
            // sibling check is skipped, yet the new casing is still saved below.
            bool nameChanged = trimmed != null &&
                               !string.Equals(trimmed, category.Name, StringComparison.OrdinalIgnoreCase);
            // The duplicate check runs only in strict mode and only when the name or parent would
            // change; exceptId keeps the category from colliding with its own row. The conflict
            // points at name when one was sent, otherwise at the parent that caused it.
            if (input.Strict &&
                (nameChanged || targetParentId != category.ParentCategoryId) &&
                await SiblingNameTakenAsync(orgId, targetParentId, trimmed ?? category.Name, category.Id, ct))
            {
                return CategoryWriteResult.Conflict(
                    CategoryWriteProblem.DuplicateName,
                    "A category with this name already exists under the same parent.",
                    trimmed != null ? "name" : "parentCategoryId");
            }

            // The old parent is captured before mutation so the reparent decision can be made
            // after the save.
            int? previousParentId = category.ParentCategoryId;
            if (trimmed != null) category.Name = trimmed;
            // Non-strict always overwrites, so a null Description clears it; strict leaves the
            // description untouched when null and clears it when blank.
            if (!input.Strict)
            {
                category.Description = input.Description?.Trim();
            }
            else if (input.Description != null)
            {
                category.Description = NullIfBlank(input.Description);
            }
            // SetParent with a null ParentCategoryId moves the category to the top level, clearing
            // both the id and the sync id.
            if (input.SetParent)
            {
                category.ParentCategoryId = parent?.Id;
                category.ParentCategorySyncId = parent?.SyncId;
            }
            category.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);

            // Setting the same parent again is not a reparent, so no recalculation runs for it.
            bool reparented = previousParentId != category.ParentCategoryId;
            if (reparented)
                await _propagation.RecalculateAllCategoriesForOrganizationAsync(orgId);

            return new CategoryWriteResult
            {
                Status = CategoryWriteStatus.Ok,
                Category = category,
                HierarchyChanged = reparented
            };
        }

        /// <summary>
        /// Applies a batch of parent changes in memory against the organization's categories and
        /// saves once. Entries naming an unknown category, a generated or system category, an
        /// unknown or system parent, or a parent that would form a cycle are skipped without
        /// failing the batch.
        /// </summary>
        public async Task<CategoryHierarchyResult> UpdateHierarchyAsync(
            IEnumerable<CategoryParentChange> changes, ApplicationUser actor, CancellationToken ct = default)
        {
            int orgId = actor.OrganizationId;
            List<ItemCategory> all = await _context.ItemCategories
                .Where(c => c.OrganizationId == orgId)
                .ToListAsync(ct);
            // byId holds the same tracked objects as all, so a parent edit made by an earlier
            // entry is visible to later ones.
            var byId = all.ToDictionary(c => c.Id);

            // Only the parent link (and its updated-at) is applied; names and
            // descriptions are owned by the individual category update call.
            int changed = 0;
            // A null changes sequence is treated as empty.
            foreach (CategoryParentChange change in changes ?? Enumerable.Empty<CategoryParentChange>())
            {
                if (!byId.TryGetValue(change.CategoryId, out ItemCategory? category)) continue;
                // Template Builder-generated and "No Category" categories are owned by their
                // generators, not by the hierarchy sync.
                if (category.TemplateBuilderId != null || category.IsSystemCategory) continue;

                ItemCategory? parent = null;
                // A null ParentCategoryId moves the category to the top level and needs no cycle
                // check.
                if (change.ParentCategoryId is int parentId)
                {
                    if (!byId.TryGetValue(parentId, out parent) || parent.IsSystemCategory) continue;
                    // The map is rebuilt from the tracked entities for each change so it reflects
                    // moves already applied in this batch. Example: changes [1 under 2, 2 under 1]
                    // apply the first, then the second finds 1 among 2's descendants and is
                    // skipped.
                    var parentOf = all.ToDictionary(c => c.Id, c => c.ParentCategoryId);
                    if (parent.Id == category.Id ||
                        DescendantIds(category.Id, parentOf).Contains(parent.Id))
                    {
                        continue; // cycle or self parent
                    }
                }

                category.ParentCategoryId = parent?.Id;
                category.ParentCategorySyncId = parent?.SyncId;
                category.UpdatedAt = DateTime.UtcNow;
                // changed counts applied entries, including ones that set the parent a category
                // already had, since no before/after comparison is made.
                changed++;
            }

            // The save runs before the early return, and propagation runs only if at least one
            // entry was applied; an all-skipped batch returns a default-constructed result.
            await _context.SaveChangesAsync(ct);
            if (changed == 0)
            {
                return new CategoryHierarchyResult();
            }

            // The template and item counts are taken from the propagation result.
            CategoryPropagationResult propagated = await _propagation
                .RecalculateAllCategoriesForOrganizationAsync(orgId);
            return new CategoryHierarchyResult
            {
                ChangedCount = changed,
                UpdatedTemplateCount = propagated.UpdatedTemplateCount,
                UpdatedItemCount = propagated.UpdatedItemCount
            };
        }

        /// <summary>
        /// Adds or removes links between ordinary categories and Template Builders, syncs each
        /// affected Template Builder to its item templates, and returns how many distinct Template
        /// Builders were affected. Changes naming a category or Template Builder outside the
        /// organization, a generated category, or a deleted Template Builder are ignored.
        /// </summary>
        public async Task<int> UpdateGlobalCategoriesAsync(
            IEnumerable<GlobalCategoryLinkChange> changes, ApplicationUser actor, CancellationToken ct = default)
        {
            int orgId = actor.OrganizationId;

            // The join is written directly so a link row is created once even when several of the
            // Template Builder's generated categories are relinked in the same request.
            var affectedTbIds = new HashSet<int>();
            // links.Local holds rows added in this request but not yet saved, which the database
            // query cannot see.
            DbSet<TemplateBuilderGlobalCategory> links = _context.Set<TemplateBuilderGlobalCategory>();
            foreach (GlobalCategoryLinkChange change in changes ?? Enumerable.Empty<GlobalCategoryLinkChange>())
            {
                ItemCategory? category = await _context.ItemCategories.FirstOrDefaultAsync(
                    c => c.Id == change.CategoryId && c.OrganizationId == orgId && c.TemplateBuilderId == null, ct);
                if (category == null) continue;

                TemplateBuilder? tb = await _context.TemplateBuilders.FirstOrDefaultAsync(
                    t => t.Id == change.TemplateBuilderId && t.OrganizationId == orgId && !t.IsDeleted, ct);
                if (tb == null) continue;

                // An add links the category and the ancestors returned by the propagation service;
                // a remove touches only the named category.
                if (change.Add)
                {
                    // Example: linking 12, whose ancestors are 5 and 1, to Template Builder 3
                    // covers (12,3), (5,3) and (1,3), skipping pairs that already exist.
                    var categoryIdsToAdd = new HashSet<int> { change.CategoryId };
                    categoryIdsToAdd.UnionWith(await _propagation.GetAncestorCategoryIdsAsync(change.CategoryId));

                    foreach (int catId in categoryIdsToAdd)
                    {
                        // A link removed earlier in this request is kept instead of being removed.
                        var pendingRemoval = _context.ChangeTracker.Entries<TemplateBuilderGlobalCategory>()
                            .FirstOrDefault(e => e.State == EntityState.Deleted
                                && e.Entity.CategoryId == catId
                                && e.Entity.TemplateBuilderId == change.TemplateBuilderId);
                        // Reverting a pending delete to Unchanged keeps the stored row, so an
                        // earlier removal in the same batch is cancelled rather than paired with a
                        // fresh insert.
                        if (pendingRemoval != null)
                        {
                            pendingRemoval.State = EntityState.Unchanged;
                            continue;
                        }

                        // Check both the stored links and the links added but not yet saved.
                        bool exists = await links.AnyAsync(
                            gc => gc.CategoryId == catId && gc.TemplateBuilderId == change.TemplateBuilderId,
                            ct) || links.Local.Any(
                            gc => gc.CategoryId == catId && gc.TemplateBuilderId == change.TemplateBuilderId);
                        if (!exists)
                            links.Add(new TemplateBuilderGlobalCategory
                            {
                                CategoryId = catId,
                                TemplateBuilderId = change.TemplateBuilderId
                            });
                    }

                    // An add marks the Template Builder affected even when every link already
                    // existed.
                    affectedTbIds.Add(change.TemplateBuilderId);
                    continue;
                }

                // Removal deletes only the stored link for this exact category, not its ancestors'
                // links, and marks the Template Builder affected only when such a row was found.
                TemplateBuilderGlobalCategory? existing = await links.FirstOrDefaultAsync(
                    gc => gc.CategoryId == change.CategoryId && gc.TemplateBuilderId == change.TemplateBuilderId,
                    ct);
                if (existing != null)
                {
                    links.Remove(existing);
                    affectedTbIds.Add(change.TemplateBuilderId);
                }
            }

            // One save covers every add and removal; the sync runs only after it.
            await _context.SaveChangesAsync(ct);

            foreach (int tbId in affectedTbIds)
                await _propagation.SyncTemplateBulderCategoriesToItemTemplatesAsync(tbId);

            // The count is of distinct Template Builders, not of link rows.
            return affectedTbIds.Count;
        }

        /// <summary>
        /// Soft-deletes one local category that has no children. Checks run in order: missing (or,
        /// when strict, system) is NotFound, system is Invalid, generated is Invalid, and any
        /// category naming it as parent is a Conflict; only then does the transaction begin.
        /// </summary>
        public async Task<CategoryWriteResult> DeleteAsync(int categoryId, ApplicationUser actor, bool strict = false, CancellationToken ct = default)
        {
            int orgId = actor.OrganizationId;
            ItemCategory? category = await _context.ItemCategories.FirstOrDefaultAsync(
                c => c.Id == categoryId && c.OrganizationId == orgId, ct);
            if (category == null || (strict && category.IsSystemCategory))
                return CategoryWriteResult.NotFound();

            if (category.IsSystemCategory)
            {
                return CategoryWriteResult.Invalid(
                    CategoryWriteProblem.SystemCategory, "System categories cannot be deleted.", "id");
            }

            if (category.TemplateBuilderId != null)
            {
                return CategoryWriteResult.Invalid(
                    CategoryWriteProblem.TemplateBuilderCategory,
                    "Template Builder-generated categories are removed by deleting their Template Builder.",
                    "id");
            }

            // Children are matched by parent id alone.
            if (await _context.ItemCategories.AnyAsync(c => c.ParentCategoryId == categoryId, ct))
            {
                return CategoryWriteResult.Conflict(
                    CategoryWriteProblem.HasChildren,
                    "Cannot delete category with child categories. Please move or delete child categories first.",
                    null);
            }

            // The transaction makes the soft delete and the dependent updates commit together; if
            // any step throws, the catch rolls them all back.
            await using IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync(ct);
            try
            {
                // Reassign primaries of live and draft templates to the default category, then
                // fix up membership denormalisation.
                List<ItemTemplate> primaryTemplates = await _context.ItemTemplates
                    .IgnoreQueryFilters()
                    .Where(it => it.OrganizationId == orgId && !it.IsDeleted && it.CategoryId == categoryId)
                    .ToListAsync(ct);
                // IgnoreQueryFilters bypasses the context's global filters, so the explicit
                // organization and IsDeleted conditions take their place. The default category is
                // fetched only when some template needs reassigning.
                if (primaryTemplates.Count > 0)
                {
                    ItemCategory defaultCategory = await _defaultCategory.GetDefaultCategoryAsync(orgId);
                    foreach (ItemTemplate primary in primaryTemplates)
                    {
                        primary.CategoryId = defaultCategory.Id;
                        primary.CategorySyncId = defaultCategory.SyncId;
                        primary.IsPendingSync = true;
                    }
                }

                // Like most dependent rows below, the category is soft-deleted and flagged
                // IsPendingSync instead of removed.
                category.IsDeleted = true;
                category.IsPendingSync = true;

                List<CategoryProperty> categoryProperties = await _context.CategoryProperties
                    .Where(cp => cp.CategoryId == categoryId)
                    .ToListAsync(ct);
                foreach (CategoryProperty cp in categoryProperties)
                {
                    cp.IsDeleted = true;
                    cp.IsPendingSync = true;
                }

                // removedAssignments sums item and template assignment rows; category property and
                // Template Builder option rows are soft-deleted but not counted.
                int removedAssignments = 0;

                List<ItemCategoryAssignment> invAssignments = await _context.ItemCategoryAssignments
                    .Where(a => a.CategoryId == categoryId)
                    .ToListAsync(ct);
                foreach (ItemCategoryAssignment a in invAssignments)
                {
                    a.IsDeleted = true;
                    a.IsPendingSync = true;
                    removedAssignments++;
                }

                List<ItemTemplateCategoryAssignment> tmplAssignments = await _context.ItemTemplateCategoryAssignments
                    .Where(a => a.CategoryId == categoryId)
                    .ToListAsync(ct);
                foreach (ItemTemplateCategoryAssignment a in tmplAssignments)
                {
                    a.IsDeleted = true;
                    a.IsPendingSync = true;
                    removedAssignments++;
                }

                List<TemplateBuilderPropertyOptionCategory> builderOptionCats =
                    await _context.TemplateBuilderPropertyOptionCategories
                        .Where(o => o.CategoryId == categoryId)
                        .ToListAsync(ct);
                foreach (TemplateBuilderPropertyOptionCategory o in builderOptionCats)
                {
                    o.IsDeleted = true;
                    o.IsPendingSync = true;
                }

                // Kit and bundle entries stay but lose both category id and sync id, and are
                // flagged for sync.
                List<KitItem> kitItemsInCategory = await _context.KitItems
                    .Where(k => k.CategoryId == categoryId)
                    .ToListAsync(ct);
                foreach (KitItem k in kitItemsInCategory)
                {
                    k.CategoryId = null;
                    k.CategorySyncId = null;
                    k.IsPendingSync = true;
                }

                List<BundleTemplateItem> bundleItemsInCategory = await _context.BundleTemplateItems
                    .Where(b => b.CategoryId == categoryId)
                    .ToListAsync(ct);
                foreach (BundleTemplateItem b in bundleItemsInCategory)
                {
                    b.CategoryId = null;
                    b.CategorySyncId = null;
                    b.IsPendingSync = true;
                }

                // Catalog rows only have CategoryId cleared; no sync flag is set on them.
                List<ItemCatalog> catalogsInCategory = await _context.Set<ItemCatalog>()
                    .Where(c => c.CategoryId == categoryId)
                    .ToListAsync(ct);
                foreach (ItemCatalog c in catalogsInCategory)
                    c.CategoryId = null;

                List<TemplateBuilderGlobalCategory> globalLinks = await _context.Set<TemplateBuilderGlobalCategory>()
                    .Where(gc => gc.CategoryId == categoryId)
                    .ToListAsync(ct);
                // Global links are removed outright rather than soft-deleted.
                _context.Set<TemplateBuilderGlobalCategory>().RemoveRange(globalLinks);

                // Both ids are turned into strings once for the JSON-list cleanup below.
                string categorySyncId = category.SyncId.ToString();
                string idStr = categoryId.ToString();

                // Contains on the JSON text is only a substring prefilter: for id 5 it also
                // matches "[15,25]". RemoveId then removes exact values only, so such rows report
                // no change. IsPendingSync is set only when the numeric list changes.
                foreach (Item inv in await _context.Items
                    .IgnoreQueryFilters()
                    .Where(i => i.OrganizationId == orgId && !i.IsDeleted
                        && i.DirectCategoryIds != null && i.DirectCategoryIds.Contains(idStr))
                    .ToListAsync(ct))
                {
                    (string? newIds, bool idsChanged) = RemoveId(inv.DirectCategoryIds, categoryId);
                    if (idsChanged)
                    {
                        inv.DirectCategoryIds = newIds;
                        inv.IsPendingSync = true;
                    }

                    (string? newSyncIds, bool syncIdsChanged) = RemoveSyncId(inv.DirectCategorySyncIds, categorySyncId);
                    if (syncIdsChanged)
                        inv.DirectCategorySyncIds = newSyncIds;
                }

                // Templates get the same substring prefilter and exact removal as items.
                foreach (ItemTemplate tmpl in await _context.ItemTemplates
                    .IgnoreQueryFilters()
                    .Where(t => t.OrganizationId == orgId && !t.IsDeleted
                        && t.DirectCategoryIds != null && t.DirectCategoryIds.Contains(idStr))
                    .ToListAsync(ct))
                {
                    (string? newIds, bool idsChanged) = RemoveId(tmpl.DirectCategoryIds, categoryId);
                    if (idsChanged)
                    {
                        tmpl.DirectCategoryIds = newIds;
                        tmpl.IsPendingSync = true;
                    }

                    (string? newSyncIds, bool syncIdsChanged) = RemoveSyncId(tmpl.DirectCategorySyncIds, categorySyncId);
                    if (syncIdsChanged)
                        tmpl.DirectCategorySyncIds = newSyncIds;
                }

                // A single save writes every change above, then the commit makes them durable
                // together.
                await _context.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);

                // ReassignedTemplateCount leaves drafts out even though their primaries were
                // reassigned too.
                return new CategoryWriteResult
                {
                    Status = CategoryWriteStatus.Ok,
                    Category = category,
                    ReassignedTemplateCount = primaryTemplates.Count(t => !t.IsDraft),
                    RemovedAssignmentCount = removedAssignments
                };
            }
            catch
            {
                // Rollback uses CancellationToken.None so it still runs when the caller's token
                // caused the failure; the original exception is then rethrown.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        }

        /// <summary>
        /// Applies a category to each eligible inventory item through the category service and
        /// returns how many were eligible, or null when the category is not in the organization.
        /// Example: ids [3, 3, 7, 9] with 9 deleted or in another organization apply to 3 and 7
        /// once each and return 2.
        /// </summary>
        public async Task<int?> AssignToInventoryItemsAsync(
            int categoryId, IEnumerable<int> itemIds, bool overrideExistingProperties,
            ApplicationUser actor, CancellationToken ct = default)
        {
            int orgId = actor.OrganizationId;

            if (!await _context.ItemCategories.AnyAsync(c => c.Id == categoryId && c.OrganizationId == orgId, ct))
                return null;

            // Duplicates are removed first so each item is applied once; the loop walks requested
            // to keep the caller's order.
            List<int> requested = (itemIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            List<int> allowed = await _context.Items
                .Where(i => requested.Contains(i.Id) && i.OrganizationId == orgId && !i.IsDeleted)
                .Select(i => i.Id)
                .ToListAsync(ct);

            // Sequential (not parallel) so the DbContext is never used concurrently.
            foreach (int itemId in requested.Where(allowed.Contains))
                await _categoryService.ApplyCategoryToItemAsync(itemId, categoryId, overrideExistingProperties);

            // The count is of eligible items, not of items whose properties actually changed.
            return allowed.Count;
        }

        /// <summary>
        /// Returns a non-draft template's primary category, its direct category ids and its
        /// included categories without soft-deleted ones, sorted by name; null when the template is
        /// missing, a draft, or in another organization. AsNoTracking keeps this read from
        /// attaching entities to the shared context.
        /// </summary>
        public async Task<ItemCategorySet?> GetItemCategoriesAsync(int itemTemplateId, int organizationId, CancellationToken ct = default)
        {
            ItemTemplate? template = await _context.ItemTemplates
                .AsNoTracking()
                .Include(t => t.Categories)
                .FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == organizationId && !t.IsDraft, ct);
            if (template == null)
                return null;

            return new ItemCategorySet
            {
                ItemId = template.Id,
                PrimaryCategoryId = template.CategoryId,
                DirectCategoryIds = ParseIds(template.DirectCategoryIds),
                Categories = template.Categories.Where(c => !c.IsDeleted).OrderBy(c => c.Name).ToList()
            };
        }

        /// <summary>
        /// Add and remove share one path: adding an existing category and removing an absent but
        /// existing category both return Ok without saving.
        /// </summary>
        public Task<ItemCategoryAssignResult> AddToItemAsync(
            int itemTemplateId, int categoryId, ApplicationUser actor, CancellationToken ct = default)
            => ChangeItemAsync(itemTemplateId, categoryId, add: true, actor, ct);

        public Task<ItemCategoryAssignResult> RemoveFromItemAsync(
            int itemTemplateId, int categoryId, ApplicationUser actor, CancellationToken ct = default)
            => ChangeItemAsync(itemTemplateId, categoryId, add: false, actor, ct);

        /// <summary>
        /// Reads the template's direct category ids, edits the list in memory and hands the whole
        /// new list to the item edit service. A result with Changed left unset means nothing was
        /// written.
        /// </summary>
        private async Task<ItemCategoryAssignResult> ChangeItemAsync(
            int itemTemplateId, int categoryId, bool add, ApplicationUser actor, CancellationToken ct)
        {
            int orgId = actor.OrganizationId;

            ItemTemplate? template = await _context.ItemTemplates
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == orgId && !t.IsDraft, ct);
            if (template == null)
                return ItemCategoryAssignResult.Fail(ItemCategoryAssignStatus.ItemNotFound, null);

            // Empty or malformed JSON gives an empty list, so an add then saves a list holding
            // only the new id.
            var ids = ParseIds(template.DirectCategoryIds).ToList();

            if (add)
            {
                ItemCategory? category = await _context.ItemCategories
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == orgId, ct);
                if (category == null)
                    return ItemCategoryAssignResult.Fail(ItemCategoryAssignStatus.CategoryNotFound, null);
                // Only the add path rejects the system category and generated categories.
                if (category.IsSystemCategory)
                {
                    return ItemCategoryAssignResult.Fail(
                        ItemCategoryAssignStatus.Invalid, "The default \"No Category\" cannot be assigned; remove the item's categories instead.");
                }
                if (category.TemplateBuilderId != null)
                {
                    return ItemCategoryAssignResult.Fail(
                        ItemCategoryAssignStatus.Invalid, "Template Builder categories are assigned by their Template Builder, not by hand.");
                }

                // Already present: Ok without saving and without Changed.
                if (ids.Contains(categoryId))
                    return new ItemCategoryAssignResult { Status = ItemCategoryAssignStatus.Ok };

                ids.Add(categoryId);
            }
            else
            {
                // Absent from the list: succeed without saving if the category exists in the
                // organization, otherwise CategoryNotFound. Removal makes no system or generated
                // check.
                if (!ids.Contains(categoryId))
                {
                    bool exists = await _context.ItemCategories.AnyAsync(c => c.Id == categoryId && c.OrganizationId == orgId, ct);
                    return exists
                        ? new ItemCategoryAssignResult { Status = ItemCategoryAssignStatus.Ok }
                        : ItemCategoryAssignResult.Fail(ItemCategoryAssignStatus.CategoryNotFound, null);
                }
                // RemoveAll drops every copy of the id, so [4, 8, 4] becomes [8].
                ids.RemoveAll(id => id == categoryId);
            }

            // This path changes which categories the item belongs to, so it is saved as an
            // item-level category change.
            SaveItemLevelCategoriesResult result = await _itemEdit.SaveItemLevelCategoriesAsync(
                new SaveItemLevelCategoriesRequest { ItemTemplateId = itemTemplateId, CategoryIds = ids },
                actor, ct);

            // Any failure from the save is reported as ItemNotFound, carrying the service's
            // message.
            if (!result.Success)
                return ItemCategoryAssignResult.Fail(ItemCategoryAssignStatus.ItemNotFound, result.Message);

            return new ItemCategoryAssignResult
            {
                Status = ItemCategoryAssignStatus.Ok,
                Changed = true,
                UpdatedInventoryCount = result.UpdatedInventoryCount
            };
        }

        // Shared helpers ------------------------------------------------------

        private static CategoryWriteResult? ValidateName(string? trimmed, bool strict)
        {
            // A null or empty name fails in both modes; whitespace-only names arrive here as empty
            // because both callers trim first.
            if (string.IsNullOrEmpty(trimmed))
            {
                return CategoryWriteResult.Invalid(CategoryWriteProblem.NameRequired, "Name is required", "name");
            }

            // Length is limited only in strict mode.
            if (strict && trimmed.Length > NameMaxLength)
            {
                return CategoryWriteResult.Invalid(
                    CategoryWriteProblem.NameTooLong, "Name must be 100 characters or fewer.", "name");
            }

            return null;
        }

        private static CategoryWriteResult? ValidateDescription(string? description, bool strict)
        {
            // Length is measured after trimming, so 1998 characters plus 10 spaces passes.
            // Non-strict writes have no limit.
            if (!strict || description == null || description.Trim().Length <= DescriptionMaxLength)
                return null;

            return CategoryWriteResult.Invalid(
                CategoryWriteProblem.DescriptionTooLong, "Description must be 2000 characters or fewer.", "description");
        }

        /// <summary>
        /// Shared by create and update so both report a bad parent the same way.
        /// </summary>
        private static CategoryWriteResult InvalidParent()
            => CategoryWriteResult.Invalid(
                CategoryWriteProblem.InvalidParent, "Invalid parent category", "parentCategoryId");

        private static CategoryWriteResult Circular()
            => CategoryWriteResult.Invalid(
                CategoryWriteProblem.CircularParent,
                "Cannot set parent to a descendant category",
                "parentCategoryId");

        /// <summary>
        /// Gives the trimmed value, or null for null, empty or whitespace-only input.
        /// </summary>
        private static string? NullIfBlank(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        ///   A strict write may not give one parent two children of the same name
        ///   (compared case-insensitively).
        /// </summary>
        private async Task<bool> SiblingNameTakenAsync(
            int orgId, int? parentId, string name, int? exceptId, CancellationToken ct)
        {
            // Both sides are lowered so the match ignores case inside the database query; a null
            // parentId matches top-level categories under EF Core's default null semantics. The
            // system category never counts as a sibling.
            string lowered = name.ToLower();
            return await _context.ItemCategories.AnyAsync(
                c => c.OrganizationId == orgId
                     && !c.IsSystemCategory
                     && c.ParentCategoryId == parentId
                     && (exceptId == null || c.Id != exceptId)
                     && c.Name.ToLower() == lowered,
                ct);
        }

        /// <summary>
        ///   The organization's category tree as an id→parent map, read without filtering so the
        ///   hierarchy guard sees every link the category table holds.
        /// </summary>
        private async Task<Dictionary<int, int?>> ParentMapAsync(int orgId, CancellationToken ct)
        {
            // Used by UpdateAsync for its cycle check; UpdateHierarchyAsync builds the same map
            // from entities it has already loaded.
            return await _context.ItemCategories
                .Where(c => c.OrganizationId == orgId)
                .Select(c => new { c.Id, c.ParentCategoryId })
                .ToDictionaryAsync(c => c.Id, c => c.ParentCategoryId, ct);
        }

        /// <summary>
        ///   The categories beneath <paramref name="categoryId"/> (excluding itself), walking an
        ///   id→parent map; seen-set ensures the walk terminates even on corrupt cyclic data.
        /// </summary>
        internal static HashSet<int> DescendantIds(int categoryId, IReadOnlyDictionary<int, int?> parentOf)
        {
            // Breadth-first: each dequeued id scans the whole map for its children, so cost grows
            // with map size times descendant count. Example: map {1:null, 2:1, 3:2, 4:1} gives {2,
            // 4, 3} for 1. The childId check keeps the start id out even if a cycle leads back to
            // it.
            var found = new HashSet<int>();
            var queue = new Queue<int>();
            queue.Enqueue(categoryId);
            while (queue.Count > 0)
            {
                int current = queue.Dequeue();
                foreach (KeyValuePair<int, int?> kv in parentOf)
                {
                    int childId = kv.Key;
                    if (kv.Value == current && childId != categoryId && found.Add(childId))
                        queue.Enqueue(childId);
                }
            }
            return found;
        }

        /// <summary>
        ///   Level = number of ancestors (a depth counter). Bounded by a seen-set so a corrupt
        ///   cyclic parent chain cannot hang the write.
        /// </summary>
        private async Task<int> LevelAsync(int? parentId, CancellationToken ct)
        {
            if (parentId == null) return 0;

            // Counts ancestors by following parent links one query at a time. Example: parent 7,
            // whose parent is top-level 3, gives 2. A missing row also ends the walk, since
            // FirstOrDefaultAsync returns null for the projected int?.
            int level = 0;
            var seen = new HashSet<int>();
            int? currentId = parentId;
            while (currentId != null && seen.Add(currentId.Value))
            {
                level++;
                int id = currentId.Value;
                currentId = await _context.ItemCategories
                    .Where(c => c.Id == id)
                    .Select(c => c.ParentCategoryId)
                    .FirstOrDefaultAsync(ct);
            }
            return level;
        }

        private static IReadOnlyList<int> ParseIds(string? json)
        {
            // Lenient reader: null, empty or malformed JSON and a JSON null literal all give an
            // empty list.
            if (string.IsNullOrEmpty(json))
                return Array.Empty<int>();
            try
            {
                return JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
            }
            catch (JsonException)
            {
                return Array.Empty<int>();
            }
        }

        private static (string? json, bool changed) RemoveId(string? json, int id)
        {
            // Unlike ParseIds, malformed JSON throws here, which inside DeleteAsync rolls the
            // transaction back. Removing 4 from "[4,9]" gives "[9]"; from "[4]" gives null, so an
            // emptied list is stored as null, not "[]"; an absent id returns the input unchanged.
            if (string.IsNullOrEmpty(json))
                return (json, false);
            var ids = JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
            if (!ids.Remove(id))
                return (json, false);
            return (ids.Count > 0 ? JsonSerializer.Serialize(ids) : null, true);
        }

        private static (string? json, bool changed) RemoveSyncId(string? json, string syncId)
        {
            // Same contract for sync ids; List.Remove matches exact, case-sensitive strings, so
            // stored values must use the same format as category.SyncId.ToString().
            if (string.IsNullOrEmpty(json))
                return (json, false);
            var ids = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            if (!ids.Remove(syncId))
                return (json, false);
            return (ids.Count > 0 ? JsonSerializer.Serialize(ids) : null, true);
        }
    }
}
