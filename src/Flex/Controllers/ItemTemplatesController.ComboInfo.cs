/*
 * Adds display flags to template list rows and expands location IDs to include their descendants.
 * EnrichTemplatesWithComboInfoAsync makes three batched lookups over the rows' IDs: template flags
 * with child counts, sub-unit info, and which templates have live modifier groups. It then copies
 * each row into a dictionary and adds the flags. GetSelfAndDescendantLocationIdsAsync loads the
 * organization's location tree once and walks it in memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers
{
    public partial class ItemTemplatesController : Controller
    {
        /// <summary>
        /// Each row must expose an int property named exactly "id". Templates outside the
        /// organization are filtered out, so their rows get default flags rather than being
        /// dropped.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> EnrichTemplatesWithComboInfoAsync(List<object> rows, int organizationId)
        {
            // The dynamic access throws at runtime if a row has no "id" member or its value cannot
            // be unboxed to int.
            var ids = rows.Select(r => (int)((dynamic)r).id).Distinct().ToList();

            // The child count runs as a correlated subquery only for parent templates. Every other
            // template reports 0.
            var allTemplatesInfo = await _context.ItemTemplates
                .Where(t => t.OrganizationId == organizationId && ids.Contains(t.Id))
                .Select(t => new
                {
                    t.Id,
                    t.IsMiscItem,
                    t.IsParentTemplate,
                    t.ParentTemplateId,
                    ChildCount = t.IsParentTemplate
                        ? _context.ItemTemplates.Count(c => c.ParentTemplateId == t.Id)
                        : 0
                })
                .ToDictionaryAsync(t => t.Id);

            // Fetch sub-unit info for all templates
            var subUnitInfos = await _subUnits.GetInfoForChildrenAsync(ids);

            // Collect all template IDs + their parent IDs for modifier lookup
            var attachPointIds = ids.Concat(
                allTemplatesInfo.Values
                    .Where(f => f.ParentTemplateId != null)
                    .Select(f => f.ParentTemplateId!.Value))
                .Distinct()
                .ToList();

            // A group counts only if at least one of its options is not deleted. Groups whose
            // options are all deleted give no add-ons.
            var attachPointsWithModifiers = await _context.ItemTemplateModifierGroups
                .Where(g => g.OrganizationId == organizationId
                    && attachPointIds.Contains(g.ItemTemplateId)
                    && g.Options.Any(o => !o.IsDeleted))
                .Select(g => g.ItemTemplateId)
                .Distinct()
                .ToListAsync();

            var attachPointSet = attachPointsWithModifiers.ToHashSet();

            var result = new List<Dictionary<string, object>>();
            foreach (var row in rows)
            {
                var dict = new Dictionary<string, object>();
                // Every public property is copied by reflection. Any existing property with the
                // same name as an added key is overwritten below.
                foreach (var prop in row.GetType().GetProperties())
                    dict[prop.Name] = prop.GetValue(row);

                var id = (int)dict["id"];
                // An ID not found in the lookup leaves flags null, so the defaults false and 0
                // apply.
                allTemplatesInfo.TryGetValue(id, out var flags);
                dict["isMiscItem"] = flags?.IsMiscItem ?? false;
                dict["isParentItem"] = flags?.IsParentTemplate ?? false;
                dict["childCount"] = flags?.ChildCount ?? 0;
                dict["isSubUnit"] = subUnitInfos.ContainsKey(id);
                dict["unitName"] = subUnitInfos.TryGetValue(id, out var subInfo) ? subInfo.UnitName : null;
                // Add-ons can also come from the parent. For example, child 7 with parent 3, where
                // only 3 has a live group, still gets true.
                dict["hasAddOns"] = attachPointSet.Contains(id) || (flags != null && flags.ParentTemplateId.HasValue && attachPointSet.Contains(flags.ParentTemplateId.Value));
                result.Add(dict);
            }
            return result;
        }

        /// <summary>
        /// Returns the input IDs plus every descendant, without duplicates. Input IDs are kept even
        /// if they are not in the organization.
        /// </summary>
        private async Task<List<int>> GetSelfAndDescendantLocationIdsAsync(int orgId, List<int> locationIds)
        {
            // Single query to pre-fetch all location parent relationships for the org
            var allLocations = await _context.Locations
                .Where(l => l.OrganizationId == orgId)
                .Select(l => new { l.Id, l.ParentLocationId })
                .ToListAsync();

            // Build parent → children lookup from pre-fetched data
            var parentToChildrenLookup = allLocations
                .Where(l => l.ParentLocationId != null)
                .GroupBy(l => l.ParentLocationId!.Value)
                .ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());

            // BFS over in-memory lookup — zero additional queries
            var visited = new HashSet<int>(locationIds);
            var queue = new Queue<int>(locationIds);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                // The visited set stops cycles or repeated branches from enqueuing a location
                // twice.
                if (parentToChildrenLookup.TryGetValue(id, out var children))
                {
                    foreach (var childId in children)
                        if (visited.Add(childId))
                            queue.Enqueue(childId);
                }
            }
            // The list follows HashSet enumeration order, not tree order.
            return visited.ToList();
        }
    }
}
