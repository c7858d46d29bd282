/*
 * Controller actions that create, rename, retype, revalue and delete item template properties,
 * delete draft templates, and render the property editing partials. Each action first resolves the
 * signed-in user through _userManager. It then checks that the template belongs to the user's
 * organization; in several actions the SystemAdmin role skips that check. Some actions change
 * entities through _context directly and commit with SaveChangesAsync. Others hand the work to
 * _itemTemplateService and turn its PropertyEditStatus into an HTTP result. A private helper
 * builds an indented location select list.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;

namespace Flex.Controllers;

public partial class ItemTemplatesController : Controller
{
       /// <summary>
       /// Only a draft in the caller's own organization can be deleted. A non-draft or foreign
       /// template returns 404, and there is no SystemAdmin bypass here. Removal runs bottom-up:
       /// references, calculations, properties, barcodes, then the template itself.
       /// </summary>
       [HttpDelete]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> DeleteDraft(int templateId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // The nested Include/ThenInclude chain loads the child rows, because only entities loaded
        // here can be marked for removal in the loops below.
        var template = await _context.ItemTemplates
            .Include(t => t.Properties)
                .ThenInclude(p => p.Calculations)
                    .ThenInclude(c => c.PropertyReferences)
            .Include(t => t.Barcodes)
            .FirstOrDefaultAsync(t => t.Id == templateId &&
                                      t.OrganizationId == user.OrganizationId &&
                                      t.IsDraft);
        if (template == null)
            return NotFound("Draft template not found");

        // Delete calculations and references
        foreach (var prop in template.Properties)
        {
            // Null navigation collections are replaced with empty lists, so a property with no
            // loaded calculations is still removed without throwing.
            foreach (var calc in prop.Calculations ?? new List<PropertyCalculation>())
            {
                _context.CalculationPropertyReferences.RemoveRange(calc.PropertyReferences ?? new List<CalculationPropertyReference>());
                _context.PropertyCalculations.Remove(calc);
            }
            _context.ItemTemplateProperties.Remove(prop);
        }

        // Delete barcodes
        _context.ItemTemplateBarcodes.RemoveRange(template.Barcodes ?? new List<ItemTemplateBarcode>());

        // Delete template
        _context.ItemTemplates.Remove(template);

        // All removals are committed together in this single save call.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Deleted draft template {Id}", templateId);

        return Ok(new { success = true });
    }
    
/// <summary>
/// Handles both create and rename. A PropertyId of 0, or an id that matches no row, takes the
/// create branch, which needs request.TemplateId. Otherwise the existing property is renamed.
/// </summary>
[HttpPut]
[Authorize(Policy = "ManageTemplates")]
public async Task<IActionResult> UpsertPropertyName([FromBody] UpdateTemplatePropertyNameRequest request)
{
    // The name is trimmed before validation. An input of "  " becomes empty and is rejected with
    // 400, and " Size " is stored as "Size".
    request.NewName = request.NewName?.Trim() ?? string.Empty;

    if (string.IsNullOrWhiteSpace(request.NewName))
        return BadRequest("New property name cannot be empty.");

    var property = await _context.ItemTemplateProperties
        .Include(p => p.ItemTemplate)
        .FirstOrDefaultAsync(p => p.Id == request.PropertyId);

    // CREATE NEW PROPERTY (needs TemplateId from request)
    if (property == null || request.PropertyId == 0)
    {
        var createUser = await _userManager.GetUserAsync(User);
        if (createUser == null) return Unauthorized();

        var templateExists = await _context.ItemTemplates.AnyAsync(t =>
            t.Id == request.TemplateId &&
            t.OrganizationId == createUser.OrganizationId);

        // Creation is allowed when the template id matches a template in the user's organization
        // or the caller is a SystemAdmin.
        if (!templateExists && !User.IsInRole("SystemAdmin"))
            return Forbid();

        var existingProperty = await _context.ItemTemplateProperties.FirstOrDefaultAsync(p =>
            p.ItemTemplateId == request.TemplateId &&
            p.PropertyName == request.NewName);

        // Creating a name that already exists on the template is idempotent: the existing id is
        // returned with 200, not a conflict.
        if (existingProperty != null)
            return Ok(new { id = existingProperty.Id });

        // New properties always start as Text with an empty value.
        var newProperty = new ItemTemplateProperty
        {
            PropertyName = request.NewName,
            DataType = PropertyDataType.Text,
            PropertyValue = string.Empty,
            ItemTemplateId = request.TemplateId
        };

        _context.ItemTemplateProperties.Add(newProperty);
        await _context.SaveChangesAsync();

        return Ok(new { id = newProperty.Id });
    }

    // EDIT EXISTING PROPERTY
    var editUser = await _userManager.GetUserAsync(User);
    if (editUser == null) return Unauthorized();

    // Renaming across organizations is forbidden unless the caller is a SystemAdmin.
    if (property.ItemTemplate != null &&
        property.ItemTemplate.OrganizationId != editUser.OrganizationId &&
        !User.IsInRole("SystemAdmin"))
    {
        return Forbid();
    }

    // The duplicate check skips the property's own id, so renaming a property to its current name
    // succeeds. A clash with a sibling property returns 409.
    var duplicateExists = await _context.ItemTemplateProperties.AnyAsync(p =>
        p.ItemTemplateId == property.ItemTemplateId &&
        p.PropertyName == request.NewName &&
        p.Id != request.PropertyId);

    if (duplicateExists)
        return Conflict(new { error = "Property name already exists on this template." });

    property.PropertyName = request.NewName;
    await _context.SaveChangesAsync();

    return Ok();
}

/// <summary>
/// Stores the new value and saves it. RecalculateDependentTemplatePropertiesAsync is then called
/// with this property's id, and its result is returned to the client as affectedProperties.
/// </summary>
[HttpPut]
[Authorize(Policy = "ManageTemplates")]
public async Task<IActionResult> ChangePropertyValue([FromBody] ChangeTemplatePropertyValueRequest request)
{
    var property = await _context.ItemTemplateProperties
        .Include(p => p.ItemTemplate)
        .FirstOrDefaultAsync(p => p.Id == request.PropertyId);

    if (property == null) return BadRequest("Property not found");

    var user = await _userManager.GetUserAsync(User);
    if (user == null) return Unauthorized();

    if (property.ItemTemplate != null &&
        property.ItemTemplate.OrganizationId != user.OrganizationId &&
        !User.IsInRole("SystemAdmin"))
    {
        return Forbid();
    }

    property.PropertyValue = request.NewValue;

    // Only properties whose IsLocalProperty is false get IsOverwritten set. Nothing here ever
    // clears the flag.
    if (!property.IsLocalProperty)
        property.IsOverwritten = true;

    await _context.SaveChangesAsync();

    // Recompute dependent properties in the template
    var affectedProps = await RecalculateDependentTemplatePropertiesAsync(property.Id, null);

    return Ok(new { success = true, affectedProperties = affectedProps });
}

/// <summary>
/// Changes the data type unless the property has at least one enabled calculation. Disabled
/// calculations do not block the change.
/// </summary>
[HttpPut]
[Authorize(Policy = "ManageTemplates")]
public async Task<IActionResult> ChangePropertyDataType([FromBody] ChangeTemplatePropertyDataTypeRequest request)
{
    var property = await _context.ItemTemplateProperties
        .Include(p => p.ItemTemplate)
        .Include(p => p.Calculations)
        .FirstOrDefaultAsync(p => p.Id == request.PropertyId);

    if (property == null) return BadRequest("Property not found");

    var user = await _userManager.GetUserAsync(User);
    if (user == null) return Unauthorized();

    if (property.ItemTemplate != null &&
        property.ItemTemplate.OrganizationId != user.OrganizationId &&
        !User.IsInRole("SystemAdmin"))
    {
        return Forbid();
    }

    // Prevent changing data type if property has calculations
    if (property.Calculations != null && property.Calculations.Any(c => c.IsEnabled))
        return Conflict(new { error = "Cannot change data type: property has enabled calculations. Disable or remove calculations first." });

    property.DataType = request.NewDataType;
    // The value is kept only when the new type is Number. For example, Number "5" switched to Text
    // becomes "", while Text "abc" switched to Number keeps "abc".
    if (request.NewDataType != PropertyDataType.Number)
        property.PropertyValue = string.Empty;

    await _context.SaveChangesAsync();

    return Ok();
}



    /// <summary>
    /// The user may be null when passed to the service. Only Forbidden and BadRequest produce error
    /// responses; every other status maps to 200 OK.
    /// </summary>
    [HttpPut]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> UpdatePropertyOptions([FromBody] UpdateTemplatePropertyOptionsRequest request)
    {
        var editUser = await _userManager.GetUserAsync(User);
        var result = await _itemTemplateService.UpdatePropertyOptionsAsync(request, editUser, User.IsInRole("SystemAdmin"), HttpContext.RequestAborted);


        return result.Status switch
        {
            PropertyEditStatus.Forbidden => Forbid(),
            PropertyEditStatus.BadRequest => BadRequest(result.Message),
            _ => Ok()
        };
    }

    /// <summary>
    /// Deletion runs in the service, which receives the request-aborted token. On success the
    /// response lists nowDeletablePropertyIds from the result. The default arm returns the same
    /// body as Ok.
    /// </summary>
    [HttpDelete]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> DeleteProperty(int propertyId, int templateId)
    {
        var editUser = await _userManager.GetUserAsync(User);

        var result = await _itemTemplateService.DeletePropertyAsync(
            propertyId,
            templateId,
            editUser,
            User.IsInRole("SystemAdmin"),
            HttpContext.RequestAborted
        );

        return result.Status switch
        {
            PropertyEditStatus.NotFound => NotFound(),
            PropertyEditStatus.Forbidden => Forbid(),
            PropertyEditStatus.Conflict => Conflict(new { message = result.Message }),
            PropertyEditStatus.Ok => Ok(new { success = true, nowDeletablePropertyIds = result.NowDeletablePropertyIds }),
            _ => Ok(new { success = true, nowDeletablePropertyIds = result.NowDeletablePropertyIds })
        };
    }

    /// <summary>
    /// Renders a blank row for the client to insert. Id 0 marks it as new, so a later
    /// UpsertPropertyName call with that id takes the create branch. A missing template returns 404
    /// before the user is checked.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> GetNewPropertyRow(int templateId, int index)
    {
        var template = await _context.ItemTemplates.FindAsync(templateId);
        if (template == null) return NotFound();

        // Authorization check
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();
        if (template.OrganizationId != user.OrganizationId && !User.IsInRole("SystemAdmin"))
            return Forbid();

        // Return empty property row for new property
        var emptyProp = new PropertyRowViewModel
        {
            Index = index,
            Id = 0, // 0 indicates new property
            Name = string.Empty,
            Value = string.Empty,
            DataType = PropertyDataType.Text,
            Options = string.Empty,
            IsInherited = false,
            HasCalculation = false,
            Dependencies = new()
        };

        return PartialView("/Views/Inventory/Edit/Properties/_PropertyRowPartial.cshtml", emptyProp);
    }

/// <summary>
/// Renders all properties of a template in the caller's organization; a SystemAdmin gets no bypass
/// here. One query loads every calculation reference that points at any of these properties. Each
/// row then lists, as Dependencies, the distinct names of other properties whose calculations
/// reference it, leaving out a property's references to itself. Calculation shows the first enabled
/// calculation, or else the first one of any state. Index is the property's position in the loaded
/// collection.
/// </summary>
[HttpGet]
[Authorize(Policy = "ManageTemplates")]
public async Task<IActionResult> GetPropertiesPartial(int templateId)
{
    // 1. Get current user with org info
    var user = await _userManager.GetUserAsync(User);
    if (user == null) return Unauthorized();

    // 2. Load template WITH properties and organization scoping
    var template = await _context.ItemTemplates
        .Include(t => t.Properties)
            .ThenInclude(p => p.Calculations)
        .FirstOrDefaultAsync(t =>
            t.Id == templateId &&
            t.OrganizationId == user.OrganizationId);  // CRITICAL: org security

    // The organization filter in the query above makes a template from another organization look
    // missing, so it returns 404 rather than 403.
    if (template == null)
        return NotFound("Template not found");

    // 3. Load ALL calculation references in one query (optimization)
    var allReferences = await _context.CalculationPropertyReferences
        .Where(r => r.ReferencedTemplatePropertyId != null &&
                    template.Properties.Select(p => p.Id).Contains(r.ReferencedTemplatePropertyId.Value))
        .Include(r => r.PropertyCalculation)
            .ThenInclude(c => c.TemplateProperty)
        .ToListAsync();

    // 4. Build view model with proper dependency names
    var propsVm = template.Properties.Select((p, index) => new PropertyRowViewModel
    {
        Index = index,
        Id = p.Id,
        Name = p.PropertyName ?? string.Empty,
        Value = p.PropertyValue ?? string.Empty,
        DataType = p.DataType,
        Options = p.Options ?? string.Empty,
        IsInherited = false,
        HasCalculation = p.Calculations?.Any(c => c.IsEnabled) == true,
        Calculation = p.Calculations?.FirstOrDefault(c => c.IsEnabled) ?? p.Calculations?.FirstOrDefault(),
        
        // Build dependencies from ALREADY LOADED references (no additional DB queries)
        Dependencies = allReferences
            .Where(r => r.ReferencedTemplatePropertyId == p.Id &&
                       r.PropertyCalculation?.ItemTemplatePropertyId != p.Id)
            .Select(r => r.PropertyCalculation?.TemplateProperty?.PropertyName)
            .Where(n => n != null)
            .Distinct()
            .ToList()!
    }).ToList();

    // 5. Construct view model
    var vm = new EditItemViewModel
    {
        Id = 0, // Template mode indicator
        TemplateId = templateId,
        IsTemplateMode = true,
        Name = template.Name,
        Properties = propsVm
    };

    // 6. Return partial view
    return PartialView("/Views/Inventory/Edit/Properties/_PropertiesPartial.cshtml", vm);
}




    /// <summary>
    /// Builds a select list from the organization's active locations, leaving out locations whose
    /// type is a job site. Roots come first, each followed by its descendants through
    /// AddChildLocations starting at depth 1. Any location not visited on those passes, such as one
    /// whose parent is inactive, is appended flat at the end.
    /// </summary>
    private async Task<List<SelectListItem>> BuildHierarchicalLocationList(int organizationId)
    {
        // Sorting on ParentLocationId ?? 0 and then on Name puts roots first and keeps siblings
        // alphabetical. Each root's subtree is then emitted in that name order.
        var locations = await _context.Locations
            .Include(l => l.ParentLocation)
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == organizationId &&
            l.Status == LocationStatus.Active &&
            (l.LocationType == null || !l.LocationType.IsJobSite)) // Exclude job sites from manual selection
            .OrderBy(l => l.ParentLocationId ?? 0)
            .ThenBy(l => l.Name)
            .ToListAsync();

        var hierarchicalLocations = new List<SelectListItem>();
        // This set is passed to AddChildLocations with each root. The remainder pass below
        // excludes only the ids recorded in it.
        var processedIds = new HashSet<int>();

        // Process root locations (no parent)
        var rootLocations = locations.Where(l => !l.ParentLocationId.HasValue).ToList();

        foreach (var rootLocation in rootLocations)
        {
            hierarchicalLocations.Add(new SelectListItem
            {
                Value = rootLocation.Id.ToString(),
                Text = rootLocation.Name
            });

            // The root is recorded before its children are walked, so it cannot be listed again by
            // the remainder pass.
            processedIds.Add(rootLocation.Id);
            AddChildLocations(hierarchicalLocations, locations, rootLocation.Id, 1, processedIds);
        }

        // Process any remaining locations that might have parents not in the active list
        var remainingLocations = locations.Where(l => !processedIds.Contains(l.Id)).ToList();
        // Leftovers keep the query order and get plain names with no depth applied. For example,
        // child C of inactive parent P appears once, at the end.
        foreach (var remaining in remainingLocations)
        {
            hierarchicalLocations.Add(new SelectListItem
            {
                Value = remaining.Id.ToString(),
                Text = remaining.Name
            });
        }

        return hierarchicalLocations;
    }
}
