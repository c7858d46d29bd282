using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
    /// <summary>
    /// Sub-unit swap: a row that is itself a sold-by-units child template is
    /// emitted as the child template's row with its available units. A row that
    /// is a parent whose sub-unit is sold by units is replaced by the child
    /// template's row. Each child template is emitted at most once.
    /// </summary>
    private async Task<List<object>> ApplySubUnitSwapAsync(List<object> results, List<int> locIdList)
    {
        if (results.Count == 0) return results;

        // Every result is read dynamically, so each row must expose an int-convertible id, and
        // description, categoryName and defaultCost for swapped rows.
        var ids = results.Select(r => (int)((dynamic)r).id).Distinct().ToList();
        var parentInfos = await _subUnits.GetInfoForParentsAsync(ids);
        var childInfos = await _subUnits.GetInfoForChildrenAsync(ids);
        var activeParents = parentInfos.Where(kv => kv.Value.SellByUnits)
                                       .ToDictionary(kv => kv.Key, kv => kv.Value);

        // With nothing to swap, the original list instance is returned unchanged, so callers may
        // get back the same list they passed in.
        if (activeParents.Count == 0 && childInfos.Count == 0) return results;

        var output = new List<object>(results.Count);
        var emittedChildIds = new HashSet<int>();

        foreach (dynamic r in results)
        {
            int id = r.id;

            // Case A: this row IS itself a sub-unit child template. Swap to the
            // child template row so the UI renders a single row with
            // InStock = remaining units.
            if (childInfos.TryGetValue(id, out var childInfo))
            {
                // A child template not sold by units is dropped entirely, not passed through; the
                // continue below skips the pass-through add.
                if (childInfo.SellByUnits && emittedChildIds.Add(childInfo.ChildTemplateId))
                {
                    output.Add(await BuildSubUnitRowAsync(
                        childInfo,
                        description: (string)r.description,
                        categoryName: (string)r.categoryName,
                        locIdList: locIdList));
                }
                continue;
            }

            // Case B: this row is a parent whose sub-unit is SellByUnits. Swap the
            // parent template for the child template, passing the parent's cost
            // so the unit cost can be derived from it.
            if (activeParents.TryGetValue(id, out var parentInfo))
            {
                // Case A and Case B share emittedChildIds, so a parent and its own child row in
                // the same result yield one child row; whichever comes first supplies description
                // and category.
                if (!emittedChildIds.Add(parentInfo.ChildTemplateId)) continue;
                output.Add(await BuildSubUnitRowAsync(
                    parentInfo,
                    description: (string)r.description,
                    categoryName: (string)r.categoryName,
                    locIdList: locIdList,
                    parentCost: (decimal)r.defaultCost));
                continue;
            }

            output.Add(r);
        }

        return output;
    }

    /// <summary>
    /// Builds one row of the in-stock feed representing the sub-template (the
    /// thing the POS operator actually buys). InStock is the number of available
    /// units; the cost is the parent's cost split across its units.
    /// </summary>
    private async Task<object> BuildSubUnitRowAsync(
        SubUnitInfo info, string description, string categoryName, List<int> locIdList, decimal? parentCost = null)
    {
        var childProps = await _context.ItemTemplateProperties
            .Where(p => p.ItemTemplateId == info.ChildTemplateId)
            .ToListAsync();
        var price = GetPriceFromProperties(childProps);

        // Case A passes no parent cost, so the parent's properties are loaded here; Case B skips
        // this query by passing the row's defaultCost.
        if (parentCost == null)
        {
            var parentProps = await _context.ItemTemplateProperties
                .Where(p => p.ItemTemplateId == info.ParentTemplateId)
                .ToListAsync();
            parentCost = GetCostFromProperties(parentProps);
        }

        // Worked number: parent cost 10.00 over 3 units gives 3.333..., rounded to 3.33; 0.125
        // rounds away from zero to 0.13. Zero or negative units give a cost of 0 instead of a
        // division error.
        var unitCost = info.UnitsPerParent > 0
            ? Math.Round(parentCost.Value / info.UnitsPerParent, 2, MidpointRounding.AwayFromZero)
            : 0m;

        // An empty location list is sent as null rather than as an empty filter.
        int availableUnits = await _subUnits.GetAvailableUnitsAsync(
            info.ChildTemplateId,
            locIdList.Any() ? locIdList : null);

        // The property names and order match the rows built by MapInventoryResults, so swapped and
        // plain rows serialize alike.
        return new
        {
            id = info.ChildTemplateId,
            name = info.ChildName,
            description = description,
            categoryName = categoryName,
            inStock = availableUnits,
            defaultCost = unitCost,
            defaultPrice = price,
            forKit = false
        };
    }

    /// <summary>
    /// Shapes inventory query results into the per-template JSON
    /// (id/name/description/categoryName/inStock/defaultCost/defaultPrice/forKit).
    /// Reads cost+price from the loaded ItemTemplateProperties so no per-row
    /// queries are needed.
    /// </summary>
    private static List<object> MapInventoryResults<T>(List<T> results) where T : class
    {
        var mapped = new List<object>();
        foreach (dynamic item in results)
        {
            // Properties must already be loaded as a List of ItemTemplateProperty; the cast throws
            // otherwise.
            var props = (List<ItemTemplateProperty>)item.Properties;
            var cost = GetCostFromProperties(props);
            var price = GetPriceFromProperties(props);

            mapped.Add(new
            {
                id = (int)item.Id,
                name = (string)item.Name,
                description = (string)item.Description,
                categoryName = (string)item.CategoryName,
                inStock = (int)item.InStock,
                defaultCost = cost,
                defaultPrice = price,
                forKit = false
            });
        }
        return mapped;
    }
}
