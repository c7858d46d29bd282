/*
 * Serves the inventory screens: one write action that re-applies an item template to an item, a
 * page shell, and AJAX endpoints that return partial views or JSON for filtering, searching,
 * location trees and stock tables. Each action first resolves the signed-in user through
 * UserManager, then scopes every query to that user's OrganizationId. Comma-separated id strings
 * from the query are turned into lists by ParseIntList, and location ids are usually widened to
 * their active descendants before the work is handed to the view-model builder. The class-level
 * policy requires ViewInventory, and actions that change data also require ManageInventory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Services;

namespace Flex.Controllers;

[Authorize(Policy = "ViewInventory")]
public partial class InventoryController : Controller
{
    /// <summary>
    /// Every dependency is supplied by the constructor and held read-only; ASP.NET Core creates a
    /// new controller for each request, so this state is never shared between requests.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ICalculationService _calculationService;
    private readonly IChangeLogService _changeLogService;
    private readonly ILogger<InventoryController> _logger;
    private readonly ILocationPathHelper _locationPathHelper;
    private readonly ICategoryService _categoryService;
    private readonly ISimilarItemService _similarItemService;
    private readonly IPropertyService _propertyService;
    private readonly IDependencyService _dependencyService;
    private readonly IActionHistoryService _actionHistoryService;
    private readonly IInventoryViewModelBuilder _viewModelBuilder;
    private readonly IBarcodeService _barcodeService;
    private readonly ICategoryPropagationService _categoryPropagationService;
    private readonly IDefaultLocationService _defaultLocationService;
    private readonly ISubUnitStockService _subUnits;
    private readonly IItemEditService _itemEditService;
    private readonly IItemBulkActionService _itemBulkActionService;

    public InventoryController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ICalculationService calculationService,
        IChangeLogService changeLogService,
        ILogger<InventoryController> logger,
        ILocationPathHelper locationPathHelper,
        ICategoryService categoryService,
        ISimilarItemService similarItemService,
        IPropertyService propertyService,
        IDependencyService dependencyService,
        IActionHistoryService actionHistoryService,
        IInventoryViewModelBuilder viewModelBuilder,
        IBarcodeService barcodeService,
        ICategoryPropagationService categoryPropagationService,
        IDefaultLocationService defaultLocationService,
        ISubUnitStockService subUnits,
        IItemEditService itemEditService,
        IItemBulkActionService itemBulkActionService)
    {
        // Plain field assignment with no null checks, so a missing service registration fails in
        // the DI container before this body runs.
        _itemBulkActionService = itemBulkActionService;
        _itemEditService = itemEditService;
        _subUnits = subUnits;
        _context = context;
        _userManager = userManager;
        _calculationService = calculationService;
        _changeLogService = changeLogService;
        _logger = logger;
        _locationPathHelper = locationPathHelper;
        _categoryService = categoryService;
        _similarItemService = similarItemService;
        _propertyService = propertyService;
        _dependencyService = dependencyService;
        _actionHistoryService = actionHistoryService;
        _viewModelBuilder = viewModelBuilder;
        _barcodeService = barcodeService;
        _categoryPropagationService = categoryPropagationService;
        _defaultLocationService = defaultLocationService;
    }

    // ── Sync Item from Template ──────────────────────────────────────────────

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> SyncFromTemplate(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        // The item must belong to the user's organization and must not be soft-deleted. Template
        // is included twice because each ThenInclude branch needs its own Include path: one loads
        // template properties, the other template barcodes.
        var item = await _context.Items
            .Include(i => i.Properties)
            .Include(i => i.Barcodes)
            .Include(i => i.Template).ThenInclude(t => t.Properties)
            .Include(i => i.Template).ThenInclude(t => t.Barcodes)
            .FirstOrDefaultAsync(i => i.Id == id && !i.IsDeleted && user != null && i.OrganizationId == user.OrganizationId);

        if (item == null) return NotFound();
        // An item without a template goes back to its details page with an error in TempData
        // rather than getting an error status.
        if (item.TemplateId == null || item.Template == null)
        {
            TempData["ErrorMessage"] = "This item is not linked to an item template.";
            return RedirectToAction(nameof(Details), new { id = item.Id });
        }

        try
        {
            // Both SaveChangesAsync calls run inside this transaction. If an exception skips
            // CommitAsync, disposing the transaction rolls back whatever was saved.
            using var transaction = await _context.Database.BeginTransactionAsync();

            // ToDictionary throws on a duplicate PropertyName. The catch block below turns that
            // into an error message, and the transaction is not committed.
            var templateProps = item.Template.Properties.ToDictionary(p => p.PropertyName);
            // When the item has no loaded property collection, the dictionary is empty and every
            // template property is added as new.
            var itemProps = item.Properties?.ToDictionary(p => p.PropertyName) ?? new Dictionary<string, ItemProperty>();

            var oldValues = new Dictionary<string, string>();
            var newValues = new Dictionary<string, string>();

            // The template wins for names it defines, and item-only properties are left alone. For
            // example, template {Color: Red} and item {Color: Blue, Size: L} end with Color set to
            // Red, logged as old Blue and new Red, while Size is unchanged and not logged.
            foreach (var tp in templateProps.Values)
            {
                var name = tp.PropertyName;
                // A null template value is normalized to the empty string here, so it is compared
                // and stored as "".
                var val = tp.PropertyValue ?? string.Empty;
                
                if (itemProps.TryGetValue(name, out var ip))
                {
                    if (ip.PropertyValue != val)
                    {
                        oldValues[name] = ip.PropertyValue;
                        newValues[name] = val;
                        ip.PropertyValue = val ?? string.Empty;
                    }
                    
                    // DataType and Options are copied from the template but never written to
                    // oldValues or newValues. A sync that changes only these writes no change-log
                    // entry.
                    if (ip.DataType != tp.DataType) ip.DataType = tp.DataType;
                    if (ip.Options != tp.Options) ip.Options = tp.Options;
                }
                else
                {
                    var newProp = new ItemProperty
                    {
                        ItemId = item.Id,
                        PropertyName = name,
                        PropertyValue = val ?? string.Empty,
                        DataType = tp.DataType,
                        Options = tp.Options
                    };
                    // An added property is logged with an empty old value, so the log shows it
                    // appearing.
                    oldValues[name] = string.Empty;
                    newValues[name] = val ?? string.Empty;
                    _context.ItemProperties.Add(newProp);
                }
            }

            // Property changes are saved before barcode work begins. Both saves remain inside the
            // same uncommitted transaction.
            await _context.SaveChangesAsync();

            // Barcodes
            if (item.Template?.Barcodes != null && item.Template.Barcodes.Any())
            {
                // The item's barcodes are replaced wholesale, and only when the template has at
                // least one barcode. If the template has none, the item's existing barcodes are
                // kept.
                if (item.Barcodes != null && item.Barcodes.Any())
                {
                    _context.ItemBarcodes.RemoveRange(item.Barcodes);
                }

                foreach (var tb in item.Template.Barcodes)
                {
                    // Each template barcode is copied with its value, type and primary flag. It is
                    // stamped with the current UTC time and with the organization of the user, not
                    // the template's.
                    var newBarcode = new ItemBarcode
                    {
                        ItemId = item.Id,
                        OrganizationId = user.OrganizationId,
                        BarcodeValue = tb.BarcodeValue,
                        Type = tb.Type,
                        IsPrimary = tb.IsPrimary,
                        CreatedAt = DateTime.UtcNow
                    };
                    _context.ItemBarcodes.Add(newBarcode);
                }
                await _context.SaveChangesAsync();
            }

            // The change log is written only when a property value changed or was added. Replacing
            // barcodes alone leaves no entry.
            if (oldValues.Any())
            {
                await _changeLogService.LogItemChangeAsync(
                    item,
                    ChangeType.Updated,
                    userId: user?.Id ?? string.Empty,
                    oldValues: System.Text.Json.JsonSerializer.Serialize(oldValues),
                    newValues: System.Text.Json.JsonSerializer.Serialize(newValues)
                );
            }

            await transaction.CommitAsync();
            TempData["SuccessMessage"] = "Item properties and barcodes synchronized successfully from template.";
        }
        catch (Exception ex)
        {
            // The exception is logged and its message is shown to the user. Control still falls
            // through to the same redirect as the success path.
            _logger.LogError(ex, "Error syncing item {ItemId} from template {TemplateId}", id, item.TemplateId);
            TempData["ErrorMessage"] = "An error occurred while syncing properties: " + ex.Message;
        }

        return RedirectToAction(nameof(Details), new { id = item.Id });
    }

    // ── Legacy Index stub ─────────────────────────────────────────────────────

    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> LegacyIndex(
        string search = "",
        [FromQuery] List<int>? locationIds = null,
        int? categoryId = null,
        int? templateId = null,
        bool showAll = false,
        int? expandLocationId = null)
    {
        // Always builds in "location" view mode. The optional expandLocationId reaches the view
        // only through ViewBag.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var vm = await _viewModelBuilder.BuildIndexViewModelAsync(user, "location", search, locationIds, categoryId, templateId);
        ViewBag.ExpandLocationId = expandLocationId;

        return View(vm);
    }

    // ── AJAX: Filtered results (location or template view) ──────────────────

    [HttpGet]
    public async Task<IActionResult> GetFilteredInventory(
        string viewMode = "location",
        string search = "",
        [FromQuery] List<int>? locationIds = null,
        int? categoryId = null,
        int? templateId = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        try
        {
            // Any viewMode other than "location" renders the template partial.
            var vm = await _viewModelBuilder.BuildIndexViewModelAsync(user, viewMode, search, locationIds, categoryId, templateId);
            if (viewMode == "location")
                return PartialView("Index/_LocationView", vm);
            return PartialView("Index/_TemplateView", vm);
        }
        catch (Exception ex)
        {
            // Location ids are joined for the log message, or "none" when absent. The client
            // receives only a generic 500 text message.
            _logger.LogError(ex, "Error filtering inventory: viewMode={ViewMode}, search={Search}, locationIds={LocationIds}, categoryId={CategoryId}", viewMode, search, locationIds != null ? string.Join(",", locationIds) : "none", categoryId);
            return StatusCode(500, "An error occurred while filtering inventory.");
        }
    }

    // ── Page shell — content loaded via AJAX ──────────────────────────────────

    [Authorize(Policy = "ViewInventory")]
    public IActionResult Index()
    {
        // Returns only the page shell; its contents are fetched afterwards by the AJAX endpoints
        // below.
        return View();
    }

    // ── AJAX: Paged flat card list for all-items view ────────────────────────

    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> SearchInventoryCards(
        string search,
        string categoryIds,
        string locationIds,
        string templateBuilderIds,
        bool showUnassigned = false,
        string propertyFilters = null,
        decimal? minPrice = null,
        decimal? maxPrice = null,
        decimal? minCost = null,
        decimal? maxCost = null,
        string vendorIds = null,
        string stockFilter = null,
        int page = 1,
        int pageSize = 50)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // ParseIntList never returns null, so Count is always safe to read here.
        List<int>? inputLocationIds = ParseIntList(locationIds);
        // This is recorded before expansion, which only ever adds ids. It therefore tells the
        // builder whether the caller asked for a location filter at all. For example, "3" with
        // child locations 7 and 9 becomes [3, 7, 9].
        bool locationFilterWasPresent = inputLocationIds.Count > 0;

        if (inputLocationIds.Count > 0)
            inputLocationIds = await ExpandLocationIdsWithDescendants(user.OrganizationId, inputLocationIds);

        List<int>? inputVendorIds = ParseIntList(vendorIds);
        Dictionary<string, string>? props = null;
        // propertyFilters is expected to be a JSON object of string to string. Malformed JSON
        // makes JsonSerializer throw, and nothing in this action catches it.
        if (!string.IsNullOrWhiteSpace(propertyFilters))
            props = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(propertyFilters);

        // page and pageSize are forwarded unchanged, so any bounds on them are left to the
        // builder.
        var vm = await _viewModelBuilder.BuildAllItemsCardSearchViewModelAsync(
            user,
            search,
            inputLocationIds,
            ParseIntList(categoryIds),
            ParseIntList(templateBuilderIds),
            showUnassigned,
            props,
            minPrice,
            maxPrice,
            minCost,
            maxCost,
            inputVendorIds,
            stockFilter,
            locationFilterWasPresent,
            page,
            pageSize);

        return PartialView("Index/_AllItemsCardResults", vm);
    }

    // ── AJAX: Filter panel options for a specific template ────────────────────

    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetInventoryFilterOptions(string templateBuilderIds, bool showUnassigned = false, string? locationIds = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        // Unlike the other filter endpoints, the location ids here are not expanded to
        // descendants.
        var ids = ParseIntList(templateBuilderIds);
        var lids = ParseIntList(locationIds);
        // An empty location list is replaced with null, so the builder receives null rather than
        // an empty list.
        if (lids.Count == 0) lids = null;

        var options = await _viewModelBuilder.GetInventoryFilterOptionsAsync(user, ids, showUnassigned, lids);
        return Json(options);
    }

    // ── AJAX: Location tree for the sidebar panel ─────────────────────────────

    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetInventoryLocationTree()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        var vm = await _viewModelBuilder.BuildLocationTreeViewModelAsync(user);

        return PartialView("Index/_InventoryLocationTree", vm);
    }

    /// <summary>
    /// Returns the property filter options as JSON for one template. The locations are expanded
    /// with their descendants, and an empty list is passed through as empty rather than null.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetInventoryPropertyFilters(int? templateBuilderId, bool showUnassigned = false, string? locationIds = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        List<int>? inputLocationIds = ParseIntList(locationIds);
        if (inputLocationIds.Count > 0)
            inputLocationIds = await ExpandLocationIdsWithDescendants(user.OrganizationId, inputLocationIds);

        var popts = await _viewModelBuilder.GetInventoryPropertyOptionsAsync(user, templateBuilderId, showUnassigned, inputLocationIds);
        return Json(popts);
    }

    /// <summary>
    /// Parses and expands its filters the same way SearchInventoryCards does, then renders the
    /// stock table partial for one template, or for none when itemTemplateId is null.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> GetItemStockData(int? itemTemplateId, string? locationIds = null, string? categoryIds = null, string? propertyFilters = null)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        List<int>? inputLocationIds = ParseIntList(locationIds);
        bool locationFilterWasPresent = inputLocationIds.Count > 0;

        if (inputLocationIds.Count > 0)
            inputLocationIds = await ExpandLocationIdsWithDescendants(user.OrganizationId, inputLocationIds);

        Dictionary<string, string>? props = null;
        if (!string.IsNullOrWhiteSpace(propertyFilters))
            props = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(propertyFilters);

        var vm = await _viewModelBuilder.BuildItemsStockViewModelAsync(
            user, itemTemplateId, inputLocationIds, ParseIntList(categoryIds), props, locationFilterWasPresent);

        return PartialView("Index/_ItemStockTable", vm);
    }

    // ── ID parsing helper ─────────────────────────────────────────────────────

    private static List<int> ParseIntList(string? csv)
    {
        // Splits on commas, trims each piece and silently drops anything that is not an int. Order
        // and duplicates are kept, so "1, x,,3,1" yields [1, 3, 1]. Empty or blank input yields an
        // empty list, never null.
        if (string.IsNullOrWhiteSpace(csv)) return [];
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var id) ? (int?)id : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToList();
    }

    /// <summary>
    /// Expands a list of location IDs to include all active descendants of those locations.
    /// </summary>
    private async Task<List<int>> ExpandLocationIdsWithDescendants(int orgId, List<int> locationIds)
    {
        // One query loads every location in the organization, projected to just Id,
        // ParentLocationId and Status. The descendant walk then runs in memory without further
        // database calls.
        var allLocations = await _context.Locations
            .Where(l => l.OrganizationId == orgId)
            .Select(l => new Location { Id = l.Id, ParentLocationId = l.ParentLocationId, Status = l.Status })
            .ToListAsync();

        // The loop runs over a snapshot of the original ids while appending each one's active
        // descendants to the caller's own list. That list is therefore modified in place as well
        // as returned.
        foreach (var rootId in locationIds.ToList()) // ToList() to avoid modifying collection during iteration
        {
            var descendants = _locationPathHelper.GetAllDescendantLocationIds(rootId, allLocations, onlyActive: true);
            locationIds.AddRange(descendants);
        }

        // Distinct removes the repeats that appear when one selected location lies under another.
        // For example, [1, 2] with 2 under 1 would otherwise list 2 twice.
        return locationIds.Distinct().ToList();
    }

    // ── Item Stock Management ─────────────────────────────────────────────────

    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> ItemStock(int? id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
            return Unauthorized();

        if (id.HasValue)
        {
            // IgnoreQueryFilters turns off every global query filter, so the organization check
            // must be written out explicitly here. This lets a template hidden by those filters
            // still be found.
            var templateExists = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .AnyAsync(t => t.Id == id.Value && t.OrganizationId == user.OrganizationId);

            if (!templateExists)
                return NotFound();
        }

        // Job-site locations are excluded. Locations without a type are kept. The list is sorted
        // by name, which also decides which default is picked below.
        var locations = await _context.Locations
            .Include(l => l.LocationType)
            .Where(l => l.OrganizationId == user.OrganizationId &&
                        (l.LocationType == null || !l.LocationType.IsJobSite))
            .OrderBy(l => l.Name)
            .ToListAsync();

        // The default is the first location by name that is top-level, not a system location and
        // active. If none qualifies, nothing is preselected and DefaultLocationId is null.
        var defaultLocation = locations.FirstOrDefault(
            l => !l.ParentLocationId.HasValue && !l.IsSystemLocation && l.Status == LocationStatus.Active);

        ViewBag.NonJobsiteLocations = locations
            .Select(l => new SelectListItem
            {
                Value    = l.Id.ToString(),
                Text     = l.Name,
                Selected = defaultLocation != null && l.Id == defaultLocation.Id
            }).ToList();

        ViewBag.DefaultLocationId = defaultLocation?.Id;

        // A null id is passed through unchanged, so the builder produces the view without a
        // specific template.
        var vm = await _viewModelBuilder.BuildItemStockViewModelAsync(user, id);

        return View(vm);
    }

    /// <summary>
    /// Confirms that the template exists in the user's organization, with any global query filters
    /// applied, unlike ItemStock. It then redirects to ItemTemplates/CreateItem with the same id; a
    /// missing or foreign template gives 404.
    /// </summary>
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> CreateFromTemplate(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        var template = await _context.ItemTemplates.FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == user.OrganizationId);
        if (template == null) return NotFound();

        return RedirectToAction("CreateItem", "ItemTemplates", new { id = id });
    }
}
