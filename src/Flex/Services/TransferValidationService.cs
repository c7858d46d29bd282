/*
 * Decides whether a transfer of items between locations may proceed, and loads an item selection
 * together with its related items. Each validation method adds messages to the caller's
 * ModelStateDictionary, mostly under "ItemIds", and returns a bool. ValidateTransfer and
 * ValidateKitTransfer chain the location, organization, availability and open-transfer checks
 * without stopping early, so all messages build up in one pass. Location hierarchies are expanded
 * by a recursive query per location, and item hierarchies by a breadth-first walk over
 * ParentItemId. Status changes are checked against a fixed table. Every method only reads through
 * the shared database context and writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Holds no state beyond the injected context and logger. Every method reports problems only by
    /// adding errors to the ModelStateDictionary it receives.
    /// </summary>
    public class TransferValidationService : ITransferValidationService
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<TransferValidationService> _logger;

        public TransferValidationService(ApplicationDbContext context, ILogger<TransferValidationService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Projects only LocationId, so the query reads one column. The result is null both when no
        /// undeleted item has this id and when the item exists with no location, so the value alone
        /// cannot tell those cases apart.
        /// </summary>
        public async Task<int?> GetItemSourceLocation(int itemId)
        {
            var item = await _context.Items
                .Where(i => i.Id == itemId && !i.IsDeleted)
                .Select(i => new { i.LocationId })
                .FirstOrDefaultAsync();

            return item?.LocationId;
        }

        /// <summary>
        /// Returns the requested items plus, on request, their direct parents and all their
        /// descendants, each loaded with its Location and with deleted rows left out. Parents go
        /// one level up only and are not expanded further. Descendants are found from the base
        /// items, never from the loaded parents. Ids that match no undeleted item are dropped
        /// silently.
        /// </summary>
        public async Task<List<Item>> GetItemsWithRelated(List<int> itemIds, bool includeParent, bool includeChildren)
        {
            _logger.LogInformation($"Getting related items for: {string.Join(", ", itemIds)}, includeParent: {includeParent}, includeChildren: {includeChildren}");
            var result = new List<Item>();
            
            // Get base items
            var baseItems = await _context.Items
                .Include(i => i.Location)
                .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted)
                .ToListAsync();
            result.AddRange(baseItems);
            _logger.LogInformation($"Base items loaded: {baseItems.Count}");
            
            // Get parent items
            if (includeParent)
            {
                // Several base items sharing a parent yield that parent id once, so it is queried
                // once. A parent that is also in itemIds is loaded again here and removed by the
                // final DistinctBy.
                var parentIds = baseItems
                    .Where(i => i.ParentItemId.HasValue)
                    .Select(i => i.ParentItemId.Value)
                    .Distinct()
                    .ToList();
                    
                if (parentIds.Any())
                {
                    _logger.LogInformation($"Loading {parentIds.Count} parent items");
                    var parentItems = await _context.Items
                        .Include(i => i.Location)
                        .Where(i => parentIds.Contains(i.Id) && !i.IsDeleted)
                        .ToListAsync();
                    result.AddRange(parentItems);
                    _logger.LogInformation($"Loaded {parentItems.Count} parent items");
                }
            }
            
            // Get child items recursively
            if (includeChildren)
            {
                // Seeding the visited set with the base ids keeps a base item that is also a
                // descendant of another base item from being added twice. Because each id is
                // enqueued at most once, a cycle in ParentItemId links cannot loop forever.
                var processedIds = new HashSet<int>(baseItems.Select(i => i.Id));
                var idsToProcess = new Queue<int>(baseItems.Select(i => i.Id));
                int childCount = 0;
                
                _logger.LogInformation("Starting recursive child item loading");
                
                // Breadth-first walk with one query per dequeued id. For base items 1 and 2, where
                // 2 has children 5 and 6 and 5 has child 9, the queue runs 1,2,5,6,9: five
                // queries, adding 5, 6 and 9. A deleted child is skipped, so its descendants are
                // never reached through it.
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
                            idsToProcess.Enqueue(child.Id);
                            childCount++;
                        }
                    }
                }
                _logger.LogInformation($"Loaded {childCount} child items");
            }
            
            // DistinctBy keeps the first occurrence, so when an id arrived both as a base item and
            // as a parent, the base copy is returned. The order is base items, then parents, then
            // descendants in visit order.
            var distinctItems = result.DistinctBy(i => i.Id).ToList();
            _logger.LogInformation($"Returning {distinctItems.Count} total items after deduplication");
            
            return distinctItems;
        }

        /// <summary>
        /// An id of zero or less skips its lookup entirely, so 0 on either side passes. The
        /// same-location test applies only when both ids are positive: 5 and 5 fails, 0 and 0
        /// passes. Lookups are scoped to organizationId, so a location in another organization gets
        /// the same message as a missing one. The method returns at the first failure, so it adds
        /// at most one error.
        /// </summary>
        public async Task<bool> ValidateLocations(int sourceLocationId, int destinationLocationId, int organizationId, ModelStateDictionary modelState)
        {
            // Validate that source and destination are different
            if (sourceLocationId > 0 && destinationLocationId > 0 && sourceLocationId == destinationLocationId)
            {
                modelState.AddModelError("DestinationLocationId", "Source and destination locations must be different");
                return false;
            }

            Location sourceLocation = null;
            Location destLocation = null;

            // Get location data if needed
            if (sourceLocationId > 0)
            {
                sourceLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == sourceLocationId && l.OrganizationId == organizationId);
                if (sourceLocation == null)
                {
                    modelState.AddModelError("SourceLocationId", "Source location not found or not accessible");
                    return false;
                }
                // Anything other than exactly Active fails. The existence check runs first, so a
                // missing location never reaches this test.
                if (sourceLocation.Status != LocationStatus.Active)
                {
                    modelState.AddModelError("SourceLocationId", "Source location is not active");
                    return false;
                }
            }

            if (destinationLocationId > 0)
            {
                destLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == destinationLocationId && l.OrganizationId == organizationId);
                if (destLocation == null)
                {
                    modelState.AddModelError("DestinationLocationId", "Destination location not found or not accessible");
                    return false;
                }
                if (destLocation.Status != LocationStatus.Active)
                {
                    modelState.AddModelError("DestinationLocationId", "Destination location is not active");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires every id to name an undeleted item whose LocationId equals sourceLocationId
        /// exactly, with no sub-location expansion. On a mismatch it re-reads the missing ids
        /// without filters to explain each one: deleted, located elsewhere, or absent from the
        /// table.
        /// </summary>
        public async Task<bool> ValidateItemsAvailableForTransfer(int sourceLocationId, List<int> itemIds, ModelStateDictionary modelState)
        {
            if (itemIds == null || !itemIds.Any())
            {
                modelState.AddModelError("ItemIds", "At least one item must be selected for transfer");
                return false;
            }

            // Fetch items with location information for better error reporting
            var items = await _context.Items
                .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted && i.LocationId == sourceLocationId)
                .ToListAsync();

            // The comparison is by count. A duplicated id in itemIds makes the counts differ even
            // when every item matches. Except then yields nothing, and the method returns false
            // with no error added.
            if (items.Count != itemIds.Count)
            {
                var foundItemIds = items.Select(i => i.Id).ToList();
                var missingItemIds = itemIds.Except(foundItemIds).ToList();
                
                if (missingItemIds.Any())
                {
                    var missingItems = await _context.Items
                        .Where(i => missingItemIds.Contains(i.Id))
                        .ToListAsync();
                    
                    foreach (var item in missingItems)
                    {
                        if (item.IsDeleted)
                        {
                            modelState.AddModelError("ItemIds", $"Item '{item.Name}' has been deleted and cannot be transferred");
                        }
                        else if (item.LocationId != sourceLocationId)
                        {
                            // Both locations are looked up without an organization filter, one
                            // pair of queries per misplaced item, only to build the log and error
                            // text. A missing row shows as "unknown location".
                            var currentLocation = await _context.Locations
                                .FirstOrDefaultAsync(l => l.Id == item.LocationId);
                            var sourceLocation = await _context.Locations
                                .FirstOrDefaultAsync(l => l.Id == sourceLocationId);
                            
                            var currentLocationName = currentLocation?.Name ?? "unknown location";
                            var sourceLocationName = sourceLocation?.Name ?? "unknown location";
                            
                            _logger.LogWarning($"Item validation error: Item '{item.Name}' (ID: {item.Id}) is at location ID: {item.LocationId} ('{currentLocationName}') but should be at source location ID: {sourceLocationId} ('{sourceLocationName}')");
                            
                            modelState.AddModelError("ItemIds", $"Item '{item.Name}' (ID: {item.Id}) is not at the source location '{sourceLocationName}' (currently at: '{currentLocationName}', ID: {item.LocationId})");
                        }
                    }
                    
                    // Ids missing from both the filtered and the unfiltered query do not exist at
                    // all, so they get a plain not-found message.
                    var notFoundItemIds = missingItemIds.Except(missingItems.Select(m => m.Id)).ToList();
                    if (notFoundItemIds.Any())
                    {
                        foreach (var notFoundId in notFoundItemIds)
                        {
                            modelState.AddModelError("ItemIds", $"Item with ID {notFoundId} not found");
                        }
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Draft, Rejected, Received, Cancelled and Completed transfers do not block an item. Lines
        /// with no ItemId are ignored. One error is added per matching line, so an item on two open
        /// transfers gets two messages.
        /// </summary>
        public async Task<bool> ValidateItemsNotInOtherTransfers(List<int> itemIds, ModelStateDictionary modelState)
        {
            // Pending, InTransit, Approved and PendingAtDestination count as open here.
            var incompleteTransferItems = await _context.LocationTransferItems
                .Where(ti => ti.ItemId.HasValue && itemIds.Contains(ti.ItemId.Value))
                .Where(ti => ti.Transfer.Status == TransferStatus.Pending || ti.Transfer.Status == TransferStatus.InTransit
                    || ti.Transfer.Status == TransferStatus.Approved || ti.Transfer.Status == TransferStatus.PendingAtDestination)
                .Include(ti => ti.Item)
                .Include(ti => ti.ItemTemplate)
                .Include(ti => ti.Transfer)
                .ToListAsync();

            if (incompleteTransferItems.Any())
            {
                foreach (var transferItem in incompleteTransferItems)
                {
                    var transferStatus = transferItem.Transfer.Status.ToString();
                    // The shown name falls back from the item to its template and then to a fixed
                    // label when both are null.
                    modelState.AddModelError("ItemIds",
                        $"Item '{transferItem.Item?.Name ?? transferItem.ItemTemplate?.Name ?? "Misc / untracked item"}' " +
                        $"is already in an active transfer " +
                        $"(Transfer #{transferItem.Transfer.Id}, Status: {transferStatus})");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Works like ValidateItemsAvailableForTransfer, except an item also passes when it sits in
        /// any active descendant of the source. A source id of 0 instead matches only items with no
        /// location, where a LocationId of null or 0 both count as none.
        /// </summary>
        public async Task<bool> ValidateItemsAvailableForTransferIncludingChildren(int sourceLocationId, List<int> itemIds, ModelStateDictionary modelState)
        {
            if (itemIds == null || !itemIds.Any())
            {
                modelState.AddModelError("ItemIds", "At least one item must be selected for transfer");
                return false;
            }

            // Special handling for null location (sourceLocationId = 0)
            // If source is "None", items should only match if they have no location assigned
            // If source is a specific location, include items in that location and its children
            var isNullLocation = sourceLocationId == 0;
            var childLocationIds = new HashSet<int>();
            
            if (!isNullLocation)
            {
                // Get all child locations (sub-locations) of the source location
                await GetChildLocationIds(sourceLocationId, childLocationIds);
                // The source is added after the walk, so the logged child count subtracts one for
                // it. For source 10 with active children 11 and 12, and 12 with active child 13,
                // the set becomes {11,12,13,10} and the log reports 3 child locations.
                childLocationIds.Add(sourceLocationId);
                _logger.LogInformation($"Validating items for source location {sourceLocationId} and {childLocationIds.Count - 1} child locations");
            }
            else
            {
                _logger.LogInformation($"Validating items with no location assigned (source location ID = 0)");
            }

            // Fetch items with location information for better error reporting
            // Include items in the source location and all its child locations
            // For null location, only match items with no location assigned
            var items = await _context.Items
                .Where(i => itemIds.Contains(i.Id) && !i.IsDeleted && 
                          (isNullLocation 
                              ? (i.LocationId == null || i.LocationId == 0)  // Match items with no location if source is "None"
                              : (i.LocationId.HasValue && childLocationIds.Contains(i.LocationId.Value))))
                .ToListAsync();

            // Uses the same count comparison as ValidateItemsAvailableForTransfer, so a duplicated
            // id again returns false without a message.
            if (items.Count != itemIds.Count)
            {
                var foundItemIds = items.Select(i => i.Id).ToList();
                var missingItemIds = itemIds.Except(foundItemIds).ToList();
                
                if (missingItemIds.Any())
                {
                    _logger.LogWarning($"Found {missingItemIds.Count} missing items during validation");

                    // Location is included so the messages can show the item's current location
                    // name without a separate query per item.
                    var missingItems = await _context.Items
                        .Include(i => i.Location)
                        .Where(i => missingItemIds.Contains(i.Id))
                        .ToListAsync();
                    
                    foreach (var item in missingItems)
                    {
                        if (item.IsDeleted)
                        {
                            modelState.AddModelError("ItemIds", $"Item '{item.Name}' has been deleted and cannot be transferred");
                        }
                        else if (isNullLocation)
                        {
                            // Source is "None" - item should have no location assigned
                            if (item.LocationId.HasValue && item.LocationId.Value != 0)
                            {
                                var itemLocationName = item.Location?.Name ?? "unknown location";
                                modelState.AddModelError("ItemIds", $"Item '{item.Name}' has a location assigned (currently at: {itemLocationName}). Only items with no location can be transferred from 'None'.");
                            }
                        }
                        else
                        {
                            // Source is a specific location
                            if (item.LocationId == null || item.LocationId == 0)
                            {
                                modelState.AddModelError("ItemIds", $"Item '{item.Name}' has no location assigned");
                            }
                            else if (!childLocationIds.Contains(item.LocationId.Value))
                            {
                                var itemLocationName = item.Location?.Name ?? "unknown location";
                                modelState.AddModelError("ItemIds", $"Item '{item.Name}' is not at the source location or any of its children (currently at: {itemLocationName})");
                            }
                        }
                    }
                    
                    var notFoundItemIds = missingItemIds.Except(missingItems.Select(m => m.Id)).ToList();
                    if (notFoundItemIds.Any())
                    {
                        foreach (var notFoundId in notFoundItemIds)
                        {
                            modelState.AddModelError("ItemIds", $"Item with ID {notFoundId} not found");
                        }
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Depth-first walk that runs one query per visited location and adds only Active children.
        /// HashSet.Add returns false for an id already present, which stops recursion on repeats,
        /// so a cycle in ParentLocationId links ends.
        /// </summary>
        private async Task GetChildLocationIds(int locationId, HashSet<int> childLocationIds)
        {
            var childLocations = await _context.Locations
                .Where(l => l.ParentLocationId == locationId && l.Status == LocationStatus.Active)
                .Select(l => l.Id)
                .ToListAsync();

            foreach (var childId in childLocations)
            {
                if (childLocationIds.Add(childId))
                {
                    // Recursively get children of this child
                    await GetChildLocationIds(childId, childLocationIds);
                }
            }
        }

        /// <summary>
        /// Returns the ids whose item belongs to a different organization. Ids matching no item at
        /// all are not returned here; the availability check reports those as not found. Null or
        /// empty input returns an empty list without a query.
        /// </summary>
        private async Task<List<int>> GetItemIdsOutsideOrganization(List<int> itemIds, int organizationId)
        {
            if (itemIds == null || !itemIds.Any())
            {
                return new List<int>();
            }

            return await _context.Items
                .Where(i => itemIds.Contains(i.Id) && i.OrganizationId != organizationId)
                .Select(i => i.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Runs every check in turn without stopping at the first failure, so the model state
        /// gathers all messages at once. The result is true only if each check passed.
        /// </summary>
        public async Task<bool> ValidateTransfer(int sourceLocationId, int destinationLocationId, List<int> itemIds, int organizationId, ModelStateDictionary modelState)
        {
            var locationsValid = await ValidateLocations(sourceLocationId, destinationLocationId, organizationId, modelState);

            // Validate items belong to organization; other items are only reported as not found
            var itemsInOrg = true;
            // Foreign items are dropped from the later checks, so their names never appear in
            // messages. For itemIds [1,2,3] where 3 belongs to another organization, one generic
            // error is added and the remaining checks run on [1,2], while itemsInOrg keeps the
            // overall result false.
            var foreignItemIds = await GetItemIdsOutsideOrganization(itemIds, organizationId);
            if (foreignItemIds.Count > 0)
            {
                modelState.AddModelError("ItemIds", "One or more items not found");
                itemsInOrg = false;
            }
            var orgItemIds = foreignItemIds.Count > 0
                ? itemIds.Where(id => !foreignItemIds.Contains(id)).ToList()
                : itemIds;

            // When every id is foreign, the availability check is skipped. That also avoids its
            // "at least one item" message for the emptied list.
            var itemsAvailable = foreignItemIds.Count > 0 && orgItemIds.Count == 0
                ? false
                : await ValidateItemsAvailableForTransferIncludingChildren(sourceLocationId, orgItemIds, modelState);

            // This check runs even when availability failed, so one item can carry both a location
            // error and an open-transfer error.
            var itemsNotInTransfers = await ValidateItemsNotInOtherTransfers(orgItemIds, modelState);

            return locationsValid && itemsAvailable && itemsInOrg && itemsNotInTransfers;
        }

        /// <summary>
        /// Runs the same sequence of checks as ValidateTransfer, with the same inputs, messages and
        /// result rule.
        /// </summary>
        public async Task<bool> ValidateKitTransfer(int sourceLocationId, int destinationLocationId, List<int> itemIds, int organizationId, ModelStateDictionary modelState)
        {
            var locationsValid = await ValidateLocations(sourceLocationId, destinationLocationId, organizationId, modelState);

            // Validate items belong to organization; other items are only reported as not found
            var itemsInOrg = true;
            var foreignItemIds = await GetItemIdsOutsideOrganization(itemIds, organizationId);
            if (foreignItemIds.Count > 0)
            {
                modelState.AddModelError("ItemIds", "One or more items not found");
                itemsInOrg = false;
            }
            var orgItemIds = foreignItemIds.Count > 0
                ? itemIds.Where(id => !foreignItemIds.Contains(id)).ToList()
                : itemIds;

            var itemsAvailable = foreignItemIds.Count > 0 && orgItemIds.Count == 0
                ? false
                : await ValidateItemsAvailableForTransferIncludingChildren(sourceLocationId, orgItemIds, modelState);

            var itemsNotInTransfers = await ValidateItemsNotInOtherTransfers(orgItemIds, modelState);

            return locationsValid && itemsAvailable && itemsInOrg && itemsNotInTransfers;
        }

        /// <summary>
        /// Allowed moves come from a fixed table, and any pair not listed adds one error under
        /// "Status". Arms are tried top to bottom, so the wildcard Rejected arm only matters for
        /// sources other than Pending. For example, Draft or Received to Rejected passes, while
        /// Completed or Cancelled to Rejected fails. Completed and Cancelled have no outgoing
        /// transition at all.
        /// </summary>
        public bool ValidateStatusTransition(TransferStatus currentStatus, TransferStatus newStatus, ModelStateDictionary modelState)
        {
            var isValid = (currentStatus, newStatus) switch
            {
                (TransferStatus.Draft, TransferStatus.Pending) => true,
                (TransferStatus.Pending, TransferStatus.InTransit) => true, // Auto-approve on send
                (TransferStatus.Pending, TransferStatus.Rejected) => true,
                (TransferStatus.InTransit, TransferStatus.Cancelled) => true,
                (TransferStatus.InTransit, TransferStatus.Completed) => true,
                (TransferStatus.Pending, TransferStatus.Approved) => true,
                (TransferStatus.Approved, TransferStatus.PendingAtDestination) => true, // Send
                (TransferStatus.PendingAtDestination, TransferStatus.Approved) => true,
                (TransferStatus.PendingAtDestination, TransferStatus.Received) => true,
                (TransferStatus.Approved, TransferStatus.Received) => true,
                (TransferStatus.Received, TransferStatus.Cancelled) => true,
                (TransferStatus.Approved, TransferStatus.Cancelled) => true,
                (TransferStatus.PendingAtDestination, TransferStatus.Cancelled) => true,
                (_, TransferStatus.Rejected) => currentStatus != TransferStatus.Completed && currentStatus != TransferStatus.Cancelled,
                (TransferStatus.Pending, TransferStatus.Cancelled) => currentStatus != TransferStatus.Completed && currentStatus != TransferStatus.Cancelled,
                _ => false
            };

            if (!isValid)
            {
                modelState.AddModelError("Status", $"Cannot change status from {currentStatus} to {newStatus}");
                return false;
            }

            return true;
        }
    }
}
