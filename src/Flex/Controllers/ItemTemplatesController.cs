/*
 * Serves the pages and actions for item templates: showing a template with its properties,
 * barcodes and the items made from it; creating one or more items from a template; loading the
 * edit form; copying a template's name onto its items; and downloading a barcode PDF. Details,
 * CreateItem and PropagateNames first resolve the signed-in user and filter template, item and
 * location queries by that user's OrganizationId, returning NotFound when nothing matches.
 * Creating items takes two requests. The GET builds a form from the template's properties. The
 * POST hands the form to the materialization service and, on failure, shows the form again with a
 * rebuilt storage-location list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Flex.ViewModels.Items;

namespace Flex.Controllers;

[Authorize(Policy = "ViewTemplates")]
public partial class ItemTemplatesController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly Microsoft.AspNetCore.Identity.UserManager<ApplicationUser> _userManager;
    private readonly ILogger<ItemTemplatesController> _logger;
    private readonly ICategoryService _categoryService;
    private readonly IChangeLogService _changeLogService;
    private readonly ILocationPathHelper _locationPathHelper;
    private readonly IDefaultCategoryService _defaultCategoryService;
    private readonly IDefaultLocationService _defaultLocationService;
    private readonly ISimilarItemService _similarItemService;
    private readonly ITemplateBarcodeService _templateBarcodeService;
    private readonly ICalculationService _calculationService;
    private readonly ITemplatePropertySyncService _templatePropertySyncService;
    private readonly INamePropagationService _namePropagationService;
    private readonly IInventoryStockService _inventoryStockService;
    private readonly ISubUnitStockService _subUnits;
    private readonly IItemMaterializationService _itemMaterializationService;
    private readonly IItemTemplateService _itemTemplateService;

    /// <summary>
    /// Stores each injected collaborator unchanged. The class-level ViewTemplates policy covers
    /// every action, and CreateItem, Edit and PropagateNames also require ManageTemplates.
    /// </summary>
    public ItemTemplatesController(
        ApplicationDbContext context, 
        Microsoft.AspNetCore.Identity.UserManager<ApplicationUser> userManager,
        ILogger<ItemTemplatesController> logger,
        ICategoryService categoryService,
        IChangeLogService changeLogService,
        ILocationPathHelper locationPathHelper,
        IDefaultCategoryService defaultCategoryService,
        IDefaultLocationService defaultLocationService,
        ISimilarItemService similarItemService,
        ITemplateBarcodeService templateBarcodeService,
        ICalculationService calculationService,
        ITemplatePropertySyncService templatePropertySyncService,
        INamePropagationService namePropagationService,
        IInventoryStockService inventoryStockService,
        ISubUnitStockService subUnits,
        IItemMaterializationService itemMaterializationService,
        IItemTemplateService itemTemplateService)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
        _categoryService = categoryService;
        _changeLogService = changeLogService;
        _locationPathHelper = locationPathHelper;
        _defaultCategoryService = defaultCategoryService;
        _defaultLocationService = defaultLocationService;
        _similarItemService = similarItemService;
        _templateBarcodeService = templateBarcodeService;
        _calculationService = calculationService;
        _templatePropertySyncService = templatePropertySyncService;
        _namePropagationService = namePropagationService;
        _inventoryStockService = inventoryStockService;
        _subUnits = subUnits;
        _itemMaterializationService = itemMaterializationService;
        _itemTemplateService = itemTemplateService;
    }

    // GET: ItemTemplates/Details/5
    public async Task<IActionResult> Details(int id, string returnUrl = null)
    {
        // OrganizationId is part of each query below, so a template id from another organization
        // gives the same NotFound as an id that does not exist.
        var user = await _userManager.GetUserAsync(User);
        // The returnUrl is handed to the view as given, and null is allowed.
        ViewBag.ReturnUrl = returnUrl;

        // Loads both the single Category reference and the Categories collection because
        // CategoryName below uses either one. Calculations are loaded for each property so the
        // property rows can be flagged as calculated.
        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Category)
            .Include(it => it.Categories)
            .Include(it => it.Properties)
                .ThenInclude(p => p.Calculations)
            .Include(it => it.Barcodes)
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

        // Gives any property without loaded calculations an empty list, so the view model below
        // reports IsCalculated false and a null CalculationExpression only for those properties.
        if (itemTemplate != null)
        {
            foreach (var prop in itemTemplate.Properties)
            {
                prop.Calculations ??= new List<Flex.Models.PropertyCalculation>();
            }
        }
        if (itemTemplate == null)
        {
            return NotFound();
        }

        // Get items created from this template
        var items = await _context.Items
            .Include(i => i.Location)
            .Include(i => i.Components)
            .Include(i => i.Categories)
            .Where(i => !i.IsDeleted && i.TemplateId == id && i.OrganizationId == user.OrganizationId)
            .ToListAsync();

        // Caches one full path per distinct LocationId, so items that share a location call
        // GetFullPathAsync only once. For example, five items spread over two locations give two
        // lookups and two dictionary entries. Items with no Location or no LocationId get no
        // entry.
        var locationPaths = new Dictionary<int, string>();
        foreach (var item in items.Where(i => i.Location != null && i.LocationId.HasValue))
        {
            if (!locationPaths.ContainsKey(item.LocationId.Value))
            {
                locationPaths[item.LocationId.Value] = await _locationPathHelper.GetFullPathAsync(item.Location);
            }
        }

        // CategoryName joins the Categories collection with ", " when it has entries. For example,
        // "Tools" and "Power" give "Tools, Power". Otherwise it falls back to the single
        // Category's name, and it is null when neither is set. ItemCount counts only the
        // non-deleted items loaded above.
        var viewModel = new ItemTemplateDetailsViewModel
        {
            Id = itemTemplate.Id,
            Name = itemTemplate.Name,
            Description = itemTemplate.Description,
            CategoryName = itemTemplate.Categories != null && itemTemplate.Categories.Any() 
                ? string.Join(", ", itemTemplate.Categories.Select(c => c.Name)) 
                : itemTemplate.Category?.Name,
            CreatedAt = itemTemplate.CreatedAt,
            ItemCount = items.Count,
            Items = items,
            LocationPaths = locationPaths,
            Properties = itemTemplate.Properties.Select(p => 
            {
                var propValue = p.PropertyValue;
                var isDropdownProperty = p.DataType == PropertyDataType.Dropdown;
                // IsCalculated is read straight from the loaded Calculations collection. When a
                // property has several calculations, only the first one's Expression is shown.
                // CreateItem instead asks the calculation service for both values.
                return new ItemPropertyViewModel
                {
                    Id = p.Id,
                    PropertyName = p.PropertyName,
                    PropertyValue = propValue,
                    IsCalculated = p.Calculations != null && p.Calculations.Any(),
                    CalculationExpression = p.Calculations?.FirstOrDefault()?.Expression,
                    IsDropdownProperty = isDropdownProperty,
                    DataType = p.DataType,
                    Options = p.Options
                };
            }).ToList(),
            Barcodes = itemTemplate.Barcodes?.Select(b => new ItemTemplateBarcodeViewModel
            {
                Id = b.Id,
                Type = b.Type,
                BarcodeValue = b.BarcodeValue,
                IsPrimary = b.IsPrimary
            }).ToList() ?? new List<ItemTemplateBarcodeViewModel>()
        };

        // Get locations for dropdown - only show storage locations, exclude job sites
        var locationList = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active &&
                        (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.Name)
            .ToListAsync();
        // Only active locations of the user's organization are listed, including those with no
        // LocationType, and job-site types are left out. The SelectList uses Id as the value and
        // Name as the text, with nothing preselected.
        ViewBag.Locations = new SelectList(locationList, "Id", "Name");

        return View(viewModel);
    }

    /// <summary>
    /// GET form for making items from a template. A locationId in the query string preselects that
    /// entry in the location dropdown.
    /// </summary>
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> CreateItem(int id, int? locationId = null)
    {
        
        var user = await _userManager.GetUserAsync(User);
        // Only Properties and their Calculations are needed here, because the form copies the
        // template's property rows and is not a full details view.
        var itemTemplate = await _context.ItemTemplates
            .Include(it => it.Properties)
            .ThenInclude(tp => tp.Calculations)
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

        if (itemTemplate == null)
        {
            return NotFound();
        }

        // Get locations for dropdown - only show storage locations, exclude job sites
        var locations = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active &&
                        (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.Name)
            .ToListAsync();
        // The fourth argument is the selected value, so a null locationId leaves the dropdown with
        // no selection.
        ViewBag.Locations = new SelectList(locations, "Id", "Name", locationId);

        // Quantity starts at 1. Each property row starts with IsDeleted false and copies the
        // template's value, data type and options, so the user can edit or drop individual rows
        // before posting.
        var viewModel = new CreateItemFromTemplateViewModel
        {
            TemplateId = itemTemplate.Id,
            TemplateName = itemTemplate.Name,
            LocationId = locationId, // Pre-select the location if provided
            Quantity = 1, // Default to 1 item
            Properties = itemTemplate.Properties.Select(tp => new CreateItemPropertyViewModel
            {
                TemplatePropertyId = tp.Id,
                PropertyName = tp.PropertyName,
                PropertyValue = tp.PropertyValue,
                DataType = tp.DataType,
                IsCalculated = _calculationService.IsCalculatedProperty(tp), // Check both new and legacy formats
                CalculationExpression = _calculationService.GetCalculationExpression(tp), // Handle both formats
                IsDeleted = false, // Initialize as not deleted
                Options = tp.Options
            }).ToList()
        };

        return View(viewModel);
    }

    /// <summary>
    /// POST side of CreateItem. It validates the form, delegates creation, and then either
    /// redirects or shows the form again.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> CreateItem(CreateItemFromTemplateViewModel viewModel)
    {
        var user = await _userManager.GetUserAsync(User);

        // Remove ModelState validation for LocationId if it's not required
        if (viewModel.LocationId == null || viewModel.LocationId == 0)
        {
            // A LocationId of null or 0 counts as no location chosen. Removing its ModelState
            // entry lets the form validate without one, and the value, including 0, is still
            // passed to the service unchanged.
            ModelState.Remove("LocationId");
        }

        if (ModelState.IsValid)
        {
            // Maps each posted property row one-to-one into the request, including rows marked
            // IsDeleted and their calculation fields. It also passes the request-aborted token to
            // the service.
            var result = await _itemMaterializationService.CreateItemsFromTemplateAsync(new CreateItemsFromTemplateRequest
            {
                TemplateId = viewModel.TemplateId,
                Name = viewModel.Name,
                Description = viewModel.Description,
                LocationId = viewModel.LocationId,
                ParentItemId = viewModel.ParentItemId,
                Quantity = viewModel.Quantity,
                Properties = viewModel.Properties.Select(p => new CreateItemsFromTemplatePropertyInput
                {
                    TemplatePropertyId = p.TemplatePropertyId,
                    PropertyName = p.PropertyName,
                    PropertyValue = p.PropertyValue,
                    DataType = p.DataType,
                    Options = p.Options,
                    IsCalculated = p.IsCalculated,
                    CalculationExpression = p.CalculationExpression,
                    IsDeleted = p.IsDeleted
                }).ToList()
            }, user, HttpContext.RequestAborted);

            // NotFound is checked before Success, so a missing template gives a 404 instead of a
            // form error.
            if (result.NotFound)
            {
                return NotFound();
            }

            if (result.Success)
            {
                // One created item redirects to that item's Inventory Details using the first id.
                // Several items redirect to the Inventory Index filtered by the result's
                // LocationId. For example, three created ids give the message "3 items created
                // successfully from template."
                if (result.SingleItem)
                {
                    TempData["SuccessMessage"] = $"Item '{result.CreatedItemName}' created successfully from template.";
                    return RedirectToAction("Details", "Inventory", new { id = result.CreatedItemIds[0] });
                }

                TempData["SuccessMessage"] = $"{result.CreatedItemIds.Count} items created successfully from template.";
                return RedirectToAction("Index", "Inventory", new { locationId = result.LocationId });
            }

            // A result that is neither NotFound nor Success becomes a model-level error carrying
            // the service's message. Execution then falls through to show the form again.
            ModelState.AddModelError(string.Empty, "An error occurred while creating the item: " + result.ErrorMessage);
        }

            // If we got this far, something failed, redisplay form
            // Get locations for dropdown - only show storage locations, exclude job sites
            var locations = await _context.Locations
                .Include(l => l.LocationType)
                .Where(l => l.OrganizationId == user.OrganizationId && l.Status == LocationStatus.Active &&
                            (l.LocationType == null || !l.LocationType.IsJobSite))
                .OrderBy(l => l.Name)
                .ToListAsync();
            // The location list is rebuilt because ViewBag does not survive the post. The
            // submitted LocationId is preselected so the user's choice stays visible.
            ViewBag.Locations = new SelectList(locations, "Id", "Name", viewModel.LocationId);
            
            return View(viewModel);
    }

    // GET: ItemTemplates/Edit/5
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> Edit(int id)
    {
        // Loading the template and building the edit view model are done in the template service.
        // Only its NotFound flag is checked here.
        var result = await _itemTemplateService.GetTemplateForEditAsync(id, HttpContext.RequestAborted);
        if (result.NotFound)
        {
            return NotFound();
        }

        return View(result.ViewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageTemplates")]
    public async Task<IActionResult> PropagateNames(int id)
    {
        
        // The user's OrganizationId scopes the template lookup below.
        var user = await _userManager.GetUserAsync(User);

        // Checks that the template belongs to the user's organization before propagation, since
        // PropagateItemTemplateNameChangeAsync is given only the id and name.
        var template = await _context.ItemTemplates
            .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

        if (template == null)
        {
            return NotFound();
        }

        // Passes the name currently stored for the template. The returned UpdatedCount goes into
        // the success message, and the user is sent back to Details for the same id.
        var updatedCount = (await _namePropagationService.PropagateItemTemplateNameChangeAsync(id, template.Name)).UpdatedCount;

        TempData["SuccessMessage"] = $"Item names propagated successfully. {updatedCount} items updated.";
        return RedirectToAction(nameof(Details), new { id });
    }

    public async Task<IActionResult> GenerateBarcode(int id)
    {
        // Protected only by the class-level ViewTemplates policy. A null result from the barcode
        // service becomes a 404.
        var pdf = await _templateBarcodeService.GenerateBarcodeAsync(id, HttpContext.RequestAborted);
        if (pdf == null)
        {
            return NotFound();
        }

        // The file name joins the template id with a UTC timestamp in yyyyMMdd-HHmmss format, for
        // example template-barcode-7-<timestamp>.pdf. Repeated downloads therefore get distinct
        // names down to the second.
        var fileName = $"template-barcode-{id}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.pdf";
        return File(pdf, "application/pdf", fileName);
    }
}
