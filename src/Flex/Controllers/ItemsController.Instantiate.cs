using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

[Authorize]
public partial class ItemsController : Controller
{
    // GET: Items/Instantiate/5 (return modal partial view with ItemTemplate's inherited values)
    public async Task<IActionResult> Instantiate(int id)
    {
        // A valid cookie whose user record can no longer be loaded yields 401 even though
        // [Authorize] passed.
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Unauthorized();

        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Properties).ThenInclude(p => p.Calculations)
            .Include(it => it.Category)
            .Include(it => it.Categories) // Many-to-many categories
            .Include(it => it.TemplateBuilder)
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);
        // The template is matched on both id and the user's organization, so an id belonging to
        // another organization returns 404 rather than exposing that the template exists.
        if (itemTemplate is null) return NotFound();

        // Get all locations that the user can create items in
        var allLocations = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId 
                     && l.Status == LocationStatus.Active 
                     && !l.IsSystemLocation
                     && (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.Name)
            .ToListAsync();

        // Build location list with full paths
        var availableLocations = new List<LocationSelectItem>();
        foreach (var location in allLocations)
        {
            // This makes one awaited path lookup per location, one after another, so the number of
            // round trips grows with the organization's location count.
            var fullPath = await _locationPathHelper.GetFullPathAsync(location.Id);
            availableLocations.Add(new LocationSelectItem
            {
                Id = location.Id,
                Name = location.Name,
                FullPath = fullPath
            });
        }

        // Extract costs and prices from ItemTemplate properties
        decimal? cost = null;
        decimal? price = null;
        var costProperty = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Cost");
        var priceProperty = itemTemplate.Properties.FirstOrDefault(p => p.PropertyName == "Unit Price");
        
        // A missing property or an unparsable value leaves cost null rather than zero. TryParse
        // uses the current culture, so "1,50" and "1.50" may parse differently depending on the
        // server's locale.
        if (costProperty != null && decimal.TryParse(costProperty.PropertyValue, out var parsedCost))
            cost = parsedCost;
            
        if (priceProperty != null && decimal.TryParse(priceProperty.PropertyValue, out var parsedPrice))
            price = parsedPrice;

        // Build category display list with hierarchical structure and pre-select template's categories
        var categoryDisplayList = await BuildCategoryDisplayListForItemTemplate(itemTemplate);

        // Count existing inventory items for this template that are not at a Job Site location
        var existingInventoryCount = await _context.Items
            .Include(i => i.Location).ThenInclude(l => l.LocationType)
            .CountAsync(i => i.TemplateId == itemTemplate.Id 
                && !i.IsDeleted 
                && (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite));

        // Count all inventory items for this template
        var totalInventoryItemCount = await _context.Items
            .CountAsync(i => i.TemplateId == itemTemplate.Id && !i.IsDeleted);

        // Count inventory items with individually overwritten pricing (Cost or Unit Price)
        // Two conditions (either one makes it count):
        // 1. Item has no Location, or its Location.LocationType is null or not IsJobSite
        // 2. IsOverwritten = true for Cost/Unit Price (explicitly overwritten, e.g., Job Site items, Transaction items)
        // Job Site items with IsOverwritten = false are excluded
        var overwrittenPricingCount = await _context.Items
            .Include(i => i.Location).ThenInclude(l => l.LocationType)
            .CountAsync(i => i.TemplateId == itemTemplate.Id 
                && !i.IsDeleted 
                && ((i.Location == null || (i.Location.LocationType == null || !i.Location.LocationType.IsJobSite)) 
                    || i.Properties.Any(p => (p.PropertyName == "Cost" || p.PropertyName == "Unit Price") && p.IsOverwritten)));

        // Parse DirectCategoryIds from JSON array
        var directCategoryIds = new HashSet<int>();
        // Null and empty text both skip parsing and leave directCategoryIds empty.
        if (!string.IsNullOrEmpty(itemTemplate.DirectCategoryIds))
        {
            try
            {
                // The JSON literal null deserializes to a null list, and the check below keeps the
                // set empty in that case. Malformed JSON also ends with an empty set, because the
                // exception is swallowed.
                var ids = System.Text.Json.JsonSerializer.Deserialize<List<int>>(itemTemplate.DirectCategoryIds);
                if (ids != null)
                {
                    directCategoryIds = new HashSet<int>(ids);
                }
            }
            catch
            {
                // If deserialization fails, use empty set
            }
        }

        // Get all categories
        var allCategories = await _context.ItemCategories
            .Where(c => c.OrganizationId == user.OrganizationId && c.TemplateBuilderId == null && !c.IsSystemCategory)
            .OrderBy(c => c.Name)
            .ToListAsync();

        // Build hierarchical category display list for Items
        var hierarchicalCategories = BuildHierarchicalCategoryListForItems(allCategories, directCategoryIds);

        // Default location: first active top-level location by name (not a system or Job Site location)
        var defaultLocationId = await _context.Locations
            .Where(l => l.OrganizationId == user.OrganizationId 
                     && l.ParentLocationId == null
                     && !l.IsSystemLocation
                     && l.Status == LocationStatus.Active 
                     && (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.Name)
            .Select(l => (int?)l.Id)
            .FirstOrDefaultAsync();

        // Load TemplateBuilder properties with their options when the template is builder-linked
        var builderProps = itemTemplate.TemplateBuilderId.HasValue
            ? await _context.TemplateBuilderProperties
                .Include(p => p.Options)
                .Where(p => p.TemplateBuilderId == itemTemplate.TemplateBuilderId.Value)
                .ToListAsync()
            : new List<TemplateBuilderProperty>();

        // Fetch calculation properties (using CalculationSelections)
        var hasCalcPropertyIds = itemTemplate.Properties
            .Where(p => p.Calculations != null && p.Calculations.Any())
            .Select(p => p.Id)
            .ToHashSet();

        // Cost and Unit Price are excluded here because they are shown through the separate Cost
        // and Price fields. Rows are ordered by name, and the template property id gives each row
        // its key.
        var editableProperties = itemTemplate.Properties
            .Where(prop => prop.PropertyName != "Cost" && prop.PropertyName != "Unit Price")
            .OrderBy(prop => prop.PropertyName)
            .Select(prop => new InstantiatePropertyRow
            {
                Id = prop.Id,
                Name = prop.PropertyName,
                Value = prop.PropertyValue ?? "",
                BuilderOptions = null,
                HasCalculation = hasCalcPropertyIds.Contains(prop.Id)
            })
            .ToList();

        // ToDictionary throws if two remaining properties share a PropertyName, so template
        // property names must be unique apart from Cost and Unit Price. LocationId falls back to 0
        // when no eligible top-level location exists, and the view must treat 0 as no selection.
        var viewModel = new InstantiateItemViewModel
        {
            ItemTemplateId = itemTemplate.Id,
            ItemName = itemTemplate.Name,
            TemplateBuilderId = itemTemplate.TemplateBuilderId,
            TemplateBuilderName = itemTemplate.TemplateBuilder?.Name,
            Categories = categoryDisplayList, // Pre-selected from ItemTemplate's Categories
            Properties = itemTemplate.Properties
                .Where(prop => prop.PropertyName != "Cost" && prop.PropertyName != "Unit Price")
                .ToDictionary(prop => prop.PropertyName, prop => prop.PropertyValue ?? ""),
            EditableProperties = editableProperties,
            Cost = cost,
            Price = price,
            ExistingInventoryCount = existingInventoryCount,
            OverwrittenPricingCount = overwrittenPricingCount,
            AutoGeneratedName = itemTemplate.AutoGeneratedName,
            IsNameOverwritten = itemTemplate.IsNameOverwritten,
            TotalInventoryItemCount = totalInventoryItemCount,
            LocationId = defaultLocationId ?? 0,
            AvailableLocations = availableLocations,
            AvailableCategories = hierarchicalCategories,
            DirectCategoryIds = directCategoryIds.ToList(),
            IsMiscItem = itemTemplate.IsMiscItem,
            IsParentTemplate = itemTemplate.IsParentTemplate,
            SellByUnits = itemTemplate.SellByUnits,
            UnitsPerParent = itemTemplate.UnitsPerParent,
            UnitName = itemTemplate.UnitName
        };

        // This returns only the modal's partial markup, not a full page with a layout.
        return PartialView("_InstantiateModal", viewModel);
    }
}
