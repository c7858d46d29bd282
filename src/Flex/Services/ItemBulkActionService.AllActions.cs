/*
 * Performs bulk and single-item operations on one organization's catalog through a shared Entity
 * Framework context. It soft-deletes item templates in bulk, deep-copies a physical item with its
 * categories, properties, calculations, barcodes and nested components, and restores a
 * soft-deleted template. Each public method limits its lookup of the target to the acting user's
 * organization. The two copy entry points share the recursive CopyChildComponents, which passes an
 * original-to-copy id map down the tree and gives each child copy a '#' number. RestoreItemAsync
 * uses the template change log to confirm the deletion and to undo recent flag changes, then hands
 * descendants to RestoreDescendantsRecursively, whose edits are persisted by the caller's single
 * SaveChangesAsync.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class ItemBulkActionService : IItemBulkActionService
{
    /// <summary>
    /// The unit of work for every method. Entities loaded through it are tracked, so edits to them
    /// are written by the next SaveChangesAsync. The copy methods also open their transactions on
    /// its Database.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Used by the two copy methods to record the new item's creation, location and parent. The
    /// restore path instead adds ItemTemplateChangeLog rows to the context directly.
    /// </summary>
    private readonly IChangeLogService _changeLogService;
    private readonly IDefaultLocationService _defaultLocationService;
    private readonly ILogger<ItemBulkActionService> _logger;

    public ItemBulkActionService(
        ApplicationDbContext context,
        IChangeLogService changeLogService,
        IDefaultLocationService defaultLocationService,
        ILogger<ItemBulkActionService> logger)
    {
        _context = context;
        _changeLogService = changeLogService;
        _defaultLocationService = defaultLocationService;
        _logger = logger;
    }

    /// <summary>
    /// Soft-deletes the selected item templates of the actor's organization, together with their
    /// modifier-group links, in one save. Parent templates that still have live children are
    /// skipped. Unknown ids and ids from another organization are dropped by the query and are not
    /// reported.
    /// </summary>
    public async Task<BulkDeactivateResult> BulkDeactivateAsync(
        BulkDeactivateRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // A null or empty id list fails before any database access.
        if (request.ItemIds == null || !request.ItemIds.Any())
        {
            return new BulkDeactivateResult
            {
                Success = false,
                Message = "No items selected"
            };
        }

        var items = await _context.ItemTemplates
            .Where(it => request.ItemIds.Contains(it.Id)
                && it.OrganizationId == actor.OrganizationId)
            .ToListAsync(ct);

        // Reached when every id was unknown or belonged to another organization.
        if (!items.Any())
        {
            return new BulkDeactivateResult
            {
                Success = false,
                Message = "No matching items found"
            };
        }

        // Split parents from non-parents. Parents with at least one child must be skipped
        // so we don't leave orphaned children or silently delete a group that still has items.
        var parentIds = items.Where(it => it.IsParentTemplate).Select(it => it.Id).ToList();
        // The query is skipped when no selected item is a parent. The check reads the database as
        // it was before this call saves. A child that is itself in the same selection therefore
        // still counts as live and keeps its parent from being deactivated. Children that are
        // already soft-deleted do not count.
        var parentsWithChildren = parentIds.Count == 0
            ? new HashSet<int>()
            : (await _context.ItemTemplates
                .Where(t => t.ParentTemplateId != null
                    && parentIds.Contains(t.ParentTemplateId.Value)
                    && !t.IsDeleted)
                .Select(t => t.ParentTemplateId!.Value)
                .Distinct()
                .ToListAsync(ct)).ToHashSet();

        // Each selected template goes into exactly one of the two lists. Example: selecting parent
        // 5 (with a live child), parent 6 (no children) and plain item 9 gives skipped = [5] and
        // toDeactivate = [6, 9].
        var skipped = items.Where(it => parentsWithChildren.Contains(it.Id)).ToList();
        var toDeactivate = items.Where(it => !parentsWithChildren.Contains(it.Id)).ToList();

        foreach (var bi in toDeactivate)
        {
            // This is a soft delete. The row stays, so RestoreItemAsync can bring it back.
            bi.IsDeleted = true;
            bi.UpdatedAt = DateTime.UtcNow;
        }

        // Also soft-delete any modifier group rows linked to these items.
        var bulkIds = toDeactivate.Select(it => it.Id).ToList();
        // Only the links of deactivated templates are touched; skipped parents keep theirs. The
        // template flags and these link flags are written by the one SaveChangesAsync below.
        var bulkModGroups = await _context.ItemTemplateModifierGroups
            .Where(g => bulkIds.Contains(g.ItemTemplateId))
            .ToListAsync(ct);
        foreach (var g in bulkModGroups) g.IsDeleted = true;

        await _context.SaveChangesAsync(ct);
        _logger.LogInformation(
            "User {UserId} bulk deactivated {Count} item template(s): {ItemIds} (skipped {SkippedCount} group(s) with items)",
            actor.Id, toDeactivate.Count, string.Join(", ", toDeactivate.Select(i => i.Id)),
            skipped.Count);

        var message = $"{toDeactivate.Count} item(s) deactivated successfully";
        if (skipped.Count > 0)
        {
            message += $". Skipped {skipped.Count} group(s) that still contain items — deactivate those individually to include their items.";
        }

        // Success is false when everything was skipped. Example: selecting two parents that both
        // have live children returns Success = false with "0 item(s) deactivated successfully.
        // Skipped 2 group(s)…", so callers should show the message in either case.
        return new BulkDeactivateResult
        {
            Success = toDeactivate.Count > 0,
            Message = message
        };
    }

    /// <summary>
    /// Deep-copies one non-deleted item of the actor's organization inside a database transaction.
    /// Name, description and location come from the request; everything else comes from the
    /// original. Saves happen step by step because each dependent row needs the generated id of the
    /// row it hangs from. Any exception is logged and turned into an error result. The transaction
    /// is then disposed without a commit, which rolls back every save made so far.
    /// </summary>
    public async Task<CopyItemResult> CopyAsync(
        CopyItemRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        try
        {
            // Every SaveChangesAsync below runs inside this transaction, so the copy's rows are
            // committed only at CommitAsync.
            using var transaction = await _context.Database.BeginTransactionAsync(ct);

            // Maps original item ids to their copies. The root is added first, and
            // CopyChildComponents adds each copied component. Dictionary.Add throws on a repeated
            // key, which ends in the catch block and rolls the copy back.
            var originalToCopyMapping = new Dictionary<int, int>();

            // Loads properties with calculations, direct components with their properties and
            // calculations, the parent, barcodes and categories, so the root needs no further
            // lookups.
            var originalItem = await _context.Items
                .Include(i => i.Properties)
                    .ThenInclude(p => p.Calculations)
                .Include(i => i.Components)
                    .ThenInclude(c => c.Properties)
                        .ThenInclude(p => p.Calculations)
                .Include(i => i.ParentItem)
                .Include(i => i.Barcodes)
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == request.OriginalItemId && !i.IsDeleted && i.OrganizationId == actor.OrganizationId);

            if (originalItem == null)
            {
                return CopyItemResult.NotFound();
            }

            var newItem = new Item
            {
                Name = request.Name,
                Description = request.Description,
                LocationId = request.LocationId,
                OrganizationId = actor.OrganizationId,
                TemplateId = originalItem.TemplateId,
                HasCalculatedProperties = originalItem.HasCalculatedProperties,
                AutoGeneratedName = originalItem.AutoGeneratedName,
                IsNameOverwritten = originalItem.IsNameOverwritten || request.Name != originalItem.AutoGeneratedName,
                DirectCategoryIds = originalItem.DirectCategoryIds,
                DirectCategorySyncIds = originalItem.DirectCategorySyncIds,
                RowVersion = BitConverter.GetBytes(0)
            };

            // Without the request flag, the copy is created as a top-level item even when the
            // original had a parent.
            if (request.CopyParentRelationship && originalItem.ParentItemId.HasValue)
            {
                newItem.ParentItemId = originalItem.ParentItemId;
            }

            _context.Items.Add(newItem);
            // Saving here makes the database assign newItem.Id. The mapping, properties, barcodes
            // and child components all reference that id.
            await _context.SaveChangesAsync(ct);
            originalToCopyMapping.Add(originalItem.Id, newItem.Id);

            // Links the copy to the same category entities rather than creating new categories, so
            // the copy appears under every category of the original.
            if (originalItem.Categories?.Any() == true)
            {
                foreach (var category in originalItem.Categories)
                {
                    newItem.Categories.Add(category);
                }
                await _context.SaveChangesAsync(ct);
            }

            if (originalItem.Properties?.Any() == true)
            {
                // Properties with these names are left out of the copy. Matching ignores case, so
                // "total cost" is skipped too. CopyAjaxAsync has no such exclusion.
                var excludedPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Shipping Cost", "Total Cost"
                };

                foreach (var originalProperty in originalItem.Properties)
                {
                    if (excludedPropertyNames.Contains(originalProperty.PropertyName))
                    {
                        continue;
                    }

                    var newProperty = new ItemProperty
                    {
                        ItemId = newItem.Id,
                        PropertyName = originalProperty.PropertyName,
                        PropertyValue = originalProperty.PropertyValue,
                        DataType = originalProperty.DataType,
                        Options = originalProperty.Options,
                        IsOverwritten = originalProperty.IsOverwritten,
                        IsLocalProperty = originalProperty.IsLocalProperty
                    };

                    _context.ItemProperties.Add(newProperty);

                    if (originalProperty.Calculations?.Any() == true)
                    {
                        foreach (var calculation in originalProperty.Calculations)
                        {
                            var newCalculation = new PropertyCalculation
                            {
                                Name = calculation.Name,
                                Expression = calculation.Expression,
                                Priority = calculation.Priority,
                                IsEnabled = calculation.IsEnabled
                            };
                            // Calculations are attached through the navigation collection. They
                            // are inserted with their property by the save below and take its id
                            // automatically.
                            newProperty.Calculations.Add(newCalculation);
                        }
                    }
                }
                await _context.SaveChangesAsync(ct);
            }

            if (originalItem.Barcodes?.Any() == true)
            {
                foreach (var originalBarcode in originalItem.Barcodes)
                {
                    // Each barcode is copied with the same value, type and primary flag, a fresh
                    // creation time, and the actor's organization.
                    var newBarcode = new ItemBarcode
                    {
                        ItemId = newItem.Id,
                        OrganizationId = actor.OrganizationId,
                        BarcodeValue = originalBarcode.BarcodeValue,
                        Type = originalBarcode.Type,
                        IsPrimary = originalBarcode.IsPrimary,
                        CreatedAt = DateTime.UtcNow,
                        RowVersion = BitConverter.GetBytes(0)
                    };
                    _context.ItemBarcodes.Add(newBarcode);
                }
                await _context.SaveChangesAsync(ct);
            }

            // Components are copied only on request. IncludeChildProperties decides whether their
            // properties and calculations come along.
            if (request.CopyChildComponents && originalItem.Components?.Any() == true)
            {
                await CopyChildComponents(
                    originalItem.Components.ToList(),
                    newItem.Id,
                    actor.OrganizationId,
                    originalToCopyMapping,
                    request.IncludeChildProperties,
                    ct);
            }

            // Logs the creation first. The location and the parent are then logged as separate
            // changes, each only when the copy has one.
            await _changeLogService.LogItemCreatedAsync(newItem, actor.Id);

            if (newItem.LocationId.HasValue)
            {
                await _changeLogService.LogItemChangeAsync(
                    newItem,
                    ChangeType.LocationChanged,
                    actor.Id,
                    newLocationId: newItem.LocationId);
            }

            if (newItem.ParentItemId.HasValue)
            {
                await _changeLogService.LogItemChangeAsync(
                    newItem,
                    ChangeType.ParentChanged,
                    actor.Id,
                    newParentItemId: newItem.ParentItemId);
            }

            await transaction.CommitAsync(ct);

            return CopyItemResult.Ok(newItem.Name, originalItem.TemplateId);
        }
        catch (Exception ex)
        {
            // The exception message is passed back to the caller inside the result.
            _logger.LogError(ex, "Error copying item {ItemId}", request.OriginalItemId);
            return CopyItemResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Copy variant where each part (properties, barcodes, components, parent) is switched on by
    /// its own request flag. A null name or location falls back to a value derived from the
    /// original. Unlike CopyAsync, it copies every property, logs an extra Added change, and
    /// returns the new id with a details URL. On any exception the uncommitted transaction is
    /// disposed, which rolls it back, and the message is returned in the result.
    /// </summary>
    public async Task<CopyAjaxResult> CopyAjaxAsync(
        CopyItemAjaxRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        try
        {
            using var transaction = await _context.Database.BeginTransactionAsync(ct);
            var originalToCopyMapping = new Dictionary<int, int>();
            var organizationId = actor.OrganizationId;

            var originalItem = await _context.Items
                .Include(i => i.Properties).ThenInclude(p => p.Calculations)
                .Include(i => i.Components).ThenInclude(c => c.Properties).ThenInclude(p => p.Calculations)
                .Include(i => i.ParentItem)
                .Include(i => i.Barcodes)
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == request.ItemId && !i.IsDeleted && i.OrganizationId == organizationId, ct);

            if (originalItem == null)
            {
                return new CopyAjaxResult { Success = false, Message = "Original item not found" };
            }

            // The name defaults to "<original name> - Copy" and the location to the original's
            // when the request leaves them null. IsNameOverwritten becomes newly true only for an
            // explicit name that differs from the auto name. A NewName of null keeps the
            // original's flag, even though the default name ends in " - Copy".
            var newItem = new Item
            {
                Name = request.NewName ?? $"{originalItem.Name} - Copy",
                Description = originalItem.Description,
                LocationId = request.NewLocationId ?? originalItem.LocationId,
                ParentItemId = request.CopyParentRelationship ? originalItem.ParentItemId : null,
                OrganizationId = organizationId,
                TemplateId = originalItem.TemplateId,
                HasCalculatedProperties = originalItem.HasCalculatedProperties,
                AutoGeneratedName = originalItem.AutoGeneratedName,
                IsNameOverwritten = originalItem.IsNameOverwritten || (request.NewName != null && request.NewName != originalItem.AutoGeneratedName),
                DirectCategoryIds = originalItem.DirectCategoryIds,
                DirectCategorySyncIds = originalItem.DirectCategorySyncIds,
                RowVersion = BitConverter.GetBytes(0)
            };

            _context.Items.Add(newItem);
            await _context.SaveChangesAsync(ct);

            if (originalItem.Categories?.Any() == true)
            {
                foreach (var category in originalItem.Categories)
                {
                    newItem.Categories.Add(category);
                }
                await _context.SaveChangesAsync(ct);
            }

            // Copies every property when requested, without the name exclusions that CopyAsync
            // applies.
            if (request.CopyProperties && originalItem.Properties?.Any() == true)
            {
                foreach (var originalProperty in originalItem.Properties)
                {
                    var newProperty = new ItemProperty
                    {
                        ItemId = newItem.Id,
                        PropertyName = originalProperty.PropertyName,
                        PropertyValue = originalProperty.PropertyValue,
                        DataType = originalProperty.DataType,
                        Options = originalProperty.Options,
                        IsOverwritten = originalProperty.IsOverwritten,
                        IsLocalProperty = originalProperty.IsLocalProperty
                    };

                    _context.ItemProperties.Add(newProperty);

                    if (originalProperty.Calculations?.Any() == true)
                    {
                        foreach (var calculation in originalProperty.Calculations)
                        {
                            var newCalculation = new PropertyCalculation
                            {
                                Name = calculation.Name,
                                Expression = calculation.Expression,
                                Priority = calculation.Priority,
                                IsEnabled = calculation.IsEnabled
                            };
                            newProperty.Calculations.Add(newCalculation);
                        }
                    }
                }
                await _context.SaveChangesAsync(ct);
            }

            if (request.CopyBarcodes && originalItem.Barcodes?.Any() == true)
            {
                foreach (var originalBarcode in originalItem.Barcodes)
                {
                    var newBarcode = new ItemBarcode
                    {
                        ItemId = newItem.Id,
                        OrganizationId = organizationId,
                        BarcodeValue = originalBarcode.BarcodeValue,
                        Type = originalBarcode.Type,
                        IsPrimary = originalBarcode.IsPrimary,
                        CreatedAt = DateTime.UtcNow,
                        RowVersion = BitConverter.GetBytes(0)
                    };
                    _context.ItemBarcodes.Add(newBarcode);
                }
                await _context.SaveChangesAsync(ct);
            }

            if (request.CopyChildComponents && originalItem.Components?.Any() == true)
            {
                // Child properties follow the same CopyProperties flag as the root.
                await CopyChildComponents(originalItem.Components.ToList(), newItem.Id, organizationId, originalToCopyMapping, request.CopyProperties, ct);
            }

            await _changeLogService.LogItemCreatedAsync(newItem, actor.Id);
            // Records both a creation entry and an Added change for the copy.
            await _changeLogService.LogItemChangeAsync(newItem, ChangeType.Added, actor.Id);

            // newItem.ParentItemId is non-null only when the flag was set and the original had a
            // parent, so a parent change is logged exactly when one was copied.
            if (request.CopyParentRelationship && originalItem.ParentItemId != null && newItem.ParentItemId != null)
            {
                await _changeLogService.LogItemChangeAsync(newItem, ChangeType.ParentChanged, actor.Id,
                    oldParentItemId: null, newParentItemId: newItem.ParentItemId);
            }

            if (newItem.LocationId != null)
            {
                await _changeLogService.LogItemChangeAsync(newItem, ChangeType.LocationChanged, actor.Id,
                    oldLocationId: null, newLocationId: newItem.LocationId);
            }

            await transaction.CommitAsync(ct);

            // RedirectUrl points at the new item's details page, so the client can navigate
            // without another lookup.
            return new CopyAjaxResult
            {
                Success = true,
                Message = "Item copied successfully",
                NewItemId = newItem.Id,
                NewItemName = newItem.Name,
                RedirectUrl = $"/Items/Details/{newItem.Id}"
            };
        }
        catch (Exception ex)
        {
            return new CopyAjaxResult { Success = false, Message = $"Error copying item: {ex.Message}" };
        }
    }

    /// <summary>
    /// Copies each component under newParentId, depth first. A child is saved first, then its
    /// categories and properties, and then its own components through recursion with the copy as
    /// their parent. Every child is reloaded from the database because the list passed in carries
    /// at most one level of components and may lack properties.
    /// </summary>
    private async Task CopyChildComponents(
        List<Item> originalComponents,
        int newParentId,
        int organizationId,
        Dictionary<int, int> originalToCopyMapping,
        bool includeProperties = true,
        CancellationToken ct = default)
    {
        foreach (var originalChild in originalComponents)
        {
            var childQuery = _context.Items.AsQueryable();

            // Properties and calculations are loaded only when they will be copied.
            if (includeProperties)
            {
                childQuery = childQuery
                    .Include(i => i.Properties)
                        .ThenInclude(p => p.Calculations);
            }

            // Include(Components) loads only direct children; the recursion below reloads each of
            // them in turn. Deleted or missing components are skipped together with their whole
            // subtree.
            var fullOriginalChild = await childQuery
                .Include(i => i.Components)
                .Include(i => i.Categories)
                .FirstOrDefaultAsync(i => i.Id == originalChild.Id && !i.IsDeleted);

            if (fullOriginalChild == null) continue;

            // The new parent's name is read again for each child. A trailing "#<number>" in that
            // name decides the child's number.
            var newParentName = await _context.Items
                .Where(i => i.Id == newParentId)
                .Select(i => i.Name)
                .FirstOrDefaultAsync();

            // The text after the last '#' is trimmed and parsed. When it is not a whole number,
            // TryParse leaves parentNumber at 0. Example: "Shelf #3" gives 3, and "Shelf #A" gives
            // 0.
            int parentNumber = 0;
            if (newParentName != null && newParentName.Contains("#"))
            {
                var parentNumStr = newParentName.Substring(newParentName.LastIndexOf("#") + 1).Trim();
                if (int.TryParse(parentNumStr, out parentNumber))
                {
                    _logger.LogInformation("Extracted parent number suffix: {Number}", parentNumber);
                }
            }

            // Drops the child's own '#' suffix, so "Bin #7" becomes the base "Bin" and gets a new
            // number below.
            var baseName = fullOriginalChild.Name;
            if (baseName.Contains("#"))
            {
                baseName = baseName.Substring(0, baseName.LastIndexOf("#")).TrimEnd();
            }

            int itemNumber;
            // A positive parent number is reused, so under "Shelf #3" the child becomes "Bin #3".
            // Otherwise the number is one more than the count of non-deleted items named exactly
            // the base or starting with the base plus " #". Example: with "Bin" and "Bin #2"
            // present, the copy is named "Bin #3".
            if (parentNumber > 0)
            {
                itemNumber = parentNumber;
                _logger.LogInformation("Using parent's number {Number} for child component", itemNumber);
            }
            else
            {
                itemNumber = await _context.Items.Where(i => !i.IsDeleted &&
                     (i.Name == baseName || i.Name.StartsWith(baseName + " #")))
                    .CountAsync() + 1;
            }

            var copyName = $"{baseName} #{itemNumber}";

            _logger.LogInformation("Creating child copy with name '{Name}' (base: '{BaseName}', number: {Number})",
                copyName, baseName, itemNumber);

            // The child keeps its original location and goes under the new parent.
            // HasCalculatedProperties is cleared when properties are not copied, since the copy
            // then has none.
            var childCopy = new Item
            {
                Name = copyName,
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
            // Each child is saved on its own so that childCopy.Id exists for the mapping, for its
            // properties, and as the parent at the next recursion level.
            await _context.SaveChangesAsync(ct);
            originalToCopyMapping.Add(fullOriginalChild.Id, childCopy.Id);

            if (fullOriginalChild.Categories?.Any() == true)
            {
                foreach (var category in fullOriginalChild.Categories)
                {
                    childCopy.Categories.Add(category);
                }
                await _context.SaveChangesAsync(ct);
            }

            if (includeProperties && fullOriginalChild.Properties?.Any() == true)
            {
                foreach (var originalProperty in fullOriginalChild.Properties)
                {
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

                    if (originalProperty.Calculations?.Any() == true)
                    {
                        foreach (var calculation in originalProperty.Calculations)
                        {
                            var newCalculation = new PropertyCalculation
                            {
                                Name = calculation.Name,
                                Expression = calculation.Expression,
                                Priority = calculation.Priority,
                                IsEnabled = calculation.IsEnabled
                            };
                            newProperty.Calculations.Add(newCalculation);
                        }
                    }
                }
                await _context.SaveChangesAsync(ct);
            }

            // Recursion ends at components that have no children. Each level's copies take
            // childCopy as their parent, so the copied tree mirrors the shape of the original.
            if (fullOriginalChild.Components?.Any() == true)
            {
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

    /// <summary>
    /// Undeletes an item template of the actor's organization after confirming a deletion in its
    /// change log. When EntityOverride is set, it also reverts property, calculation and override
    /// flags that a recorded change made after the deletion and within the last hour, logging each
    /// reversal. Other templates get a single Restored entry. Descendants are optionally restored,
    /// and every change is written by one SaveChangesAsync.
    /// </summary>
    public async Task<RestoreItemResult> RestoreItemAsync(
        int id,
        bool restoreDescendants,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        // A fixed UTC cutoff, used when the item has no validation record. Deletion entries older
        // than it are ignored.
        var ignoreBeforeUtc = new DateTime(2025, 8, 17, 4, 7, 30, DateTimeKind.Utc);

        var item = await _context.ItemTemplates
            .Include(it => it.Properties)
                .ThenInclude(p => p.Calculations)
            .Include(it => it.ParentItemTemplate)
                .ThenInclude(p => p!.Properties)
            .Include(it => it.ParentItemTemplate)
                .ThenInclude(p => p!.ParentItemTemplate)
                    .ThenInclude(p => p!.Properties)
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == actor.OrganizationId, ct);

        if (item == null)
        {
            return new RestoreItemResult
            {
                Success = false,
                Message = "Item not found"
            };
        }

        // Deletion entries for this id are matched under both the Item and ItemTemplate entity
        // types and sorted newest first.
        var changeLogs = await _context.ItemTemplateChangeLogs
            .Where(l => (l.EntityType == "Item" || l.EntityType == "ItemTemplate")
                     && l.EntityId == id
                     && l.Action == "Deleted")
            .OrderByDescending(l => l.CreatedAt)
            .ToListAsync(ct);

        if (changeLogs.Any())
        {
            // When present, the item's newest validation record replaces the fixed cutoff. Only
            // deletion entries from that moment onward are kept.
            var val = await _context.ChangeLogValidations
                .Where(v => v.EntityType == "Item" && v.EntityId == id)
                .OrderByDescending(v => v.CreatedAt)
                .FirstOrDefaultAsync(ct);

            var cutoff = val?.CreatedAt ?? ignoreBeforeUtc;
            changeLogs = changeLogs.Where(l => l.CreatedAt >= cutoff)
                                   .OrderByDescending(l => l.CreatedAt)
                                   .ToList();
        }

        // Without a qualifying deletion entry, the item is left untouched, even if it is currently
        // flagged as deleted.
        if (!changeLogs.Any())
        {
            return new RestoreItemResult
            {
                Success = false,
                Message = "No deletion history found for this item"
            };
        }

        // The newest remaining deletion entry marks the deletion. Only property changes logged
        // after it are considered for reverting.
        var deletionTime = changeLogs.First().CreatedAt;

        // The revert path runs when EntityOverride is set and properties were loaded; otherwise
        // the else branch only logs the restore.
        if (item.EntityOverride && item.Properties != null)
        {
            foreach (var property in item.Properties)
            {
                // Finds the latest Changed or Added entry for this property name that falls both
                // within the past hour and after the deletion. An entry must meet both time
                // bounds.
                var recentPropertyLog = await _context.ItemTemplateChangeLogs
                    .Where(l => (l.EntityType == "Item" || l.EntityType == "ItemTemplate")
                             && l.EntityId == id
                             && l.FieldName == property.PropertyName
                             && (l.Action == "Changed" || l.Action == "Added")
                             && l.CreatedAt >= (DateTime.UtcNow.AddHours(-1))
                             && l.CreatedAt > deletionTime)
                    .OrderByDescending(l => l.CreatedAt)
                    .FirstOrDefaultAsync(ct);

                // OldValue must parse as a boolean; any other text leaves the property as it is.
                // Example: a latest entry with OldValue "False" while IsOverwritten is true sets
                // the flag back to false and logs the change from True to False.
                if (recentPropertyLog != null && bool.TryParse(recentPropertyLog.OldValue, out var oldOverwritten))
                {
                    if (property.IsOverwritten != oldOverwritten)
                    {
                        _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
                        {
                            EntityType = "ItemProperty",
                            EntityName = $"{property.PropertyName} on {item.Name}",
                            EntityId = property.Id,
                            UserId = actor.Id,
                            FieldName = property.PropertyName,
                            OldValue = property.IsOverwritten.ToString(),
                            NewValue = oldOverwritten.ToString(),
                            Action = "Changed",
                            CreatedAt = DateTime.UtcNow
                        });

                        property.IsOverwritten = oldOverwritten;
                    }
                }

                if (property.Calculations != null)
                {
                    foreach (var calculation in property.Calculations)
                    {
                        // Calculation entries are keyed in FieldName as
                        // "<property>.Calculation.<calculation>", with the same time window as
                        // properties.
                        var recentCalcLog = await _context.ItemTemplateChangeLogs
                            .Where(l => (l.EntityType == "Item" || l.EntityType == "ItemTemplate")
                                     && l.EntityId == id
                                     && (l.FieldName == $"{property.PropertyName}.Calculation.{calculation.Name}")
                                     && (l.Action == "Changed" || l.Action == "Added")
                                     && l.CreatedAt >= (DateTime.UtcNow.AddHours(-1))
                                     && l.CreatedAt > deletionTime)
                            .OrderByDescending(l => l.CreatedAt)
                            .FirstOrDefaultAsync(ct);

                        if (recentCalcLog != null && bool.TryParse(recentCalcLog.OldValue, out var oldEnabled))
                        {
                            if (calculation.IsEnabled != oldEnabled)
                            {
                                _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
                                {
                                    EntityType = "PropertyCalculation",
                                    EntityName = $"{calculation.Name} on {property.PropertyName}.{item.Name}",
                                    EntityId = calculation.Id,
                                    UserId = actor.Id,
                                    FieldName = $"{property.PropertyName}.Calculation.{calculation.Name}",
                                    OldValue = calculation.IsEnabled.ToString(),
                                    NewValue = oldEnabled.ToString(),
                                    Action = "Changed",
                                    CreatedAt = DateTime.UtcNow
                                });

                                calculation.IsEnabled = oldEnabled;
                            }
                        }
                    }
                }
            }

            // The EntityOverride flag follows the same window and rules. A matching entry's
            // OldValue restores the flag.
            var recentOverrideLog = await _context.ItemTemplateChangeLogs
                .Where(l => (l.EntityType == "Item" || l.EntityType == "ItemTemplate")
                         && l.EntityId == id
                         && l.FieldName == "EntityOverride"
                         && l.Action == "Changed"
                         && l.CreatedAt >= (DateTime.UtcNow.AddHours(-1))
                         && l.CreatedAt > deletionTime)
                .OrderByDescending(l => l.CreatedAt)
                .FirstOrDefaultAsync(ct);

            if (recentOverrideLog != null && recentOverrideLog.OldValue != null)
            {
                var oldValue = bool.Parse(recentOverrideLog.OldValue);
                if (item.EntityOverride != oldValue)
                {
                    _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
                    {
                        EntityType = "Item",
                        EntityName = item.Name,
                        EntityId = id,
                        UserId = actor.Id,
                        FieldName = "EntityOverride",
                        OldValue = item.EntityOverride.ToString(),
                        NewValue = oldValue.ToString(),
                        Action = "Changed",
                        CreatedAt = DateTime.UtcNow
                    });

                    item.EntityOverride = oldValue;
                }
            }
            else if (item.EntityOverride == false)
            {
                _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
                {
                    EntityType = "Item",
                    EntityName = item.Name,
                    EntityId = id,
                    UserId = actor.Id,
                    FieldName = "EntityOverride",
                    OldValue = bool.FalseString,
                    NewValue = bool.TrueString,
                    Action = "Changed",
                    CreatedAt = DateTime.UtcNow
                });

                item.EntityOverride = true;
            }
        }
        else
        {
            // Items without EntityOverride, or override items whose properties were not loaded,
            // record only a plain Restored entry.
            _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
            {
                EntityType = "Item",
                EntityName = item.Name,
                EntityId = id,
                UserId = actor.Id,
                Action = "Restored",
                CreatedAt = DateTime.UtcNow
            });
        }

        // Descendants are handled before the item's own flags are set. Their changes are tracked
        // on the same context and saved by the call below.
        if (restoreDescendants)
        {
            await RestoreDescendantsRecursively(id, actor.Id, actor.OrganizationId, ct);
        }

        // ManualEdit is cleared along with the deleted flag.
        item.IsDeleted = false;
        item.ManualEdit = false;
        item.UpdatedAt = DateTime.UtcNow;

        // One save persists the item, its reverted properties and calculations, the new log
        // entries and any restored descendants.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Restored item {ItemId} ({ItemName}) for user {UserId}",
            id, item.Name, actor.Id);

        return new RestoreItemResult
        {
            Success = true,
            Message = "Item restored successfully."
        };
    }

    /// <summary>
    /// Walks two kinds of children of parentId: first templates whose ParentTemplateId points at
    /// it, then templates whose PhysicalHierarchyParentId does. Each deleted child is undeleted,
    /// logged and recursed into. Nothing is saved here, so the caller must call SaveChangesAsync
    /// afterwards.
    /// </summary>
    private async Task RestoreDescendantsRecursively(int parentId, string userId, int organizationId, CancellationToken ct = default)
    {
        var children = await _context.ItemTemplates
            .Where(it => it.OrganizationId == organizationId && it.ParentTemplateId == parentId)
            .ToListAsync(ct);

        foreach (var child in children)
        {
            // A child that is not deleted is passed over together with everything beneath it.
            // Deleted grandchildren under a live child therefore stay deleted.
            if (!child.IsDeleted) continue;

            child.IsDeleted = false;
            child.ManualEdit = false;
            child.UpdatedAt = DateTime.UtcNow;

            _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
            {
                EntityType = "Item",
                EntityName = child.Name,
                EntityId = child.Id,
                UserId = userId,
                Action = "Restored",
                CreatedAt = DateTime.UtcNow
            });

            // Each restored entity stays tracked, so later queries return the same instance with
            // IsDeleted already false. A template reached twice, or through a cycle, is restored
            // once and the recursion stops there.
            await RestoreDescendantsRecursively(child.Id, userId, organizationId, ct);
        }

        var hierarchyChildren = await _context.ItemTemplates
            .Where(it => it.OrganizationId == organizationId && it.PhysicalHierarchyParentId == parentId)
            .ToListAsync(ct);

        foreach (var child in hierarchyChildren)
        {
            if (!child.IsDeleted) continue;
            // Skips templates that also point at parentId through ParentTemplateId, since the
            // first pass already handled them.
            if (children.Any(c => c.Id == child.Id)) continue;

            child.IsDeleted = false;
            child.ManualEdit = false;
            child.UpdatedAt = DateTime.UtcNow;

            // This pass logs the entry as ItemTemplate, whereas the first pass logs it as Item.
            _context.ItemTemplateChangeLogs.Add(new ItemTemplateChangeLog
            {
                EntityType = "ItemTemplate",
                EntityName = child.Name,
                EntityId = child.Id,
                UserId = userId,
                Action = "Restored",
                CreatedAt = DateTime.UtcNow
            });

            await RestoreDescendantsRecursively(child.Id, userId, organizationId, ct);
        }
    }
}
