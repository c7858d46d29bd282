/*
 * Builds the form for creating a new item from a saved item template, limited to the signed-in
 * user's organization. It loads the template along with its properties, barcodes and categories.
 * It also fills the location list and, when no location was passed, picks a default one. It loads
 * the enabled calculations attached to the template's properties. It then copies the template and
 * property fields into a view model for the view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using System.Text.Json;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
    [HttpGet]
    public async Task<IActionResult> CreateItemFromTemplate(int id, int? locationId = null)
    {
        var user = await _userManager.GetUserAsync(User);
        // Matching on both the id and the user's organization means a template owned by another
        // organization comes back null and so gets a 404.
        var template = await _context.ItemTemplates
            .Include(it => it.Properties)
            .Include(it => it.Barcodes)
            .Include(it => it.Category)
            .Include(it => it.Categories)
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user!.OrganizationId);

        if (template == null)
        {
            return NotFound();
        }

        ViewBag.Locations = await BuildHierarchicalLocationList(user!.OrganizationId);

        // The default is the alphabetically first top-level, non-system location with status 0
        // that is not a job site; casting to int? makes an empty result null, which becomes
        // LocationId 0 below.
        if (!locationId.HasValue)
        {
            // Get the first available location
            locationId = await _context.Locations
                .Where(l => l.OrganizationId == user.OrganizationId && 
                            l.ParentLocationId == null && 
                            !l.IsSystemLocation &&
                            (int)l.Status == 0 && 
                            (l.LocationType == null || !l.LocationType.IsJobSite))
                .OrderBy(l => l.Name)
                .Select(l => (int?)l.Id)
                .FirstOrDefaultAsync();
        }

        // The ids are materialized first so the Contains filter can be translated to a SQL IN
        // list.
        var templatePropertyIds = template.Properties.Select(p => p.Id).ToList();
        var calculations = await _context.PropertyCalculations
            .Include(c => c.PropertyReferences).ThenInclude(r => r.ReferencedTemplateProperty)
            .Where(c => c.ItemTemplatePropertyId.HasValue && templatePropertyIds.Contains(c.ItemTemplatePropertyId.Value) && c.IsEnabled)
            .ToListAsync();

        // Null barcodes become an empty list, and null ApiNames serialize as "{}", so the view
        // always receives a JSON object string per property.
        var viewModel = new CreateItemFromTemplateViewModel
        {
            TemplateId = template.Id,
            Name = template.Name,
            Description = template.Description,
            LocationId = locationId ?? 0,
            CategoryId = template.CategoryId,
            TemplateBarcodes = template.Barcodes?.ToList() ?? new List<ItemTemplateBarcode>(),
            Properties = template.Properties.Select(p => new CreateItemPropertyViewModel
            {
                PropertyName = p.Name,
                ApiNames = System.Text.Json.JsonSerializer.Serialize(p.ApiNames ?? new Dictionary<string, string>()),
                Description = p.Description,
                Unit = p.Unit,
                Interval = p.Interval,
                Color = p.Color,
                ReportingFrequency = p.ReportingFrequency,
                PropertyType = p.PropertyType,
                DataType = p.DataType,
                MinValue = p.MinValue,
                MaxValue = p.MaxValue,
                RenderType = p.RenderType,
                DropDownListValues = p.DropDownListValues,
                UseLastValueAsDefault = p.UseLastValueAsDefault,
                DefaultValue = p.DefaultValue,
                DefaultSwitchState = p.DefaultSwitchState,
                ItemTemplatePropertyId = p.Id
            }).ToList()
        };

        return View(viewModel);
    }
}
