/*
 * Splits template search rows so that serial-tracked items that differ from their template are
 * shown as their own variant rows. It reads the template ids from the dynamic result rows, loads
 * the available items of those templates, and keeps only the items whose serialTracked property
 * parses as true. Each kept item gets a fingerprint built from its overwritten name, its
 * properties and the categories it adds or drops, and items with the same fingerprint are grouped
 * per template. The result list is then rebuilt: each template that has variants gets its row with
 * reduced stock, followed by one row per variant group, and every other row passes through
 * unchanged.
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
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// Each row in standardResults is read dynamically, so it must expose id as int, name,
        /// description and categoryName as strings, inStock as int, and defaultCost and
        /// defaultPrice as decimal. An empty locIdList or catIdList turns off that filter.
        /// </summary>
        private async Task<List<object>> ExpandTemplateVariantsAsync(List<object> standardResults, List<int> locIdList, List<int> catIdList)
        {
            // Cast<int> throws if a row's id is not an int.
            var templateIds = standardResults
                .Where(r => r != null)
                .Select(r => ((dynamic)r).id)
                .Cast<int>()
                .ToList();
            if (!templateIds.Any())
                return standardResults;

            // An item counts as available when it is not deleted and its active transfer, if any,
            // is Received, Rejected or Cancelled. It must also not be linked to a job item as its
            // actual item, and its location must not be a job site or a type that consumes
            // inventory. When locIdList has entries, the item must be at one of those locations.
            // An item with no template is compared as template 0.
            var items = await _context.Items
                .Include(i => i.Properties)
                .Where(i => templateIds.Contains(i.TemplateId ?? 0) && !i.IsDeleted
                    && (i.ActiveTransferId == null || !_context.LocationTransferLogs.Any(lt => lt.Id == i.ActiveTransferId
                        && lt.Status != TransferStatus.Received
                        && lt.Status != TransferStatus.Rejected
                        && lt.Status != TransferStatus.Cancelled))
                    && !_context.JobItems.Any(ji => ji.ActualItemId == i.Id)
                    && !_context.Locations.Any(l => l.Id == i.LocationId && l.LocationType != null
                        && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory))
                    && (!locIdList.Any() || (i.LocationId.HasValue && locIdList.Contains(i.LocationId.Value))))
                .ToListAsync();
            if (!items.Any())
                return standardResults;

            var templatePropMaps = await _inventoryStockService.GetTemplatePropertyMapsAsync(
                items.Where(i => i.TemplateId.HasValue).Select(i => i.TemplateId!.Value));
            // bool.TryParse ignores case, so "True" and "true" both count as set. An unparsable
            // value leaves the item out.
            var expandedItems = items.Where(i => i.Properties != null && i.Properties.Where(p =>
                string.Equals(p.PropertyName, "serialTracked", StringComparison.OrdinalIgnoreCase)
                && bool.TryParse(p.PropertyValue?.Trim(), out var t) && t == true).Any()).ToList();
            if (!expandedItems.Any())
                return standardResults;

            var expandedTemplateIds = expandedItems.Select(i => i.TemplateId ?? 0).Distinct().ToList();
            var templateCatLoadIds = catIdList.Any()
                ? templateIds.Union(expandedTemplateIds).Distinct().ToList()
                : expandedTemplateIds;
            var templateCats = await _context.ItemTemplateCategoryAssignments
                .Where(a => templateCatLoadIds.Contains(a.ItemTemplateId))
                .Include(a => a.Category).ToListAsync();
            var templateCatLookup = templateCats.GroupBy(a => a.ItemTemplateId)
                .ToDictionary(g => g.Key, g => g.Select(a => new { a.Category.Id, a.Category.Name }).ToList());
            var uniqueItemIds = expandedItems.Select(i => i.Id).ToList();
            var itemCats = await _context.ItemCategoryAssignments
                .Where(a => uniqueItemIds.Contains(a.ItemId))
                .Include(a => a.Category).ToListAsync();
            var itemCatLookup = itemCats.GroupBy(a => a.ItemId)
                .ToDictionary(g => g.Key, g => g.Select(a => new { a.Category.Id, a.Category.Name }).ToList());

            // Keyed by template id. Each tuple is one distinct variant and holds every item that
            // shares its fingerprint.
            var groupedVariants = new Dictionary<int, List<(string fingerprint, List<Flex.Models.Item> items, string? customName, string? displayName, object[]? properties, object[]? categoryChanges, decimal marginalCost, decimal marginalPrice)>>();
            foreach (var item in expandedItems) {
                var tId = item.TemplateId.GetValueOrDefault();
                var fingParts = new List<string>();
                if (item.IsNameOverwritten) fingParts.Add("name=" + item.Name);
                var itemProps = new List<object>();
                if (item.Properties != null)
                    foreach (var p in item.Properties.Where(p => !(p.PropertyName?.Equals("_baseline", StringComparison.OrdinalIgnoreCase) ?? false)).OrderBy(p => p.PropertyName)) {
                        fingParts.Add(p.PropertyName + "=" + p.PropertyValue);
                        itemProps.Add(new { propertyName = p.PropertyName, propertyValue = p.PropertyValue, source = p.IsLocalProperty ? "local" : "overwritten" });
                    }
                var catChanges = new List<object>();
                var tplCats = templateCatLookup.ContainsKey(tId) ? templateCatLookup[tId] : null;
                HashSet<int> templateCatIds = tplCats != null
                    ? tplCats.Select(c => c.Id).ToHashSet()
                    : new HashSet<int>();
                var itemGroupedCats = itemCatLookup.ContainsKey(item.Id) ? itemCatLookup[item.Id] : null;
                if (itemGroupedCats != null)
                    foreach (var ic in itemGroupedCats.Where(c => !templateCatIds.Contains(c.Id)).OrderBy(c => c.Name)) {
                        fingParts.Add("+cat:" + ic.Name);
                        catChanges.Add(new { category = ic.Name, change = "added" });
                    }
                // Removed categories are reported only when the item has its own non-empty
                // DirectCategoryIds. Otherwise no template category is listed as removed.
                if (!string.IsNullOrEmpty(item.DirectCategoryIds) && item.DirectCategoryIds != "[]") {
                    HashSet<int> itemCatIds = itemGroupedCats != null
                        ? itemGroupedCats.Select(c => c.Id).ToHashSet()
                        : new HashSet<int>();
                    if (tplCats != null)
                        foreach (var tc in tplCats.Where(c => !itemCatIds.Contains(c.Id)).OrderBy(c => c.Name)) {
                            fingParts.Add("-cat:" + tc.Name);
                            catChanges.Add(new { category = tc.Name, change = "removed" });
                        }
                }
                // Example: an item named "Drill A" with an overwritten name, properties
                // serialTracked=true, and an extra category Tools gives "name=Drill
                // A|serialTracked=true|+cat:Tools".
                var fingerprint = string.Join("|", fingParts);
                if (!string.IsNullOrEmpty(fingerprint)) {
                    var itemProps2 = item.Properties?.ToList() ?? new();
                    // Cost and price are worked out for every item but kept only when the item
                    // starts a new group. Items joining an existing group reuse that group's
                    // values.
                    var marginalCost = GetCostFromItemProperties(itemProps2);
                    var marginalPrice = GetPriceFromItemProperties(itemProps2);
                    if (!groupedVariants.ContainsKey(tId)) groupedVariants[tId] = new();
                    // When no group matches, FirstOrDefault returns a default tuple whose
                    // fingerprint is null. The tuple is a copy, but its items list is the same
                    // List object, so Add changes the stored group.
                    var existing = groupedVariants[tId].FirstOrDefault(v => v.fingerprint == fingerprint);
                    if (existing.fingerprint != null) {
                        existing.items.Add(item);
                    } else {
                        // The template's display name comes from its standard row. If no row
                        // matches, the item's own name is used.
                        var tmplRow = standardResults.FirstOrDefault(t => (int)((dynamic)t).id == tId);
                        string tName = tmplRow != null ? (string)((dynamic)tmplRow).name : item.Name;
                        groupedVariants[tId].Add((fingerprint,
                            new List<Flex.Models.Item> { item },
                            item.IsNameOverwritten ? item.Name : null,
                            item.IsNameOverwritten ? tName : null,
                            itemProps.Any() ? itemProps.ToArray() : null,
                            catChanges.Any() ? catChanges.ToArray() : null,
                            marginalCost,
                            marginalPrice));
                    }
                }
            }

            if (!groupedVariants.Any())
                return standardResults;

            // Stays null when there is no category filter, and null means every template is
            // allowed.
            HashSet<int>? allowedTemplates = null;
            if (catIdList.Any())
            {
                allowedTemplates = new HashSet<int>();
                foreach (var tid in templateIds)
                {
                    // A template is allowed when any of its own categories is in catIdList.
                    if (templateCatLookup.ContainsKey(tid) && templateCatLookup[tid].Any(c => catIdList.Contains(c.Id)))
                        allowedTemplates.Add(tid);
                }
            }
            // Total number of items moved into variant rows, per template.
            var variantCounts = groupedVariants.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Sum(g => g.items.Count));
            var injected = new List<object>();
            foreach (var row in standardResults) {
                dynamic tplObj = row;
                int tplId = tplObj.id;
                if (variantCounts.ContainsKey(tplId)) {
                    // Example: inStock 10 with variant groups of 3 and 2 items leaves 5. Negative
                    // results are raised to 0.
                    int newStock = (int)tplObj.inStock - variantCounts[tplId];
                    if (newStock < 0) newStock = 0;
                    // A template outside the category filter keeps its row but shows zero stock,
                    // so that only its matching variants carry stock.
                    if (allowedTemplates != null && !allowedTemplates.Contains(tplId)) newStock = 0;
                    // The row has the same fields as a variant row, with the variant fields set to
                    // null and isVariant set to false.
                    injected.Add(new {
                        id = tplId, name = (string)tplObj.name,
                        description = (string)tplObj.description,
                        categoryName = (string)tplObj.categoryName,
                        inStock = newStock,
                        defaultCost = (decimal)tplObj.defaultCost,
                        defaultPrice = (decimal)tplObj.defaultPrice,
                        isVariant = false,
                        variantItemIds = (string?)null,
                        customName = (string?)null,
                        originalTemplateName = (string?)null,
                        itemProperties = (object[]?)null,
                        categoryChanges = (object[]?)null,
                        marginalCost = (decimal?)null,
                        marginalPrice = (decimal?)null
                    });
                    foreach (var v in groupedVariants[tplId]) {
                        // A variant of a disallowed template is still shown when any of its items
                        // is directly assigned one of the filtered categories.
                        if (allowedTemplates != null) {
                            bool hasAllowed = false;
                            if (allowedTemplates.Contains(tplId)) {
                                hasAllowed = true;
                            } else {
                                foreach (var variantItem in v.items) {
                                    if (itemCatLookup.ContainsKey(variantItem.Id) &&
                                        itemCatLookup[variantItem.Id].Any(c => catIdList.Contains(c.Id)))
                                    { hasAllowed = true; break; }
                                }
                            }
                            if (!hasAllowed) continue;
                        }
                        // The variant keeps the template's id and is told apart by isVariant and
                        // variantItemIds, a comma-separated list of item ids such as "12,15". Its
                        // stock is the number of items in the group.
                        injected.Add(new {
                            id = tplId, name = v.customName ?? (string)tplObj.name,
                            description = (string)tplObj.description,
                            categoryName = (string)tplObj.categoryName,
                            inStock = v.items.Count,
                            defaultCost = (decimal)tplObj.defaultCost,
                            defaultPrice = (decimal)tplObj.defaultPrice,
                            isVariant = true,
                            variantItemIds = (string?)string.Join(",", v.items.Select(i => i.Id)),
                            customName = v.customName,
                            originalTemplateName = v.displayName,
                            itemProperties = v.properties,
                            categoryChanges = v.categoryChanges,
                            marginalCost = (decimal?)v.marginalCost,
                            marginalPrice = (decimal?)v.marginalPrice
                        });
                    }
                    // The original row has already been replaced by the rebuilt template row and
                    // its variants, so it is not added again.
                    continue;
                }
                // Templates without variants pass through unchanged, with no stock or category
                // adjustment.
                injected.Add(row);
            }
            // The rows keep their original order, and each template's variants come right after
            // its row.
            return injected;
        }
    }
}
