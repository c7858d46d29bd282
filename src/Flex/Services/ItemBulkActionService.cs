/*
 * Soft-deletes item templates and copies items, all scoped to the acting user's organization.
 * Deactivation sets IsDeleted on templates and on their ItemTemplateModifierGroup join rows, then
 * saves once. The bulk path skips parents that still have active children, while the single path
 * either asks for confirmation or cascades to direct children. Copying clones an item with its
 * categories, properties, calculations, barcodes and, optionally, child components. It does this
 * inside one transaction, saving in stages so the new item's generated Id can be used as a foreign
 * key, and writes change-log entries before committing.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Item template bulk/batch actions - bulk deactivation, copy,
/// and the per-item deactivate-with-cascade flow.
/// </summary>
public partial class ItemBulkActionService : IItemBulkActionService
{
    /// <summary>
    /// Shared tracked context: every method here marks entities and relies on SaveChangesAsync to
    /// persist them.
    /// </summary>
    private readonly ApplicationDbContext _context;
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
    /// Partitions the requested templates into skipped parents and deactivatable ones. Example: ids
    /// 1, 2 and 3, where 1 is a parent with an active child, 2 is a parent whose children are all
    /// deleted and 3 is a plain item; 2 and 3 are deactivated and 1 is skipped.
    /// </summary>
    public async Task<BulkDeactivateResult> BulkDeactivateAsync(BulkDeactivateRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        // Null or empty selection fails before any database query.
        if (request.ItemIds == null || !request.ItemIds.Any())
        {
            return new BulkDeactivateResult { Success = false, Message = "No items selected" };
        }

        // Step 1: Get all items to deactivate
        var items = await _context.ItemTemplates
            .Where(it => request.ItemIds.Contains(it.Id) && it.OrganizationId == actor.OrganizationId)
            .ToListAsync(ct);

        // Ids from other organizations or unknown ids are dropped by the query; if none remain,
        // nothing is changed.
        if (!items.Any())
        {
            return new BulkDeactivateResult { Success = false, Message = "No matching items found" };
        }

        // Step 2: Check which parent items still have active children.
        var parentIds = items
            .Where(it => it.IsParentTemplate)
            .Select(it => it.Id)
            .ToList();

        // Only non-deleted children keep a parent from being deactivated. The query is skipped
        // when no selected item is a parent.
        var parentsWithChildren = parentIds.Count == 0
            ? new HashSet<int>()
            : (await _context.ItemTemplates
                .Where(t => t.ParentTemplateId != null && parentIds.Contains(t.ParentTemplateId.Value) && !t.IsDeleted)
                .Select(t => t.ParentTemplateId!.Value)
                .Distinct()
                .ToListAsync(ct))
              .ToHashSet();

        // Separate stubs (no children) from parents-with-children
        var skipped = items.Where(it => parentsWithChildren.Contains(it.Id)).ToList();
        // Each loaded item lands in exactly one of skipped or toDeactivate.
        var toDeactivate = items.Where(it => !parentsWithChildren.Contains(it.Id)).ToList();

        // Step 3: Deactivate the eligible items
        foreach (var it in toDeactivate)
        {
            it.IsDeleted = true;
            it.UpdatedAt = DateTime.UtcNow;
        }

        // Deactivate any ItemTemplateModifierGroup join records still referencing the
        // deactivated items, keeping templates consistent with direct DeactivateAsync.
        var deactivatedIds = toDeactivate.Select(it => it.Id).ToList();
        // An empty deactivatedIds list matches no join rows, so this is harmless when everything
        // was skipped.
        var orphanedJoinsForBulk = await _context.ItemTemplateModifierGroups
            .Where(g => deactivatedIds.Contains(g.ItemTemplateId))
            .ToListAsync(ct);
        foreach (var join in orphanedJoinsForBulk)
        {
            join.IsDeleted = true;
        }

        // Templates and join rows are written in one SaveChangesAsync call.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "User {UserId} bulk deactivated {Count} item template(s): {ItemIds} (skipped {SkippedCount} group(s) with items)",
            actor.Id,
            toDeactivate.Count,
            string.Join(", ", toDeactivate.Select(i => i.Id)),
            skipped.Count);

        // Build a response message
        var message = $"{toDeactivate.Count} item(s) deactivated successfully";
        // The skip note tells the user to use the single-item cascade path for those groups.
        if (skipped.Count > 0)
        {
            message += $". Skipped {skipped.Count} group(s) that still contain items — deactivate those individually to include their items.";
        }

        // Success is false when every matching item was skipped, even though the message is still
        // built.
        return new BulkDeactivateResult
        {
            Success = toDeactivate.Count > 0,
            Message = message
        };
    }

    /// <summary>
    /// Returns NotFound for ids outside the actor's organization. For a parent with active children
    /// and cascadeChildren false, it returns a prompt result and changes nothing, so the caller can
    /// retry with cascadeChildren true.
    /// </summary>
    public async Task<DeactivateTemplateResult> DeactivateAsync(int id, bool cascadeChildren, ApplicationUser actor, CancellationToken ct = default)
    {
        var itemTemplate = await _context.ItemTemplates
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == actor.OrganizationId, ct);

        if (itemTemplate == null)
        {
            return DeactivateTemplateResult.NotFoundResult();
        }

        var cascadedCount = 0;
        // Seeded with the template itself so join cleanup covers it as well as any cascaded
        // children.
        var deactivatedIds = new List<int> { id };

        // If it's a parent template, handle children
        if (itemTemplate.IsParentTemplate)
        {
            var children = await _context.ItemTemplates
                .Where(t => t.ParentTemplateId == id && !t.IsDeleted)
                .ToListAsync(ct);

            // Returning here happens before any entity is modified or saved.
            if (children.Count > 0 && !cascadeChildren)
            {
                // Signal the controller to prompt the user
                return DeactivateTemplateResult.RequiresCascadeResult(itemTemplate.Name, children.Count);
            }

            // Deactivate children too
            foreach (var child in children)
            {
                child.IsDeleted = true;
                child.UpdatedAt = DateTime.UtcNow;
                deactivatedIds.Add(child.Id);
            }
            // Counts only direct children that were still active; grandchildren are not loaded or
            // changed.
            cascadedCount = children.Count;
        }

        // The template is flagged last, after its children, and all flags are persisted by the
        // single save below.
        itemTemplate.IsDeleted = true;
        itemTemplate.UpdatedAt = DateTime.UtcNow;

        // Deactivate any ItemTemplateModifierGroup join records still referencing
        // the deactivated templates, so templates don't keep dangling modifier groups.
        var orphanedJoins = await _context.ItemTemplateModifierGroups
            .Where(g => deactivatedIds.Contains(g.ItemTemplateId))
            .ToListAsync(ct);
        foreach (var join in orphanedJoins)
        {
            join.IsDeleted = true;
        }

        // Template, children and join rows are saved together.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "User {UserId} deactivated item template {ItemTemplateId} ({ItemName}), cascaded to {ChildCount} children",
            actor.Id, id, itemTemplate.Name, cascadedCount);

        return DeactivateTemplateResult.SucceededResult(itemTemplate.Name, cascadedCount);
    }

    public async Task<CopyItemResult> CopyAsync(CopyItemRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        // Any exception, including from change logging, skips CommitAsync. The transaction is then
        // disposed uncommitted, so the staged saves are rolled back and an error result is
        // returned.
        try
        {
            // Begin transaction for data consistency
            using var transaction = await _context.Database.BeginTransactionAsync(ct);

            // Dictionary to track original-to-copy mapping for related child items
            var originalToCopyMapping = new Dictionary<int, int>();

            // Get the original item with all related data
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

            // Deleted items and items from other organizations are treated as not found, before
            // anything is written.
            if (originalItem == null)
            {
                return CopyItemResult.NotFound();
            }

            // Create the copy
            var newItem = new Item
            {
                Name = request.Name,
                Description = request.Description,
                LocationId = request.LocationId,
                OrganizationId = actor.OrganizationId,
                TemplateId = originalItem.TemplateId,
                HasCalculatedProperties = originalItem.HasCalculatedProperties,
                // Preserve naming system: keep auto-generated name tracking
                AutoGeneratedName = originalItem.AutoGeneratedName,
                // Mark as overwritten only if the name was different from the original's auto-generated name
                IsNameOverwritten = originalItem.IsNameOverwritten || (request.Name != originalItem.AutoGeneratedName),

                // Copy category assignments
                DirectCategoryIds = originalItem.DirectCategoryIds,
                DirectCategorySyncIds = originalItem.DirectCategorySyncIds,

                // Initialize RowVersion for concurrency checking
                RowVersion = BitConverter.GetBytes(0)
            };

            // Set parent if requested
            if (request.CopyParentRelationship && originalItem.ParentItemId.HasValue)
            {
                // Parent is copied only when both the request flag is set and the original has a
                // parent.
                newItem.ParentItemId = originalItem.ParentItemId;
            }

            _context.Items.Add(newItem);
            // This first save assigns newItem.Id, which the mapping, properties and barcodes below
            // need as a key.
            await _context.SaveChangesAsync(ct);

            // Track the parent mapping
            originalToCopyMapping[originalItem.Id] = newItem.Id;

            // Ensure the copy is assigned to all original categories
            if (originalItem.Categories?.Any() == true)
            {
                // The categories were loaded with the original, so adding them links the copy to
                // the existing category rows.
                foreach (var category in originalItem.Categories)
                {
                    newItem.Categories.Add(category);
                }
                await _context.SaveChangesAsync(ct);
            }

            // Copy properties (excluding system-calculated properties)
            if (originalItem.Properties?.Any() == true)
            {
                // Matching ignores case, so "Total Cost" and "SHIPPING COST" are also left out of
                // the copy.
                var systemCalculatedProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "total cost",
                    "shipping cost"
                };

                foreach (var property in originalItem.Properties)
                {
                    // Skip system-calculated properties
                    if (systemCalculatedProperties.Contains(property.PropertyName))
                    {
                        continue;
                    }

                    // Values, type, options and the override/local flags are copied as they are;
                    // the new row gets its own key on save.
                    var newProperty = new ItemProperty
                    {
                        ItemId = newItem.Id,
                        PropertyName = property.PropertyName,
                        PropertyValue = property.PropertyValue,
                        DataType = property.DataType,
                        Options = property.Options,
                        IsOverwritten = property.IsOverwritten,
                        IsLocalProperty = property.IsLocalProperty
                    };
                    _context.ItemProperties.Add(newProperty);

                    // Copy calculations for this property
                    if (property.Calculations?.Any() == true)
                    {
                        // Calculations are attached through the new property's navigation, so they
                        // are saved with it and receive its key.
                        foreach (var calculation in property.Calculations)
                        {
                            // Only name, expression, priority and enabled state are carried over.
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
                // One save writes all copied properties and their calculations.
                await _context.SaveChangesAsync(ct);
            }

            // Copy barcodes
            if (originalItem.Barcodes?.Any() == true)
            {
                foreach (var barcode in originalItem.Barcodes)
                {
                    // Barcode values are duplicated verbatim under the actor's organization with a
                    // fresh CreatedAt.
                    var newBarcode = new ItemBarcode
                    {
                        ItemId = newItem.Id,
                        OrganizationId = actor.OrganizationId,
                        BarcodeValue = barcode.BarcodeValue,
                        Type = barcode.Type,
                        IsPrimary = barcode.IsPrimary,
                        CreatedAt = DateTime.UtcNow,
                        // Initialize RowVersion for concurrency checking
                        RowVersion = BitConverter.GetBytes(0)
                    };
                    _context.ItemBarcodes.Add(newBarcode);
                }
                await _context.SaveChangesAsync(ct);
            }

            // Copy child components (recursive)
            if (request.CopyChildComponents && originalItem.Components?.Any() == true)
            {
                // The mapping already holds original Id to copy Id for the root item.
                // IncludeChildProperties is passed through for the component copies.
                await CopyChildComponents(
                    originalItem.Components.ToList(),
                    newItem.Id,
                    actor.OrganizationId,
                    originalToCopyMapping,
                    request.IncludeChildProperties,
                    ct);
            }

            // Log the item creation in change log
            await _changeLogService.LogItemCreatedAsync(newItem, actor.Id);

            // Log location assignment if a location was copied
            if (newItem.LocationId.HasValue)
            {
                // Logged as a move from no location, since the copy is new.
                await _changeLogService.LogItemChangeAsync(newItem, Models.ChangeType.LocationChanged, actor.Id,
                    oldLocationId: null, newLocationId: newItem.LocationId);
            }

            // Log parent change if parent was copied
            if (newItem.ParentItemId.HasValue)
            {
                // Records the inherited parent as a parent change on the new item.
                await _changeLogService.LogItemChangeAsync(newItem, Models.ChangeType.ParentChanged, actor.Id,
                    newParentId: newItem.ParentItemId);
            }

            // The staged saves become permanent only here, after all copying and logging has
            // succeeded.
            await transaction.CommitAsync(ct);

            // Returns the original's TemplateId, which the copy shares.
            return CopyItemResult.Ok(newItem.Name, originalItem.TemplateId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error copying item {ItemId}", request.OriginalItemId);
            // The exception message is passed to the caller in the error result.
            return CopyItemResult.Error(ex.Message);
        }
    }
}
