/*
 * Serves the inventory search endpoint: it resolves the signed-in user, parses the comma-separated
 * filters, picks one search mode and then runs the resulting rows through a fixed pipeline. That
 * pipeline swaps in sub-unit rows, detects unique items, applies job or sales-order allocations,
 * enriches the rows, sorts them, applies oversold amounts, and finally filters by stock and price.
 * Rows are string-keyed dictionaries that later steps read and mutate in place, so each step
 * relies on keys such as "id", "inStock" and "isParentItem" that earlier steps put there. The cost
 * and price helpers read numeric values from named properties.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Models;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// GET endpoint where every filter is optional. Category, location and option IDs arrive as
        /// comma-separated strings.
        /// </summary>
        [HttpGet]
        [Route("ItemTemplates/SearchInventory")]
        public async Task<IActionResult> SearchInventory(
            string query,
            int? templateBuilderId,
            bool unassigned = false,
            string optionIds = null,
            string categoryIds = null,
            string locationIds = null,
            bool hideOOS = false,
            int? jobId = null,
            int? salesOrderId = null,
            decimal? minPrice = null,
            decimal? maxPrice = null)
        {
            try
            {
                // The try/catch wraps the whole pipeline. A failed cast on a row value or a failed
                // query therefore ends up in the handler below rather than escaping.
                return await SearchInventoryImpl(
                    query, templateBuilderId, unassigned, optionIds,
                    categoryIds, locationIds, hideOOS, jobId, salesOrderId,
                    minPrice, maxPrice);
            }
            catch (Exception ex)
            {
                // The exception is logged in full, but the client only gets a generic message with
                // status 500.
                _logger.LogError(ex, "Error in SearchInventory");
                return StatusCode(500, new { error = "An error occurred while searching inventory" });
            }
        }

        private async Task<IActionResult> SearchInventoryImpl(
            string query,
            int? templateBuilderId,
            bool unassigned,
            string optionIds,
            string categoryIds,
            string locationIds,
            bool hideOOS,
            int? jobId,
            int? salesOrderId,
            decimal? minPrice,
            decimal? maxPrice)
        {
            var user = await _userManager.GetUserAsync(User);
            // A request without a resolvable user gets an empty array rather than an error status.
            if (user == null) return Json(Array.Empty<object>());

            // Parse filter parameters (shared across search modes)
            var catIdList = ParseIntList(categoryIds);
            var locIdList = ParseIntList(locationIds);
            // Expand locations to include all descendants so selecting "Warehouse" includes child bins
            if (locIdList.Any())
                locIdList = await GetSelfAndDescendantLocationIdsAsync(user.OrganizationId, locIdList);

            List<object> results;

            // Modes take precedence in this order: text query, template builder, unassigned,
            // category. For example, query " Chair " with templateBuilderId 5 runs a text search
            // for "chair" and ignores the builder.
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Text search mode
                results = await GetMatchingResults(user, query.Trim().ToLower(), catIdList, locIdList);
            }
            else if (templateBuilderId.HasValue)
            {
                // TB exact match mode
                results = await SearchInventoryTemplatesAsync(user, templateBuilderId.Value, optionIds, catIdList, locIdList);
            }
            else if (unassigned)
            {
                // Show all unassigned items (no template)
                results = await GetTemplateInventoryAsync(user, catIdList, locIdList);
            }
            else if (catIdList.Any())
            {
                // Browse by category
                results = await GetMatchingResults(user, string.Empty, catIdList, locIdList);
            }
            else
            {
                // A location filter on its own does not start a search, so the result is empty.
                return Json(Array.Empty<object>());
            }

            // Swap in sub-unit rows for the selected locations
            results = await ApplySubUnitSwapAsync(results, locIdList);

            // Detect unique items in results
            results = await DetectUniqueItems(results, locIdList, catIdList, user.OrganizationId);

            // Adjust stock for items already planned for this job/SO
            if (jobId.HasValue || salesOrderId.HasValue)
                results = await ApplyPreferredAllocationsAsync(results, user.OrganizationId, locIdList, jobId, salesOrderId);

            // Add the render flags to every row
            var enriched = await EnrichTemplatesWithComboInfoAsync(results, user.OrganizationId);

            // Sort misc items first, then parents
            enriched = enriched
                .OrderByDescending(r => (bool)r["isMiscItem"])
                .ThenByDescending(r => (bool)r["isParentItem"])
                .ToList();

            // The prior step left every row with boolean "isParentItem" and "isMiscItem" keys,
            // which the sort above casts directly. Stock is reduced here before the hideOOS filter
            // below reads "inStock".
            enriched = await ApplyOversoldToRowsAsync(enriched, user.OrganizationId, locIdList);

            // FirstOrDefaultAsync yields false when the organization has no settings row, so
            // hideOOS still takes effect in that case.
            var allowNegative = await _context.OrganizationSettings
                .Where(s => s.OrganizationId == user.OrganizationId)
                .Select(s => s.AllowNegativeInventory)
                .FirstOrDefaultAsync();

            // When negative inventory is allowed, hideOOS is ignored and rows with zero or
            // negative stock stay in the results.
            if (hideOOS && !allowNegative)
            {
                // Parent and misc rows are always kept. A regular row with inStock 0 or -2 is
                // dropped.
                enriched = enriched.Where(r =>
                    (int)r["inStock"] > 0 ||
                    (bool)r["isParentItem"] ||
                    (bool)r["isMiscItem"])
                    .ToList();
            }

            if (minPrice.HasValue || maxPrice.HasValue)
            {
                enriched = enriched.Where(r =>
                {
                    if ((bool)r["isParentItem"]) return true;
                    // Unique items use actualPrice, or defaultPrice when actualPrice is null;
                    // other items always use defaultPrice. For example, with min 10 and max 50, a
                    // unique row with actualPrice 60 and defaultPrice 40 is excluded.
                    decimal itemPrice = (bool)(r["isUnique"] ?? false)
                        ? (decimal)(r["actualPrice"] ?? r["defaultPrice"])
                        : (decimal)r["defaultPrice"];
                    // Both bounds are inclusive, and parent rows were already let through above.
                    if (minPrice.HasValue && itemPrice < minPrice.Value) return false;
                    if (maxPrice.HasValue && itemPrice > maxPrice.Value) return false;
                    return true;
                }).ToList();
            }

            return Json(enriched);
        }

        // Subtract oversold amounts from each row's inStock (and emit r["oversold"]) when the
        // org allows negative inventory. Stock counts are only reduced when no locations are
        // selected or the org has a single warehouse; otherwise only the flag is set.
        private async Task<List<Dictionary<string, object>>> ApplyOversoldToRowsAsync(
            List<Dictionary<string, object>> rows, int organizationId, List<int> locIdList)
        {
            if (rows.Count == 0) return rows;

            // Without negative inventory the rows are returned untouched and no "oversold" key is
            // added.
            bool allowNeg = await _inventoryStockService.AllowsNegativeInventoryAsync(organizationId);
            if (!allowNeg) return rows;

            // Several rows can share a template id; each such row receives the same oversold
            // amount in the loop below.
            var idSet = rows
                .Where(r => (bool)r["isParentItem"] == false)
                .Select(r => (int)r["id"])
                .Distinct()
                .ToList();
            if (idSet.Count == 0) return rows;

            var oversold = await _inventoryStockService.GetOversoldByTemplateAsync(organizationId, idSet);
            if (oversold.Count == 0) return rows;

            // The short-circuit skips the facility count query when no locations are selected.
            bool singleWarehouse = !locIdList.Any() || await IsSingleWarehouseOrgAsync(organizationId);
            foreach (var r in rows)
            {
                if ((bool)r["isParentItem"]) continue;
                int tplId = (int)r["id"];
                // Templates that are missing from the result or have a non-positive amount are
                // left unchanged.
                if (!oversold.TryGetValue(tplId, out var n) || n <= 0) continue;
                r["oversold"] = n;
                if (singleWarehouse)
                {
                    // Stock can go negative here. For example, inStock 3 with oversold 5 becomes
                    // -2.
                    r["inStock"] = (int)r["inStock"] - n;
                    // Also adjust availableCount if it was pre-calculated (minus planned)
                    if (r.TryGetValue("availableCount", out var ac) && ac is int avail)
                        r["availableCount"] = avail - n;
                }
            }
            return rows;
        }

        private async Task<bool> IsSingleWarehouseOrgAsync(int orgId)
        {
            // Counts top-level locations that are not system or deleted and are not typed as job
            // sites or transport vehicles. Locations with no type count as facilities.
            var facilityCount = await _context.Locations.CountAsync(l =>
                l.OrganizationId == orgId && l.ParentLocationId == null &&
                !l.IsSystemLocation && !l.IsDeleted &&
                (l.LocationType == null || (!l.LocationType.IsJobSite && !l.LocationType.IsTransportVehicle)));
            // An organization with zero or one such facility is treated as single-warehouse.
            return facilityCount <= 1;
        }

        private static List<int> ParseIntList(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv)) return new List<int>();
            // Tokens that are blank or not numeric are dropped silently, and duplicates are kept.
            // For example, "3, x,7,3" becomes [3, 7, 3].
            return csv.Split(',')
                .Select(s => int.TryParse(s.Trim(), out var id) ? (int?)id : null)
                .Where(id => id.HasValue)
                .Select(id => id.Value)
                .ToList();
        }

        private static decimal GetCostFromProperties(IEnumerable<ItemTemplateProperty> props)
        {
            // Takes the first property whose name matches any entry in CostPropertyNames, ignoring
            // case.
            var costProp = props?.FirstOrDefault(p => CostPropertyNames.Any(n => n.Equals(p.PropertyName, StringComparison.OrdinalIgnoreCase)));
            // A missing property, a null value or text that fails to parse (the current culture
            // applies) leaves cost at 0.
            decimal.TryParse(costProp?.PropertyValue, out var cost);
            return cost;
        }

        private static decimal GetPriceFromProperties(IEnumerable<ItemTemplateProperty> props)
        {
            // Uses the same matching as the cost helper, but against PricePropertyNames; a price
            // that is missing or cannot be parsed gives 0.
            var priceProp = props?.FirstOrDefault(p => PricePropertyNames.Any(n => n.Equals(p.PropertyName, StringComparison.OrdinalIgnoreCase)));
            decimal.TryParse(priceProp?.PropertyValue, out var price);
            return price;
        }

        private static decimal GetCostFromItemProperties(IEnumerable<ItemProperty> props)
        {
            // Works like GetCostFromProperties, but for item-level properties instead of template
            // properties.
            var costProp = props?.FirstOrDefault(p => CostPropertyNames.Any(n => n.Equals(p.PropertyName, StringComparison.OrdinalIgnoreCase)));
            decimal.TryParse(costProp?.PropertyValue, out var cost);
            return cost;
        }

        private static decimal GetPriceFromItemProperties(IEnumerable<ItemProperty> props)
        {
            // Works like GetPriceFromProperties, but for item-level properties; a null collection
            // gives 0.
            var priceProp = props?.FirstOrDefault(p => PricePropertyNames.Any(n => n.Equals(p.PropertyName, StringComparison.OrdinalIgnoreCase)));
            decimal.TryParse(priceProp?.PropertyValue, out var price);
            return price;
        }
    }
}
