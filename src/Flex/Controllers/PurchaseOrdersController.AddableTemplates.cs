using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

/// <summary>
/// Controller for managing purchase orders and location-based inventory tracking.
/// 
/// Inventory count logic:
/// - Shows the count of Items at the purchase order's receiving location and its sub-locations
/// - Items held in bundles at those locations are counted as well
/// </summary>
[Authorize(Policy = "ManagePurchaseOrders")]
public partial class PurchaseOrdersController : Controller
{
    /// <summary>
    /// Gets the item templates that can still be added to a purchase order, with their on-hand inventory counts.
    /// </summary>
    /// <param name="purchaseOrderId">The optional purchase order ID whose items and receiving location are used</param>
    /// <param name="search">Optional search term to filter new items</param>
    /// <returns>JSON responses</returns>
    [HttpGet]
    public async Task<IActionResult> GetPurchaseOrder(
        int? purchaseOrderId = null,
        string? search = null)
    {
        // A signed-in principal that no longer maps to a stored user is rejected rather than shown
        // another organization's data.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Get the current location ID from the selected purchase order
        int? currentLocationId = null;

        // If a purchase order ID is specified, use that
        if (purchaseOrderId.HasValue)
        {
            // Scoped to the user's organization, so an order from another organization, a missing
            // order or an order with no receiving location all yield null, and every count below
            // stays 0.
            currentLocationId = await _context.PurchaseOrders
                .Where(p => p.Id == purchaseOrderId.Value && p.OrganizationId == user.OrganizationId)
                .Select(p => p.ReceivingLocationId)
                .FirstOrDefaultAsync();
        }

        // Get item templates
        // Only published top-level templates are shown; sub-unit templates are excluded.
        var templatesQuery = _context.ItemTemplates
            .Include(it => it.Properties)
            .Where(it => it.OrganizationId == user.OrganizationId 
                && !it.IsDraft 
                && it.SubUnitParentTemplateSyncId == null);

        if (purchaseOrderId.HasValue)
        {
            // When a PurchaseOrder is specified, only show item templates
            // that are not already on that purchase order
            var existingItemTemplateIds = await _context.PurchaseOrderItems
                .Where(poi => poi.PurchaseOrderId == purchaseOrderId.Value && poi.ItemTemplateId != null)
                .Select(poi => poi.ItemTemplateId!.Value)
                .ToListAsync();

            // An empty id list excludes nothing, so every matching template stays eligible.
            templatesQuery = templatesQuery.Where(it => !existingItemTemplateIds.Contains(it.Id));
        }

        // Apply search filter if provided
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Matches on either name or description. Case sensitivity follows the database
            // collation.
            templatesQuery = templatesQuery
                .Where(it => it.Name.Contains(search) || it.Description.Contains(search));
        }

        // Sorting before Take makes the 50 returned the first by name rather than an arbitrary
        // set. Counts below are computed only for these 50.
        var templates = await templatesQuery
            .OrderBy(it => it.Name)
            .Take(50)
            .ToListAsync();

        // Get on-hand inventory counts for the items at the receiving location
        var inventoryCounts = new Dictionary<int, int>();
        // Without a receiving location no count is queried; the list still returns, with
        // inventoryCount 0 for every template.
        if (currentLocationId.HasValue)
        {
            // Get all descendant locations (including the base location itself)
            // because "On-hand" inventory refers to inventory at this location and all sub-locations
            var descendantLocationIds = await GetAllDescendantLocationIds(currentLocationId.Value);
            // The base location is added so items stored directly at it count as on hand. A
            // duplicate id would not change the count, since the list is only used for membership
            // tests.
            descendantLocationIds.Add(currentLocationId.Value);

            // Get on-hand quantities for existing item templates (the ones shown in the list)
            var itemTemplateIds = templates.Select(it => it.Id).ToList();
            
            // On-hand Inventory = Items physically at this location (and descendant locations).

            // 1. Get items that have a TemplateId
            // We group by TemplateId and count the items at the locations
            var quantityItems = await _context.Items
                .Where(i => i.TemplateId != null 
                    && itemTemplateIds.Contains(i.TemplateId.Value) 
                    && i.LocationId != null 
                    && descendantLocationIds.Contains(i.LocationId.Value) 
                    && !i.IsDeleted)
                .GroupBy(i => i.TemplateId!.Value)
                .Select(g => new { TemplateId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.TemplateId, x => x.Count);
            // Note: Each item is a row representing physical inventory at a specific location

            // 2. Count the items held in bundles at the locations
            var bundlesAtLocations = await _context.Bundles
                .Include(b => b.Items)
                .Where(b => !b.IsDeleted && descendantLocationIds.Contains(b.LocationId))
                .ToListAsync();

            // One increment per non-deleted bundled item not already counted as a loose item. For example, two bundles each holding
            // three items of template 7 give 6.
            var bundledCounts = new Dictionary<int, int>();
            foreach (var bundle in bundlesAtLocations)
            {
                // Only the item's own fields are checked here; an item whose own location is among
                // these locations was already counted above. The bundle's deleted flag and
                // location were already filtered in the query.
                foreach (var item in bundle.Items.Where(i => !i.IsDeleted && i.TemplateId.HasValue
                    && !(i.LocationId.HasValue && descendantLocationIds.Contains(i.LocationId.Value))))
                {
                    if (itemTemplateIds.Contains(item.TemplateId!.Value))
                    {
                        if (!bundledCounts.ContainsKey(item.TemplateId!.Value))
                        {
                            bundledCounts[item.TemplateId!.Value] = 0;
                        }
                        bundledCounts[item.TemplateId!.Value]++;
                    }
                }
            }

            foreach (var templateId in itemTemplateIds)
            {
                var looseCount = quantityItems.TryGetValue(templateId, out var c1) ? c1 : 0;
                var bundledCount = bundledCounts.TryGetValue(templateId, out var c2) ? c2 : 0;
                // Loose items and bundled items add together. For example, 4 at the locations plus
                // 6 in bundles gives 10. A template missing from both sources gets 0.
                inventoryCounts[templateId] = looseCount + bundledCount;
            }
        }

        var serializedTemplates = templates.Select(it => new
        {
            id = it.Id,
            name = it.Name,
            description = it.Description,
            dollarAmountPerItem = it.DollarAmountPerItem,
            inventoryCount = inventoryCounts.TryGetValue(it.Id, out var count) ? count : 0
        });

        return Json(serializedTemplates);
    }
}
