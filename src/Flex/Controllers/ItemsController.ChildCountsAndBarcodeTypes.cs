/*
 * Two JSON endpoints scoped to the signed-in user's organization, each returning 401 when no user
 * resolves. GetChildCounts groups the templates assignable under a parent by template builder and
 * returns per-builder, unassigned and total counts. GetBarcodeTypes merges the organization's
 * stored barcode types with a fixed default list and returns them sorted.
 */
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Flex.Controllers
{
    [Authorize]
    public partial class ItemsController : Controller
    {
        public async Task<IActionResult> GetChildCounts(int parentId)
        {
            ApplicationUser? user = await _userManager.GetUserAsync(User);

            if (user == null)
                return Unauthorized();

            IQueryable<ItemTemplate> templates = AssignableChildTemplates(user.OrganizationId, parentId);

            var counts = await templates
                .GroupBy(t => t.TemplateBuilderId)
                .Select(g => new { TemplateBuilderId = g.Key, Count = g.Count() })
                .ToListAsync();

            // Templates with no builder group under a null key, which folds to 0 here; e.g. groups
            // {null:2, 5:3} give {0:2, 5:3}.
            Dictionary<int, int> countMap = counts.ToDictionary(x => x.TemplateBuilderId ?? 0, x => x.Count);

            var builders = await _context.TemplateBuilders
                .Where(tb => tb.OrganizationId == user.OrganizationId && !tb.IsDeleted)
                .OrderBy(tb => tb.Name)
                .Select(tb => new { tb.Id, tb.Name })
                .ToListAsync();

            // Only builders with at least one template are listed, in name order; totalCount
            // includes unassigned, so the example yields unassignedCount 2 and totalCount 5.
            return Json(new
            {
                success = true,
                builders = builders
                    .Where(b => countMap.ContainsKey(b.Id))
                    .Select(b => new { id = b.Id, name = b.Name, count = countMap[b.Id] }),
                unassignedCount = countMap.GetValueOrDefault(0),
                totalCount = countMap.Values.Sum()
            });
        }

        public async Task<IActionResult> GetBarcodeTypes()
        {
            ApplicationUser? user = await _userManager.GetUserAsync(User);

            if (user == null)
                return Unauthorized();

            List<string> types = await _templateBarcodeService.GetDistinctBarcodeTypesAsync(user.OrganizationId);

            string[] defaultTypes = new string[] { "Internal", "UPC", "EAN", "SKU", "Manufacturer" };
            // Defaults are added only when absent by exact, case-sensitive match, so a stored
            // "upc" sits alongside "UPC".
            foreach (string type in defaultTypes)
            {
                if (!types.Contains(type))
                {
                    types.Add(type);
                }
            }

            // Sorting happens after the merge, so defaults mix in with stored types instead of
            // trailing them.
            return Json(types.OrderBy(t => t));
        }
    }
}
