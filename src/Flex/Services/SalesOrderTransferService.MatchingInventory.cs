/*
 * Chooses which inventory items can fill one sales order line and returns them as (item ID, source
 * code, location ID) picks. Explicitly preferred items come first, then the line's own item, and
 * then items of the line's template. In the template search, each candidate source location is
 * scored by its free standalone and bundled matches, and one primary location is chosen. The
 * primary location is drained in a fixed order: standalone items, then items from bundles already
 * partly in transfer, then untouched bundles, smallest first. Other locations are searched only
 * when no single location can cover the need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public partial class SalesOrderTransferService : ISalesOrderTransferService
    {
        /// <summary>
        /// Most entries stand for one unit, and the need is rounded up first. The list can come
        /// back shorter than the need, and the caller sees that shortfall only through its length.
        /// A null item location is recorded as 0. excludedItemIds is only read here; the template
        /// step works on its own copy.
        /// </summary>
        private async Task<List<(int ItemId, int Source, int LocationId)>> FindMatchingInventoryItemsAsync(
            SalesOrderItem orderItem, List<Location> orderSourceLocations,
            HashSet<int> excludedItemIds, double quantityNeeded)
        {
            Console.WriteLine($"FindMatchingInventoryItemsAsync - OrderItem: {orderItem.Id}, QuantityNeeded: {quantityNeeded}");
            var result = new List<(int ItemId, int Source, int LocationId)>();
            // The need is rounded up, so 2.3 becomes 3 units to fill. A need of 0 or less returns
            // an empty list at once.
            var remainingQuantity = (int)Math.Ceiling(quantityNeeded);

            if (remainingQuantity <= 0)
            {
                Console.WriteLine($"  Quantity needed is {remainingQuantity}, returning empty result");
                return result;
            }

            // Step 1: Check for preferred items first (regardless of template)
            if (!string.IsNullOrEmpty(orderItem.PreferredItemIds))
            {
                try
                {
                    // PreferredItemIds holds a JSON array of item IDs. The bare catch below
                    // swallows any exception from parsing or from the query, and in that case this
                    // step adds nothing.
                    var preferredIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(orderItem.PreferredItemIds);
                    if (preferredIds != null)
                    {
                        // The availability rule here is the same one every later query uses: not
                        // deleted, no active transfer, not excluded. The query has no ordering, so
                        // when more preferred items are free than needed, the database's return
                        // order decides which ones are taken.
                        var preferredItems = await _context.Items
                            .Where(i => preferredIds.Contains(i.Id)
                                        && !i.IsDeleted
                                        && i.ActiveTransferId == null
                                        && !excludedItemIds.Contains(i.Id))
                            .Select(i => new { i.Id, i.LocationId })
                            .ToListAsync();

                        foreach (var item in preferredItems)
                        {
                            if (remainingQuantity <= 0) break;

                            // Each preferred item fills one unit and carries source code 1.
                            result.Add((item.Id, 1, item.LocationId ?? 0)); // Source 1 = Preferred
                            remainingQuantity--;
                        }
                    }
                }
                catch
                {
                    // Ignore invalid JSON
                }

                // If the preferred items covered the need, return early. Otherwise fall through,
                // and later steps append to what was found.
                if (remainingQuantity <= 0)
                {
                    return result;
                }
            }

            // Step 2: Check for the exact same item first
            if (orderItem.ItemId != null)
            {
                Console.WriteLine($"  Looking for specific item ID: {orderItem.ItemId.Value}");
                // The line's own item must pass the same availability rule, so an excluded or
                // transferring copy counts as not found.
                var specificItem = await _context.Items
                    .Where(i => i.Id == orderItem.ItemId.Value
                                && !i.IsDeleted
                                && i.ActiveTransferId == null
                                && !excludedItemIds.Contains(i.Id))
                    .FirstOrDefaultAsync();

                if (specificItem != null)
                {
                    var locationId = specificItem.LocationId ?? 0;
                    Console.WriteLine($"  Found specific item at location {locationId}");
                    // Unlike every other pick, this entry's second value is the whole remaining
                    // quantity, for example 3 when three units are still open. This single entry
                    // stands for all of them.
                    result.Add((orderItem.ItemId.Value, remainingQuantity, locationId));
                }
                else
                {
                    Console.WriteLine($"  Specific item {orderItem.ItemId.Value} is not available (deleted, in transfer, or not found)");
                    
                    // Debug: Let's check what's actually in the database for this item
                    var anyItem = await _context.Items.FindAsync(orderItem.ItemId.Value);
                    // The row loaded just above skips the availability filters. This branch only
                    // serves the log: it tells an item that exists but is deleted or in transfer
                    // apart from one that is absent.
                    if (anyItem != null)
                    {
                        Console.WriteLine($"    Item exists - IsDeleted: {anyItem.IsDeleted}, ActiveTransferId: {anyItem.ActiveTransferId}");
                    }
                    else
                    {
                        Console.WriteLine($"    Item does not exist in database");
                    }
                }

                // With the specific item found, the result is returned as is: any preferred picks
                // plus this one entry. A missing item falls through to the template search.
                if (specificItem != null)
                {
                    Console.WriteLine($"  Returning specific item result");
                    return result; // We found the specific item, no need for template search
                }
            }

            var templateProps = (Dictionary<string, string>?)null;
            // Property matching applies only when the line lists no preferred items. A line that
            // named preferred items but found too few still searches its template, with no
            // property filter, so any item of that template qualifies.
            bool useTemplateMatching = string.IsNullOrEmpty(orderItem.PreferredItemIds);

            // Builds a case-insensitive name-to-value map and drops blank names. When a name
            // repeats, for example Color=Red and then color=Blue, the key keeps the first spelling
            // and the value comes from the last row returned. Whenever useTemplateMatching is true
            // inside the template block, this map has been built, so the filters below never
            // receive null.
            if (useTemplateMatching && orderItem.ItemTemplateId != null)
            {
                // Get template properties for exact match
                templateProps = (await _context.ItemTemplateProperties
                    .Where(tp => tp.ItemTemplateId == orderItem.ItemTemplateId.Value)
                    .Select(tp => new { tp.PropertyName, tp.PropertyValue })
                    .ToListAsync())
                    .Where(tp => !string.IsNullOrEmpty(tp.PropertyName))
                    .GroupBy(tp => tp.PropertyName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().PropertyValue, StringComparer.OrdinalIgnoreCase);
            }

            // Step 3: If we still need items, check for items with the same template

            if (orderItem.ItemTemplateId != null)
            {
                Console.WriteLine($"  Looking for items with template ID: {orderItem.ItemTemplateId.Value}");
                // The copy adds the IDs already picked, so the template phases cannot pick them
                // again, and the caller's set stays unchanged. The later phases cannot pick each
                // other's items either, because their filters split standalone from bundled items,
                // partly broken from intact bundles, and primary from secondary locations.
                excludedItemIds = new HashSet<int>(excludedItemIds.Concat(result.Select(r => r.ItemId)));

                // A line without preferred source locations searches the order's source locations
                // (its chosen sources or the warehouses); with invalid preferred ones the list stays
                // empty, every later phase finds nothing, and only what earlier steps found returns.
                var sourceLocations = string.IsNullOrEmpty(orderItem.PreferredSourceLocationIds) ? orderSourceLocations : new List<Location>();
                if (!string.IsNullOrEmpty(orderItem.PreferredSourceLocationIds))
                {
                    try
                    {
                        // A valid but empty array, or JSON null, also leaves the list empty. A
                        // non-empty array is replaced by the matching Location rows in database
                        // order, and IDs with no row are dropped.
                        var preferredIds = System.Text.Json.JsonSerializer.Deserialize<List<int>>(orderItem.PreferredSourceLocationIds);
                        if (preferredIds != null && preferredIds.Any())
                        {
                            sourceLocations = await _context.Locations.Where(l => preferredIds.Contains(l.Id)).ToListAsync();
                        }
                    }
                    catch
                    {
                        sourceLocations = new List<Location>();
                    }
                }

                // The position of each ID in this list is the tie-break rank when two locations
                // score alike below.
                var sourceLocationIds = sourceLocations.Select(sl => sl.Id).ToList();
                // Holds one entry per source location: its ID, its counts of free standalone and
                // bundled matches, and the location ID set searched for it.
                var locationAvailability = new List<(int LocId, int Standalone, int Bundled, List<int> ChildLocs)>();

                _logger.LogWarning("FindMatchingInventory: checking {Count} source locations for template {TemplateId}, need {Qty}",
                    sourceLocations.Count, orderItem.ItemTemplateId, remainingQuantity);

                foreach (var sourceLocation in sourceLocations)
                {
                    // The returned IDs are the location set searched for this source and are
                    // stored as its ChildLocs. An item with no location matches only when 0 is in
                    // that set.
                    var locPreferredIds = await GetLocationHierarchyAsync(sourceLocation.Id);
                    _logger.LogWarning("  Source {LocId} ({LocName}): hierarchy={Hierarchy}",
                        sourceLocation.Id, sourceLocation.Name, string.Join(",", locPreferredIds));

                    var baseQuery = _context.Items
                        .Include(i => i.Properties)
                        .Where(i => i.TemplateId == orderItem.ItemTemplateId
                                    && locPreferredIds.Contains(i.LocationId ?? 0)
                                    && !i.IsDeleted
                                    && i.ActiveTransferId == null
                                    && !excludedItemIds.Contains(i.Id));

                    // Standalone means BundleId is null.
                    var standaloneItems = await baseQuery.Where(i => i.BundleId == null).ToListAsync();
                    if (useTemplateMatching)
                    {
                        // The property filter runs in memory after loading, on items whose
                        // Properties were included, so the count reflects only items that pass it.
                        standaloneItems = standaloneItems.Where(i => i.TemplateMatchesProperties(templateProps)).ToList();
                    }
                    _logger.LogWarning("    Standalone={Standalone}, Bundled will follow", standaloneItems.Count);

                    // Diagnostics only: these four queries feed console output and drive no
                    // decision. The count named templateItemsAtLocationNotInTransfer counts items
                    // that do have an active transfer, which matches its printed label.
                    if (standaloneItems.Count == 0)
                    {
                        // Debug: Check what items exist at this location
                        var allItemsAtLocation = await _context.Items
                            .Where(i => locPreferredIds.Contains(i.LocationId ?? 0) &&
                                        !i.IsDeleted)
                            .CountAsync();
                        
                        var totalTemplateItems = await _context.Items
                            .Where(i => i.TemplateId == orderItem.ItemTemplateId && 
                                        !i.IsDeleted)
                            .CountAsync();
                            
                        var templateItemsAtLocationNotInTransfer = await _context.Items
                            .Where(i => i.TemplateId == orderItem.ItemTemplateId && 
                                        locPreferredIds.Contains(i.LocationId ?? 0) &&
                                        !i.IsDeleted &&
                                        i.ActiveTransferId != null)
                            .CountAsync();
                            
                        var templateItemsAtLocation = await _context.Items
                            .Where(i => i.TemplateId == orderItem.ItemTemplateId && 
                                        locPreferredIds.Contains(i.LocationId ?? 0) &&
                                        !i.IsDeleted)
                            .Select(i => new { i.Id, i.Name, i.ActiveTransferId, i.BundleId, i.LocationId })
                            .ToListAsync();
                        
                        Console.WriteLine($"      DEBUG: Total items at location: {allItemsAtLocation}");
                        Console.WriteLine($"      DEBUG: Items with template {orderItem.ItemTemplateId} globally: {totalTemplateItems}");
                        Console.WriteLine($"      DEBUG: Items with template at location but in active transfer: {templateItemsAtLocationNotInTransfer}");
                        Console.WriteLine($"      DEBUG: Items at this location with template:");
                        foreach (var itm in templateItemsAtLocation)
                        {
                            Console.WriteLine($"        Item {itm.Id} '{itm.Name}' - LocationId: {itm.LocationId}, ActiveTransferId: {itm.ActiveTransferId}, BundleId: {itm.BundleId}");
                        }
                    }

                    // The bundled count mirrors the standalone one for items with a BundleId. A
                    // member already in transfer is not counted, but its free bundle partners
                    // still are.
                    var bundledItems = await _context.Items
                        .Include(i => i.Properties)
                        .Where(i => i.TemplateId == orderItem.ItemTemplateId
                                    && locPreferredIds.Contains(i.LocationId ?? 0)
                                    && !i.IsDeleted
                                    && i.ActiveTransferId == null
                                    && !excludedItemIds.Contains(i.Id)
                                    && i.BundleId != null)
                        .ToListAsync();
                    if (useTemplateMatching)
                    {
                        bundledItems = bundledItems.Where(i => i.TemplateMatchesProperties(templateProps)).ToList();
                    }

                    Console.WriteLine($"      Bundled items available: {bundledItems.Count}");
                    locationAvailability.Add((sourceLocation.Id, standaloneItems.Count, bundledItems.Count, locPreferredIds));
                }

                _logger.LogWarning("LocationAvailability: {Avail}", string.Join(" | ", locationAvailability.Select(la => $"Loc{la.LocId}:S={la.Standalone},B={la.Bundled}")));

                // Only locations whose standalone plus bundled count covers the need qualify.
                // Those whose standalone items alone suffice come first, since true sorts above
                // false in descending order. Ties go to the earlier source. For example, with a
                // need of 3, A (first, S=1, B=5) and B (second, S=4, B=0) both qualify, and B wins
                // because its standalone count covers the need.
                var bestLocationData = locationAvailability
                    .Where(x => x.Standalone + x.Bundled >= remainingQuantity)
                    .OrderByDescending(x => x.Standalone >= remainingQuantity)
                    .ThenBy(x => sourceLocationIds.IndexOf(x.LocId))
                    .FirstOrDefault();

                List<int> preferredLocationIds;
                // A default tuple has LocId 0, meaning no single location qualified. In that case
                // every source's location set is merged, and the merged list may repeat IDs.
                if (bestLocationData.LocId != 0)
                {
                    // With a best location, the searched set is exactly the primary's own list.
                    // That means Phase 4 later finds no secondary IDs and is skipped.
                    preferredLocationIds = bestLocationData.ChildLocs;
                    _logger.LogWarning("BestLocation={LocId}, Standalone={S}, Bundled={B}, ChildLocs={Children}",
                        bestLocationData.LocId, bestLocationData.Standalone, bestLocationData.Bundled, string.Join(",", bestLocationData.ChildLocs));
                }
                else
                {
                    preferredLocationIds = new List<int>();
                    foreach (var la in locationAvailability)
                        preferredLocationIds.AddRange(la.ChildLocs);
                    Console.WriteLine($"No single location can fulfill order, using all {locationAvailability.Count} locations");
                }

                // Without a best location, the first source location becomes primary. With no
                // sources at all, the default tuple has LocId 0 and a null ChildLocs, and the > 0
                // check turns that into an empty list, so Phases 1 to 3 are skipped.
                var primaryLocation = bestLocationData.LocId != 0 ? bestLocationData : locationAvailability.FirstOrDefault();
                var primaryLocationId = primaryLocation.LocId;
                var primaryChildLocations = primaryLocationId > 0 ? primaryLocation.ChildLocs : new List<int>();

                Console.WriteLine($"  Primary location: {primaryLocationId}, has {primaryChildLocations.Count} child locations");

                // Phase 1: Standalone items
                if (primaryChildLocations.Any())
                {
                    Console.WriteLine($"  Phase 1: Searching for standalone items in primary location");

                    var primaryQuery = _context.Items
                        .Include(i => i.Properties)
                        .Where(i => i.TemplateId == orderItem.ItemTemplateId
                                    && primaryChildLocations.Contains(i.LocationId ?? 0)
                                    && !i.IsDeleted
                                    && i.ActiveTransferId == null
                                    && !excludedItemIds.Contains(i.Id)
                                    && i.BundleId == null);

                    // Items sitting directly at the primary location come before those elsewhere
                    // in its set, and older items come before newer ones. The property filter
                    // afterwards keeps that order.
                    var primaryItems = await primaryQuery
                        .OrderBy(i => i.LocationId == primaryLocationId ? 0 : 1)
                        .ThenBy(i => i.CreatedAt)
                        .ToListAsync();
                    if (useTemplateMatching)
                    {
                        primaryItems = primaryItems.Where(i => i.TemplateMatchesProperties(templateProps)).ToList();
                    }
                    Console.WriteLine($"    Found {primaryItems.Count()} standalone items in primary location");

                    foreach (var item in primaryItems)
                    {
                        if (remainingQuantity <= 0) break;
                        result.Add((item.Id, 1, item.LocationId ?? 0)); // Source 1 = Standalone
                        remainingQuantity--;
                        Console.WriteLine($"      Added standalone item {item.Id} from primary location {item.LocationId}");
                    }
                }

                // Phase 2: Partially broken bundles
                if (remainingQuantity > 0 && primaryChildLocations.Any())
                {
                    Console.WriteLine($"  Phase 2: Looking for partially broken bundles in primary location");
                    // Bundle and its Items are loaded so the partial-bundle test can see every
                    // member, including members in transfer that this query itself filters out.
                    var brokenQuery = _context.Items
                        .Include(i => i.Properties)
                        .Include(i => i.Bundle)
                        .ThenInclude(b => b.Items)
                        .Where(i => i.TemplateId == orderItem.ItemTemplateId
                                    && primaryChildLocations.Contains(i.LocationId ?? 0)
                                    && !i.IsDeleted
                                    && i.ActiveTransferId == null
                                    && !excludedItemIds.Contains(i.Id)
                                    && i.BundleId != null);

                    var brokenCandidates = await brokenQuery.ToListAsync();
                    if (useTemplateMatching)
                    {
                        brokenCandidates = brokenCandidates.Where(i => i.TemplateMatchesProperties(templateProps)).ToList();
                    }

                    // A bundle counts as partly broken when any loaded member has an active
                    // transfer. GroupBy keeps groups in the order of their first element, so
                    // bundles with an item at the primary location itself come first, then bundles
                    // with older items.
                    var partiallyBrokenBundles = brokenCandidates
                        .Where(i => i.Bundle.Items.Any(bi => bi.ActiveTransferId != null)) // Some items from this bundle are in transfers
                        .OrderBy(i => i.LocationId == primaryLocationId ? 0 : 1)
                        .ThenBy(i => i.CreatedAt)
                        .GroupBy(i => i.BundleId)
                        .ToList();
                    
                    Console.WriteLine($"    Found {partiallyBrokenBundles.Count()} partially broken bundles in primary location");

                    foreach (var bundleGroup in partiallyBrokenBundles)
                    {
                        if (remainingQuantity <= 0) break;

                        // Only take the items that are available (not in transfers)
                        var availableItemsFromBundle = bundleGroup
                            .Where(i => i.ActiveTransferId == null)
                            .ToList();

                        // Takes up to the remaining need from each bundle. For example, with 2
                        // free members and a need of 3, both are taken and 1 unit is left for the
                        // next bundle.
                        var itemsToTake = Math.Min(availableItemsFromBundle.Count, remainingQuantity);

                        foreach (var item in availableItemsFromBundle.Take(itemsToTake))
                        {
                            result.Add((item.Id, 1, item.LocationId ?? 0)); // Source 1 = Standalone (treat as standalone item)
                            remainingQuantity--;
                            Console.WriteLine($"      Added item {item.Id} from partially broken bundle {item.BundleId} in primary location");
                        }
                    }

                    // Phase 3: Intact bundles
                    if (remainingQuantity > 0)
                    {
                        Console.WriteLine($"  Phase 3: Breaking new bundles in primary location");
                        // An intact bundle has no loaded member in transfer. g.Count() is the
                        // number of candidate items from that bundle found here, not the bundle's
                        // full size. The sort is stable, so ties keep the location and age order.
                        // For example, with groups of 2 and 5 and a need of 3, 2 come from the
                        // first group and 1 from the second.
                        var intactBundles = brokenCandidates
                            .Where(i => !i.Bundle.Items.Any(bi => bi.ActiveTransferId != null))
                            .OrderBy(i => i.LocationId == primaryLocationId ? 0 : 1)
                            .ThenBy(i => i.CreatedAt)
                            .GroupBy(i => i.BundleId)
                            .OrderBy(g => g.Count()); // Prefer smaller bundles

                        foreach (var bundleGroup in intactBundles)
                        {
                            if (remainingQuantity <= 0) break;
                            var availableBundleItems = bundleGroup.ToList();

                            // Take as many items from this bundle as we need
                            var itemsToTake = Math.Min(availableBundleItems.Count, remainingQuantity);
                            foreach (var item in availableBundleItems.Take(itemsToTake))
                            {
                                result.Add((item.Id, 1, item.LocationId ?? 0));
                                remainingQuantity--;
                            }

                            if (itemsToTake > 0)
                            {
                                Console.WriteLine($"      Breaking new bundle {availableBundleItems.First().Bundle?.Name ?? "Unknown"} to get {itemsToTake} items");
                            }
                        }
                    }
                }
                
                // Phase 4: Secondary locations (only if we truly need more items)
                if (remainingQuantity > 0 && preferredLocationIds.Except(primaryChildLocations).Any())
                {
                    Console.WriteLine($"  Phase 4: Still need {remainingQuantity} items, checking secondary locations");
                    var secondaryLocations = preferredLocationIds.Except(primaryChildLocations).ToList();
                    
                    // Phase 4a: Standalone items in secondary locations
                    var secondaryStandaloneQuery = _context.Items
                        .Include(i => i.Properties)
                        .Where(i => i.TemplateId == orderItem.ItemTemplateId
                                    && secondaryLocations.Contains(i.LocationId ?? 0)
                                    && !i.IsDeleted
                                    && i.ActiveTransferId == null
                                    && !excludedItemIds.Contains(i.Id)
                                    && i.BundleId == null);

                    // Secondary standalone items are taken oldest first, with no preference among
                    // the secondary locations.
                    var secondaryStandaloneItems = await secondaryStandaloneQuery.OrderBy(i => i.CreatedAt).ToListAsync();
                    if (useTemplateMatching)
                    {
                        secondaryStandaloneItems = secondaryStandaloneItems.Where(i => i.TemplateMatchesProperties(templateProps)).ToList();
                    }
                    Console.WriteLine($"    Found {secondaryStandaloneItems.Count()} standalone items in secondary locations");

                    foreach (var item in secondaryStandaloneItems)
                    {
                        if (remainingQuantity <= 0) break;
                        result.Add((item.Id, 1, item.LocationId ?? 0)); // Source 1 = Standalone
                        remainingQuantity--;
                        Console.WriteLine($"      Added item {item.Id} from secondary location {item.LocationId}");
                    }
                    
                    // Phase 4b: Break bundles in secondary locations
                    if (remainingQuantity > 0)
                    {
                        var secondaryBundleQuery = _context.Items
                            .Include(i => i.Properties)
                            .Include(i => i.Bundle)
                            .ThenInclude(b => b.Items)
                            .Where(i => i.TemplateId == orderItem.ItemTemplateId
                                        && secondaryLocations.Contains(i.LocationId ?? 0)
                                        && !i.IsDeleted
                                        && i.ActiveTransferId == null
                                        && !excludedItemIds.Contains(i.Id)
                                        && i.BundleId != null);

                        var secondaryBundles = await secondaryBundleQuery.ToListAsync();
                        if (useTemplateMatching)
                        {
                            secondaryBundles = secondaryBundles.Where(i => i.TemplateMatchesProperties(templateProps)).ToList();
                        }
                        // Partly broken bundles sort first, then bundles with fewer candidate
                        // items here. This query has no CreatedAt ordering, so the item order
                        // inside a group follows the database's return order.
                        var groupedSecondaryBundles = secondaryBundles
                            .GroupBy(i => i.BundleId)
                            .OrderBy(g => g.Any(i => i.Bundle.Items.Any(bi => bi.ActiveTransferId != null)) ? 0 : 1) // Prefer partially broken
                            .ThenBy(g => g.Count());

                        foreach (var bundleGroup in groupedSecondaryBundles)
                        {
                            if (remainingQuantity <= 0) break;
                            
                            var availableBundleItems = bundleGroup.ToList();
                            // Same rule as in the primary phases: take at most the remaining need
                            // from each bundle group.
                            var itemsToTake = Math.Min(availableBundleItems.Count(), remainingQuantity);
                            
                            foreach (var item in availableBundleItems.Take(itemsToTake))
                            {
                                result.Add((item.Id, 1, item.LocationId ?? 0));
                                remainingQuantity--;
                            }
                            
                            if (itemsToTake > 0)
                            {
                                Console.WriteLine($"      Breaking bundle {availableBundleItems.First().Bundle?.Name ?? "Unknown"} in secondary location to get {itemsToTake} items");
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a template, the result holds only what the preferred-item and
                // specific-item steps found, possibly nothing.
                Console.WriteLine($"  Order item has no ItemTemplateId - cannot search for matching items");
            }

            Console.WriteLine($"  Returning {result.Count} items total");
            // The list is returned even when remainingQuantity is still above 0. Callers compare
            // its length with the need to detect a shortfall.
            return result;
        }
    }
}
