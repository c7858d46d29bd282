/*
 * Serves a GET search that returns, as JSON under `data`, the published, non-deleted item
 * templates of the signed-in user's organization, optionally skipping one template id. An optional
 * term filters case-insensitively on name or description. Each result is ordered by name and
 * carries a database-computed in-stock count. Cost and price are then read in memory from the
 * template's properties. Failures are logged and answered with a 500 error object.
 */
using System.Linq;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers
{
    [Authorize(Policy = "ViewTemplates")]
    public partial class ItemTemplatesController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> SearchTemplates(int? excludeId, string? term)
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                // With no resolvable user the caller gets an empty `data` list, not an error
                // status.
                if (user == null) return Json(new { data = new List<object>() });

                // With a null excludeId, `t.Id != excludeId` holds for every row under C# null
                // semantics, so no template is dropped.
                var templatesQuery = _context.ItemTemplates
                    .Where(t => t.OrganizationId == user.OrganizationId && t.Id != excludeId && !t.IsDraft && !t.IsDeleted);
                
                if (!string.IsNullOrWhiteSpace(term))
                {
                    // Both sides are lowercased so the match ignores case; for example "pipe"
                    // matches a name "PIPE Fitting".
                    var lowerTerm = term.ToLower();
                    templatesQuery = templatesQuery.Where(t => 
                        t.Name.ToLower().Contains(lowerTerm) || 
                        (t.Description != null && t.Description.ToLower().Contains(lowerTerm))
                    );
                }
                
                // Stock counts only items that are not deleted, not on a transfer still under way
                // (a transfer that was received, cancelled or rejected does not count), not
                // the actual item of any job item, and not at a location whose type is a job site
                // or consumes inventory. An item with no location type is counted.
                var templatesProjection = templatesQuery.OrderBy(t => t.Name)
                    .Select(t => new 
                    {
                        Id = t.Id, 
                        Name = t.Name, 
                        Description = t.Description,
                        Properties = t.Properties.ToList(),
                        InStock = _context.Items.Count(i => i.TemplateId == t.Id && !i.IsDeleted
                            && (i.ActiveTransferId == null || !_context.LocationTransferLogs.Any(lt => lt.Id == i.ActiveTransferId && lt.Status != TransferStatus.Received && lt.Status != TransferStatus.Cancelled && lt.Status != TransferStatus.Rejected))
                            && !_context.JobItems.Any(ji => ji.ActualItemId == (int?)i.Id)
                            && !_context.Locations.Any(l => l.Id == i.LocationId && l.LocationType != null && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory)))
                    });

                // Take comes after OrderBy, so the cap keeps the first 20 by name; without a term
                // every matching template is returned.
                if (!string.IsNullOrWhiteSpace(term))
                {
                    templatesProjection = templatesProjection.Take(20);
                }

                // The query, including each template's properties and stock subquery, runs against
                // the database here.
                var templates = await templatesProjection.ToListAsync();
                
                var costs = templates.Select(t => 
                {
                    // The first property whose name matches any listed alias, ignoring case, is
                    // used; aliases are checked per property, not in priority order.
                    var vendorCostProp = t.Properties?.FirstOrDefault(p => p.PropertyName.Equals("Cost", StringComparison.OrdinalIgnoreCase) || p.PropertyName.Equals("Unit Cost", StringComparison.OrdinalIgnoreCase) || p.PropertyName.Equals("UnitCost", StringComparison.OrdinalIgnoreCase) || p.PropertyName.Equals("VendorCost", StringComparison.OrdinalIgnoreCase));
                    var retailPriceProp = t.Properties?.FirstOrDefault(p => p.PropertyName.Equals("Unit Price", StringComparison.OrdinalIgnoreCase) || p.PropertyName.Equals("UnitPrice", StringComparison.OrdinalIgnoreCase) || p.PropertyName.Equals("Price", StringComparison.OrdinalIgnoreCase) || p.PropertyName.Equals("RetailPrice", StringComparison.OrdinalIgnoreCase));
                    
                    // A missing property or an unparsable value such as "n/a" leaves the out value
                    // at 0; "12.50" yields 12.50.
                    decimal.TryParse(vendorCostProp?.PropertyValue, out var vCost);
                    decimal.TryParse(retailPriceProp?.PropertyValue, out var rPrice);
                    
                    // `model` repeats the template name, so clients reading either field get the
                    // same text.
                    return new 
                    {
                        id = t.Id,
                        name = t.Name,
                        model = t.Name,
                        description = t.Description,
                        vendorCost = vCost,
                        retailPrice = rPrice,
                        inStock = t.InStock
                    };
                }).ToList();

                return Json(new { data = costs });
            }
            catch (Exception ex)
            {
                // The exception details go only to the log; the client receives a fixed message.
                _logger.LogError(ex, "Error searching templates");
                return StatusCode(500, new { error = "An error occurred while searching templates" });
            }
        }
    }
}
