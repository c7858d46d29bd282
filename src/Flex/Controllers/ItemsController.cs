/*
 * Serves the MVC pages and JSON endpoints for browsing item templates, editing their categories
 * and pricing, creating inventory items and managing template barcodes. Each action first resolves
 * the signed-in user through UserManager and stops when there is none. It then either queries
 * ApplicationDbContext directly or passes the request and user to an injected service. Template
 * and barcode lookups are limited to the user's organization. The listing actions share
 * BuildItemsQuery, which selects top-level, non-draft templates, while
 * BuildFiltersForTemplateBuilder gathers property values, categories and a price range for one
 * builder's filter sidebar. The barcode actions save their own changes.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Flex.Services;

namespace Flex.Controllers
{
    [Authorize]
    public partial class ItemsController : Controller
    {
        /// <summary>
        /// _context backs every direct query in this controller; the remaining fields are services
        /// that actions hand work to.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<ItemsController> _logger;
        private readonly ILocationPathHelper _locationPathHelper;
        private readonly IDefaultLocationService _defaultLocationService;
        private readonly ITemplateBarcodeService _templateBarcodeService;
        private readonly ICategoryPropagationService _categoryPropagationService;
        private readonly ISyncService _syncService;
        private readonly IInventoryStockService _inventoryStockService;
        private readonly ISubUnitStockService _subUnits;
        private readonly IItemPricingService _itemPricingService;
        private readonly ISubUnitConfigService _subUnitConfigService;
        private readonly IItemEditService _itemEditService;
        private readonly IItemMaterializationService _itemMaterializationService;
        private readonly IItemTemplateService _itemTemplateService;
        private readonly IItemBulkActionService _itemBulkActionService;

        /// <summary>
        /// Every dependency comes from dependency injection and is stored unchanged; the order of
        /// the assignments has no effect.
        /// </summary>
        public ItemsController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<ItemsController> logger,
            ILocationPathHelper locationPathHelper,
            IDefaultLocationService defaultLocationService,
            ITemplateBarcodeService templateBarcodeService,
            ICategoryPropagationService categoryPropagationService,
            ISyncService syncService,
            IInventoryStockService inventoryStockService,
            ISubUnitStockService subUnits,
            IItemPricingService itemPricingService,
            ISubUnitConfigService subUnitConfigService,
            IItemEditService itemEditService,
            IItemMaterializationService itemMaterializationService,
            IItemTemplateService itemTemplateService,
            IItemBulkActionService itemBulkActionService)
        {
            _itemBulkActionService = itemBulkActionService;
            _subUnits = subUnits;
            _itemPricingService = itemPricingService;
            _subUnitConfigService = subUnitConfigService;
            _itemEditService = itemEditService;
            _itemMaterializationService = itemMaterializationService;
            _itemTemplateService = itemTemplateService;
            _context = context;
            _userManager = userManager;
            _logger = logger;
            _locationPathHelper = locationPathHelper;
            _defaultLocationService = defaultLocationService;
            _templateBarcodeService = templateBarcodeService;
            _categoryPropagationService = categoryPropagationService;
            _syncService = syncService;
            _inventoryStockService = inventoryStockService;
        }

        // GET: Items
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> Index(int? templateBuilderId = null, bool showUnassigned = false, string? search = null, int page = 1, int pageSize = 20)
        {
            // Page actions answer a missing user with Challenge, while the JSON endpoints answer
            // with 401 Unauthorized.
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // Get TemplateBuilders for the left sidebar (Admin only)
            var hasAdminRole = _context.UserRoles
                .Any(ur => ur.UserId == user.Id);
            // hasAdminRole is true when the user has any row in UserRoles, whatever the role; only
            // then are the organization's template builders loaded, sorted by name, otherwise the
            // list stays null.
            List<TemplateBuilder>? templateBuilders = null;
            if (hasAdminRole)
            {
                 templateBuilders = await _context.TemplateBuilders
                    .Where(tb => tb.OrganizationId == user.OrganizationId)
                    .OrderBy(tb => tb.Name)
                    .ToListAsync();
            }
            // If not admin, templateBuilders is null

            var viewModel = new ItemsIndexViewModel
            {
                AssignedTemplateBuilders = templateBuilders!,
                SelectedTemplateBuilderId = templateBuilderId,
                ShowUnassigned = showUnassigned
            };

            // When a template builder is selected, the sidebar filters come from
            // BuildFiltersForTemplateBuilder; otherwise BuildFiltersForAllItems builds them,
            // taking showUnassigned into account.
            viewModel.Filters = templateBuilderId.HasValue
                ? await BuildFiltersForTemplateBuilder(templateBuilderId.Value, user.OrganizationId)
                : await BuildFiltersForAllItems(user.OrganizationId, showUnassigned);

            // The selection and search values are exposed through ViewData as well as through the
            // view model.
            ViewData["TemplateBuilderId"] = templateBuilderId;
            ViewData["UserOrganizationId"] = user.OrganizationId;
            ViewData["ShowUnassigned"] = showUnassigned;
            ViewData["SearchString"] = search;

            viewModel.SearchTerm = search;
            // A page below 1, such as 0 or -3, is clamped to 1; larger pages pass through
            // unchanged.
            viewModel.CurrentPage = page < 1 ? 1 : page;

            // Called only after Filters, SearchTerm and CurrentPage have been set on the view
            // model.
            await PopulateDataAsync(viewModel, user.OrganizationId, templateBuilderId, showUnassigned);

            return View(viewModel);
        }

        [HttpPost]
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> FilterItems([FromBody] ItemsFilterRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // An error result from GetFilteredItemsAsync is still sent with status 200, and the
            // client tells the two cases apart by the success flag.
            var result = await GetFilteredItemsAsync(request, user.OrganizationId);

            if (result.Error != null)
            {
                return Json(new
                {
                    success = false,
                    error = result.Error,
                    message = result.ErrorMessage
                });
            }

            // The page, page size and selected category ids are echoed back as
            // GetFilteredItemsAsync returned them.
            return Json(new
            {
                success = true,
                items = result.Items,
                totalCount = result.TotalCount,
                page = result.Page,
                pageSize = result.PageSize,
                selectedCategoryIds = result.SelectedCategoryIds
            });
        }

        // GET: Items/Details/5
        [Authorize(Policy = "ViewInventory")]
        public async Task<IActionResult> Details(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Challenge();

            // The template is loaded with its properties, category and builder only when it
            // belongs to the user's organization, so a template from another organization gives
            // 404 just like a missing one.
            var itemTemplate = await _context.ItemTemplates
                .Include(it => it.Properties)
                .Include(it => it.Category)
                .Include(it => it.TemplateBuilder)
                .FirstOrDefaultAsync(it => it.Id == id && it.OrganizationId == user.OrganizationId);

            if (itemTemplate == null)
            {
                return NotFound();
            }

            return View(itemTemplate);
        }

        [HttpGet]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetInstantiateModal(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Returns whatever Instantiate produces for this id, after confirming that a user is
            // signed in.
            return await Instantiate(id);
        }
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> SaveItemLevelCategories([FromBody] SaveItemLevelCategoriesRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The request's abort token is passed to the service; NotFoundResult selects a 404,
            // otherwise the message and the number of updated inventory items are returned.
            var result = await _itemEditService.SaveItemLevelCategoriesAsync(request, user, HttpContext.RequestAborted);
            return result.NotFoundResult
                ? NotFound(new { success = false, message = result.Message })
                : Json(new { success = true, message = result.Message, updatedInventoryCount = result.UpdatedInventoryCount });
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> CreateInventoryItems([FromBody] CreateInventoryItemsRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var result = await _itemMaterializationService.CreateInventoryItemsAsync(request, user, HttpContext.RequestAborted);
            // Only NotFound and BadRequest change the HTTP status; any other status returns 200
            // with the service's response.
            return result.Status switch
            {
                MaterializationResultStatus.NotFound => NotFound(result.Response),
                MaterializationResultStatus.BadRequest => BadRequest(result.Response),
                _ => Ok(result.Response)
            };
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetFilteredItemIds([FromBody] GetFilteredItemIdsRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Starts from the same base query as the listing and returns every matching id, with
            // no paging applied.
            var query = BuildItemsQuery(user.OrganizationId, request.TemplateBuilderId, request.ShowUnassigned, request.SearchTerm);

            if (request.PropertyFilters != null && request.PropertyFilters.Any())
            {
                // Each property name with at least one selected value adds its own Where, so
                // conditions are ANDed across names and ORed within a name: {Color: [Red, Blue],
                // Size: [L]} keeps templates that have Color Red or Blue and also Size L. A name
                // with an empty value list adds no condition.
                foreach (var filter in request.PropertyFilters.Where(f => f.Value.Any()))
                {
                    var propertyName = filter.Key;
                    var selectedValues = filter.Value;
                    query = query.Where(it => it.Properties.Any(p => p.PropertyName == propertyName && selectedValues.Contains(p.PropertyValue)));
                }
            }

            if (request.CategoryIds != null && request.CategoryIds.Any())
            {
                // A template matches when any of its Categories is among the requested ids.
                query = query.Where(it => it.Categories.Any(c => request.CategoryIds.Contains(c.Id)));
            }

            // The ids are returned as a plain JSON array.
            var ids = await query.Select(it => it.Id).ToListAsync();
            return Json(ids);
        }

        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> GetBulkEditPricingInfo([FromBody] BulkEditPricingInfoRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Ids that do not exist or belong to another organization are dropped here, so
            // SelectedItemCount can be smaller than the number of ids sent.
            var validIds = await _context.ItemTemplates
                .Where(it => request.ItemTemplateIds.Contains(it.Id) && it.OrganizationId == user.OrganizationId)
                .Select(it => it.Id)
                .ToListAsync();

            // Counts non-deleted inventory items of the selected templates, leaving out items at a
            // location whose type is a job site. Items with no location, or with a location that
            // has no type, are counted. A null TemplateId is compared as 0.
            var inventoryCount = await _context.Items
                .Include(i => i.Location).ThenInclude(l => l!.LocationType)
                .CountAsync(i => validIds.Contains(i.TemplateId ?? 0) && !i.IsDeleted && (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite));

            // Same set of items as inventoryCount, narrowed to items whose property named exactly
            // "Cost" is marked overwritten.
            var overwrittenCostCount = await _context.Items
                .Include(i => i.Location).ThenInclude(l => l!.LocationType)
                .CountAsync(i => validIds.Contains(i.TemplateId ?? 0) && !i.IsDeleted
                                 && (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite) 
                                 && i.Properties.Any(p => p.PropertyName == "Cost" && p.IsOverwritten));

            // Same set of items again, narrowed to items whose property named exactly "Unit Price"
            // is marked overwritten.
            var overwrittenPriceCount = await _context.Items
                .Include(i => i.Location).ThenInclude(l => l!.LocationType)
                .CountAsync(i => validIds.Contains(i.TemplateId ?? 0) && !i.IsDeleted
                                 && (i.Location == null || i.Location.LocationType == null || !i.Location.LocationType.IsJobSite) 
                                 && i.Properties.Any(p => p.PropertyName == "Unit Price" && p.IsOverwritten));

            // SelectedItemCount counts templates; the other three figures count inventory items.
            return Json(new BulkEditPricingInfoResponse
            {
                SelectedItemCount = validIds.Count,
                TotalInventoryItemCount = inventoryCount,
                OverwrittenCostCount = overwrittenCostCount,
                OverwrittenPriceCount = overwrittenPriceCount
            });
        }

        // POST: Items/BulkUpdatePricing
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> BulkUpdatePricing([FromBody] BulkUpdatePricingRequest request)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var result = await _itemPricingService.BulkUpdatePricingAsync(request, user);

            // A failed result is returned whole as the 400 body, so the client receives the same
            // shape on success and failure.
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Json(result);
        }

        // GET: api/Items/5/barcodes
        [HttpGet]
        [Route("api/Items/{itemTemplateId}/barcodes")]
        public async Task<IActionResult> GetItemBarcodes(int itemTemplateId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The template must be in the user's organization before its barcodes are listed;
            // otherwise the response is 404.
            var itemTemplate = await _context.ItemTemplates.FirstOrDefaultAsync(it => it.Id == itemTemplateId && it.OrganizationId == user.OrganizationId);
            if (itemTemplate == null) return NotFound();

            // Descending on IsPrimary puts the primary barcode first, because true sorts after
            // false; the rest follow in value order.
            var barcodes = await _context.ItemTemplateBarcodes
                .Where(ib => ib.ItemTemplateId == itemTemplateId)
                .OrderByDescending(ib => ib.IsPrimary)
                .ThenBy(ib => ib.BarcodeValue)
                .Select(ib => new
                {
                    ib.Id,
                    ib.BarcodeValue,
                    BarcodeType = ib.Type,
                    ib.IsPrimary,
                    DateCreated = ib.CreatedAt
                })
                .ToListAsync();

            return Json(barcodes);
        }


        // POST: Items/AddBarcode
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> AddBarcode(int itemTemplateId, string barcodeValue, string barcodeType, bool isPrimary = false, bool forceAdd = false)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var itemTemplate = await _context.ItemTemplates.FirstOrDefaultAsync(it => it.Id == itemTemplateId && it.OrganizationId == user.OrganizationId);
            if (itemTemplate == null)
            {
                return NotFound(new { success = false, message = "Item not found" });
            }

            // This check runs after the template lookup, so an unknown template with an empty
            // value gives 404 rather than 400.
            if (string.IsNullOrWhiteSpace(barcodeValue))
            {
                return BadRequest(new { success = false, message = "Barcode value is required" });
            }

            // Check if barcode already exists in this organization
            var existingBarcodeOrg = await _context.ItemTemplateBarcodes
                .Include(ib => ib.ItemTemplate)
                .FirstOrDefaultAsync(ib => ib.BarcodeValue == barcodeValue.Trim() && ib.ItemTemplate!.OrganizationId == user.OrganizationId);

            // A trimmed value already used on any template in the organization, including this
            // one, gets a 409 with canForce. Resending with forceAdd=true skips this check and
            // stores the duplicate.
            if (existingBarcodeOrg != null && !forceAdd)
            {
                return Conflict(new
                {
                    success = false,
                    message = "This barcode already exists in your organization.",
                    canForce = true
                });
            }

            if (isPrimary)
            {
                // Only one existing primary is looked up and demoted. The change is tracked and
                // written by the next SaveChangesAsync, which may be the barcode type save below.
                var primaryBarcode = await _context.ItemTemplateBarcodes.FirstOrDefaultAsync(ib => ib.ItemTemplateId == itemTemplateId && ib.IsPrimary);
                if (primaryBarcode != null)
                {
                    primaryBarcode.IsPrimary = false;
                }
            }

            // Get or create BarcodeType for the organization
            var barcodeTypeCode = barcodeType ?? "Code128";
            // Barcode types belong to an organization and are matched by exact name; a null
            // barcodeType falls back to "Code128".
            var barcodeTypeRecord = await _context.BarcodeTypes
                .FirstOrDefaultAsync(bt => bt.OrganizationId == user.OrganizationId && bt.Name == barcodeTypeCode);

            if (barcodeTypeRecord == null)
            {
                // Create the barcode type if it doesn't exist
                barcodeTypeRecord = new BarcodeType
                {
                    Name = barcodeTypeCode,
                    Description = GetDefaultBarcodeTypeDescription(barcodeTypeCode),
                    OrganizationId = user.OrganizationId,
                    IsDefault = false
                };
                // The new type is saved on its own before the barcode refers to it, and that save
                // also writes any primary demotion made above.
                _context.BarcodeTypes.Add(barcodeTypeRecord);
                await _context.SaveChangesAsync(); // Save to get the ID
            }

            // Type stores the name string alongside BarcodeTypeId; CreatedAt is in UTC.
            var newBarcode = new ItemTemplateBarcode
            {
                ItemTemplateId = itemTemplateId,
                OrganizationId = user.OrganizationId,
                BarcodeValue = barcodeValue.Trim(),
                Type = barcodeTypeCode,
                BarcodeTypeId = barcodeTypeRecord.Id,
                IsPrimary = isPrimary,
                CreatedAt = DateTime.UtcNow
            };

            _context.ItemTemplateBarcodes.Add(newBarcode);
            // After this save, newBarcode.Id holds the generated key that is returned in the
            // response.
            await _context.SaveChangesAsync();

            return Json(new
            {
                success = true,
                message = "Barcode added successfully",
                barcode = new
                {
                    newBarcode.Id,
                    newBarcode.BarcodeValue,
                    BarcodeType = newBarcode.Type,
                    newBarcode.IsPrimary
                }
            });
        }

        // POST: Items/RemoveBarcode
        [HttpPost]
        [Authorize(Policy = "ManageInventory")]
        public async Task<IActionResult> RemoveBarcode(int barcodeId)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // The organization check goes through the owning template, so a barcode id from
            // another organization is reported as not found.
            var barcode = await _context.ItemTemplateBarcodes
                .Include(ib => ib.ItemTemplate)
                .FirstOrDefaultAsync(ib => ib.Id == barcodeId && ib.ItemTemplate!.OrganizationId == user.OrganizationId);

            if (barcode == null)
            {
                return NotFound(new { success = false, message = "Barcode not found" });
            }

            // Only this row is removed; if it was primary, no other barcode is promoted.
            _context.ItemTemplateBarcodes.Remove(barcode);
            await _context.SaveChangesAsync();

            return Json(new { success = true, message = "Barcode removed successfully" });
        }

        // Builds the base query of top-level, non-draft item templates for an organization
        private IQueryable<ItemTemplate> BuildItemsQuery(int organizationId, int? templateBuilderId, bool showUnassigned, string? searchTerm)
        {
            // Keeps the organization's non-draft templates that have neither a ParentTemplateId
            // nor a SubUnitParentTemplateSyncId. Properties, categories and builder are loaded for
            // display.
            IQueryable<ItemTemplate> query = _context.ItemTemplates
                .Include(it => it.Properties)
                .Include(it => it.Category)
                .Include(it => it.Categories)
                .Include(it => it.TemplateBuilder)
                .Where(it => it.OrganizationId == organizationId && !it.IsDraft)
                .Where(it => it.ParentTemplateId == null)
                .Where(it => it.SubUnitParentTemplateSyncId == null);

            // showUnassigned takes precedence over templateBuilderId: when both are given, only
            // templates without a builder are returned, and when neither is given, templates of
            // every builder are kept.
            if (showUnassigned)
            {
                query = query.Where(it => it.TemplateBuilderId == null);
            }
            else if (templateBuilderId.HasValue)
            {
                query = query.Where(it => it.TemplateBuilderId == templateBuilderId.Value);
            }

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Search lowercases both sides, so "Drill" matches a template named "Cordless
                // DRILL", or a parent template whose child's name or description contains "drill".
                var term = searchTerm.ToLower();
                query = query.Where(it => it.Name.ToLower().Contains(term)
                                          || (it.Description != null && it.Description.ToLower().Contains(term))
                                          || (it.IsParentTemplate && it.ChildTemplates.Any(c => c.Name.ToLower().Contains(term)
                                                                                                || (c.Description != null && c.Description.ToLower().Contains(term)))));
            }

            return query;
        }

        // Private helper method to build comprehensive filters for TemplateBuilder views
        private async Task<ItemFiltersViewModel> BuildFiltersForTemplateBuilder(int templateBuilderId, int organizationId)
        {
            // The property query and the templateIds query both select this builder's non-draft,
            // top-level templates in the organization, excluding any that has a child not marked
            // deleted. Property rows are then grouped in memory, so Color=Red, Color=Blue,
            // Color=Red becomes Color → [Blue, Red].
            var filters = new ItemFiltersViewModel();

            // Get distinct property name/value pairs for this template builder
            var propertyData = await _context.ItemTemplateProperties
                .Include(itp => itp.ItemTemplate)
                .ThenInclude(it => it!.Properties)
                .Where(itp => itp.ItemTemplate!.OrganizationId == organizationId 
                              && itp.ItemTemplate.TemplateBuilderId == templateBuilderId
                              && !itp.ItemTemplate.IsDraft
                              && itp.ItemTemplate.ParentTemplateId == null
                              && (itp.ItemTemplate.ChildTemplates == null || !itp.ItemTemplate.ChildTemplates.Any(child => !child.IsDeleted)))
                .ToListAsync();

            // Group by property name to get distinct values
            filters.PropertyValues = propertyData
                .GroupBy(p => p.PropertyName)
                .ToDictionary(g => g.Key, g => g.Select(p => p.PropertyValue).Distinct().OrderBy(v => v).ToList());

            // Get distinct categories for this template builder
            var templateIds = await _context.ItemTemplates
                .Where(it => it.OrganizationId == organizationId 
                             && it.TemplateBuilderId == templateBuilderId
                             && !it.IsDraft
                             && it.ParentTemplateId == null
                             && (it.ChildTemplates == null || !it.ChildTemplates.Any(child => !child.IsDeleted)))
                .Select(it => it.Id)
                .ToListAsync();

            // Category names come from the assignment table, not from each template's single
            // Category; blank names are dropped, and the list is made distinct and sorted.
            filters.Categories = await _context.ItemTemplateCategoryAssignments
                .Where(a => templateIds.Contains(a.ItemTemplateId))
                .Select(a => a.Category.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name)) // Filter out null and empty/whitespace names
                .Distinct()
                .OrderBy(name => name)
                .ToListAsync();

            // Get category hierarchy for grouping
            var categoryHierarchy = (await _context.ItemTemplateCategoryAssignments
                .Where(a => templateIds.Contains(a.ItemTemplateId) && a.Category.ParentCategoryId != null)
                .Select(a => a.Category)
                .Select(c => new { 
                    ChildName = c.Name, 
                    ParentName = c.ParentCategory!.Name 
                })
                .Where(ch => !string.IsNullOrWhiteSpace(ch.ChildName) && !string.IsNullOrWhiteSpace(ch.ParentName))
                .Distinct()
                .ToListAsync())
                .GroupBy(ch => ch.ParentName)
                .ToDictionary(g => g.Key, g => g.Select(ch => ch.ChildName).Distinct().Where(name => !string.IsNullOrWhiteSpace(name)).OrderBy(name => name).ToList());

            // Only categories that have a parent appear here. Pairs are made distinct in the query
            // and then grouped in memory by parent name, so Tools/Drills and Tools/Saws become
            // Tools → [Drills, Saws].
            filters.CategoryHierarchy = categoryHierarchy;

            // Get price range
            var prices = await _context.ItemTemplateProperties
                .Where(ip => templateIds.Contains(ip.ItemTemplateId) 
                            && ip.PropertyName.ToLower() == "unit price" 
                            && ip.PropertyValue != null)
                .Select(ip => ip.PropertyValue)
                .ToListAsync();

            // The prices are text values of template properties named "unit price" in any letter
            // case.
            if (prices.Any())
            {
                var numericPrices = new List<decimal>();
                foreach (var price in prices)
                {
                    if (price != null)
                    {
                        // Remove currency symbols, commas, and spaces
                        var cleanPrice = price.Replace("$", "").Replace(",", "").Replace(" ", "").Trim();
                        // "$1,234.50" becomes "1234.50" and parses to 1234.50; values that still
                        // fail to parse after cleanup, such as "N/A", are skipped. TryParse
                        // follows the current culture.
                        if (decimal.TryParse(cleanPrice, out var numericPrice))
                        {
                            numericPrices.Add(numericPrice);
                        }
                    }
                }

                // PriceRange stays unset when no value parses, so the view gets no range instead
                // of 0 to 0.
                if (numericPrices.Any())
                {
                    filters.PriceRange = new PriceRange
                    {
                        Min = numericPrices.Min(),
                        Max = numericPrices.Max()
                    };
                }
            }

            return filters;
        }
    }
}
