/*
 * Builds the inventory filter data as JSON: per-template-builder and per-vendor item counts, the
 * counts of items with neither, and the category tree for the templates in view. Every count
 * starts from one item query scoped to the user's organization that drops deleted and bundled
 * items and items at job-site locations. That query can be limited to the selected locations plus
 * those returned by ExpandLocationIdsWithDescendants. The builder selection and the unassigned
 * flag narrow only the category tree, never the builder or vendor counts.
 */
using Flex.Data;
using Flex.Helpers;
using Flex.Models;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewInventory")]
    public partial class InventoryController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> GetTemplateTree(string? locationIds, string? templateBuilderIds, bool showUnassigned = false)
        {
            var user = await _userManager.GetUserAsync(User);
            // A request whose user cannot be resolved gets 401 before any query runs.
            if (user == null) return Unauthorized();

            var orgId = user.OrganizationId;
            var parsedLocIds = ParseIntList(locationIds);
            var parsedTBIds = ParseIntList(templateBuilderIds);

            // Null means no location filter; an empty parsed list leaves it null rather than
            // matching nothing.
            List<int>? expandedLocationIds = null;
            if (parsedLocIds.Count > 0)
                expandedLocationIds = await ExpandLocationIdsWithDescendants(orgId, parsedLocIds);

            var baseItemQuery = _context.Items
                .Where(i => !i.IsDeleted && i.OrganizationId == orgId && i.BundleId == null)
                .Where(i => i.Location == null || !i.Location.LocationType.IsJobSite);
            if (expandedLocationIds != null)
                baseItemQuery = baseItemQuery.Where(i => i.LocationId.HasValue && expandedLocationIds.Contains(i.LocationId.Value));

            // Grouped in the database, so only builders with at least one matching item get a row,
            // and items whose template has no builder are left out.
            var tbCounts = await baseItemQuery
                .Where(i => i.TemplateId.HasValue && i.Template!.TemplateBuilderId.HasValue)
                .GroupBy(i => i.Template!.TemplateBuilderId!.Value)
                .Select(g => new { TBId = g.Key, Count = g.Count() })
                .ToListAsync();
            var tbIds = tbCounts.Select(t => t.TBId).ToList();

            // Builders that are deleted or belong to another organization are dropped here, so
            // their items appear in no builder count.
            var tbs = await _context.TemplateBuilders
                .Where(tb => tbIds.Contains(tb.Id) && tb.OrganizationId == orgId && !tb.IsDeleted)
                .Select(tb => new { tb.Id, tb.Name })
                .ToListAsync();

            var tbCountWithStock = tbs
                .Select(tb => new
                {
                    id = tb.Id,
                    name = tb.Name,
                    inStockCount = tbCounts.FirstOrDefault(t => t.TBId == tb.Id)?.Count ?? 0
                })
                .Where(tb => tb.inStockCount > 0)
                .OrderBy(tb => tb.name)
                .ToList();

            // Counts items with no template or whose template has no builder, matching the
            // unassigned branch used below.
            var unassignedCount = await baseItemQuery
                .Where(i => i.TemplateId == null || (i.Template != null && i.Template.TemplateBuilderId == null))
                .CountAsync();

            var filteredItemQuery = baseItemQuery;
            if (parsedTBIds.Count > 0 || showUnassigned)
            {
                // Both set gives a union: for builders {3} plus unassigned, items of builder 3's
                // templates and every unassigned item both pass.
                if (parsedTBIds.Count > 0 && showUnassigned)
                {
                    // Resolves the selected builders to template IDs first, so the item filter
                    // becomes a Contains over a plain list.
                    var tbTemplateIds = await _context.ItemTemplates
                        .Where(t => t.OrganizationId == orgId && t.TemplateBuilderId != null && parsedTBIds.Contains(t.TemplateBuilderId.Value))
                        .Select(t => t.Id)
                        .ToListAsync();
                    filteredItemQuery = filteredItemQuery.Where(i =>
                        (i.TemplateId.HasValue && tbTemplateIds.Contains(i.TemplateId.Value))
                        || (i.TemplateId == null || (i.Template != null && i.Template.TemplateBuilderId == null)));
                }
                else if (parsedTBIds.Count > 0)
                {
                    var tbTemplateIds = await _context.ItemTemplates
                        .Where(t => t.OrganizationId == orgId && t.TemplateBuilderId != null && parsedTBIds.Contains(t.TemplateBuilderId.Value))
                        .Select(t => t.Id)
                        .ToListAsync();
                    filteredItemQuery = filteredItemQuery.Where(i => i.TemplateId.HasValue && tbTemplateIds.Contains(i.TemplateId.Value));
                }
                else
                {
                    filteredItemQuery = filteredItemQuery.Where(i => i.TemplateId == null || (i.Template != null && i.Template.TemplateBuilderId == null));
                }
            }

            // Items without a template drop out here, so selecting only unassigned yields
            // categories just from templates that lack a builder.
            var relevantTemplateIds = await filteredItemQuery
                .Where(i => i.TemplateId.HasValue)
                .Select(i => i.TemplateId!.Value)
                .Distinct()
                .ToListAsync();

            var rawCats = await _context.ItemTemplateCategoryAssignments
                .Where(a => relevantTemplateIds.Contains(a.ItemTemplateId))
                .Select(a => new { a.Category!.Id, a.Category.Name, a.Category.ParentCategoryId, a.Category.IsSystemCategory, a.Category.TemplateBuilderId })
                .Distinct()
                .ToListAsync();

            // Only the organization's own categories are kept; system categories and
            // builder-specific ones never enter the tree.
            var parentIdsToInclude = rawCats
                .Where(c => !c.IsSystemCategory && c.TemplateBuilderId == null)
                .Select(c => c.Id)
                .ToHashSet();

            // Loads every eligible category once so ancestor chains can be walked in memory.
            var allCatsForOrg = await _context.ItemCategories
                .Where(c => c.OrganizationId == orgId && !c.IsSystemCategory && c.TemplateBuilderId == null)
                .Select(c => new { c.Id, c.Name, c.ParentCategoryId })
                .ToListAsync();
            var catById = allCatsForOrg.ToDictionary(c => c.Id);

            var idsToInclude = new HashSet<int>(parentIdsToInclude);
            // Adds each ancestor so the tree can be drawn from its roots: if C is assigned, C's
            // parent is B and B's parent is A, the set becomes {C, B, A}. The walk stops at a root
            // or at a parent absent from catById.
            foreach (var parentId in parentIdsToInclude)
            {
                int? current = parentId;
                while (current.HasValue && catById.TryGetValue(current.Value, out var cat))
                {
                    if (cat.ParentCategoryId == null) break;
                    idsToInclude.Add(cat.ParentCategoryId.Value);
                    current = cat.ParentCategoryId;
                }
            }

            // A parent ID added during the walk but missing from allCatsForOrg is dropped here,
            // because the result is built from allCatsForOrg.
            var categories = allCatsForOrg
                .Where(c => idsToInclude.Contains(c.Id))
                .OrderBy(c => c.Name)
                .Select(c => new { id = c.Id, name = c.Name, parentCategoryId = c.ParentCategoryId })
                .ToList();

            // Vendor comes from the template's import job and uses the base query, so the builder
            // selection does not narrow these counts.
            var vendorGroups = await baseItemQuery
                .Where(i => i.TemplateId.HasValue && i.Template!.ImportJobId != null
                    && i.Template.ImportJob!.VendorId != null)
                .GroupBy(i => i.Template!.ImportJob!.VendorId!.Value)
                .Select(g => new { VendorId = g.Key, Count = g.Count() })
                .ToListAsync();
            var vendorIdList = vendorGroups.Select(v => v.VendorId).ToList();

            var vendors = await _context.Vendors
                .Where(v => vendorIdList.Contains(v.Id) && v.OrganizationId == orgId)
                .Select(v => new { v.Id, v.Name })
                .ToListAsync();

            var vendorCountWithStock = vendors
                .Select(v => new
                {
                    id = v.Id,
                    name = v.Name,
                    inStockCount = vendorGroups.FirstOrDefault(vg => vg.VendorId == v.Id)?.Count ?? 0
                })
                .Where(v => v.inStockCount > 0)
                .OrderBy(v => v.name)
                .ToList();

            // The complement of the vendor grouping condition: no template, no import job, or an
            // import job without a vendor.
            var unvendoredCount = await baseItemQuery
                .Where(i => i.TemplateId == null || i.Template!.ImportJobId == null
                    || i.Template.ImportJob!.VendorId == null)
                .CountAsync();

            // The anonymous members' names become the JSON property names the client reads.
            return Json(new
            {
                templates = tbCountWithStock,
                unassignedCount,
                categories,
                vendors = vendorCountWithStock,
                unvendoredCount
            });
        }
    }
}
