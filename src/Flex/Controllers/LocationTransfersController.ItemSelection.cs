/*
 * Picks individual items to meet a requested count, drawing on candidates at a primary location
 * and at other (child) locations in six phases of falling preference. Each phase runs only while a
 * shortfall remains. Each phase appends ItemSelection entries of quantity one and decrements the
 * shared remainingNeeded counter. The bundle phases consult the shared selections list so earlier
 * picks are not taken again. Loose items come first, then free members of bundles that already
 * have a transferring member, and intact bundles are broken last, primary before child locations,
 * with child candidates ordered by their level in locationHierarchy.
 */
using System.Linq;
using System.Text.Json;
using Flex.Attributes;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SystemTask = System.Threading.Tasks.Task;

namespace Flex.Controllers;

public partial class LocationTransfersController : Controller
{
    /// <summary>
    /// Select optimal items based on location and bundle criteria
    /// </summary>
    private List<ItemSelection> SelectOptimalItems(
        List<Item> availableItems,
        int quantityNeeded,
        Dictionary<int, int> locationHierarchy,
        int primaryLocationId)
    {
        // selections accumulates in pick order, and remainingNeeded is the one counter every phase
        // tests and decrements, so once it reaches zero each later phase is skipped or stops at
        // once; a zero or negative quantityNeeded therefore returns an empty list.
        var selections = new List<ItemSelection>();
        var remainingNeeded = quantityNeeded;

        _logger.LogInformation($"SelectOptimalItems: Need {quantityNeeded} items, have {availableItems.Count} available");

        // Separate items by location type
        var primaryLocationItems = availableItems.Where(i => i.LocationId == primaryLocationId).ToList();
        // Every item not at primaryLocationId lands here, so the child phases below, which read
        // LocationId!.Value, require each such item to carry a LocationId.
        var childLocationItems = availableItems.Where(i => i.LocationId != primaryLocationId).ToList();

        _logger.LogInformation($"Primary location ID={primaryLocationId} has {primaryLocationItems.Count} items, child locations have {childLocationItems.Count} items");

        // Log how each bundled item is classified
        var bundledInPrimary = availableItems.Where(i => i.BundleId != null).ToList();
        // bundledInPrimary holds bundled items from both sets; this loop only logs which side each
        // one fell on and changes no selection.
        foreach (var item in bundledInPrimary)
        {
            var classification = item.LocationId == primaryLocationId ? "PRIMARY" : "CHILD";
            _logger.LogInformation($"Bundled item {item.Name} (ID:{item.Id}, BundleId:{item.BundleId}) is in location {item.LocationId} - classified as {classification}");
        }

        // Group by bundle
        // CRITICAL: Exclude incomplete bundles (bundles with only 1 item) from whole-bundle logic
        // These are broken and will be treated as standalone items
        var primaryBundles = primaryLocationItems
            .Where(i => i.BundleId != null)
            .GroupBy(i => i.BundleId)
            .ToList();

        // Only groups with exactly one member at the primary location are kept: a BundleId with
        // one primary item, whatever its siblings elsewhere, yields that single item, which Phase
        // 1 then handles like an unbundled item.
        var primaryCompleteBundles = primaryBundles
            .Where(g => g.Count() == 1)
            .SelectMany(g => g)
            .ToList();

        // Standalone = no bundle OR single-item bundles (orphaned/broken bundles)
        var primaryStandaloneItems = primaryLocationItems
            .Where(i => i.BundleId == null)
            .Concat(primaryCompleteBundles)
            .OrderBy(i => i.CreatedAt)
            .ToList();

        _logger.LogInformation($"Phase 1: Found {primaryStandaloneItems.Count} standalone items in primary location (including {primaryCompleteBundles.Count} orphaned bundle items)");

        // PHASE 1: Use all standalone items from primary location (no bundle impact)
        foreach (var item in primaryStandaloneItems)
        {
            // Candidates are visited oldest CreatedAt first, so with five standalone items and
            // quantityNeeded 3 the three oldest are chosen and the loop stops.
            if (remainingNeeded <= 0) break;

            selections.Add(new ItemSelection
            {
                Item = item,
                QuantityToUse = 1,
                Reason = "Standalone item from primary location",
                IsBreakingBundle = false
            });
            remainingNeeded--;
        }

        if (remainingNeeded > 0)
        {
            // PHASE 2: Use remaining items of already broken bundles in primary location
            var primaryCompleteBundlesList = primaryLocationItems
                .Where(i => i.BundleId != null)
                .GroupBy(i => i.BundleId)
                .ToList();

            // Only partially broken bundles (treated as standalone)
            var unbrokenBundlesInPrimary = primaryCompleteBundlesList
                .Where(g => g.Count() >= 2)
                .Where(g =>
                {
                    // A group qualifies when it has two or more primary members and at least one
                    // of them has a non-null ActiveTransferId.
                    var itemsInBundle = g.ToList();
                    return itemsInBundle.Any(i => i.ActiveTransferId != null);
                })
                .ToList();

            _logger.LogInformation($"Phase 2: Found {unbrokenBundlesInPrimary.Count} partially broken bundles in primary (treating as standalone)");

            foreach (var bundle in unbrokenBundlesInPrimary)
            {
                if (remainingNeeded <= 0) break;

                // Members with their own ActiveTransferId or already in selections are skipped;
                // e.g. a 4-item bundle with one transferring member offers 3 items, and with
                // remainingNeeded 2 only the first 2 are taken.
                var bundleItemsUnselected = bundle
                    .Where(i => !selections.Any(s => s.Item.Id == i.Id) && i.ActiveTransferId == null)
                    .ToList();

                var itemsToTake = Math.Min(bundleItemsUnselected.Count, remainingNeeded);

                foreach (var item in bundleItemsUnselected.Take(itemsToTake))
                {
                    selections.Add(new ItemSelection
                    {
                        Item = item,
                        QuantityToUse = 1,
                        Reason = "Item from already broken bundle in primary location (treated as standalone)",
                        IsBreakingBundle = true // Breaking, but no relocation required since already in primary
                    });
                    remainingNeeded--;
                }
            }
        }

        // PHASE 3: If still need more, use standalone items from child locations
        if (remainingNeeded > 0 && childLocationItems.Any())
        {
            // Also treat single-item bundles in child locations as standalone
            var childBundles = childLocationItems
                .Where(i => i.BundleId != null)
                .GroupBy(i => new { i.BundleId, i.LocationId })
                .ToList();

            // Grouping by BundleId and LocationId judges a bundle per child location: one item at
            // location A and two at B make A's item standalone here, while B's pair stays a bundle
            // for the later phases.
            var childCompleteBundles = childBundles
                .Where(g => g.Count() == 1)
                .SelectMany(g => g)
                .ToList();

            // Lower locationHierarchy values come first, unmapped locations rank as 999, then
            // oldest CreatedAt; with levels A=1, B=2 and an unmapped C, A's items precede B's,
            // which precede C's.
            var childStandaloneItems = childLocationItems
                .Where(i => i.BundleId == null)
                .Concat(childCompleteBundles)
                .OrderBy(i => locationHierarchy.ContainsKey(i.LocationId!.Value) ? locationHierarchy[i.LocationId.Value] : 999)
                .ThenBy(i => i.CreatedAt)
                .ToList();

            _logger.LogInformation($"Phase 3: Found {childStandaloneItems.Count} standalone items in child locations (including {childCompleteBundles.Count} orphaned bundle items)");

            foreach (var item in childStandaloneItems)
            {
                // Phase 3 does not consult selections, since its candidates are child items and
                // every earlier pick came from the primary location.
                if (remainingNeeded <= 0) break;

                // The level is looked up again only for the reason text, which
                // GetLocationDescription builds from the level, the primary id and the item's
                // location.
                var locationLevel = locationHierarchy.ContainsKey(item.LocationId!.Value) ? locationHierarchy[item.LocationId.Value] : 999;
                selections.Add(new ItemSelection
                {
                    Item = item,
                    QuantityToUse = 1,
                    Reason = $"Standalone item from {GetLocationDescription(locationLevel, primaryLocationId, item.LocationId.Value)}",
                    IsBreakingBundle = false
                });
                remainingNeeded--;
            }
        }

        // PHASE 4: If still need more, use items from already broken bundles in child locations
        if (remainingNeeded > 0 && childLocationItems.Any())
        {
            // Keying on Level as well as bundle and location lets the sort and the reason text
            // read the level straight from the group key; groups are visited lowest level first.
            var childBundlesByLocation = childLocationItems
                .Where(i => i.BundleId != null)
                .GroupBy(i => new { i.BundleId, i.LocationId, Level = locationHierarchy.ContainsKey(i.LocationId!.Value) ? locationHierarchy[i.LocationId.Value] : 999 })
                .OrderBy(g => g.Key.Level)
                .ToList();

            // Only already broken bundles
            var unbrokenBundlesInChild = childBundlesByLocation
                .Where(g => g.Count() >= 2)
                .Where(g =>
                {
                    // Same test as Phase 2, applied to each bundle-and-location group of two or
                    // more members.
                    var itemsInBundle = g.ToList();
                    return itemsInBundle.Any(i => i.ActiveTransferId != null);
                })
                .ToList();

            _logger.LogInformation($"Phase 4: Found {unbrokenBundlesInChild.Count} partially broken bundles in child locations (treating as standalone)");

            foreach (var bundle in unbrokenBundlesInChild)
            {
                // remainingNeeded can reach zero inside the inner loop of one bundle, and this
                // check keeps the next bundle from being visited.
                if (remainingNeeded <= 0) break;

                var bundleItemsUnselected = bundle.Where(i => !selections.Any(s => s.Item.Id == i.Id) && i.ActiveTransferId == null).ToList();
                var itemsToTake = Math.Min(bundleItemsUnselected.Count, remainingNeeded);
                var locationLevel = bundle.Key.Level;

                foreach (var item in bundleItemsUnselected.Take(itemsToTake))
                {
                    selections.Add(new ItemSelection
                    {
                        Item = item,
                        QuantityToUse = 1,
                        Reason = $"Item from already broken bundle in {GetLocationDescription(locationLevel, primaryLocationId, item.LocationId!.Value)} (treated as standalone)",
                        IsBreakingBundle = true
                    });
                    remainingNeeded--;
                }
            }
        }

        // PHASE 5: If still need more, break bundles in primary location
        if (remainingNeeded > 0)
        {
            // Phase 5 regroups primary bundles afresh; a bundle is broken only if none of its
            // members was selected earlier or has an ActiveTransferId, so bundles drawn on in
            // Phase 2 never reach here, and equal sizes keep grouping order because OrderBy is
            // stable.
            var primaryBundlesToBreak = primaryLocationItems
                .Where(i => i.BundleId != null)
                .GroupBy(i => i.BundleId)
                .ToList();

            // Bundle sizes unchanged - filter out broken bundles
            var unbrokenBundlesInPrimary = primaryBundlesToBreak
                .Where(g => g.Count() >= 2)
                .Where(g => !g.Any(i => selections.Any(s => s.Item.Id == i.Id) || i.ActiveTransferId != null))
                .OrderBy(g => g.Count()) // Prefer smaller bundles
                .ToList();

            _logger.LogInformation($"Phase 5: Found {unbrokenBundlesInPrimary.Count} unbroken bundles in primary, still need {remainingNeeded} items");

            foreach (var bundle in unbrokenBundlesInPrimary)
            {
                if (remainingNeeded <= 0) break;

                var bundleItems = bundle.ToList();
                var bundleSize = bundleItems.Count;
                var itemsToTake = Math.Min(bundleSize, remainingNeeded);
                // With remainingNeeded 3 and bundles of sizes 2 and 4 in that order, the 2-item
                // bundle is taken whole with IsBreakingBundle false, leaving 1, and the 4-item
                // bundle then gives one item marked as breaking.
                var takeWhole = remainingNeeded >= bundleSize;

                _logger.LogInformation($"Bundle {bundle.Key} has {bundleSize} items, need {remainingNeeded}, takeWhole={takeWhole}");

                if (takeWhole)
                {
                    // Take entire bundle - each item still needs quantity 1
                    foreach (var item in bundleItems)
                    {
                        _logger.LogInformation($"Adding item {item.Id} from bundle {bundle.Key} as COMPLETE bundle item (IsBreakingBundle=false)");
                        selections.Add(new ItemSelection
                        {
                            Item = item,
                            QuantityToUse = 1,
                            Reason = $"Taking complete bundle ({bundleSize} items) from primary location",
                            IsBreakingBundle = false
                        });
                        // Taking a whole bundle only happens when its size fits in
                        // remainingNeeded, so this decrement never drives the counter below zero.
                        remainingNeeded--;
                    }
                    _logger.LogInformation($"Taking whole bundle with {bundleSize} items from primary");
                }
                else
                {
                    // Take partial bundle - each item still needs quantity 1
                    foreach (var item in bundleItems.Take(itemsToTake))
                    {
                        _logger.LogInformation($"Adding item {item.Id} from bundle {bundle.Key} as BREAKING bundle item (IsBreakingBundle=true)");
                        selections.Add(new ItemSelection
                        {
                            Item = item,
                            QuantityToUse = 1,
                            Reason = $"BREAKING BUNDLE: Taking {itemsToTake} of {bundleSize} items from primary location",
                            IsBreakingBundle = true
                        });
                        remainingNeeded--;
                    }
                    _logger.LogInformation($"Breaking bundle in primary, taking {itemsToTake} of {bundleSize} items");
                }
            }
        }

        // PHASE 6: If still need more, break bundles in child locations (lowest priority but still process quantity)
        if (remainingNeeded > 0 && childLocationItems.Any())
        {
            // Child bundles sort by level first and only then by size, so a large bundle at level
            // 1 is broken before a small one at level 2.
            var childBundlesToBreak = childLocationItems
                .Where(i => i.BundleId != null)
                .GroupBy(i => new { i.BundleId, i.LocationId, Level = locationHierarchy.ContainsKey(i.LocationId!.Value) ? locationHierarchy[i.LocationId.Value] : 999 })
                .OrderBy(g => g.Key.Level)
                .ThenBy(g => g.Count()) // Prefer smaller bundles
                .ToList();

            // Bundle sizes unchanged - filter out broken bundles
            var unbrokenBundlesInChild = childBundlesToBreak
                .Where(g => g.Count() >= 2)
                .Where(g => !g.Any(i => selections.Any(s => s.Item.Id == i.Id) || i.ActiveTransferId != null))
                .ToList();

            _logger.LogInformation($"Phase 6: Found {unbrokenBundlesInChild.Count} unbroken bundles in child locations");

            foreach (var bundle in unbrokenBundlesInChild)
            {
                if (remainingNeeded <= 0) break;

                // Groups that passed the filter above have no transferring members, so bundleItems
                // holds the whole group and bundleSize its full count.
                var bundleItems = bundle.Where(i => i.ActiveTransferId == null).ToList();
                var bundleSize = bundleItems.Count;
                var itemsToTake = Math.Min(bundleSize, remainingNeeded);
                var locationLevel = bundle.Key.Level;
                // takeWhole follows the Phase 5 rule: the whole group is taken when it fits in
                // what is still needed, otherwise only the first itemsToTake members are taken and
                // marked as breaking.
                var takeWhole = remainingNeeded >= bundleSize;

                if (takeWhole)
                {
                    // Take entire bundle - each item still needs quantity 1
                    foreach (var item in bundleItems)
                    {
                        selections.Add(new ItemSelection
                        {
                            Item = item,
                            QuantityToUse = 1,
                            Reason = $"Taking complete bundle ({bundleSize} items) from {GetLocationDescription(locationLevel, primaryLocationId, item.LocationId!.Value)}",
                            IsBreakingBundle = false
                        });
                        remainingNeeded--;
                    }
                    _logger.LogInformation($"Taking whole bundle from child location level {locationLevel}");
                }
                else
                {
                    // Take partial bundle - each item still needs quantity 1
                    foreach (var item in bundleItems.Take(itemsToTake))
                    {
                        selections.Add(new ItemSelection
                        {
                            Item = item,
                            QuantityToUse = 1,
                            Reason = $"BREAKING BUNDLE: Taking {itemsToTake} of {bundleSize} items from {GetLocationDescription(locationLevel, primaryLocationId, item.LocationId!.Value)}",
                            IsBreakingBundle = true
                        });
                        remainingNeeded--;
                    }
                    _logger.LogInformation($"Breaking bundle in child location level {locationLevel}, taking {itemsToTake} of {bundleSize} items");
                }
            }
        }

        // The list can be shorter than quantityNeeded when every phase runs out of candidates, but
        // never longer, since each phase adds at most remainingNeeded items; the shortfall is only
        // logged, so callers must compare the count themselves.
        _logger.LogInformation($"SelectOptimalItems: Selected {selections.Count} items, still need {remainingNeeded}");
        if (remainingNeeded > 0)
        {
            _logger.LogWarning($"Could only fulfill {quantityNeeded - remainingNeeded} of {quantityNeeded} requested items");
        }

        return selections;
    }
}
