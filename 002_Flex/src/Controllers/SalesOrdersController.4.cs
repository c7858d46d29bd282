using System.IO.Compression;
using System.Text.Json;
using Flex.Areas.Identity.Data;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Flex.ViewModels;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// Removes a specific quantity of a template from transfers associated with a sales order.
        /// Optimized for removal:
        /// 1. Other Locations > 2. Other Bundles > 3. Primary Location > 4. Primary Bundle
        /// </summary>
        private async Task RemoveQuantityFromTransferForSalesOrder(int salesOrderId, int templateId, int quantityToRemove)
        {
            // Zero or negative quantities do nothing, and nothing is saved.
            if (quantityToRemove <= 0) return;

            // Get all active transfers associated with this sales order
            var salesOrderTransfers = await _context.LocationTransferLogs
                .Where(t => t.SalesOrderId == salesOrderId &&
                           t.Status != TransferStatus.Completed &&
                           t.Status != TransferStatus.Cancelled &&
                           t.Status != TransferStatus.PartiallyCompleted)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .ToListAsync();

            // When there are no pending transfers, the method returns before SaveChangesAsync, so
            // no changes are written.
            if (!salesOrderTransfers.Any()) return;

            // This counter carries over from one transfer to the next. Once it reaches zero, later
            // transfers are left alone.
            int remainingToRemove = quantityToRemove;

            foreach (var transfer in salesOrderTransfers)
            {
                // Transfers are visited in the order the query returns them. No ordering is
                // applied between transfers.
                if (remainingToRemove <= 0) break;

                // Get matching transfer items once
                var transferItemsToRemove = transfer.TransferItems
                    .Where(ti => ti.Item?.TemplateId == templateId)
                    .ToList();

                // Transfers that hold nothing of this template are skipped without touching the
                // database.
                if (!transferItemsToRemove.Any()) continue;

                // Optimized Logic for Removal:
                // Remove from Other Locations FIRST (priority 1)
                // Remove from Other Bundles SECOND (priority 2)
                // Remove from Primary Location THIRD (priority 3)
                // Remove from Primary Bundle LAST (priority 4)

                // Determine source location priorities
                var sourceLocations = await _context.SalesOrderSourceLocations
                    .Where(sl => sl.SalesOrderId == salesOrderId)
                    .OrderBy(sl => sl.Priority)
                    .Select(sl => sl.LocationId)
                    .ToListAsync();

                // Source locations are ordered by Priority, so the first one is the primary.
                // FirstOrDefault gives 0 when the order has no source locations, and then no item
                // counts as primary.
                var primaryLocationId = sourceLocations.FirstOrDefault();
                var primaryLocationChildIds = primaryLocationId > 0 ?
                    await GetAllChildLocationIds(primaryLocationId) :
                    new List<int>();

                // Sort transfer items for removal priority
                var sortedItemsForRemoval = transferItemsToRemove
                    .OrderByDescending(ti => {
                        // Locations under the primary one, found recursively, count as primary
                        // too, so stock in a child bin is kept as long as stock in the primary
                        // itself. With no primary (id 0), the ?? 0 fallback would only match a
                        // location whose id is 0.
                        bool isPrimaryLocation = ti.Item.LocationId == primaryLocationId || 
                                                primaryLocationChildIds.Contains(ti.Item.LocationId ?? 0);
                        bool isBundle = ti.Item.BundleId != null;

                        // OrderByDescending means the higher score is removed first: 3 for other
                        // loose items, 2 for other bundles, 1 for loose items in the primary, 0
                        // for primary bundles. For example, with 2 to remove from [primary bundle,
                        // other loose, other bundle], the other loose item and the other bundle go
                        // and the primary bundle stays.
                        if (!isPrimaryLocation && !isBundle) return 3;  // Remove other locations first
                        if (!isPrimaryLocation && isBundle) return 2;
                        if (isPrimaryLocation && !isBundle) return 1;
                        return 0;  // Keep primary bundles longest
                    })
                    .ThenByDescending(ti => ti.Id) // Deterministic tie-breaker
                    .ToList();

                // The logged quantity is the amount this transfer can give: at most the number of
                // matching items it holds.
                _logger.LogInformation(
                    "Removing {Quantity} items of template {TemplateId} from transfer {TransferId} (out of {TotalAvailable} available) in reverse smart-selection order",
                    Math.Min(remainingToRemove, sortedItemsForRemoval.Count),
                    templateId,
                    transfer.Id,
                    sortedItemsForRemoval.Count);

                // Remove items until we reach the desired quantity
                foreach (var transferItem in sortedItemsForRemoval)
                {
                    if (remainingToRemove <= 0) break;

                    // Reset ActiveTransferId
                    if (transferItem.Item != null)
                    {
                        // Clearing ActiveTransferId releases the item so later validation, which
                        // filters on ActiveTransferId, counts it as available again.
                        transferItem.Item.ActiveTransferId = null;
                        _context.Items.Update(transferItem.Item);
                    }

                    // Remove transfer item
                    _context.LocationTransferItems.Remove(transferItem);

                    // Within a transfer, removal follows the sorted order above, so primary
                    // bundles are only removed when nothing else of this template is left.
                    _logger.LogDebug(
                        "Removed transfer item {TransferItemId} (Item {ItemId}, Template {TemplateId}) from transfer {TransferId}",
                        transferItem.Id,
                        transferItem.ItemId,
                        templateId,
                        transfer.Id);

                    // Each transfer item counts as one unit here, whatever its Item.Quantity is.
                    // IntelligentlyRemoveTransferItems instead subtracts the item's quantity.
                    remainingToRemove--;
                }
            }

            // Save all changes across all transfers at once
            await _context.SaveChangesAsync();

            // A Remaining value above zero means the pending transfers did not hold enough of this
            // template to cover the request.
            _logger.LogInformation(
                "Completed quantity removal for template {TemplateId} from sales order {SalesOrderId}. Requested: {RequestedQty}, Remaining: {RemainingQty}",
                templateId,
                salesOrderId,
                quantityToRemove,
                remainingToRemove);
        }

        /// <summary>
        /// Determines optimal location priorities based on inventory availability and user selection
        /// </summary>
        private async Task<List<(int LocationId, int Priority)>> DetermineOptimalLocationPriorities(
            List<int> locationIds,
            List<SalesOrderItem> orderItems,
            int? userSelectedPrimaryId = null)
        {
            var result = new List<(int LocationId, int Priority)>();

            // If user specified a primary location, handle smart bundle splitting
            if (userSelectedPrimaryId.HasValue && locationIds.Contains(userSelectedPrimaryId.Value))
            {
                var primaryLocationId = userSelectedPrimaryId.Value;
                // The primary is loaded with its items, but only its id feeds the result.
                var primaryLocation = await _context.Locations
                    .Include(l => l.Items)
                        .ThenInclude(i => i.ItemTemplate)
                    .FirstOrDefaultAsync(l => l.Id == primaryLocationId);

                result.Add((primaryLocationId, 1));

                // Handle other locations (smart bundle splitting)
                int nextPriority = 2;
                // With a chosen primary, the other locations get priorities 2, 3, … in ascending
                // id order. For example, locations [7, 3, 5] with primary 5 give 5→1, 3→2, 7→3.
                foreach (var locId in locationIds.Where(id => id != primaryLocationId).OrderBy(id => id))
                {
                    var location = await _context.Locations
                        .Include(l => l.Items)
                            .ThenInclude(i => i.ItemTemplate)
                        .FirstOrDefaultAsync(l => l.Id == locId);

                    // Check if this is a bundle location and what we need from it
                    if (location?.BundleId != null && location.ItemTemplateId.HasValue)
                    {
                        var neededQuantity = orderItems
                            .Where(oi => oi.ItemTemplateId == location.ItemTemplateId)
                            .Sum(oi => (int)oi.QuantityOrdered);

                        var bundleQuantity = location.Quantity;

                        // Check for partial overlap
                        if (neededQuantity > 0 && neededQuantity < bundleQuantity)
                        {
                            // Partial overlap - split the bundle
                            result.Add((locId, nextPriority));
                            nextPriority++;

                            // Add another entry for when remaining is transferred
                            // The actual split will happen in CreateTransferFromSource
                        }
                        else
                        {
                            // Normal bundle handling
                            result.Add((locId, nextPriority));
                            nextPriority++;
                        }
                    }
                    else
                    {
                        // Normal location
                        result.Add((locId, nextPriority));
                        nextPriority++;
                    }
                }

                return result;
            }

            // Auto-optimization: Find the best primary location based on inventory
            var orderTemplateIds = orderItems.Select(oi => oi.ItemTemplateId).ToList();

            // Get inventory counts for each location
            var locationScores = new List<(int LocationId, int InventoryCount, int MatchingItems)>();

            foreach (var locId in locationIds)
            {
                var items = await _context.Items
                    .Include(i => i.ItemTemplate)
                    .Where(i => i.LocationId == locId)
                    .ToListAsync();

                // Count items that match the sales order (bundles count as their quantity)
                int totalInventory = 0;
                int matchingItems = 0;

                // Only items whose template appears on the order add to the score. Other stock at
                // a location is ignored.
                foreach (var item in items.Where(i => orderTemplateIds.Contains(i.ItemTemplateId)))
                {
                    if (item.BundleId != null)
                    {
                        // Bundle - count by its quantity
                        var bundleLocation = await _context.Locations.FindAsync(item.LocationId);
                        // A bundle item counts as its location's Quantity, and as 1 if the
                        // location is not found. So a bundle location of quantity 10 adds 10 for
                        // each matching bundled item found there.
                        int bundleQty = bundleLocation?.Quantity ?? 1;
                        totalInventory += bundleQty;
                        matchingItems += bundleQty;
                    }
                    else
                    {
                        // Individual item - count as 1
                        totalInventory++;
                        matchingItems++;
                    }
                }

                locationScores.Add((locId, totalInventory, matchingItems));
            }

            // Sort by inventory count (prefer locations with more matching items)
            var sortedLocations = locationScores.OrderByDescending(ls => ls.MatchingItems)
                                                .ThenByDescending(ls => ls.InventoryCount)
                                                .ToList();

            // Assign priorities
            for (int i = 0; i < sortedLocations.Count; i++)
            {
                result.Add((sortedLocations[i].LocationId, i + 1));
            }

            return result;
        }

        /// <summary>
        /// Recursively gets all child location IDs for a given location
        /// </summary>
        private async Task<List<int>> GetAllChildLocationIds(int locationId)
        {
            // The starting id is part of the result, so a location with no children returns just
            // itself. Each level costs one query.
            var result = new List<int> { locationId };
            var children = await _context.Locations
                .Where(l => l.ParentLocationId == locationId)
                .Select(l => l.Id)
                .ToListAsync();

            foreach (var childId in children)
            {
                // Recursion has no visited set, so a parent cycle in the location data would never
                // end.
                var grandChildren = await GetAllChildLocationIds(childId);
                result.AddRange(grandChildren);
            }

            return result;
        }

        /// <summary>
        /// Validates that source locations actually have the requested inventory
        /// Returns (isValid, errorMessage) where errorMessage is null if valid
        /// </summary>
        private async Task<(bool IsValid, string? ErrorMessage)> ValidateSourceLocationInventory(
            List<int> locationIds,
            List<SalesOrderItem> orderItems,
            int organizationId)
        {
            // Check which items are actually available in the selected locations
            var availableItems = await _context.Items
                .Where(i => i.LocationId.HasValue && locationIds.Contains(i.LocationId.Value) &&
                           !i.ActiveTransferId.HasValue)
                .ToListAsync();

            // Availability per template is the sum of Item.Quantity, so a bundled item contributes
            // its full quantity.
            var availableByTemplate = availableItems.GroupBy(i => i.ItemTemplateId)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity));

            // Check if we have enough for each order item
            foreach (var orderItem in orderItems)
            {
                // Look up template directly (ItemTemplate is always populated with SalesOrderItem)
                var template = await _context.ItemTemplates
                    .FirstOrDefaultAsync(t => t.Id == orderItem.ItemTemplateId);

                var available = availableByTemplate.GetValueOrDefault(orderItem.ItemTemplateId, 0);
                // Stops at the first short order line and reports only that one. Two lines of the
                // same template are each checked against the full pool, not the remainder left by
                // the other.
                if (available < orderItem.QuantityOrdered)
                {
                    // The template name is used only for the message, with "item" when the
                    // template is not found.
                    return (false, $"Insufficient inventory for {template?.Name ?? "item"}. " +
                            $"Available in selected locations: {available}, Required: {orderItem.QuantityOrdered}");
                }
            }

            return (true, null);
        }

        /// <summary>
        /// Auto-selects source locations using smart selection logic
        /// Returns (selectedLocationIds, autoSelectedId, errorMessage)
        /// </summary>
        private async Task<(List<int> LocationIds, int? AutoSelected, string? ErrorMessage)> AutoSelectSourceLocations(
            List<SalesOrderItem> orderItems,
            int organizationId)
        {
            // Get all template IDs from the order (ItemTemplate is always populated)
            var templateIds = orderItems.Select(oi => oi.ItemTemplateId).Distinct().ToList();

            // Track selected locations to avoid duplicates
            var selectedLocationIds = new List<int>();
            // Track bundle IDs to prefer same-parent grouping
            var selectedBundleIds = new List<int>();

            _logger.LogInformation("Finding items for {Count} order items", templateIds.Count);

            // For each template/item in the sales order, add location-based transfers
            foreach (var orderItem in orderItems)
            {
                ItemTemplate? template = null;
                List<Item> availableItems;

                // Get the template for reference
                template = await _context.ItemTemplates
                    .FirstOrDefaultAsync(t => t.Id == orderItem.ItemTemplateId);

                // First, check for specific assigned bundles
                var bundles = await _context.Bundles
                    .Where(b => b.ItemTemplateId == orderItem.ItemTemplateId &&
                               b.Location!.OrganizationId == organizationId &&
                               b.LocationId != null &&
                               !b.Location.IncomingTransferId.HasValue)
                    .Include(b => b.Location!.IncomingTransfer)
                    .ToListAsync();

                var specificBundleAvailable = bundles.Sum(b => b.Location!.Quantity);

                // If bundles in this organisation that are not inbound can cover the whole line,
                // those bundle rows become the candidate list, and loose items are not looked up.
                if (specificBundleAvailable >= orderItem.QuantityOrdered)
                {
                    // Specific bundles are sufficient for this item
                    availableItems = bundles;
                }
                else if (orderItem.ItemId.HasValue && specificBundleAvailable <= 0)
                {
                    // Specific item order (not template) and no bundles available
                    availableItems = new List<Item>(); // Will trigger location-based allocation
                }
                else if (orderItem.ItemId.HasValue)
                {
                    // Specific item order - find items of this template
                    availableItems = await _context.Items
                        .Where(i => i.ItemTemplateId == orderItem.ItemTemplateId &&
                                   i.Location!.OrganizationId == organizationId &&
                                   i.LocationId != null &&
                                   !i.BundleId.HasValue)
                        .Include(i => i.Location!.IncomingTransfer)
                        .ToListAsync();
                }
                else
                {
                    // Template-level order - find items within this template
                    availableItems = await _context.Items
                        .Where(i => i.ItemTemplateId == orderItem.ItemTemplateId &&
                                   i.Location!.OrganizationId == organizationId &&
                                   i.LocationId != null &&
                                   !i.BundleId.HasValue)
                        .Include(i => i.Location!.IncomingTransfer)
                        .ToListAsync();
                }

                // Direct availability counts candidates whose location has no incoming transfer.
                var directAvailable = availableItems.Count(i => !i.Location!.IncomingTransferId.HasValue);
                var totalNeeded = (int)orderItem.QuantityOrdered;

                _logger.LogInformation("Template {TemplateId}: {Available}/{Total} items available",
                    orderItem.ItemTemplateId, directAvailable, totalNeeded);

                // If not enough direct items, look for bundles
                if (directAvailable < totalNeeded)
                {
                    var bundlesFound = new List<Bundle>();

                    if (orderItem.ItemId.HasValue)
                    {
                        // Specific item order: Look for the parent bundle of this specific item
                        var targetItem = await _context.Items.FirstOrDefaultAsync(i => i.Id == orderItem.ItemId);
                        if (targetItem?.BundleId != null)
                        {
                            var parentBundle = await _context.Bundles
                                .FirstOrDefaultAsync(b => b.Id == targetItem.BundleId &&
                                                        b.LocationId != null &&
                                                        !b.Location!.IncomingTransferId.HasValue);

                            if (parentBundle != null)
                            {
                                bundlesFound.Add(parentBundle);
                            }
                        }
                    }
                    else
                    {
                        // Template-level order: Look for any bundles of this template
                        var genericBundles = await _context.Bundles
                            .Include(b => b.Location!.IncomingTransfer)
                            .Where(b => b.ItemTemplateId == orderItem.ItemTemplateId &&
                                       b.LocationId != null &&
                                       !b.Location!.IncomingTransferId.HasValue)
                            .ToListAsync();

                        if (genericBundles.Any())
                        {
                            var remainingAfterDirect = totalNeeded - directAvailable;

                            // First pass: Find bundles that fit completely
                            bundlesFound = genericBundles.Where(b => b.Quantity <= remainingAfterDirect).ToList();

                            // Second pass: If no bundles fit, find bundles where opening won't leave excess
                            if (!bundlesFound.Any() && directAvailable < totalNeeded)
                            {
                                // This pass allows the same size range as the first pass (direct +
                                // quantity ≤ needed), so when the first pass finds nothing it also
                                // finds nothing.
                                bundlesFound = genericBundles.Where(b =>
                                    directAvailable + b.Quantity <= totalNeeded).ToList();
                            }
                        }
                    }

                    // Label bundles for location-based matching (no multi-bundle grouping)
                    foreach (var bundle in bundlesFound.OrderByDescending(b => b.Quantity))
                    {
                        // Each location is selected once, even when several chosen bundles sit
                        // there. Larger bundles are visited first.
                        if (selectedLocationIds.Contains(bundle.LocationId!.Value)) continue;

                        selectedLocationIds.Add(bundle.LocationId!.Value);
                        selectedBundleIds.Add(bundle.Id);

                        _logger.LogInformation("✓ Identified bundle {BundleId} with {Quantity} items at location {LocationId}",
                            bundle.Id, bundle.Quantity, bundle.LocationId);
                    }

                    // CONTINUATION: If we still have partial progress, look for complementary bundles
                    if (bundlesFound.Any())
                    {
                        // Re-calculate total available including bundles found so far
                        var totalAvailable = directAvailable + availableItems.Sum(i => 
                            i.BundleId.HasValue ? 
                            (bundlesFound.FirstOrDefault(b => b.Id == i.BundleId)?.Location?.Quantity ?? 1) : 1);
                        var remainingNeeded = totalNeeded - totalAvailable;

                        // Continuation is tried only for a remainder of 1 to 4. Candidates hold
                        // between the remainder and the remainder + 5, and are taken from the
                        // organisation-scoped bundle list.
                        if (remainingNeeded > 0 && remainingNeeded < 5) // ≤5 small remainder threshold
                        {
                            var continuationBundles = bundles.Where(b =>
                                b.Quantity >= remainingNeeded &&
                                b.Quantity <= remainingNeeded + 5 &&
                                !selectedLocationIds.Contains(b.LocationId!.Value)
                            ).OrderByDescending(b => b.Location!.Quantity - remainingNeeded) // Prefer bundles that don't have too much excess
                            .ToList();

                            if (continuationBundles.Any())
                            {
                                var continuation = continuationBundles.First();
                                selectedLocationIds.Add(continuation.LocationId!.Value);
                                selectedBundleIds.Add(continuation.Id);

                                _logger.LogInformation("🎯 Continuation: Found complementary bundle {BundleId} with {Quantity} items to complete order",
                                    continuation.Id, continuation.Location!.Quantity);
                            }
                        }
                    }
                }

                // Always select direct item locations (not bundles)
                var availableDirectItems = availableItems.Where(i => !i.Location!.IncomingTransferId.HasValue).ToList();
                // Every location holding a free direct item is added, highest location id first,
                // whether or not the quantity is already covered.
                foreach (var item in availableDirectItems.OrderByDescending(i => i.LocationId))
                {
                    if (selectedLocationIds.Contains(item.LocationId!.Value)) continue;

                    selectedLocationIds.Add(item.LocationId!.Value);
                    _logger.LogInformation("✓ Selected location {LocationId} for direct items", item.LocationId);
                }
            }

            // Group by bundle for each location if multiple bundles in same location
            // Priority: Last-Created Parent Bundle > Grouped > Closest to target Year/Week > Individual
            var locationGrouping = new Dictionary<int, List<int>>();
            foreach (var locId in selectedLocationIds.ToList())
            {
                // Bundles from every order line are matched against this location, so bundles of
                // different templates at one location are grouped together.
                var bundleIdsInLocation = selectedBundleIds.ToList(); // All bundles we selected
                var bundlesInLocation = await _context.Bundles
                    .Where(b => bundleIdsInLocation.Contains(b.Id) && b.LocationId == locId)
                    .ToListAsync();

                // Only locations holding more than one selected bundle are grouped.
                if (bundlesInLocation.Count > 1)
                {
                    // Multiple bundles in this location - determine best bundle to recall
                    // Priority: Last-Created Parent Bundle (if exists) > Bundle closest to target year/week
                    var incomingTransferId = await _context.Locations
                        .Where(l => l.Id == locId && l.IncomingTransferId.HasValue)
                        .Select(l => l.IncomingTransferId)
                        .FirstOrDefaultAsync();

                    int? targetYear = null;
                    int? targetWeek = null;

                    if (incomingTransferId.HasValue)
                    {
                        var incomingTransfer = await _context.LocationTransferLogs
                            .Where(t => t.Id == incomingTransferId.Value)
                            .Select(t => new { t.TargetYear, t.TargetWeek })
                            .FirstOrDefaultAsync();

                        if (incomingTransfer != null)
                        {
                            targetYear = incomingTransfer.TargetYear;
                            targetWeek = incomingTransfer.TargetWeek;
                        }
                    }

                    // STEP 1: Check for Last-Created Parent bundles that can be opened at once
                    // Find all Last-Created Parents at this location that are NOT in transit/incoming
                    var lastCreatedParentsAtLocation = await _context.Bundles
                        .Where(b => b.LocationId == locId &&
                                   b.IsLastCreatedParent &&
                                   b.ItemTemplateId == bundlesInLocation.First().ItemTemplateId &&
                                   b.LocationId != null &&
                                   !b.Location!.IncomingTransferId.HasValue)
                        .OrderByDescending(b => b.ManufacturingYear ?? 0)
                        .ThenByDescending(b => b.ManufacturingWeek ?? 0)
                        .ToListAsync();

                    if (lastCreatedParentsAtLocation.Any())
                    {
                        // Try to match by Year/Week first
                        Bundle? selectedLastCreatedParent = null;

                        // An exact year and week match from the location's incoming transfer wins.
                        // Otherwise a non-modified parent is preferred, then the newest one.
                        if (targetYear.HasValue && targetWeek.HasValue)
                        {
                            selectedLastCreatedParent = lastCreatedParentsAtLocation
                                .FirstOrDefault(b => b.ManufacturingYear == targetYear.Value &&
                                                   b.ManufacturingWeek == targetWeek.Value);
                        }

                        // If no match by Year/Week, prefer NON-MODIFIED bundles
                        selectedLastCreatedParent ??= lastCreatedParentsAtLocation
                                .FirstOrDefault(b => !b.IsModified);

                        // If still nothing, just take the first one
                        selectedLastCreatedParent ??= lastCreatedParentsAtLocation.First();

                        var lastCreatedParentId = selectedLastCreatedParent.Id;

                        _logger.LogInformation(
                            "⭐ Found Last-Created Parent bundle {BundleId} at location {LocationId} (Year {Year}, Week {Week}, Modified: {IsModified}). Using this with priority for transfer.",
                            lastCreatedParentId, locId, selectedLastCreatedParent.ManufacturingYear ?? 0,
                            selectedLastCreatedParent.ManufacturingWeek ?? 0, selectedLastCreatedParent.IsModified);

                        // STEP 1.5: CHECK if this Last-Created Parent should be grouped with other bundles to meet quantity needs
                        // Calculate total needed quantity for this template across all sales order items
                        var templateIdForThisBundle = selectedLastCreatedParent.ItemTemplateId;
                        var totalNeededForTemplate = orderItems
                            .Where(oi => oi.ItemTemplateId == templateIdForThisBundle)
                            .Sum(oi => (int)oi.QuantityOrdered);

                        // Calculate what we already have committed/available at this location
                        var existingBundlesAtLocation = await _context.Bundles
                            .Where(b => b.LocationId == locId &&
                                       b.ItemTemplateId == templateIdForThisBundle &&
                                       !b.Location!.IncomingTransferId.HasValue)
                            .ToListAsync();

                        var existingBundlesCount = existingBundlesAtLocation.Count;
                        var existingBundlesQuantity = existingBundlesAtLocation.Sum(b => b.Location!.Quantity);

                        // Also count direct items at this location
                        var existingDirectItemsCount = await _context.Items
                            .Where(i => i.LocationId == locId &&
                                       i.ItemTemplateId == templateIdForThisBundle &&
                                       !i.ActiveTransferId.HasValue)
                            .CountAsync();

                        // Committed counts bundles by their location Quantity and direct items as
                        // one each, so a direct item with a larger Quantity is undercounted.
                        var alreadyCommittedAtLocation = existingBundlesQuantity + existingDirectItemsCount;

                        // Last-Created Parent adds its quantity
                        var lastCreatedParentQuantity = selectedLastCreatedParent.Location?.Quantity ?? 0;
                        var potentialTotal = alreadyCommittedAtLocation + lastCreatedParentQuantity;

                        _logger.LogInformation(
                            "🔍 Last-Created Parent {BundleId} analysis: Template needs {Needed}, currently have {Committed} at location + {New} from this Last-Created = {PotentialTotal} total",
                            lastCreatedParentId, totalNeededForTemplate, alreadyCommittedAtLocation, lastCreatedParentQuantity, potentialTotal);

                        // STEP 2: CHECK for complementary bundles that can make up the remainder when combined with the Last-Created Parent
                        // Include bundles that exactly match the gap, plus a small threshold (1-10 items extra)
                        var remainingNeededAfterLastCreated = totalNeededForTemplate - potentialTotal;

                            // CHECK: If the Last-Created Parent ALREADY over-fulfills the need, SKIP all other complementary bundles
                        // But check the last created parent's quantity alone - doesn't it alone handle the need?
                        if (remainingNeededAfterLastCreated < 0 && (totalNeededForTemplate - alreadyCommittedAtLocation) <= lastCreatedParentQuantity)
                        {
                            _logger.LogInformation(
                                "⏭️ Last-Created Parent {BundleId} ALREADY OPENS ENOUGH: Needs {Needed}, has {Committed} committed + {New} from parent alone (needs {Remaining} more)",
                                lastCreatedParentId, 
                                totalNeededForTemplate, 
                                alreadyCommittedAtLocation,
                                lastCreatedParentQuantity,
                                totalNeededForTemplate - alreadyCommittedAtLocation);
                            // No complementary bundles needed - Last-Created Parent fulfills need by itself
                            // Continue to the next location
                            continue;
                        }

                        // The gap rules: when more is needed, take an exact match or a bundle up
                        // to 5 over the gap. When nothing more is needed, only small bundles of 5
                        // or fewer that were not already selected are allowed.
                        var complementaryBundles = existingBundlesAtLocation.Where(b =>
                            b.ItemTemplateId == templateIdForThisBundle &&
                            b.Id != selectedLastCreatedParent.Id && // Not the same last created parent
                            b.LocationId == locId && // Must be at the SAME location as Last-Created Parent
                            b.LocationId != null &&
                            !b.Location!.IncomingTransferId.HasValue &&
                            !b.IsLastCreatedParent && // CRITICAL: Do NOT include other Last-Created Parents - only non-modified bundles
                            ((remainingNeededAfterLastCreated > 0 && // Only add if we NEED more items
                              (b.Quantity == remainingNeededAfterLastCreated || // Exact match for remainder
                               (b.Quantity >= remainingNeededAfterLastCreated && // OR within reasonable range
                                b.Quantity <= remainingNeededAfterLastCreated + 5))) || // LIMITED: Only add bundles if we still need items
                             (remainingNeededAfterLastCreated <= 0 && // OR add small complementary bundle to "close" the round to nearest bundle
                              b.Quantity <= 5 && // Small bundle to complete round-up
                              !bundlesInLocation.Contains(b)))) // Avoid duplicates
                        .OrderByDescending(b => Math.Abs((b.Location!.Quantity) - remainingNeededAfterLastCreated)) // Prefer closest to gap
                        .ThenBy(b => b.Id) // Stable ordering for ties
                        .ToList();

                        if (complementaryBundles.Any())
                        {
                            var complementary = complementaryBundles.First();
                            // Adding to selectedLocationIds while looping over a snapshot copy
                            // avoids a modification error. Because the bundle sits at this same
                            // location, the location id is added twice.
                            selectedLocationIds.Add(complementary.LocationId!.Value);
                            selectedBundleIds.Add(complementary.Id);

                            _logger.LogInformation(
                                "➕ Complementary Bundle: Found bundle {BundleId} ({Quantity} items) to close gap of {Gap} items after Last-Created Parent. Chosen from {Candidates} complementary bundle(s).",
                                complementary.Id, complementary.Location!.Quantity, remainingNeededAfterLastCreated, complementaryBundles.Count);

                            _logger.LogInformation(
                                "✓ Grouping complete: Last-Created Parent {BundleId} (Year {Year}, Week {Week}) will open FIRST, then complementary bundle {CompBundleId} ({CompQuantity} items) to make {PotentialTotal} total (need {Needed})",
                                lastCreatedParentId, selectedLastCreatedParent.ManufacturingYear ?? 0,
                                selectedLastCreatedParent.ManufacturingWeek ?? 0, complementary.Id, complementary.Location!.Quantity,
                                potentialTotal, totalNeededForTemplate);
                        }
                        else
                        {
                            _logger.LogInformation(
                                "✓ Last-Created Parent {BundleId} covers need, no complementary bundles needed ({CommittedNeeded} needed, {ParentQuantity} added, {Remaining} remaining)",
                                lastCreatedParentId, totalNeededForTemplate, lastCreatedParentQuantity, remainingNeededAfterLastCreated);
                        }
                    }
                    else
                    {
                        // STEP 2 (Alternative): No Last-Created Parents available, group by Year/Week
                        if (targetYear.HasValue && targetWeek.HasValue)
                        {
                            var sortedBundles = bundlesInLocation.OrderBy(b =>
                            {
                                var bundleYear = b.ManufacturingYear ?? 0;
                                var bundleWeek = b.ManufacturingWeek ?? 0;
                                var yearDiff = Math.Abs(bundleYear - targetYear.Value);
                                var weekDiff = Math.Abs(bundleWeek - targetWeek.Value);
                                // Distance in weeks treats a year as 52 weeks. For example, target
                                // 2024/10 and bundle 2023/8 give 1*52+2 = 54. Ties go to the older
                                // bundle.
                                return yearDiff * 52 + weekDiff;
                            }).ThenBy(b => b.ManufacturingYear ?? 0).ThenBy(b => b.ManufacturingWeek ?? 0).ToList();

                            locationGrouping[locId] = sortedBundles.Select(b => b.Id).ToList();

                            _logger.LogInformation(
                                "📦 Multi-bundle location {LocationId}: Grouping {Count} bundles by proximity to Year {Year}, Week {Week}",
                                locId, bundlesInLocation.Count, targetYear.Value, targetWeek.Value);
                        }
                        else
                        {
                            locationGrouping[locId] = bundlesInLocation.Select(b => b.Id).ToList();
                            _logger.LogInformation(
                                "📦 Multi-bundle location {LocationId}: Grouping {Count} bundles for batch recall",
                                locId, bundlesInLocation.Count);
                        }
                    }
                }
            }

            // Calculate auto-selected primary location
            int? autoSelected = null;

            // Check for Last-Created Parent bundles in the selected locations
            // Only pick Last-Created Parents that have the target year/week
            var lastCreatedParentBundles = new List<Bundle>();
            foreach (var locId in selectedLocationIds)
            {
                // Only parents of the first order line's template are considered, so a multi-line
                // order ignores other templates. orderItems.First() throws on an empty list.
                var bundlesAtLocation = await _context.Bundles
                    .Where(b => b.LocationId == locId &&
                               b.IsLastCreatedParent &&
                               b.ItemTemplateId == orderItems.First().ItemTemplateId)
                    .ToListAsync();

                lastCreatedParentBundles.AddRange(bundlesAtLocation);
            }

            if (lastCreatedParentBundles.Any())
            {
                // Get target year/week from the incoming transfer for priority matching
                int? targetYear = null;
                int? targetWeek = null;

                // Find the first location that has an incoming transfer
                var locationWithTransfer = selectedLocationIds.FirstOrDefault(locId =>
                    _context.Locations.Any(l => l.Id == locId && l.IncomingTransferId.HasValue));

                if (locationWithTransfer > 0)
                {
                    var incomingTransferId = await _context.Locations
                        .Where(l => l.Id == locationWithTransfer)
                        .Select(l => l.IncomingTransferId)
                        .FirstOrDefaultAsync();

                    var incomingTransfer = await _context.LocationTransferLogs
                        .Where(t => t.Id == incomingTransferId!.Value)
                        .Select(t => new { t.TargetYear, t.TargetWeek })
                        .FirstOrDefaultAsync();

                    if (incomingTransfer != null)
                    {
                        targetYear = incomingTransfer.TargetYear;
                        targetWeek = incomingTransfer.TargetWeek;
                    }
                }

                // Prefer Last-Created Parents matching the target year/week
                Bundle? selectedLastCreatedParent = null;

                if (targetYear.HasValue && targetWeek.HasValue)
                {
                    selectedLastCreatedParent = lastCreatedParentBundles
                        .FirstOrDefault(b => b.ManufacturingYear == targetYear.Value &&
                                           b.ManufacturingWeek == targetWeek.Value);
                }

                // If no Last-Created Parent matches target year/week, use the first one
                selectedLastCreatedParent ??= lastCreatedParentBundles.First();

                // autoSelected holds a bundle id, not a location id, although the return tuple
                // places it beside location ids.
                autoSelected = selectedLastCreatedParent.Id;
                _logger.LogInformation("🔧 AUTO-CALCULATED: Set autoSelected to {AutoId}", autoSelected);
            }

            // This is checked after the grouping work, so an order with no matches still returns
            // an empty list and a message rather than throwing.
            if (!selectedLocationIds.Any())
            {
                return (new List<int>(), null, "No items found that match the sales order. Please check available inventory.");
            }

            _logger.LogInformation("🎯 FINAL SELECTION: {LocationIds} with bundle grouping - autoSelected = {AutoSelected}. First location has bundles: {Has}",
                string.Join(",", selectedLocationIds), autoSelected, locationGrouping.ContainsKey(selectedLocationIds.First()));

            if (locationGrouping.Count > 0)
            {
                _logger.LogInformation("📦 Bundle Grouping: {Grouping}",
                    string.Join(", ", locationGrouping.Select(kvp => $"Loc {kvp.Key}: [{string.Join(",", kvp.Value)}]")));
            }

            return (selectedLocationIds, autoSelected, null);
        }

        /// <summary>
        /// Removes transfer items for a sales order item when its quantity is reduced.
        /// Primary location transfers are handled first, and within them bundles go before other items.
        /// </summary>
        private async Task IntelligentlyRemoveTransferItems(int salesOrderItemId, decimal quantityToRemove)
        {
            var salesOrderItem = await _context.SalesOrderItems
                .Include(i => i.ItemTemplate)
                .FirstOrDefaultAsync(i => i.Id == salesOrderItemId);

            if (salesOrderItem == null) return;

            // Find all active transfers for this sales order
            var activeTransfers = await _context.LocationTransferLogs
                .Where(t => t.SalesOrderId == salesOrderItem.SalesOrderId && t.Completed == null)
                .Include(t => t.ToLocation)
                    .ThenInclude(l => l!.InventoryRequirements)
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                        .ThenInclude(i => i!.Bundle)
                        .ThenInclude(b => b!.Location)
                .ToListAsync();

            if (!activeTransfers.Any())
            {
                _logger.LogInformation("No active transfers found for sales order {SalesOrderId}", salesOrderItem.SalesOrderId);
                return;
            }

            // Identify primary location from requirements
            int primaryLocationId = activeTransfers
                .Where(t => t.ToLocation?.InventoryRequirements?.Any(r => r.IsPrimaryLocation) == true)
                .Select(t => t.ToLocationId!.Value)
                .FirstOrDefault();

            // If no primary location is explicitly marked, use the first one
            if (primaryLocationId == 0) primaryLocationId = activeTransfers.Select(t => t.ToLocationId!.Value).FirstOrDefault();

            // Sort transfers: primary location transfers come first
            var sortedTransfers = activeTransfers.OrderByDescending(t => 
                t.ToLocationId == primaryLocationId ? 1 : 0).ToList();

            // The decimal remainder is compared against item quantities, so a fractional request
            // is consumed by whole item quantities.
            var remainingToRemove = quantityToRemove;

            foreach (var transfer in sortedTransfers)
            {
                if (remainingToRemove <= 0) break;

                // Get all items in this transfer matching this template
                var matchingItems = transfer.TransferItems
                    .Where(ti => ti.Item?.ItemTemplateId == salesOrderItem.ItemTemplateId)
                    .ToList();

                if (!matchingItems.Any()) continue;

                bool isPrimaryLocation = transfer.ToLocationId == primaryLocationId;

                // Optimized Sorting for Removal:
                // 0. Primary Location, Bundles (First to be removed)
                // 1. Primary Location, Non-Bundles
                // 2. Other Locations, Bundles
                // 3. Other Locations, Non-Bundles (Last to be removed)
                var sortedItemsForRemoval = matchingItems
                    .OrderByDescending(ti => {
                        // The ranking is per transfer, because isPrimaryLocation depends on the
                        // transfer's destination and not the item. In a primary transfer, bundles
                        // (3) go before loose items (2). In other transfers, bundles (1) go before
                        // loose items (0).
                        bool isPrimaryBundle = isPrimaryLocation && ti.Item?.BundleId != null;
                        bool isPrimaryNonBundle = isPrimaryLocation && ti.Item?.BundleId == null;
                        bool isOtherBundle = !isPrimaryLocation && ti.Item?.BundleId != null;
                        
                        if (isPrimaryBundle) return 3;
                        if (isPrimaryNonBundle) return 2;
                        if (isOtherBundle) return 1;
                        return 0; // Other non-bundles removed last
                    })
                    .ToList();

                _logger.LogInformation(
                    "Removing {Quantity} items of template {TemplateId} from transfer {TransferId} in optimized order",
                    Math.Min(remainingToRemove, sortedItemsForRemoval.Count),
                    salesOrderItem.ItemTemplateId,
                    transfer.Id);

                foreach (var transferItem in sortedItemsForRemoval)
                {
                    if (remainingToRemove <= 0) break;

                    // Item! assumes every matching transfer item has its Item loaded. The filter
                    // above only keeps rows whose Item template matches, so Item is not null here.
                    var itemQuantity = transferItem.Item!.Quantity;

                    // Reset ActiveTransferId so this item can be included in other sales orders
                    transferItem.Item.ActiveTransferId = null;

                    // Remove transfer item
                    _context.LocationTransferItems.Remove(transferItem);
                    // The item's quantity is subtracted and truncated to int. A bundle item of
                    // quantity 5 against a request of 2 removes the whole item and drives the
                    // remainder to -3, so more than requested can be released.
                    remainingToRemove -= (int)itemQuantity;

                    _logger.LogInformation(
                        "Removed transfer item {TransferItemId} with quantity {Quantity} from transfer {TransferId}",
                        transferItem.Id,
                        itemQuantity,
                        transfer.Id);
                }
            }

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Cancels transfers associated with a sales order that have no remaining items
        /// after a quantity adjustment.
        /// </summary>
        private async Task CancelEmptyTransfersForSalesOrderAsync(int salesOrderId)
        {
            // Get all active transfers for this sales order
            var transfers = await _context.LocationTransferLogs
                .Where(t => t.SalesOrderId == salesOrderId &&
                           t.Status != TransferStatus.Completed &&
                           t.Status != TransferStatus.Cancelled &&
                           t.Status != TransferStatus.PartiallyCompleted)
                .Include(t => t.TransferItems)
                .ToListAsync();

            foreach (var transfer in transfers)
            {
                // Cancel if transfer has no items remaining
                if (!transfer.TransferItems.Any())
                {
                    _logger.LogInformation(
                        "Cancelling transfer {TransferId} - no items remaining after quantity adjustment",
                        transfer.Id);

                    // Clear ActiveTransferId for any items that might have been set
                    var items = await _context.Items
                        .Where(i => i.ActiveTransferId == transfer.Id)
                        .ToListAsync();

                    foreach (var item in items)
                    {
                        item.ActiveTransferId = null;
                    }

                    // Mark transfer as cancelled
                    transfer.Status = TransferStatus.Cancelled;
                    _context.LocationTransferLogs.Update(transfer);
                }
            }

            // Saves once for all transfers, including when none were cancelled.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Handles physical scanning to pick items for fulfillment
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Fulfill(int id)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            // int.Parse throws if the claim is not numeric. Every action here scopes its queries
            // by this organisation id.
            int organizationId = int.Parse(organizationIdClaim);

            var salesOrder = await _context.SalesOrders
                .Include(so => so.Customer)
                .Include(so => so.Items)
                    .ThenInclude(soi => soi.Item)
                        .ThenInclude(i => i.Barcodes)
                .Include(so => so.Items)
                    .ThenInclude(soi => soi.ItemTemplate)
                        .ThenInclude(it => it.Barcodes)
                .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return NotFound();
            }

            var viewModel = new FulfillSalesOrderViewModel
            {
                SalesOrderId = salesOrder.Id,
                OrderNumber = salesOrder.OrderNumber,
                CustomerName = salesOrder.Customer.Name,
                Items = salesOrder.Items.Select(soi => new FulfillmentItemViewModel
                {
                    SalesOrderItemId = soi.Id,
                    ItemId = soi.ItemId,
                    ItemTemplateId = soi.ItemTemplateId,
                            ItemName = soi.Description,
                    PrimaryBarcode = soi.Item?.PrimaryBarcode ?? soi.ItemTemplate?.PrimaryBarcode,
                    QuantityOrdered = (int)soi.QuantityOrdered,
                    QuantityPicked = (int)soi.QuantityPicked,
                    UnitPrice = soi.UnitPrice
                }).ToList()
            };

            return View(viewModel);
        }

        /// <summary>
        /// Scans a barcode to pick an item for fulfillment
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ScanBarcode(int salesOrderId, string barcode)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Find any item regardless of status - barcodes should be unique per item
            var item = await _barcodeService.FindItemByBarcodeValueAsync(barcode, organizationId);

            string itemName = "";

            SalesOrderItem? orderItem;
            if (item != null)
            {
                // Found an item instance with this barcode (bundled or not)
                orderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => 
                        soi.SalesOrderId == salesOrderId && 
                        soi.ItemId == item.Id &&
                        soi.SalesOrder.OrganizationId == organizationId);
                
                itemName = item.Name;
            }
            else
            {
                // Barcode doesn't match any item instance, try template barcode
                var templateBarcode = await _context.ItemTemplateBarcodes
                    .Where(itb => itb.BarcodeValue == barcode && itb.OrganizationId == organizationId)
                    .Include(itb => itb.ItemTemplate)
                    .FirstOrDefaultAsync();

                if (templateBarcode == null)
                {
                    return Json(new { success = false, message = $"No item or template found with barcode: {barcode}", status = "error" });
                }

                // With a template barcode, the first line of that template is picked, even if it
                // is already fully picked while another line of the same template is not.
                orderItem = await _context.SalesOrderItems
                    .FirstOrDefaultAsync(soi => 
                        soi.SalesOrderId == salesOrderId && 
                        soi.ItemTemplateId == templateBarcode.ItemTemplateId &&
                        soi.SalesOrder.OrganizationId == organizationId);
                
                itemName = templateBarcode.ItemTemplate.Name;
            }

            if (orderItem == null)
            {
                return Json(new { success = false, message = $"Item '{itemName}' is not part of this sales order", status = "error" });
            }

            // Picking never goes past the ordered quantity. A full line returns a warning and
            // leaves the data unchanged.
            if (orderItem.QuantityPicked >= orderItem.QuantityOrdered)
            {
                return Json(new { success = false, message = $"Item '{itemName}' is already fully picked ({orderItem.QuantityOrdered}/{orderItem.QuantityOrdered})", status = "warning" });
            }

            // Update picked quantity
            orderItem.QuantityPicked += 1; // Always 1 when scanning a barcode
            await _context.SaveChangesAsync();

            var allItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync();

            // The order counts as complete when every line is picked up to its ordered quantity.
            // The lines are read back after the save so they reflect this pick.
            bool orderComplete = allItems.All(soi => soi.QuantityPicked >= soi.QuantityOrdered);

            return Json(new
            {
                success = true,
                itemName = itemName,
                quantityPicked = orderItem.QuantityPicked,
                quantityOrdered = orderItem.QuantityOrdered,
                orderComplete = orderComplete,
                status = orderComplete ? "complete" : "success"
            });
        }

        /// <summary>
        /// Manually picks an item without barcode scan (one-click option)
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ManualPickItem(int salesOrderId, int salesOrderItemId)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Find order item
            var orderItem = await _context.SalesOrderItems
                .Include(soi => soi.Item)
                .Include(soi => soi.ItemTemplate)
                .FirstOrDefaultAsync(soi => 
                    soi.SalesOrderId == salesOrderId && 
                    soi.Id == salesOrderItemId &&
                    soi.SalesOrder.OrganizationId == organizationId);

            if (orderItem == null)
            {
                return Json(new { success = false, message = "Item not found in this sales order", status = "error" });
            }

            if (orderItem.QuantityPicked >= orderItem.QuantityOrdered)
            {
                var itemName = orderItem.Item?.Name ?? orderItem.ItemTemplate?.Name ?? "Item";
                return Json(new { success = false, message = $"Item '{itemName}' is already fully picked ({orderItem.QuantityOrdered}/{orderItem.QuantityOrdered})", status = "warning" });
            }

            // Update picked quantity
            orderItem.QuantityPicked += 1;
            await _context.SaveChangesAsync();

            var allItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync();
            bool orderComplete = allItems.All(soi => soi.QuantityPicked >= soi.QuantityOrdered);

            var itemDisplayName = orderItem.Item?.Name ?? orderItem.ItemTemplate?.Name ?? "Item";

            return Json(new
            {
                success = true,
                itemName = itemDisplayName,
                quantityPicked = orderItem.QuantityPicked,
                quantityOrdered = orderItem.QuantityOrdered,
                orderComplete = orderComplete,
                status = orderComplete ? "complete" : "success",
                salesOrderItemId = salesOrderItemId
            });
        }

        /// <summary>
        /// Picks all remaining items in the sales order (one-click fulfillment)
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> PickAllItems(int salesOrderId)
        {
            var organizationIdClaim = User.FindFirst("OrganizationId")?.Value;
            if (string.IsNullOrEmpty(organizationIdClaim))
            {
                return Unauthorized();
            }
            int organizationId = int.Parse(organizationIdClaim);

            // Find sales order
            var salesOrder = await _context.SalesOrders
                .FirstOrDefaultAsync(so => so.Id == salesOrderId && so.OrganizationId == organizationId);

            if (salesOrder == null)
            {
                return Json(new { success = false, message = "Sales order not found", status = "error" });
            }

            // Find all order items
            var orderItems = await _context.SalesOrderItems
                .Where(soi => soi.SalesOrderId == salesOrderId)
                .ToListAsync();

            if (!orderItems.Any())
            {
                return Json(new { success = false, message = "No items found in this sales order", status = "error" });
            }

            // Set all items to fully picked
            int itemsUpdated = 0;
            decimal totalQuantityPicked = 0;
            foreach (var item in orderItems)
            {
                // Lines already at or above their ordered quantity are left unchanged and are not
                // counted.
                if (item.QuantityPicked < item.QuantityOrdered)
                {
                    decimal difference = item.QuantityOrdered - item.QuantityPicked;
                    item.QuantityPicked = item.QuantityOrdered;
                    itemsUpdated++;
                    totalQuantityPicked += difference;
                }
            }

            // Nothing is saved when every line was already picked. This still reports success,
            // with a warning status.
            if (itemsUpdated == 0)
            {
                return Json(new { success = true, message = "All items were already fully picked", status = "warning" });
            }

            await _context.SaveChangesAsync();

            return Json(new
            {
                success = true,
                message = $"✓ Picked all items ({itemsUpdated} items, {totalQuantityPicked} total quantity)",
                itemsUpdated = itemsUpdated,
                totalQuantityPicked = totalQuantityPicked,
                orderComplete = true,
                status = "complete"
            });
        }

        private async Task<string> GenerateOrderNumber(int organizationId)
        {
            // Order numbers restart each local day, and the counter is scoped to the organisation.
            // DateTime.Now uses server local time.
            string prefix = $"SO-{DateTime.Now:yyyyMMdd}-";
            
            var lastOrderNumber = await _context.SalesOrders
                .Where(so => so.OrganizationId == organizationId && so.OrderNumber.StartsWith(prefix))
                .OrderByDescending(so => so.OrderNumber)
                .Select(so => so.OrderNumber)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            if (lastOrderNumber != null)
            {
                string numberPart = lastOrderNumber[prefix.Length..];
                // A suffix that does not parse as a number falls back to 1.
                if (int.TryParse(numberPart, out int lastNum))
                {
                    nextNumber = lastNum + 1;
                }
            }

            // Formats as SO-yyyyMMdd-0001, -0002, … . Two concurrent requests can read the same
            // last number and get the same result.
            return $"{prefix}{nextNumber:D4}";
        }

        private bool SalesOrderExists(int id)
        {
            // The check is not scoped by organisation, so it reports ids that belong to any
            // organisation.
            return _context.SalesOrders.Any(e => e.Id == id);
        }
    }
}
