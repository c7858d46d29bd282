/*
 * Builds filter option lists for inventory from the property values on the templates of the
 * visible items. The signed-in user's organization scopes every query. Item filters narrow the set
 * to distinct template ids, and their non-empty property rows are loaded into memory. Those rows
 * are grouped by property name into sorted, de-duplicated value lists. Groups are ordered by the
 * builder's display order when a builder id is given, otherwise alphabetically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

public partial class InventoryController : Controller
{
    /// <summary>
    /// GET /Inventory/TemplatePropertyValues
    /// Returns distinct non-empty property values for each property name of the
    /// templates used by items in the matching locations.
    /// Response: { "data": [ { "group": "PropName", "values": ["v1", ...] }, ... ] }
    /// When a template builder is given, groups follow the builder's property order.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> TemplatePropertyValues(
        string? locationIds,
        bool showUnassigned = false,
        int? templateBuilderId = null)
    {
        // A missing or unresolvable user gets 401 before any data is read.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var orgId = user.OrganizationId;

        // Expand locationIds to include descendants (same as ItemsApi)
        var selectedIds = ParseIntList(locationIds);
        // Stays null when locationIds is empty or absent, which means no location filter at all.
        List<int>? expandedLocationIds = null;
        if (selectedIds.Count > 0)
            expandedLocationIds = await ExpandLocationIdsWithDescendants(orgId, selectedIds);

        // Get distinct TemplateId values matching the current location/filter
        var itemQuery = _context.Items
            .Where(i => !i.IsDeleted && i.OrganizationId == orgId)
            .Where(i => i.BundleId == null)
            .Where(i => i.Location == null || !i.Location!.LocationType!.IsJobSite);

        // Optional: scope to template builder's templates
        if (templateBuilderId.HasValue)
        {
            var tbTemplateIds = await _context.ItemTemplates
                .Where(t => t.OrganizationId == orgId && t.TemplateBuilderId == templateBuilderId.Value)
                .Select(t => t.Id)
                .ToListAsync();
            // A builder id takes precedence, so showUnassigned is ignored whenever
            // templateBuilderId is set.
            itemQuery = itemQuery.Where(i => i.TemplateId != null && tbTemplateIds.Contains(i.TemplateId!.Value));
        }
        else if (showUnassigned)
        {
            // Items with no template pass here but are dropped at the template-id projection
            // below, so in effect only templates without a builder contribute.
            itemQuery = itemQuery.Where(i => i.TemplateId == null ||
                (i.Template != null && i.Template.TemplateBuilderId == null));
        }

        if (expandedLocationIds != null)
            itemQuery = itemQuery.Where(i => i.LocationId != null && expandedLocationIds.Contains(i.LocationId!.Value));

        var templateIds = await itemQuery
            .Where(i => i.TemplateId != null)
            .Select(i => i.TemplateId!.Value)
            .Distinct()
            .ToListAsync();

        // Returns the same response shape with an empty list, and skips the property query.
        if (templateIds.Count == 0)
            return Json(new { data = Array.Empty<object>() });

        // Query template properties, keeping non-empty values
        var templateProps = await _context.ItemTemplateProperties
            .Where(p => templateIds.Contains(p.ItemTemplateId) && p.PropertyValue != null && p.PropertyValue != "")
            .Select(p => new { p.PropertyName, p.PropertyValue })
            .ToListAsync();

        // Builder path: groups in the builder's property order
        if (templateBuilderId.HasValue)
        {
            // Only non-deleted builder properties count, sorted by DisplayOrder.
            var tbProps = await _context.TemplateBuilderProperties
                .Where(p => p.TemplateBuilderId == templateBuilderId.Value && !p.IsDeleted)
                .OrderBy(p => p.DisplayOrder)
                .Select(p => p.PropertyName)
                .ToListAsync();

            // Values are de-duplicated and then sorted with the default string comparer.
            var groups = templateProps
                .GroupBy(p => p.PropertyName)
                .ToDictionary(g => g.Key, g => g.Select(p => p.PropertyValue).Distinct().OrderBy(v => v).ToList());

            // Drives the output from the builder list, so names without values and names not in
            // the builder are left out. With order [Color, Size] and values only for Size and
            // Weight, the result is just [Size].
            var result = tbProps
                .Where(groups.ContainsKey)
                .Select(propName => (object)new { group = propName, values = groups[propName] })
                .ToList();

            return Json(new { data = result });
        }
        else
        {
            // Without a builder, every property name that has a value appears, with groups sorted
            // by name.
            var result = templateProps
                .GroupBy(p => p.PropertyName)
                .OrderBy(g => g.Key)
                .Select(g => (object)new { group = g.Key, values = g.Select(p => p.PropertyValue).Distinct().OrderBy(v => v).ToList() })
                .ToList();

            return Json(new { data = result });
        }
    }
}
