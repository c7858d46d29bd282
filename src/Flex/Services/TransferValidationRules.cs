/*
 * Checks whether location transfers are allowed, using EF Core queries on one shared
 * ApplicationDbContext, and loads item sets for transfers. ValidateTransfer and
 * ValidateKitTransfer run the same four checks in turn: location existence and status, item
 * placement within the source location tree, organization membership, and conflicts with active
 * transfers. Each failure is reported through the caller's addError callback as a field key and a
 * message, so one call can collect several errors. The queries are awaited one after another on
 * the shared context, never in parallel. GetItemsWithRelated collects items with their parents and
 * all descendants, and ValidateStatusTransition checks a status change without touching the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Validation rules for location transfer operations
/// </summary>
public sealed class TransferValidationRules(ApplicationDbContext context, ILogger logger)
{
    private readonly ApplicationDbContext _context = context;
    private readonly ILogger _logger = logger;

    /// <summary>
    /// Get the current location ID of a non-deleted item
    /// </summary>
    public async Task<int?> GetItemSourceLocation(int itemId)
    {
        // Only LocationId is projected, so the full entity is not loaded. If no non-deleted item
        // has this ID, the anonymous result is null and the method returns null.
        var item = await _context.Items
            .Where(i => i.Id == itemId && !i.IsDeleted)
            .Select(i => new { i.LocationId })
            .FirstOrDefaultAsync();
        
        return item?.LocationId;
    }

    /// <summary>
    /// Get items with their related items (parent items, child items, or both) with full location details
    /// </summary>
    public async Task<List<Item>> GetItemsWithRelated(List<int> itemIds, bool includeParent, bool includeChildren)
    {
        _logger.LogInformation($"Getting related items for: {string.Join(", ", itemIds)}, includeParent: {includeParent}, includeChildren: {includeChildren}");
        
        // Base items, parents and descendants all collect into this list. Overlaps among them are
        // removed once at the end rather than while adding.
        var result = new List<Item>();
        
        // Load base items with full Location details
        var baseItems = await _context.Items
            .Include(i => i.Location)
            .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted)
            .ToListAsync();
            
        result.AddRange(baseItems);
        _logger.LogInformation($"Base items loaded: {baseItems.Count}");
        
        if (includeParent)
        {
            // Distinct collapses siblings that share a parent into one lookup ID. For example,
            // base items 4 and 5 with parent 9 give parentIds [9].
            var parentIds = baseItems
                .Where(i => i.ParentItemId.HasValue)
                .Select(i => i.ParentItemId!.Value)
                .Distinct()
                .ToList();
            
            if (parentIds.Any())
            {
                _logger.LogInformation($"Loading {parentIds.Count} parent items");
                var parents = await _context.Items
                    .Include(i => i.Location)
                    .Where(i => parentIds.Contains(i.Id) && !i.IsDeleted)
                    .ToListAsync();
                // A parent that is also in itemIds is added a second time here. The DistinctBy at
                // the end removes that duplicate.
                result.AddRange(parents);
                _logger.LogInformation($"Loaded {parents.Count} parent items");
            }
        }
        
        if (includeChildren)
        {
            // This is a breadth-first walk with one query per dequeued ID. processedIds starts
            // with the base IDs, so a base item found as the child of another base item is not
            // added again. For example, itemIds [1], where 1 has child 2 and 2 has child 3:
            // dequeue 1 and add 2, dequeue 2 and add 3, dequeue 3 and find nothing. The result is
            // [1, 2, 3]. The set also stops the loop from revisiting an ID if parent links form a
            // cycle.
            var processedIds = new HashSet<int>(baseItems.Select(i => i.Id));
            var idsToProcess = new Queue<int>(baseItems.Select(i => i.Id));
            var childCount = 0;
            
            _logger.LogInformation("Starting recursive child item loading");
            
            while (idsToProcess.Count > 0)
            {
                var currentId = idsToProcess.Dequeue();
                var children = await _context.Items
                    .Include(i => i.Location)
                    .Where(i => i.ParentItemId == currentId && !i.IsDeleted)
                    .ToListAsync();
                
                foreach (var child in children)
                {
                    if (!processedIds.Contains(child.Id))
                    {
                        result.Add(child);
                        processedIds.Add(child.Id);
                        idsToProcess.Enqueue(child.Id); // Add for recursive processing
                        childCount++;
                    }
                }
            }
            
            _logger.LogInformation($"Loaded {childCount} child items");
        }
        
        // DistinctBy keeps the first entry for each ID, so base items win over the same item found
        // later as a parent. The logged count is taken after this deduplication.
        var finalResult = result.DistinctBy(i => i.Id).ToList();
        _logger.LogInformation($"Returning {finalResult.Count} total items after deduplication");
        
        return finalResult;
    }

    /// <summary>
    /// Validates that source and destination locations exist and are different
    /// </summary>
    public async Task<bool> ValidateLocations(int sourceLocationId, int destinationLocationId, int organizationId, Action<string, string> addError)
    {
        // The same-location check runs only when both IDs are positive. A zero or negative ID
        // skips its own lookup below, so source 0 with destination 5 checks only location 5.
        if (sourceLocationId > 0 && destinationLocationId > 0 && sourceLocationId == destinationLocationId)
        {
            addError("DestinationLocationId", "Source and destination locations must be different");
            return false;
        }

        // Load sequentially to avoid parallel DbContext operations
        Location? sourceLocation = null;
        // The lookup is filtered by organizationId, so a location belonging to another
        // organization reports the same "not found" error as a missing one. The method returns at
        // the first failure, so at most one location error is added per call.
        if (sourceLocationId > 0)
        {
            sourceLocation = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == sourceLocationId && 
                                         l.OrganizationId == organizationId);
            
            if (sourceLocation == null)
            {
                addError("SourceLocationId", "Source location not found or not accessible");
                return false;
            }
            
            if (sourceLocation.Status != LocationStatus.Active)
            {
                addError("SourceLocationId", "Source location is not active");
                return false;
            }
        }
                                         
        // The destination is loaded only after the source query has finished, which keeps both
        // queries sequential on the shared context.
        Location? destinationLocation = null;
        if (destinationLocationId > 0)
        {
            destinationLocation = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == destinationLocationId && 
                                         l.OrganizationId == organizationId);
            
            if (destinationLocation == null)
            {
                addError("DestinationLocationId", "Destination location not found or not accessible");
                return false;
            }
            
            if (destinationLocation.Status != LocationStatus.Active)
            {
                addError("DestinationLocationId", "Destination location is not active");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Validates that items exist, are not deleted, and are actually at the source location
    /// </summary>
    public async Task<bool> ValidateItemsAvailableForTransfer(int sourceLocationId, List<int> itemIds, Action<string, string> addError)
    {
        // A null or empty list is rejected with an error here. ValidateItemsNotInOtherTransfers,
        // by contrast, treats such a list as passing.
        if (itemIds == null || !itemIds.Any())
        {
            addError("ItemIds", "At least one item must be selected for transfer");
            return false;
        }

        // Exclude deleted items and items not at the source location
        var items = await _context.Items
            .Where(i => itemIds.Contains(i.Id) && 
                       !i.IsDeleted &&
                       i.LocationId == sourceLocationId)
            .ToListAsync();

        // When every requested item is deleted-free and at the source, the counts match and no
        // further queries run. Otherwise the missing IDs are looked up again to explain each
        // failure.
        if (items.Count != itemIds.Count)
        {
            var foundItemIds = items.Select(i => i.Id).ToList();
            var missingItemIds = itemIds.Except(foundItemIds).ToList();
            
            // Get details about missing items for better error reporting
            if (missingItemIds.Any())
            {
                // This query has no IsDeleted or location filter, so it finds deleted and
                // misplaced items. IDs that it still doesn't return are reported as not found
                // below.
                var missingItems = await _context.Items
                    .Where(i => missingItemIds.Contains(i.Id))
                    .ToListAsync();
                    
                foreach (var item in missingItems)
                {
                    if (item.IsDeleted)
                    {
                        addError("ItemIds", $"Item '{item.Name}' has been deleted and cannot be transferred");
                    }
                    else if (item.LocationId != sourceLocationId)
                    {
                        // Get location names for better error messages
                        var currentLocation = await _context.Locations
                            .FirstOrDefaultAsync(l => l.Id == item.LocationId);
                        // The source location name is fetched again for each misplaced item and is
                        // not filtered by organization. If it can't be found, the message shows
                        // "unknown location".
                        var sourceLocation = await _context.Locations
                            .FirstOrDefaultAsync(l => l.Id == sourceLocationId);
                        
                        var currentLocationName = currentLocation?.Name ?? "unknown location";
                        var sourceLocationName = sourceLocation?.Name ?? "unknown location";
                        
                        _logger.LogWarning($"Item validation error: Item '{item.Name}' (ID: {item.Id}) is at location ID: {item.LocationId} ('{currentLocationName}') but should be at source location ID: {sourceLocationId} ('{sourceLocationName}')");
                        
                        addError("ItemIds", $"Item '{item.Name}' (ID: {item.Id}) is not at the source location '{sourceLocationName}' (currently at: '{currentLocationName}', ID: {item.LocationId})");
                    }
                }
                
                // Check for items that don't exist at all
                var nonExistentItemIds = missingItemIds.Except(missingItems.Select(m => m.Id)).ToList();
                if (nonExistentItemIds.Any())
                {
                    foreach (var itemId in nonExistentItemIds)
                    {
                        addError("ItemIds", $"Item with ID {itemId} not found");
                    }
                }
            }
            // Once any requested item fails, the whole request fails, even if some errors came
            // only from the detail lookups.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Validates all items are not already in active transfers
    /// </summary>
    public async Task<bool> ValidateItemsNotInOtherTransfers(List<int> itemIds, Action<string, string> addError)
    {
        // Define active transfer statuses that would block a new transfer
        var activeStatuses = new[] { 
            TransferStatus.Pending, 
            TransferStatus.InTransit, 
            TransferStatus.AtWaypoint,
            TransferStatus.InTransitToWaypoint,
            TransferStatus.InTransitToDestination
        };

        // An empty or null list has nothing to conflict with, so it passes. Requiring at least one
        // item is left to the availability checks.
        if (itemIds == null || itemIds.Count == 0)
        {
            return true;
        }

        // The hash set gives fast membership tests in the in-memory filter below.
        var requested = itemIds.ToHashSet();

        // Get the organization IDs of the requested items to narrow down grouped transfer lines
        var organizationIds = await _context.Items
            .IgnoreQueryFilters()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => i.OrganizationId)
            .Distinct()
            .ToListAsync();

        // Lines with a single ItemId match directly. Grouped lines can't be matched by item ID in
        // SQL, so every active grouped line in the items' organizations is fetched and narrowed in
        // memory. Only the five listed statuses count as active, so Draft transfers do not block.
        var possibleConflicts = await _context.LocationTransferItems
            .Where(ti => (ti.ItemId != null && itemIds.Contains(ti.ItemId.Value))
                || (ti.GroupedItemIds != null && organizationIds.Contains(ti.Transfer.OrganizationId)))
            .Where(ti => activeStatuses.Contains(ti.Transfer.Status))
            .Include(ti => ti.Item)
            .Include(ti => ti.ItemTemplate)
            .Include(ti => ti.Transfer)
            .ToListAsync();

        // StockTransferLines.ItemIds gives the item IDs that each fetched line covers. A line
        // conflicts if any of those IDs is in the request.
        var existingTransferItems = possibleConflicts
            .Where(ti => StockTransferLines.ItemIds(ti).Any(requested.Contains))
            .ToList();

        if (existingTransferItems.Any())
        {
            foreach (var transferItem in existingTransferItems)
            {
                // Each conflicting line adds its own error. When neither a tracked item nor a
                // template is attached, the label falls back to the fixed text.
                var statusStr = transferItem.Transfer.Status.ToString();
                var label = transferItem.Item?.Name ?? transferItem.ItemTemplate?.Name ?? "Misc / untracked item";
                addError("ItemIds", $"Item '{label}' is already in an active transfer " +
                    $"(Transfer #{transferItem.Transfer.Id}, Status: {statusStr})");
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Validates items are at the source location or any of its child locations; a source location ID of 0 means items with no location
    /// </summary>
    public async Task<bool> ValidateItemsAvailableForTransferIncludingChildren(int sourceLocationId, List<int> itemIds, Action<string, string> addError)
    {
        if (itemIds == null || !itemIds.Any())
        {
            addError("ItemIds", "At least one item must be selected for transfer");
            return false;
        }

        // Special case: source location "None" (ID 0) only allows items without a location
        bool isNullLocation = sourceLocationId == 0;

        // Get all child location IDs to handle nested locations
        var childLocationIds = new HashSet<int>();
        if (!isNullLocation)
        {
            await GetChildLocationIds(sourceLocationId, childLocationIds);
            // The source is added after the walk, so Count - 1 in the log is the number of
            // descendant locations. Every allowed location ID ends up in this set.
            childLocationIds.Add(sourceLocationId); // Include the source location itself
            _logger.LogInformation($"Validating items for source location {sourceLocationId} and {childLocationIds.Count - 1} child locations");
        }
        else
        {
            _logger.LogInformation("Validating items with no location assigned (source location ID = 0)");
        }

        // Exclude deleted items and items outside the source location tree
        var items = await _context.Items
            .Where(
                i => itemIds.Contains(i.Id)
                && !i.IsDeleted
                && (isNullLocation
                    ? i.LocationId == null || i.LocationId == 0 // Handle null and 0 locations
                    : (i.LocationId == sourceLocationId
                        || (i.LocationId != null && childLocationIds.Contains(i.LocationId.Value))))
                // Include items directly at source or at child locations
                )
                .ToListAsync();

        // As in ValidateItemsAvailableForTransfer, a count mismatch triggers detail lookups. Here
        // Location is included so that messages can name the item's current place.
        if (items.Count != itemIds.Count)
        {
            var foundItemIds = items.Select(i => i.Id).ToList();
            var missingItemIds = itemIds.Except(foundItemIds).ToList();
            
            if (missingItemIds.Any())
            {
                _logger.LogWarning($"Found {missingItemIds.Count} missing items during validation");
                
                // Get details about missing items for better error reporting
                var missingItems = await _context.Items
                    .Include(i => i.Location)
                    .Where(i => missingItemIds.Contains(i.Id))
                    .ToListAsync();

                foreach (var item in missingItems)
                {
                    if (item.IsDeleted)
                    {
                        addError("ItemIds", $"Item '{item.Name}' has been deleted and cannot be transferred");
                    }
                    else if (isNullLocation)
                    {
                        // In None mode, a non-deleted item fails only because it has a location.
                        // The check guards the message against items that have none.
                        if (item.LocationId != null && item.LocationId != 0)
                        {
                            var currentLocationName = item.Location?.Name ?? "unknown location";
                            addError("ItemIds", $"Item '{item.Name}' has a location assigned (currently at: {currentLocationName}). Only items with no location can be transferred from 'None'.");
                        }
                    }
                    else if (item.LocationId == null || item.LocationId == 0)
                    {
                        addError("ItemIds", $"Item '{item.Name}' has no location assigned");
                    }
                    else if (!childLocationIds.Contains(item.LocationId.Value))
                    {
                        var currentLocationName = item.Location?.Name ?? "unknown location";
                        addError("ItemIds", $"Item '{item.Name}' is not at the source location or any of its children (currently at: {currentLocationName})");
                    }
                }
                
                // Check for items that don't exist at all
                var nonExistentItemIds = missingItemIds.Except(missingItems.Select(m => m.Id)).ToList();
                // As in the single-location version, IDs with no item row at all are reported
                // individually.
                if (nonExistentItemIds.Any())
                {
                    foreach (var itemId in nonExistentItemIds)
                    {
                        addError("ItemIds", $"Item with ID {itemId} not found");
                    }
                }
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Helper method to get all child location IDs recursively
    /// </summary>
    private async Task GetChildLocationIds(int locationId, HashSet<int> childLocationIds)
    {
        // Only active child locations are followed, so an inactive location's subtree is left out
        // entirely. Add returns false for an ID already present, which stops the recursion from
        // looping if parent links form a cycle. The walk uses one query per visited location.
        var childIds = await _context.Locations
            .Where(l => l.ParentLocationId == locationId && l.Status == LocationStatus.Active)
            .Select(l => l.Id)
            .ToListAsync();

        foreach (var childId in childIds)
        {
            if (childLocationIds.Add(childId))
            {
                // Recursively get children of this child
                await GetChildLocationIds(childId, childLocationIds);
            }
        }
    }

    /// <summary>
    /// Validates a complete transfer before creation
    /// </summary>
    public async Task<bool> ValidateTransfer(int sourceLocationId, int destinationLocationId, List<int> itemIds, int organizationId, Action<string, string> addError)
    {
        // Validate locations (non-deleted with status Active)
        bool locationsValid = await ValidateLocations(sourceLocationId, destinationLocationId, organizationId, addError);
        
        // Validate items are at source location
        bool itemsAvailable = await ValidateItemsAvailableForTransferIncludingChildren(sourceLocationId, itemIds, addError);
        
        // Validate items belong to the organization
        bool itemsInOrg = true;
        // Items from another organization get a generic "not found" message rather than naming the
        // organization. The count covers deleted items too.
        if (itemIds != null && itemIds.Any())
        {
            var itemsOutsideOrg = await _context.Items.Where(i => itemIds.Contains(i.Id) && i.OrganizationId != organizationId).CountAsync();
            if (itemsOutsideOrg > 0)
            {
                addError("ItemIds", "One or more items not found");
                itemsInOrg = false;
            }
        }
        
        // Validate items are not already in active transfers
        bool itemsNotInOtherTransfer = await ValidateItemsNotInOtherTransfers(itemIds, addError);

        // All four checks are awaited before this line, even after an earlier one fails, so the
        // caller receives every error at once. The transfer passes only if each check passed.
        return locationsValid && itemsAvailable && itemsInOrg && itemsNotInOtherTransfer;
    }

    /// <summary>
    /// Validates a kit transfer
    /// </summary>
    public async Task<bool> ValidateKitTransfer(int sourceLocationId, int destinationLocationId, List<int> itemIds, int organizationId, Action<string, string> addError)
    {
        // Validate locations (non-deleted with status Active)
        bool locationsValid = await ValidateLocations(sourceLocationId, destinationLocationId, organizationId, addError);
        
        // Validate items are at source location
        bool itemsAvailable = await ValidateItemsAvailableForTransferIncludingChildren(sourceLocationId, itemIds, addError);
        
        // Validate items belong to the organization
        bool itemsInOrg = true;
        if (itemIds != null && itemIds.Any())
        {
            // The steps and messages match ValidateTransfer line for line, including the
            // organization count.
            var itemsOutsideOrg = await _context.Items.Where(i => itemIds.Contains(i.Id) && i.OrganizationId != organizationId).CountAsync();
            if (itemsOutsideOrg > 0)
            {
                addError("ItemIds", "One or more items not found");
                itemsInOrg = false;
            }
        }
        
        // Validate items are not already in active transfers
        bool itemsNotInOtherTransfer = await ValidateItemsNotInOtherTransfers(itemIds, addError);

        // As in ValidateTransfer, every check runs before the results are combined.
        return locationsValid && itemsAvailable && itemsInOrg && itemsNotInOtherTransfer;
    }

    /// <summary>
    /// Validates status transitions according to business rules
    /// </summary>
    public bool ValidateStatusTransition(TransferStatus currentStatus, TransferStatus newStatus, Action<string, string> addError)
    {
        // Unified transfer status transitions
        var isValidTransition = (currentStatus, newStatus) switch
        {
            // From Draft
            (TransferStatus.Draft, TransferStatus.Pending) => true,

            // From Pending
            (TransferStatus.Pending, TransferStatus.InTransit) => true,
            (TransferStatus.Pending, TransferStatus.InTransitToWaypoint) => true,
            (TransferStatus.Pending, TransferStatus.Completed) => true,
            (TransferStatus.Pending, TransferStatus.Cancelled) => true,

            // From InTransit
            (TransferStatus.InTransit, TransferStatus.Completed) => true,
            (TransferStatus.InTransit, TransferStatus.Cancelled) => true,
            (TransferStatus.InTransit, TransferStatus.Failed) => true,

            // From InTransitToWaypoint
            (TransferStatus.InTransitToWaypoint, TransferStatus.AtWaypoint) => true,
            (TransferStatus.InTransitToWaypoint, TransferStatus.InTransitToDestination) => true,
            (TransferStatus.InTransitToWaypoint, TransferStatus.Completed) => true,

            // From AtWaypoint
            (TransferStatus.AtWaypoint, TransferStatus.InTransitToWaypoint) => true,
            (TransferStatus.AtWaypoint, TransferStatus.InTransitToDestination) => true,
            (TransferStatus.AtWaypoint, TransferStatus.Completed) => true,

            // From InTransitToDestination
            (TransferStatus.InTransitToDestination, TransferStatus.Completed) => true,

            // Cancel is allowed unless the transfer is completed or failed
            (_, TransferStatus.Cancelled) when currentStatus is not (TransferStatus.Completed or TransferStatus.Failed) => true,

            _ => false
        };

        // A rejected change adds one error keyed to "Status", naming both statuses.
        if (!isValidTransition)
        {
            addError("Status", $"Cannot change status from {currentStatus} to {newStatus}");
            return false;
        }

        return true;
    }
}
