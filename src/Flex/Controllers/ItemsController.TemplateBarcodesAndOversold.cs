/*
 * Supplies two ItemsController members: one returns a template's barcodes as JSON once the
 * caller's organization is shown to own the template; the other narrows the stock service's
 * oversold templates to those with items outside job sites. Both read the database context and
 * services that the partial class holds.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flex.Controllers
{
    public partial class ItemsController : Controller
    {
        private async Task<IActionResult> TemplateBarcodes(int itemTemplateId)
        {
            // Only respond to logged-in users.
            var user = await _userManager.GetUserAsync(User);
            // A missing user and a user with no organization both get 401, before any template
            // lookup.
            if (user?.OrganizationId == null) return Unauthorized();

            // Matching on OrganizationId as well gives 404 for another organization's template id,
            // so its barcodes never leak.
            var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == itemTemplateId && t.OrganizationId == user.OrganizationId);
            if (template == null) return NotFound();

            var barcodes = await _templateBarcodeService.GetTemplateBarcodeAsync(itemTemplateId);
            // Anonymous objects serialize with the keys id, type, value and primary.
            return Json(barcodes.Select(b => new { id = b.Id, type = b.Type, value = b.BarcodeValue, primary = b.IsPrimary }));
        }

        // Ids of templates that oversell, checked against the physical units
        // that are not at a job site. Empty when the organization doesn't
        // allow negative inventory or when no template oversells.
        private async Task<List<int>> GetOversoldByTemplateAsync(int organizationId)
        {
            if (!await _inventoryStockService.AllowsNegativeInventoryAsync(organizationId))
                return new List<int>();

            var oversold = await _inventoryStockService.GetOversoldByTemplateAsync(organizationId,
                _context.ItemTemplates.Where(t => t.OrganizationId == organizationId).Select(t => t.Id));
            if (oversold.Count == 0) return new List<int>();
            // Only the oversold dictionary's keys, the template ids, are used here; its values are
            // ignored.
            var ids = oversold.Keys.ToList();

            var physical = await _context.Items
                .Where(i => i.TemplateId != null && ids.Contains(i.TemplateId!.Value)
                    && !i.IsDeleted
                    && (i.Location == null || !i.Location.LocationType.IsJobSite))
                .GroupBy(i => i.TemplateId!.Value)
                .Select(g => new { TemplateId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.TemplateId, x => x.Count);

            // Only key presence matters and id order is kept; for example, a template whose three
            // items all sit at job sites has no group and is dropped.
            return ids.Where(id => physical.ContainsKey(id)).ToList();
        }
    }
}
