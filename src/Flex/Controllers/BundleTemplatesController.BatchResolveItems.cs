/*
 * Lists, for the caller's organization, the bundle template items that have no item template link,
 * treating a null or zero ItemTemplateId alike, and returns them as JSON. The method only reads
 * and reports; it updates no item.
 */
using Flex.Filters;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

public partial class BundleTemplatesController : Controller
{
    [HttpPost]
    public async Task<IActionResult> BatchResolveItems()
    {
        // The organization id limits the query to items whose parent bundle belongs to that
        // organization.
        var organizationId = await GetUserOrganizationId();
        
        // Load all bundle template items that need resolution across all bundles
        var bundleTemplateItemsWithoutIds = await _context.BundleTemplateItems
            .Include(bti => bti.BundleTemplate)
            .Where(bti => bti.BundleTemplate.OrganizationId == organizationId && 
                         (bti.ItemTemplateId == null || bti.ItemTemplateId == 0))
            .Select(bti => new {
                Id = bti.Id,
                Name = bti.Name,
                BundleTemplateName = bti.BundleTemplate.Name,
                BundleTemplateId = bti.BundleTemplateId
            })
            .ToListAsync();
        
        _logger.LogInformation("Found {Count} bundle template items without ItemTemplateId", bundleTemplateItemsWithoutIds.Count);
        
        // count always equals the number of items, so an empty result gives count 0 and an empty
        // array.
        return Json(new {
            count = bundleTemplateItemsWithoutIds.Count,
            items = bundleTemplateItemsWithoutIds
        });
    }


}
