/*
 * Finds published, non-deleted, top-level item templates of the user's organization that belong to
 * one template builder, narrowed by selected property options and by categories, and returns up to
 * 100 of them ordered by name, each with a count of items available in stock. Each filter is added
 * to a single query, which runs once at the end. The only other database call is the one that
 * looks up the selected options. The projected rows are handed to MapInventoryResults for the
 * final shape.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Filters;
using Flex.Models;

namespace Flex.Controllers;

[Authorize(Policy = "ViewTemplates")]
public partial class ItemTemplatesController : Controller
{
    private async Task<List<object>> SearchInventoryTemplatesAsync(
        ApplicationUser user,
        int tbId,
        string optionIds,
        List<int> catIdList,
        List<int> locIdList)
    {
        var query = _context.ItemTemplates
            .Include(t => t.Properties)
            .Include(t => t.Category)
            .Where(t =>
                t.OrganizationId == user.OrganizationId
                && !t.IsDraft
                && !t.IsDeleted
                && t.ParentTemplateId == null
                && t.TemplateBuilderId == tbId);

        // If no options selected, skip property filtering
        if (!string.IsNullOrWhiteSpace(optionIds))
        {
            // Blank or non-numeric tokens are dropped, so "3, x,7" gives [3, 7]. If no token
            // parses, the list is empty and property filtering is skipped.
            var selectedIds = optionIds.Split(',')
                .Select(s => int.TryParse(s.Trim(), out var id) ? id : (int?)null)
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .ToList();

            // Option ids with no matching row yield no groups, so they add no filter.
            if (selectedIds.Any())
            {
                // Fetch selected options with their related property name
                var selectedOptions = await _context.TemplateBuilderPropertyOptions
                    .Where(o => selectedIds.Contains(o.Id))
                    .Select(o => new { PropertyName = o.TemplateBuilderProperty.PropertyName, Value = o.Value })
                    .ToListAsync();

                // Group by property name so multiple values on the same property use OR,
                // while different properties are combined with AND
                var propertyGroups = selectedOptions
                    .GroupBy(o => o.PropertyName)
                    .ToList();

                // Each group adds its own Where, so options Color=Red, Color=Blue and Size=L give
                // (Color is Red or Blue) and (Size is L).
                foreach (var group in propertyGroups)
                {
                    var propName = group.Key;
                    // Values are compared exactly against the stored property value.
                    var values = group.Select(g => g.Value).ToList();

                    // Filter templates that have at least one property where name matches
                    // this property AND value is one of the selected values for that property
                    query = query.Where(t => t.Properties.Any(p =>
                        p.PropertyName == propName && values.Contains(p.PropertyValue)));
                }
            }
        }
        
          // An empty list skips category filtering entirely.
          if (catIdList.Any())
          {
            // A template matches if it is assigned one of the categories itself, or if any of its
            // non-deleted items is assigned one.
            query = query.Where(t =>
                _context.ItemTemplateCategoryAssignments.Any(a =>
                    a.ItemTemplateId == t.Id && catIdList.Contains(a.CategoryId)) ||
                _context.Items.Any(i =>
                    i.TemplateId == t.Id &&
                    !i.IsDeleted &&
                    (_context.ItemCategoryAssignments.Any(ica =>
                        ica.ItemId == i.Id && catIdList.Contains(ica.CategoryId)))
                        ));
          }

        // InStock counts non-deleted items that meet all of these conditions. The item has no
        // active transfer, or that transfer is cancelled, completed, rejected or missing. No job
        // item uses it. It is not at a location whose type is a job site or consumes inventory.
        // When location ids are given, it is at one of them, so items without a location are then
        // excluded.
        var templates = await query
            .OrderBy(t => t.Name)
            .Take(100)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.Description,
                CategoryName = t.Category != null ? t.Category.Name : null,
                Properties = t.Properties.ToList(),
                // Count available items of the template
                InStock = _context.Items
                    .Count(i =>
                        i.TemplateId == t.Id &&
                        !i.IsDeleted &&
                        (i.ActiveTransferId == null ||
                         !_context.LocationTransferLogs.Any(t =>
                             t.Id == i.ActiveTransferId &&
                             t.Status != TransferStatus.Cancelled &&
                             t.Status != TransferStatus.Completed &&
                             t.Status != TransferStatus.Rejected)) &&
                        !_context.JobItems.Any(ji => ji.ActualItemId == i.Id) &&
                        !_context.Locations.Any(l =>
                            l.Id == i.LocationId && l.LocationType != null &&
                            (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory)) &&
                        (!locIdList.Any() ||
                         (i.LocationId.HasValue && locIdList.Contains(i.LocationId.Value))))
            })
            .ToListAsync();


        return MapInventoryResults(templates);
    }
}
