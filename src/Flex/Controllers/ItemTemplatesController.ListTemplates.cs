/*
 * Serves two JSON endpoints for item templates belonging to the signed-in user's organization.
 * ListTemplates takes optional category and location id lists from the body and passes them to
 * GetTemplateInventoryAsync. That method queries published top-level templates, counts usable
 * stock for each in the database, and passes the rows to MapInventoryResults. ListChildTemplates
 * returns the templates whose TemplateBuilderId equals the query value. Both endpoints serialize
 * with camelCase names and leave out null properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

[Authorize(Policy = "ViewTemplates")]
public partial class ItemTemplatesController : Controller
{
    // ═══════════════════════════════════════════════
    // LIST TEMPLATES — returns Inventory-shaped JSON with template metadata
    // ═══════════════════════════════════════════════

    [HttpPost]
    public async Task<IActionResult> ListTemplates([FromBody] TemplateListFilter? filter = null)
    {
        var user = await _userManager.GetUserAsync(User);
        // A missing user gives 401 here, while ListChildTemplates answers the same case with an
        // empty array.
        if (user == null) return Unauthorized();

        // A null filter or null list becomes an empty list, and an empty list means no filtering
        // on that dimension further down.
        var catIdList = filter?.CategoryIds ?? [];
        var locIdList = filter?.LocationIds ?? [];

        var results = await GetTemplateInventoryAsync(user, catIdList, locIdList);

        return Json(results, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
    }

    /// <summary>
    /// Stock excludes deleted items, items whose active transfer log is in any status other than
    /// Received, Cancelled or Completed, items linked to a job, and items at a job-site or
    /// consuming location.
    /// </summary>
    private async Task<List<object>> GetTemplateInventoryAsync(ApplicationUser user, List<int> catIdList, List<int> locIdList)
    {
        // Base templates: published, not deleted, without parent or builder
        var templatesQuery = _context.ItemTemplates
            .Include(t => t.Properties)
            .Include(t => t.Category)
            .Where(t => t.OrganizationId == user.OrganizationId
                && !t.IsDraft
                && !t.IsDeleted
                && t.ParentTemplateId == null
                && t.TemplateBuilderId == null);

        // Category filter
        if (catIdList.Any())
        {
            // A template passes if it is assigned one of the categories directly, or if any
            // non-deleted item built from it has such a category. For example, with catIdList [3],
            // a template with no category assignments still appears if one of its live items is
            // assigned category 3.
            templatesQuery = templatesQuery.Where(t =>
                _context.ItemTemplateCategoryAssignments
                    .Any(a => a.ItemTemplateId == t.Id && catIdList.Contains(a.CategoryId))
                ||
                _context.Items
                    .Any(i => i.TemplateId == t.Id
                        && !i.IsDeleted
                        && _context.ItemCategoryAssignments
                            .Any(ica => ica.ItemId == i.Id && catIdList.Contains(ica.CategoryId))));
        }

        // Sorting comes before Take(100), so only the first 100 templates by name are returned.
        // The location list affects only the InStock count and not which templates appear, so a
        // template with no items at the chosen locations is still listed with InStock 0. An item
        // with no LocationId is never excluded by the location-type check, but it is not counted
        // when a location list is given.
        var templates = await templatesQuery
            .OrderBy(t => t.Name)
            .Take(100)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.Description,
                CategoryName = t.Category != null ? t.Category.Name : null,
                Properties = t.Properties.ToList(),
                InStock = _context.Items.Count(i =>
                    i.TemplateId == t.Id
                    && !i.IsDeleted
                    && (i.ActiveTransferId == null
                        || !_context.LocationTransferLogs.Any(log =>
                            log.Id == i.ActiveTransferId
                            && log.Status != TransferStatus.Received
                            && log.Status != TransferStatus.Cancelled
                            && log.Status != TransferStatus.Completed))
                    && !_context.JobItems.Any(ji => ji.ActualItemId == i.Id)
                    && !_context.Locations.Any(l =>
                        l.Id == i.LocationId
                        && l.LocationType != null
                        && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory))
                    && (!locIdList.Any()
                        || (i.LocationId.HasValue && locIdList.Contains(i.LocationId.Value)))),
            })
            .ToListAsync();

        // The anonymous rows are handed on as they are, so the shape of the returned objects is
        // decided there.
        return MapInventoryResults(templates);
    }

    // ═══════════════════════════════════════════════
    // LIST CHILD TEMPLATES — only child templates of a given parent
    // ═══════════════════════════════════════════════

    [HttpGet]
    public async Task<IActionResult> ListChildTemplates([FromQuery] int parentId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new object[0]);

        // Unlike ListTemplates, this query does not exclude drafts and has no row limit.
        var children = await _context.ItemTemplates
            .Include(t => t.Properties)
            .Where(t => t.OrganizationId == user.OrganizationId
                && !t.IsDeleted
                && t.TemplateBuilderId == parentId)
            .OrderBy(t => t.Name)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.Description,
                Properties = t.Properties.ToList()
            })
            .ToListAsync();

        // These are the same serializer options ListTemplates uses, so both endpoints produce
        // matching property casing.
        return Json(children, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
    }
}
