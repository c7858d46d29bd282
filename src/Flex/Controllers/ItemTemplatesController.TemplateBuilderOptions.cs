/*
 * Returns as JSON the visible option values of one template builder's properties, limited to the
 * signed-in user's organization. Properties named "Unit Price" or "Cost", and properties with no
 * visible options, are left out; both lists are sorted by display order.
 */
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace Flex.Controllers;

[Authorize(Policy = "ViewTemplates")]
public partial class ItemTemplatesController : Controller
{
    [HttpGet]
    public async Task<IActionResult> GetTemplateBuilderOptions(int id)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            // With no resolved user, the method answers success false with a normal status, not a
            // 401.
            if (user == null) return Json(new { success = false });

            // The organization check means an id from another organization yields an empty data
            // list rather than an error.
            var properties = await _context.TemplateBuilderProperties
                .Where(p => p.TemplateBuilderId == id &&
                            p.TemplateBuilder!.OrganizationId == user.OrganizationId &&
                            p.PropertyName != "Unit Price" &&
                            p.PropertyName != "Cost")
                .OrderBy(p => p.DisplayOrder)
                .Select(p => new
                {
                    propertyId = p.Id,
                    propertyName = p.PropertyName,
                    options = p.Options!
                        .Where(o => !o.IsHidden)
                        .OrderBy(o => o.DisplayOrder)
                        .Select(o => new { id = o.Id, value = o.Value })
                        .ToList()
                })
                .ToListAsync();

            // Dropping properties whose options are all hidden happens in memory, after the query
            // has run.
            var withOptions = properties
                .Where(p => p.options.Any())
                .ToList();

            return Json(new { success = true, data = withOptions });
        }
        catch (Exception ex)
        {
            // The exception is only logged; the client gets a 500 with a generic message and no
            // details.
            _logger.LogError(ex, "Error in GetTemplateBuilderOptions for TB {Id}", id);
            return StatusCode(500, new { message = "An error occurred" });
        }
    }
}
