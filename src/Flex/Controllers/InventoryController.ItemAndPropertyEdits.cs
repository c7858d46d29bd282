/*
 * Serves an inventory item's change-history page, looks up a category's dropdown properties, and
 * exposes JSON endpoints that edit an item and its properties. Each edit endpoint resolves the
 * signed-in user and passes the request, that user, the SystemAdmin role flag and the
 * request-abort token to _itemEditService. It then turns the returned status into an HTTP
 * response. Private helpers build property row view models, ordering category properties first,
 * then template properties, then the rest, and work out whether each row may be deleted. The
 * database context, user manager, services and logger are fields of the controller class.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Flex.ViewModels.Requests;
using Microsoft.AspNetCore.Identity;

namespace Flex.Controllers;

public partial class InventoryController : Controller
{
    /// <summary>
    /// Shows one item's audit trail, treating a soft-deleted item exactly like a missing one, so
    /// both return 404 before any access check runs.
    /// </summary>
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> History(int id)
    {
        var item = await _context.Items
            .Include(i => i.Location)
            .Include(i => i.ParentItem)
            .FirstOrDefaultAsync(i => i.Id == id && !i.IsDeleted);

        if (item == null)
        {
            return NotFound();
        }

        var user = await _userManager.GetUserAsync(User);
        // Access is limited to the item's own organization, with SystemAdmin as the only bypass;
        // an unresolved user is also forbidden rather than redirected.
        if (user == null || (item.OrganizationId != user.OrganizationId && !User.IsInRole("SystemAdmin")))
        {
            return Forbid();
        }

        // Entries are listed newest first, and the User is included so each entry can show who
        // made the change.
        var changes = await _context.ItemChangeLogs
            .Include(c => c.User)
            .Where(c => c.ItemId == id)
            .OrderByDescending(c => c.ChangedAt)
            .ToListAsync();

        // This projection runs in memory after ToListAsync, so every old or new location or parent
        // id costs its own synchronous query. An entry with all four ids set makes four extra
        // lookups. An id whose row no longer exists gives a null name, and parent lookups do not
        // skip soft-deleted items.
        var changeViewModels = changes.Select(c => new ChangeLogEntryViewModel
        {
            Id = c.Id,
            ChangeType = c.ChangeType,
            ChangedAt = c.ChangedAt,
            UserName = c.User?.UserName ?? "Unknown",
            OldValues = c.OldValues,
            NewValues = c.NewValues,
            OldLocationName = c.OldLocationId.HasValue ? _context.Locations.FirstOrDefault(l => l.Id == c.OldLocationId.Value)?.Name : null,
            NewLocationName = c.NewLocationId.HasValue ? _context.Locations.FirstOrDefault(l => l.Id == c.NewLocationId.Value)?.Name : null,
            OldParentName = c.OldParentId.HasValue ? _context.Items.FirstOrDefault(i => i.Id == c.OldParentId.Value)?.Name : null,
            NewParentName = c.NewParentId.HasValue ? _context.Items.FirstOrDefault(i => i.Id == c.NewParentId.Value)?.Name : null
        }).ToList();

        var viewModel = new ItemHistoryViewModel
        {
            Item = item,
            Changes = changeViewModels
        };

        return View(viewModel);
    }



    /// <summary>
    /// Reports every outcome as JSON with a success flag, so callers get status 200 even when the
    /// category is rejected or an exception is caught.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetDropdownProperties(int categoryId)
    {
        try
        {
            var user = await _userManager.GetUserAsync(User);
            // The category must belong to the caller's organization, and there is no SystemAdmin
            // bypass. A category in another organization gives the same "Category not found" reply
            // as one that does not exist.
            if (user == null || !await _context.ItemCategories.AnyAsync(c => c.Id == categoryId && c.OrganizationId == user.OrganizationId))
            {
                return Json(new { success = false, error = "Category not found" });
            }

            var dropdownProperties = await _categoryService.GetDropdownPropertiesAsync(categoryId);
            return Json(new { success = true, properties = dropdownProperties });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting dropdown properties for category {CategoryId}", categoryId);
            return Json(new { success = false, error = ex.Message });
        }
    }

    [Authorize(Policy = "ManageInventory")]
    public IActionResult Create()
    {
        // Creating an item from this controller only redirects to the ItemTemplates index; nothing
        // is created here.
        return RedirectToAction("Index", "ItemTemplates");
    }

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> ChangePropertyDataType([FromBody] UpdatePropertyDataTypeRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.ChangePropertyDataTypeAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);

        // A conflict reply carries both the message and the dependencies from the service result;
        // any status not listed here, including success, becomes 204 No Content.
        return result.Status switch
        {
            PropertyEditStatus.NotFound => NotFound(),
            PropertyEditStatus.Forbidden => Forbid(),
            PropertyEditStatus.Conflict => Conflict(new { message = result.Message, dependencies = result.Dependencies }),
            _ => NoContent()
        };
    }

    /// <summary>
    /// Returns true when the item exists and either shares the user's organization or the user is a
    /// SystemAdmin. A missing item or user gives false, and soft-deleted items are not excluded by
    /// this query.
    /// </summary>
    private async Task<bool> CanUserAccessItem(int itemId)
    {
        var currentUser = await _userManager.GetUserAsync(User);
        var item = await _context.Items.FirstOrDefaultAsync(i => i.Id == itemId);
        
        var result = false;
        if (item != null && currentUser != null)
        {
            result = item.OrganizationId == currentUser.OrganizationId || User.IsInRole("SystemAdmin");
        }
        
        return result;
    }

    // ──────────────────────────────────────────────
    // Item property editing
    // ──────────────────────────────────────────────

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> ChangeItemName([FromBody] ChangeItemNameRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        // Passing RequestAborted lets the service stop its work when the client disconnects; the
        // same pattern is used by each edit endpoint here.
        var result = await _itemEditService.ChangeNameAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);
        return MapItemEditResult(result);
    }

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> ChangeItemDescription([FromBody] ChangeItemDescriptionRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.ChangeDescriptionAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);
        return MapItemEditResult(result);
    }

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> ChangeItemParent([FromBody] ChangeItemParentRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.ChangeParentAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);
        return MapItemEditResult(result);
    }

    [HttpPost]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> ApplyCategoryToItem([FromBody] ApplyCategoryToItemRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.ApplyCategoryAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);
        return MapItemEditResult(result);
    }

    /// <summary>
    /// Shared by the name, description, parent and category endpoints: only NotFound, Forbidden and
    /// BadRequest get their own responses, and every other status becomes an empty 200 OK.
    /// </summary>
    private IActionResult MapItemEditResult(ItemEditResult result)
    {
        return result.Status switch
        {
            ItemEditStatus.NotFound => NotFound(),
            ItemEditStatus.Forbidden => Forbid(),
            ItemEditStatus.BadRequest => BadRequest(result.Message),
            _ => Ok()
        };
    }

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> UpsertPropertyName([FromBody] UpdatePropertyNameRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.UpsertPropertyNameAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);

        // NotFound has no case of its own here, so it falls to the default branch. That branch
        // returns the property id when the service supplies one, as {propertyId = 5} for id 5, and
        // an empty 200 otherwise.
        return result.Status switch
        {
            PropertyEditStatus.BadRequest => BadRequest(result.Message),
            PropertyEditStatus.Forbidden => Forbid(),
            PropertyEditStatus.Conflict => Conflict(new { message = result.Message }),
            _ => result.PropertyId.HasValue ? Ok(new { propertyId = result.PropertyId.Value }) : Ok()
        };
    }

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> ChangePropertyValue([FromBody] ChangePropertyValueRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.ChangePropertyValueAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);

        // A missing property is reported as 400 rather than 404. A successful call that changed
        // nothing returns a "No change detected" message instead of the updated properties, the
        // calculation-deleted flag and the ids that have just become deletable.
        return result.Status switch
        {
            ChangePropertyValueStatus.PropertyNotFound => BadRequest(result.Message),
            ChangePropertyValueStatus.Forbidden => Forbid(),
            ChangePropertyValueStatus.ServerError => StatusCode(500, result.Message),
            _ => result.NoChange
                ? Ok(new { success = true, message = "No change detected" })
                : Ok(new
                {
                    success = true,
                    updatedProperties = result.UpdatedProperties,
                    calculationDeleted = result.CalculationDeleted,
                    nowDeletablePropertyIds = result.NowDeletablePropertyIds
                })
        };
    }

    [HttpGet]
    public IActionResult GetNewPropertyRow(int itemId, int index)
    {
        // Id 0 marks a row not yet saved. It starts as a deletable Text property with no
        // inherited, calculation or usage flags, and the caller's index is copied in so the
        // partial can number the row.
        var newRowViewModel = new PropertyRowViewModel
        {
            Id = 0,
            ItemId = itemId,
            Index = index,
            Name = "",
            DataType = PropertyDataType.Text,
            Value = "",
            Options = "",
            HasCalculation = false,
            IsCategoryProperty = false,
            IsTemplateProperty = false,
            CanDelete = true,
            IsPropertyUsedElsewhere = false
        };

        return PartialView("Views/Inventory/Edit/Properties/_PropertyRowPartial.cshtml",
            newRowViewModel);
    }

    [HttpPut]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> UpdatePropertyOptions([FromBody] UpdatePropertyOptionsRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null)
            return Forbid();

        var result = await _itemEditService.UpdatePropertyOptionsAsync(
            request, user, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);

        // Only NotFound and Forbidden are mapped; any other status becomes 204 No Content.
        return result.Status switch
        {
            PropertyEditStatus.NotFound => NotFound(),
            PropertyEditStatus.Forbidden => Forbid(),
            _ => NoContent()
        };
    }
    
    // Helper methods for Properties operations
     private async Task<PropertyRowViewModel> CreatePropertyRowViewModelAsync(
         ItemProperty property,
         Dictionary<string, CategoryProperty> categoryPropertiesDict,
         Dictionary<string, List<string>> dropdownPropertiesDict,
         Dictionary<string, ItemTemplateProperty> templatePropertiesDict,
         int itemId)
    {
        // The enabled flag is not checked, so the calculation with the lowest Priority is used;
        // for priorities 2 and 1, the one with priority 1 wins. Null entries are skipped.
        var calculation = property.Calculations.OrderBy(calc => calc.Priority).FirstOrDefault(calc => calc != null);

        var dependencies = await _propertyService.GetPropertyDependenciesAsync(property);
        
        // These are the properties this property's calculation references, with self-references
        // removed. A reference whose property is not loaded becomes an empty name, and Distinct
        // collapses repeats.
        var dependentPropertyNames = dependencies.Count > 0
            ? dependencies
                .Where(d => d.PropertyReference.ReferencedPropertyId != property.Id)
                .Select(d => d.PropertyReference.ReferencedProperty?.PropertyName ?? string.Empty)
                .Distinct()
                .ToList()
            : new List<string>();
        
        dependencies ??= [];

        // Both flags use the dictionaries' own key comparison, while the template property below
        // is found by a case-insensitive scan of the keys. It is null when no key matches, and the
        // calculation copy then gets ItemTemplatePropertyId 0.
        bool isCategoryProperty = categoryPropertiesDict.ContainsKey(property.PropertyName);
        bool isTemplateProperty = templatePropertiesDict.ContainsKey(property.PropertyName);
        var templateProperty = templatePropertiesDict
            .FirstOrDefault(tp => tp.Key.Equals(property.PropertyName, StringComparison.OrdinalIgnoreCase))
            .Value;

        // Collects the names of other properties whose calculations read this one. The filter
        // leaves out this property's own calculation, so a formula that refers to itself does not
        // count as a use elsewhere.
        List<string> calculations = await _context.CalculationPropertyReferences
            .Include(r => r.PropertyCalculation)
            .ThenInclude(c => c.Property)
            .Where(r => r.ReferencedPropertyId == property.Id && r.PropertyCalculation.ItemPropertyId != property.Id)
            .Select(r => r.PropertyCalculation.Property.PropertyName)
            .Distinct()
            .ToListAsync();
        
        // IsInherited is true whenever the property comes from a category or a template. The
        // calculation is copied into a new PropertyCalculation tied to this property's id rather
        // than handed over as the tracked entity.
        var rowViewModel = new PropertyRowViewModel
        {
            Id = property.Id,
            Name = property.PropertyName,
            Value = property.PropertyValue,
            HasCalculation = property.Calculations.Count != 0,
            DataType = property.DataType,
            Dependencies = calculations,
            Options = property.Options,
            IsInherited = isCategoryProperty || isTemplateProperty,
            IsOverwritten = property.IsOverwritten,
            IsDropdownProperty = dropdownPropertiesDict.ContainsKey(property.PropertyName),
            IsCategoryProperty = isCategoryProperty,
            IsTemplateProperty = isTemplateProperty,
            UsedInCalculations = string.Join(", ", calculations),
            ReferencedProperties = dependentPropertyNames,
            Calculation = calculation == null ? null : new PropertyCalculation
            {
                Name = calculation.Name,
                Expression = calculation.Expression,
                Priority = calculation.Priority,
                IsEnabled = calculation.IsEnabled,
                ItemPropertyId = property.Id,
                ItemTemplatePropertyId = templateProperty?.Id ?? 0,
            }
        };

        // A property can be deleted only if it comes from no category and no template and no other
        // property's calculation reads it. For example, a user-added "Notes" that another
        // property's formula uses stays locked until that formula stops using it.
        rowViewModel.CanDelete = !categoryPropertiesDict.ContainsKey(property.PropertyName)
                                 && !templatePropertiesDict.ContainsKey(property.PropertyName)
                                 && calculations.Count == 0;
        
        rowViewModel.IsPropertyUsedElsewhere = calculations.Count > 0;

        return rowViewModel;
    }

     /// <summary>
     /// A null property collection gives an empty list rather than an exception; rows come back in
     /// the display order set below.
     /// </summary>
     private async Task<List<PropertyRowViewModel>> GetPropertyRowViewModelListAsync(
         ICollection<ItemProperty>? properties,
         Dictionary<string, CategoryProperty> categoryPropertiesDict,
         Dictionary<string, List<string>> dropdownPropertiesDict,
         Dictionary<string, ItemTemplateProperty> templateProperties,
         int itemId)
    {
        var itemPropertiesList = new List<PropertyRowViewModel>();
        if (properties == null)
            return itemPropertiesList;

        // Sort key 0 is for category properties, 1 for template-only properties and 2 for the
        // rest, with ties ordered by name. For example, a category "Size", a template "Color" and
        // a custom "Alpha" are listed as Size, Color, Alpha.
        var sortedProperties = properties.OrderBy(p =>
        {
            bool isCatProperty = categoryPropertiesDict.ContainsKey(p.PropertyName);
            bool isTemplateProperty = templateProperties.ContainsKey(p.PropertyName);
            if (isCatProperty) return 0;
            if (isTemplateProperty) return 1;
            return 2;
        }).ThenBy(p => p.PropertyName);

        // Rows are built one after another because each row runs queries on the shared DbContext,
        // and EF Core does not allow concurrent operations on one context.
        foreach (var property in sortedProperties)
        {
             var rowViewModel = await CreatePropertyRowViewModelAsync(property, categoryPropertiesDict,
                 dropdownPropertiesDict, templateProperties, itemId);
            itemPropertiesList.Add(rowViewModel);
        }

        return itemPropertiesList;
    }

    /// <summary>
    /// With no category this returns an empty map without calling the service. Any exception from
    /// the service is logged and also turned into an empty map, so a page that uses it still
    /// renders with no dropdown properties.
    /// </summary>
    private async Task<Dictionary<string, List<string>>> LoadDropdownPropertiesAsync(int? categoryId)
    {
        if (!categoryId.HasValue)
            return new Dictionary<string, List<string>>();

        try
        {
            _logger.LogInformation("Loading dropdown properties for category {CategoryId}", categoryId);
            return await _categoryService.GetDropdownPropertiesAsync(categoryId.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading dropdown properties for category {CategoryId}", categoryId);
            return new Dictionary<string, List<string>>();
        }
    }
}
