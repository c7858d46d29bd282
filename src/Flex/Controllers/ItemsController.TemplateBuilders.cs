/*
 * Serves the organization's item listing page. It loads the organization's non-deleted template
 * builders with counts of their non-draft items, and counts the unassigned items. It then builds
 * filter options for either one selected builder or all items, runs the shared items query, counts
 * it for paging, and orders and slices one page. The rows become cards and the view is rendered.
 */
using System.Security.Cryptography;
using Flex.Data;
using Flex.Extensions;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Text.Json;

namespace Flex.Controllers;

public partial class ItemsController : Controller
{
    /// <summary>
    /// page is 1-based: page 3 with pageSize 25 skips 50 rows and shows rows 51–75.
    /// </summary>
    public async Task<IActionResult> TemplateBuilders(int? templateBuilderId = null, string? search = null, int page = 1, int pageSize = 25, bool showUnassigned = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Challenge();

        var model = new ItemsIndexViewModel
        {
            SelectedTemplateBuilderId = templateBuilderId,
            ShowUnassigned = showUnassigned,
            SearchTerm = search,
            CurrentPage = page,
            PageSize = pageSize
        };

        model.TemplateBuilders = await _context.TemplateBuilders
            .Where(tb => tb.OrganizationId == user.OrganizationId && !tb.IsDeleted)
            .OrderBy(tb => tb.Name)
            .Select(tb => new TemplateBuilderListItem
            {
                Id = tb.Id,
                Name = tb.Name,
                ItemCount = _context.ItemTemplates.Count(it => it.TemplateBuilderId == tb.Id && !it.IsDraft)
            })
            .ToListAsync();

        // Drafts and items carrying a SubUnitParentTemplateSyncId are left out of the unassigned
        // count.
        model.UnassignedItemCount = await _context.ItemTemplates
            .CountAsync(it => it.OrganizationId == user.OrganizationId
                              && it.TemplateBuilderId == null
                              && !it.IsDraft
                              && it.SubUnitParentTemplateSyncId == null);

        if (templateBuilderId.HasValue)
        {
            var tbInfo = model.TemplateBuilders
                .FirstOrDefault(tb => tb.Id == templateBuilderId.Value);
            // The loaded list holds only non-deleted builders, but this fallback check ignores
            // IsDeleted. A deleted builder of the same organization therefore passes, and the page
            // renders with a null builder name; any other organization's id gets NotFound.
            if (tbInfo is null)
            {
                var tb = await _context.TemplateBuilders
                    .AnyAsync(tb => tb.Id == templateBuilderId.Value && tb.OrganizationId == user.OrganizationId);
                if (!tb)
                    return NotFound();
            }

            model.SelectedTemplateBuilderName = tbInfo?.Name;

            // True only when some property not excluded from combinations has at least one visible
            // option.
            model.SelectedTBHasGeneratableProperties = await _context.TemplateBuilderProperties
                .AnyAsync(p => p.TemplateBuilderId == templateBuilderId.Value
                               && !p.ExcludeFromCombinations
                               && p.Options.Any(o => !o.IsHidden));

            model.Filters = await BuildFiltersForTemplateBuilder(templateBuilderId.Value, user.OrganizationId);
        }
        else
        {
            model.Filters = await BuildFiltersForAllItems(user.OrganizationId, showUnassigned);
        }

        // Vendor options are attached in both branches.
        model.Filters.AvailableVendors = await GetVendorFilterOptionsAsync(user.OrganizationId);

        var query = BuildItemsQuery(user.OrganizationId, templateBuilderId, showUnassigned, search);

        // Counted before ordering and paging, so the total covers every match.
        model.TotalItems = await query.CountAsync();

        // Misc items come first, then parent templates, then the rest by name.
        var templates = await query
            .OrderByDescending(it => it.IsMiscItem)
            .ThenByDescending(it => it.IsParentTemplate)
            .ThenBy(it => it.Name)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        model.Items = await BuildItemCards(templates, user.OrganizationId);

        return View(model);
    }
}
