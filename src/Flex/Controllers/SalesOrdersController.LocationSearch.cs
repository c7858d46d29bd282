/*
 * Chooses which storage locations should supply a sales order. It sums the ordered quantity per
 * item template, then counts available items for each template under each top-level location and
 * everything nested below it. A single regular location that covers every template wins outright.
 * Otherwise each location with some stock is scored, vehicles are ranked after regular locations,
 * and locations are taken greedily until every template's remaining need reaches zero. The first
 * location taken becomes the primary inventory location, and any template still short yields an
 * error listing the shortages instead of a location list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        /// <summary>
        /// On success the tuple carries the selected ids, the primary id and a null error; on
        /// failure both ids are null and only the error message is set.
        /// </summary>
        private async Task<(List<int>? locationIds, int? inventoryLocationId, string? error)> FindLocationsForSalesOrderAsync(
            List<SalesOrderItem> orderItems, int organizationId)
        {
            // Step 1: Active top-level storage locations (no job sites, no vehicles)
            var nonDeletedLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == organizationId && 
                           l.ParentLocationId == null &&
                           l.Status == LocationStatus.Active &&
                           l.LocationType != null && 
                           !l.LocationType.IsJobSite &&
                           !l.LocationType.IsTransportVehicle)
                .ToListAsync();

            // Active top-level transport vehicles, used only after regular locations
            var vehicleLocations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == organizationId &&
                           l.ParentLocationId == null &&
                           l.Status == LocationStatus.Active &&
                           l.LocationType != null &&
                           l.LocationType.IsTransportVehicle)
                .ToListAsync();

            // Get quantities needed per template
            var requiredTemplateQuantities = new Dictionary<int, decimal>();
            // Lines without a template are ignored, and lines sharing a template are summed, e.g.
            // two lines for template 7 with quantities 2 and 3 give a need of 5.
            foreach (var orderItem in orderItems)
            {
                if (orderItem.ItemTemplateId.HasValue)
                {
                    if (!requiredTemplateQuantities.ContainsKey(orderItem.ItemTemplateId.Value))
                    {
                        requiredTemplateQuantities[orderItem.ItemTemplateId.Value] = 0;
                    }
                    requiredTemplateQuantities[orderItem.ItemTemplateId.Value] += orderItem.QuantityOrdered;
                }
            }

            // Reached both for an empty order and for one whose lines all lack a template.
            if (!requiredTemplateQuantities.Any())
            {
                return (null, null, "No items in the order.");
            }

            // Step 2: A single location that holds everything wins outright
            foreach (var location in nonDeletedLocations)
            {
                // Only regular locations are tried here, so a vehicle never wins outright even
                // when it holds everything.
                var allLocationIds = await GetAllChildLocationIds(location.Id);
                
                bool hasAllTemplates = true;
                foreach (var requiredTemplate in requiredTemplateQuantities)
                {
                    // An item counts as available when it has the template, sits in the location's
                    // subtree, has no active transfer and is not deleted; items with no location
                    // are mapped to id 0. The later steps repeat this same filter.
                    var hasTemplate = await _context.Items.CountAsync(i => 
                        i.TemplateId == requiredTemplate.Key && 
                        allLocationIds.Contains(i.LocationId ?? 0) &&
                        i.ActiveTransferId == null &&
                        !i.IsDeleted);
                    
                    // Item rows are counted one per unit and compared with the decimal quantity;
                    // one short template rejects the location and skips the remaining queries.
                    if (hasTemplate < requiredTemplate.Value)
                    {
                        hasAllTemplates = false;
                        break;
                    }
                }

                if (hasAllTemplates)
                {
                    // The single location serves as both the whole list and the primary inventory
                    // location.
                    return (new List<int> { location.Id }, location.Id, null);
                }
            }

            // Step 3: Compute what each location can contribute
            var locationContributions = new Dictionary<int, (decimal achievable, int distinctCount, bool isVehicle)>();

            foreach (var location in nonDeletedLocations)
            {
                var allLocationIds = await GetAllChildLocationIds(location.Id);
                
                decimal totalContribution = 0;
                int distinctCount = 0;
                
                // For each template, count how much of it can be provided
                foreach (var templateKvp in requiredTemplateQuantities)
                {
                    var templateId = templateKvp.Key;
                    var requiredQty = templateKvp.Value;

                    var availableCount = await _context.Items.CountAsync(i => 
                        i.TemplateId == templateId && 
                        allLocationIds.Contains(i.LocationId ?? 0) &&
                        i.ActiveTransferId == null &&
                        !i.IsDeleted);

                    if (availableCount > 0)
                    {
                        distinctCount++;
                        // Capping at the required amount keeps surplus stock from inflating the
                        // score, e.g. 10 on hand against 3 needed adds 3.
                        totalContribution += Math.Min(availableCount, requiredQty);
                    }
                }

                if (totalContribution > 0)
                {
                    // Locations with nothing useful are left out entirely, so the greedy pass can
                    // never select them.
                    locationContributions[location.Id] = (totalContribution, distinctCount, false);
                }
            }

            // Vehicles are scored the same way but flagged, so the sort places them after every
            // regular location regardless of score.
            foreach (var location in vehicleLocations)
            {
                var allLocationIds = await GetAllChildLocationIds(location.Id);

                decimal totalContribution = 0;
                int distinctCount = 0;

                foreach (var templateKvp in requiredTemplateQuantities)
                {
                    var templateId = templateKvp.Key;
                    var requiredQty = templateKvp.Value;

                    var availableCount = await _context.Items.CountAsync(i =>
                        i.TemplateId == templateId &&
                        allLocationIds.Contains(i.LocationId ?? 0) &&
                        i.ActiveTransferId == null &&
                        !i.IsDeleted);

                    if (availableCount > 0)
                    {
                        distinctCount++;
                        totalContribution += Math.Min(availableCount, requiredQty);
                    }
                }

                if (totalContribution > 0)
                {
                    // Vehicles get lower priority
                    locationContributions[location.Id] = (totalContribution, distinctCount, true);
                }
            }

            // Returned when neither regular locations nor vehicles hold any of the templates.
            if (!locationContributions.Any())
            {
                return (null, null, "No locations have any of the required items in stock.");
            }

            // Step 4: Greedy approach - pick locations until we've fulfilled the order
            var selectedLocationIds = new List<int>();
            // Works on a copy, so the original required quantities stay unchanged for the shortage
            // check.
            var remainingQuantities = new Dictionary<int, decimal>(requiredTemplateQuantities);
            int? primaryLocationId = null;

            // Sort by: non-vehicles first, then achievable amount and distinct items
            var sortedLocationIds = locationContributions
                .OrderBy(kvp => kvp.Value.isVehicle)
                .ThenByDescending(kvp => kvp.Value.achievable)
                .ThenByDescending(kvp => kvp.Value.distinctCount)
                .Select(kvp => kvp.Key)
                .ToList();

            // Example: need A:3, B:2; X holds A:5 (score 3, one template), Y holds A:1, B:2 (score
            // 3, two templates). Y ranks first on the distinct count and leaves A:2, B:0; X then
            // takes A to -3, and the loop stops with Y as primary.
            foreach (var parentLocId in sortedLocationIds)
            {
                // Get all locations under this parent (including nested sub-locations)
                var allLocationIds = await GetAllChildLocationIds(parentLocId);

                bool canFulfillRemaining = false;

                // Iterates over a snapshot of the keys because the values are rewritten inside the
                // loop; templates already met are skipped without a query.
                foreach (var templateId in remainingQuantities.Keys.ToList())
                {
                    if (remainingQuantities[templateId] <= 0)
                        continue;

                    var availableCount = await _context.Items.CountAsync(i => 
                        i.TemplateId == templateId && 
                        allLocationIds.Contains(i.LocationId ?? 0) &&
                        i.ActiveTransferId == null &&
                        !i.IsDeleted);

                    // The whole available count is subtracted rather than capped, so a remaining
                    // value can go negative, which later checks treat as satisfied.
                    if (availableCount > 0)
                    {
                        canFulfillRemaining = true;
                        // Reduce what's still needed
                        remainingQuantities[templateId] -= availableCount;
                    }
                }

                // Keep only locations that helped fulfill something
                if (canFulfillRemaining)
                {
                    selectedLocationIds.Add(parentLocId);
                    // The first location that contributes is the highest ranked one that helped,
                    // and it becomes the primary inventory location.
                    if (!primaryLocationId.HasValue)
                    {
                        primaryLocationId = parentLocId;
                    }
                }

                // Check if we've fulfilled everything
                if (remainingQuantities.Values.All(v => v <= 0))
                {
                    // Locations ranked below this point are not added once every need is met.
                    break;
                }
            }

            // Only templates still above zero are reported; the shortfall keeps its decimal value.
            var insufficientTemplates = remainingQuantities.Where(kvp => kvp.Value > 0).ToList();
            if (insufficientTemplates.Any())
            {
                var shortages = new List<string>();
                foreach (var (templateId, shortBy) in insufficientTemplates)
                {
                    var template = await _context.ItemTemplates.FindAsync(templateId);
                    // Falls back to a numbered label when no template record is found for the id.
                    var templateName = template?.Name ?? $"Template #{templateId}";
                    shortages.Add($"{templateName} (short by {shortBy})");
                }
                return (null, null, $"Insufficient inventory across all locations: {string.Join(", ", shortages)}");
            }

            // Reached only when every template's remaining need is zero or below, so the list is
            // non-empty and the primary id is set.
            return (selectedLocationIds, primaryLocationId, null);
        }
    }
}
