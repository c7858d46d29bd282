/*
 * Builds a JSON list of the item templates in the signed-in user's organization that have at least
 * one available item, sorted by name. The database query counts available items per template, and
 * cost and price are then read from the template's named properties in memory.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    public partial class SalesOrdersController : Controller
    {
        public async Task<IActionResult> GetInventoryDataJson()
        {
            var orgIdString = User.FindFirst("OrganizationId")?.Value;
            // A missing or empty organization claim returns 401 Unauthorized, and a non-numeric
            // one makes int.Parse throw.
            if (string.IsNullOrEmpty(orgIdString)) return Unauthorized();
            int organizationId = int.Parse(orgIdString);

            var salesInventory = await _context.ItemTemplates
                .Include(t => t.Properties)
                .Where(t => t.OrganizationId == organizationId)
                .Select(t => new
                {
                    t.Id,
                    t.Name,
                    t.Description,
                    InStock = _context.Items.Count(i => i.TemplateId == t.Id && !i.IsDeleted && i.ActiveTransferId == null &&
                        !_context.JobItems.Any(ji => ji.ActualItemId == i.Id) &&
                        !_context.Locations.Any(l => l.Id == i.LocationId && l.LocationType != null && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory))),
                    Properties = t.Properties.ToList()
                })
                .Where(t => t.InStock > 0)
                .OrderBy(t => t.Name)
                .ToListAsync();

            var result = salesInventory.Select(t => {
                var costProp = t.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
                var priceProp = t.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
                // A missing or unparsable value leaves the number at 0, so "abc" gives cost 0.
                decimal.TryParse(costProp?.PropertyValue, out decimal cost);
                decimal.TryParse(priceProp?.PropertyValue, out decimal price);

                return new
                {
                    templateId = t.Id,
                    name = $"{t.Name} (In Stock: {t.InStock})",
                    description = t.Description,
                    inStock = t.InStock,
                    cost,
                    price
                };
            });

            return Json(result);
        }
    }
}
