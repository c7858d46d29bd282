/*
 * Serves the MVC pages and JSON endpoints that list, create, edit and delete kits, where a kit has
 * a name, a description, an organization and a set of kit items, each optionally carrying
 * properties and calculations. Each action resolves the caller's organization through
 * GetUserOrganizationId and limits its reads and writes to that organization's rows. The create
 * and edit pages fill ViewBag with item templates and other kits' items for client-side pickers.
 * On POST they write the kit, its items, their properties and calculations inside one database
 * transaction, saving step by step so generated IDs exist before child rows reference them. Delete
 * removes calculations, properties, items and the kit together, and can also remove linked
 * transfer templates.
 */
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Flex.Services;

namespace Flex.Controllers
{
    /// <summary>
    /// Every action here runs under the ManageInventory authorization policy. The ComingSoon
    /// attribute is given the name Kits and lists GetKits and GetKitItemCategoryProperties in its
    /// Except array.
    /// </summary>
    [Authorize(Policy = "ManageInventory")]
    [ComingSoon("Kits", Except = new[] { "GetKits", "GetKitItemCategoryProperties" })]
    public class KitsController : Controller
    {
        // Single EF Core context for the request. The create, edit and delete paths open a
        // transaction on it and call SaveChangesAsync several times inside it, so every
        // intermediate save belongs to that transaction and is undone if the transaction is
        // disposed without CommitAsync.
        private readonly ApplicationDbContext _context;
        // Read only by GetUserOrganizationId to resolve the signed-in user from the request
        // principal.
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<KitsController> _logger;
        private readonly IChangeLogService _changeLogService;
        // Used only by GetKitItemCategoryProperties, which asks it for the effective property list
        // of a category.
        private readonly ICategoryService _categoryService;

        public KitsController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<KitsController> logger,
            IChangeLogService changeLogService,
            ICategoryService categoryService)
        {
            _context = context;
            _userManager = userManager;
            _logger = logger;
            _changeLogService = changeLogService;
            _categoryService = categoryService;
        }

        // Helper to get organization ID
        private async Task<int> GetUserOrganizationId()
        {
            // Resolves the ApplicationUser for the current principal and returns its
            // OrganizationId, which every action uses to scope its queries. A missing user raises
            // InvalidOperationException. Actions that call this outside a try block let that
            // exception escape, while the JSON actions catch it and answer with their failure
            // shape.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
                throw new InvalidOperationException("User not found or not associated with an organization");

            return user.OrganizationId;
        }

        // Helper to fill the kit list, kit item data and kit item categories used for sub-kit selection
        private async Task PopulateKitSelectionViewBag(int organizationId, int? excludeKitId)
        {
            // Builds the same sub-kit picker data that the GET actions build inline, for use by
            // the POST redisplay paths. Kits are read untracked and sorted by name. An
            // excludeKitId of null keeps every kit of the organization, while a value leaves that
            // one kit out of the list.
            var existingKits = await _context.Kits
                .AsNoTracking()
                .Where(k => k.OrganizationId == organizationId && (excludeKitId == null || k.Id != excludeKitId))
                .OrderBy(k => k.Name)
                .ToListAsync();

            // The SelectList binds option values to Kit.Id and option text to Kit.Name, in the
            // name order of the query above.
            ViewBag.KitTypes = new SelectList(existingKits, "Id", "Name");

            var kitIds = existingKits.Select(k => k.Id).ToList();
            // kitIds is an in-memory list, so Contains becomes a set-membership filter in SQL and
            // the items of all listed kits come back in one query. With no kits the list is empty
            // and no items are returned.
            var allKitItems = await _context.KitItems
                .AsNoTracking()
                .Include(ki => ki.Category)
                .Where(ki => kitIds.Contains(ki.KitId))
                .ToListAsync();

            // Groups items by KitId and serializes a dictionary keyed by kit ID; System.Text.Json
            // writes the integer keys as JSON strings. Each entry's Id is the item's
            // ItemTemplateId, not the KitItem ID, and is null for items without a template.
            // Example: kit 3 holding one item with template 12, named Tent, quantity 2 and no
            // category gives {"3":[{"Id":12,"Name":"Tent","Quantity":2,"CategoryName":"No
            // category"}]}. With no items the result is {}.
            ViewBag.KitItemsData = JsonSerializer.Serialize(allKitItems
                .GroupBy(ki => ki.KitId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(item => new {
                        Id = item.ItemTemplateId,
                        Name = item.Name,
                        Quantity = item.Quantity,
                        CategoryName = item.Category?.Name ?? "No category"
                    }).Cast<object>().ToList()));

            // Maps a composite key of kit ID and KitItem ID to a category name. Items with no
            // category ID or no loaded category are skipped. For example, item 17 in kit 3 under
            // category Tools is stored as key 3_17 with value Tools. Each KitItem appears once in
            // the query result, so no entry overwrites another.
            var kitCategoriesDict = new Dictionary<string, string>();
            foreach (var item in allKitItems)
            {
                if (item.CategoryId.HasValue && item.Category != null)
                {
                    kitCategoriesDict[$"{item.KitId}_{item.Id}"] = item.Category.Name;
                }
            }

            ViewBag.KitCategories = kitCategoriesDict;
        }

        // GET: Kits
        public async Task<IActionResult> Index()
        {
            // Lists every kit of the caller's organization, in no particular order, with each
            // item's properties and parent item loaded for the view.
            int organizationId = await GetUserOrganizationId();

            // Items are included once per path so that each path can pull in a different related
            // entity; all paths load into the same Items collection.
            List<Kit> kits = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.Properties)
                .Include(k => k.Items)
                    .ThenInclude(i => i.ParentKitItem)
                .Where(k => k.OrganizationId == organizationId)
                .ToListAsync();

            return View(kits);
        }

        // GET: Kits/Details/5
        public async Task<IActionResult> Details(int id)
        {
            // Loads the kit by ID alone and checks ownership afterwards. The outcomes are: no such
            // kit gives 404, a kit of another organization gives 403, and otherwise the view is
            // rendered with items, properties, parent items, categories and templates loaded.
            var kit = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.Properties)
                .Include(k => k.Items)
                    .ThenInclude(i => i.ParentKitItem)
                .Include(k => k.Items)
                    .ThenInclude(i => i.Category)
                .Include(k => k.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .FirstOrDefaultAsync(k => k.Id == id);

            if (kit == null)
                return NotFound();

            // Check organization access
            var organizationId = await GetUserOrganizationId();
            if (kit.OrganizationId != organizationId)
                return Forbid();

            return View(kit);
        }

        // GET: Kits/Create
        public async Task<IActionResult> Create()
        {
            // Starts from an empty KitViewModel; everything below only fills ViewBag data for the
            // item and sub-kit pickers.
            var viewModel = new KitViewModel();

            // Get item templates for item selection
            int organizationId = await GetUserOrganizationId();

            // Only templates of the caller's organization whose SubUnitParentTemplateSyncId is
            // null are offered. They are read untracked, with their category.
            var itemTemplates = await _context.ItemTemplates
                .AsNoTracking()
                .Include(i => i.Category)
                .Where(i => i.OrganizationId == organizationId && i.SubUnitParentTemplateSyncId == null)
                .ToListAsync();

            // Projects each template to its ID, name and category, then sorts by name in memory,
            // since the ordering is applied after ToListAsync.
            var itemTemplatesForSelect = itemTemplates
                .Select(i => new
                {
                    Id = i.Id,
                    Name = i.Name,
                    CategoryId = i.CategoryId,
                    CategoryName = i.Category != null ? i.Category.Name : null
                })
                .OrderBy(i => i.Name)
                .ToList();

            ViewBag.ItemTemplates = new SelectList(itemTemplatesForSelect, "Id", "Name");

            // Create a dictionary of item template IDs to category names for easy lookup in JavaScript
            var itemTemplateCategories = new Dictionary<string, string>();
            // Keys are template IDs as strings; for example, template 12 becomes key "12". Only
            // templates with a CategoryId get an entry, and the value is null when the Category
            // navigation is null.
            foreach (var item in itemTemplatesForSelect)
            {
                if (item.CategoryId.HasValue)
                {
                    itemTemplateCategories[item.Id.ToString()] = item.CategoryName;
                }
            }

            ViewBag.ItemTemplateCategories = itemTemplateCategories;

            // Get existing kits for sub-kit options
            var existingKits = await _context.Kits
                .AsNoTracking()
                .Where(k => k.OrganizationId == organizationId)
                .OrderBy(k => k.Name)
                .ToListAsync();

            // Add kit types
            ViewBag.KitTypes = new SelectList(existingKits, "Id", "Name");

            // Provide empty kit item data
            if (existingKits.Any())
            {
                // This branch repeats what PopulateKitSelectionViewBag does. The else branch gives
                // the same empty values that helper produces when the organization has no kits, so
                // the GET form and the POST redisplay see ViewBag data of the same shape.
                var kitIds = existingKits.Select(k => k.Id).ToList();

                // Create a dictionary of kit names
                var kitNamesDict = existingKits.ToDictionary(k => k.Id, k => k.Name);

                // Initialize dictionaries
                var kitCategoriesDict = new Dictionary<string, string>();

                // Load items for each kit
                var allKitItems = await _context.KitItems
                    .AsNoTracking()
                    .Include(ki => ki.Category)
                    .Where(ki => kitIds.Contains(ki.KitId))
                    .ToListAsync();

                // Group by kit ID and convert to dictionary
                var itemsByKit = allKitItems
                    .GroupBy(ki => ki.KitId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(item => new {
                            Id = item.ItemTemplateId,
                            Name = item.Name,
                            Quantity = item.Quantity,
                            CategoryName = item.Category?.Name ?? "No category"
                        }).Cast<object>().ToList()
                    );

                ViewBag.KitItemsData = JsonSerializer.Serialize(itemsByKit);

                // Populate category data
                foreach (var item in allKitItems)
                {
                    if (item.CategoryId.HasValue && item.Category != null)
                    {
                        // Same key scheme as the helper: kit ID, underscore, KitItem ID, for
                        // example 3_17.
                        kitCategoriesDict[$"{item.KitId}_{item.Id}"] = item.Category.Name;
                    }
                }

                ViewBag.KitCategories = kitCategoriesDict;
            }
            else
            {
                // Empty dictionaries for new kits
                ViewBag.KitCategories = new Dictionary<string, string>();
                // A literal empty JSON object, the same text that serializing an empty dictionary
                // gives, so the view receives JSON text on both branches.
                ViewBag.KitItemsData = "{}";
            }

            return View(viewModel);
        }

        // POST: Kits/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(KitViewModel viewModel)
        {
            // Creates the kit and then each submitted item, in order, inside one transaction. Each
            // item follows one of three routes: copied from an item template, copied from a kit
            // item of another kit, or created bare from the submitted name and quantity. Any
            // exception rolls the whole kit back and redisplays the form.
            _logger.LogInformation("Create method called");
            _logger.LogInformation("Model state is valid: {Valid}", ModelState.IsValid);

            // Invalid input skips all writes; the validation messages are logged and the form is
            // rebuilt below.
            if (ModelState.IsValid)
            {
                try
                {
                    // Declared with using, so if anything below throws before CommitAsync,
                    // disposing the transaction rolls back the kit and every item, property and
                    // calculation saved so far.
                    using var transaction = await _context.Database.BeginTransactionAsync();

                    var kit = new Kit
                    {
                        Name = viewModel.Name,
                        Description = viewModel.Description,
                        OrganizationId = await GetUserOrganizationId(),
                        Items = new List<KitItem>()
                    };

                    _context.Kits.Add(kit);
                    // Saved immediately so the database assigns kit.Id, which every KitItem below
                    // needs for its KitId.
                    await _context.SaveChangesAsync();

                    _logger.LogInformation("Created kit with ID {Id}", kit.Id);

                    // Map to track the temporary ID to the database ID
                    Dictionary<int, int> itemIdMapping = new Dictionary<int, int>();

                    // Process each kit item
                    foreach (var itemVM in viewModel.Items)
                    {
                        // Check if this item is based on an existing item template
                        if (itemVM.ItemTemplateId.HasValue)
                        {
                            // The template must belong to the new kit's organization. An unknown
                            // ID, or one from another organization, yields null, and the item is
                            // skipped with a warning instead of failing the request.
                            var itemTemplate = await _context.ItemTemplates
                                .Include(i => i.Category)
                                .Include(i => i.Properties)
                                    .ThenInclude(p => p.Calculations)
                                .FirstOrDefaultAsync(i => i.Id == itemVM.ItemTemplateId.Value &&
                                                         i.OrganizationId == kit.OrganizationId);

                            if (itemTemplate != null)
                            {
                                // Create kit item based on the item template
                                var kitItem = new KitItem
                                {
                                    Name = itemTemplate.Name,
                                    Description = itemTemplate.Description,
                                    KitId = kit.Id,
                                    Quantity = itemVM.Quantity,
                                    CategoryId = itemTemplate.CategoryId,
                                    ItemTemplateId = itemTemplate.Id,
                                    ParentKitItemId = null
                                };

                                _context.KitItems.Add(kitItem);
                                // Saved per item so kitItem.Id is known before its properties
                                // reference it and before the TempId mapping records it.
                                await _context.SaveChangesAsync();
                                
                                // Store the mapping between temporary ID and database ID
                                itemIdMapping[itemVM.TempId] = kitItem.Id;

                                _logger.LogInformation("Created kit item {ItemId} from item template {ItemTemplateId} ({Name})", kitItem.Id, itemTemplate.Id, itemTemplate.Name);

                                // Copy properties from item template
                                if (itemTemplate.Properties != null && itemTemplate.Properties.Any())
                                {
                                    // Copies each template property onto the new kit item with
                                    // ItemId and BundleTemplateItemId left null, so the property
                                    // row is attached only to the kit item.
                                    foreach (var property in itemTemplate.Properties)
                                    {
                                        var itemProperty = new ItemProperty
                                        {
                                            KitItemId = kitItem.Id,
                                            ItemId = null,
                                            BundleTemplateItemId = null,
                                            PropertyName = property.PropertyName,
                                            PropertyValue = property.PropertyValue,
                                            DataType = property.DataType,
                                            Options = property.Options
                                        };

                                        _context.ItemProperties.Add(itemProperty);
                                        _logger.LogInformation("Copied property {PropertyName}={PropertyValue} from item template to kit item", itemProperty.PropertyName, itemProperty.PropertyValue);

                                        // A property with calculations is saved at once, because
                                        // each PropertyCalculation needs its ItemPropertyId;
                                        // properties without calculations wait for the save after
                                        // the loop. Trace for a template with properties A, B and
                                        // C where only B has two calculations: A and B are added,
                                        // this save writes both, B's two calculations are added, C
                                        // is added, and the save after the loop writes the
                                        // calculations and C.
                                        if (property.Calculations != null && property.Calculations.Any())
                                        {
                                            // Save so the property has its database ID
                                            await _context.SaveChangesAsync();

                                            foreach (var templateCalc in property.Calculations)
                                            {
                                                var itemCalculation = new PropertyCalculation
                                                {
                                                    ItemPropertyId = itemProperty.Id,
                                                    Name = templateCalc.Name,
                                                    Expression = templateCalc.Expression,
                                                    IsEnabled = templateCalc.IsEnabled
                                                };

                                                _context.PropertyCalculations.Add(itemCalculation);
                                                _logger.LogInformation("Copied calculation for property {PropertyName}", itemProperty.PropertyName);
                                            }
                                        }
                                    }

                                    // Writes whatever the loop added after its last intermediate
                                    // save. If no property has calculations, this is the only save
                                    // that writes the properties.
                                    await _context.SaveChangesAsync();
                                }
                            }
                            else
                            {
                                // The item is left out of the kit rather than created bare; the
                                // loop continues and the transaction still commits.
                                _logger.LogWarning("Could not find item template with ID {ItemTemplateId}", itemVM.ItemTemplateId.Value);
                            }
                        }
                        // Check if this is a sub-kit copied from an existing kit
                        else if (itemVM.SourceKitId.HasValue && itemVM.SourceKitItemId.HasValue)
                        {
                            // Both source IDs must be present and must match one row together: the
                            // item must sit in the named source kit, and that kit must belong to
                            // the new kit's organization. A source item ID paired with the wrong
                            // kit ID is treated as not found.
                            var sourceKitItem = await _context.KitItems
                                .Include(ki => ki.Category)
                                .Include(ki => ki.Properties)
                                    .ThenInclude(p => p.Calculations)
                                .FirstOrDefaultAsync(ki => ki.Id == itemVM.SourceKitItemId.Value &&
                                                         ki.KitId == itemVM.SourceKitId.Value &&
                                                         ki.Kit.OrganizationId == kit.OrganizationId);

                            // The copy takes its name from the submitted item, while its
                            // description, category and template link come from the source row;
                            // ParentKitItemId is not set on this route.
                            if (sourceKitItem != null)
                            {
                                // Create new kit item with data from source
                                var kitItem = new KitItem
                                {
                                    Name = itemVM.Name,
                                    Description = sourceKitItem.Description,
                                    KitId = kit.Id,
                                    Quantity = itemVM.Quantity,
                                    CategoryId = sourceKitItem.CategoryId,
                                    ItemTemplateId = sourceKitItem.ItemTemplateId
                                };

                                _context.KitItems.Add(kitItem);
                                await _context.SaveChangesAsync();
                                
                                // Store the mapping between temporary ID and database ID
                                itemIdMapping[itemVM.TempId] = kitItem.Id;

                                _logger.LogInformation("Created kit item {ItemId} from source kit item {SourceKitId}/{SourceKitItemId} ({Name})", kitItem.Id, itemVM.SourceKitId, itemVM.SourceKitItemId, sourceKitItem.Name);

                                // Copy properties
                                if (sourceKitItem.Properties != null && sourceKitItem.Properties.Any())
                                {
                                    foreach (var sourceProperty in sourceKitItem.Properties)
                                    {
                                        // Same property and calculation copy as the template
                                        // route, with the same save-before-calculations order.
                                        // BundleTemplateItemId is not assigned on this route.
                                        var itemProperty = new ItemProperty
                                        {
                                            KitItemId = kitItem.Id,
                                            ItemId = null,
                                            PropertyName = sourceProperty.PropertyName,
                                            PropertyValue = sourceProperty.PropertyValue,
                                            DataType = sourceProperty.DataType,
                                            Options = sourceProperty.Options
                                        };

                                        _context.ItemProperties.Add(itemProperty);
                                        _logger.LogInformation("Copied property {PropertyName}={PropertyValue} from source kit item to kit item", itemProperty.PropertyName, itemProperty.PropertyValue);

                                        // Copy calculations if any
                                        if (sourceProperty.Calculations != null && sourceProperty.Calculations.Any())
                                        {
                                            // Save so the property has its database ID
                                            await _context.SaveChangesAsync();

                                            foreach (var sourcePropertyCalc in sourceProperty.Calculations)
                                            {
                                                var itemCalculation = new PropertyCalculation
                                                {
                                                    ItemPropertyId = itemProperty.Id,
                                                    Name = sourcePropertyCalc.Name,
                                                    Expression = sourcePropertyCalc.Expression,
                                                    IsEnabled = sourcePropertyCalc.IsEnabled
                                                };

                                                _context.PropertyCalculations.Add(itemCalculation);
                                                _logger.LogInformation("Copied calculation for property {PropertyName}", itemProperty.PropertyName);
                                            }
                                        }
                                    }

                                    await _context.SaveChangesAsync();
                                }
                            }
                            else
                            {
                                // As on the template route, an unmatched source leaves the kit
                                // without this item and processing continues.
                                _logger.LogWarning("Could not find source kit item with ID {SourceKitItemId} in kit {SourceKitId}", itemVM.SourceKitItemId.Value, itemVM.SourceKitId.Value);
                            }
                        }
                        else
                        {
                            // Fallback to create a basic item if source wasn't found
                            var kitItem = new KitItem
                            {
                                Name = itemVM.Name,
                                KitId = kit.Id,
                                Quantity = itemVM.Quantity,
                                ItemTemplateId = null,
                                ParentKitItemId = null
                            };

                            // Reached only when the item has no ItemTemplateId and lacks at least
                            // one of SourceKitId and SourceKitItemId; an item whose template or
                            // source lookup fails never gets here. The name is stored as
                            // submitted, and no description, category or properties are set.
                            _context.KitItems.Add(kitItem);
                            await _context.SaveChangesAsync();
                            
                            // Store the mapping between temporary ID and database ID
                            itemIdMapping[itemVM.TempId] = kitItem.Id;

                            _logger.LogInformation("Created basic kit item {ItemId} with name {Name}", kitItem.Id, kitItem.Name);
                        }
                    }

                    // Commits only after every item has been processed; none of the intermediate
                    // saves above is durable until this point.
                    await transaction.CommitAsync();
                    TempData["SuccessMessage"] = "Kit created successfully.";
                    // Success redirects, so refreshing the browser does not resubmit the form. The
                    // success message travels in TempData to the next request.
                    return RedirectToAction(nameof(Index));
                }
                catch (Exception ex)
                {
                    // Reached for any exception in the try block, including a missing user. The
                    // transaction is disposed uncommitted, and the exception message is shown as a
                    // model-level error before the form is rebuilt.
                    _logger.LogError(ex, "Error creating kit");
                    ModelState.AddModelError("", "An error occurred while creating the kit: " + ex.Message);
                }
            }
            else
            {
                // Log validation errors for debugging
                foreach (var modelStateEntry in ModelState.Values)
                {
                    foreach (var error in modelStateEntry.Errors)
                    {
                        // Each error message is written at warning level; the names of the failing
                        // fields are not logged.
                        _logger.LogWarning("Model validation error: {Error}", error.ErrorMessage);
                    }
                }
            }

            // If we got this far, something failed; redisplay form
            // Get item templates for item selection
            int organizationId = await GetUserOrganizationId();

            // Rebuilds the picker data for redisplay. The template part matches the GET action,
            // and the kit part comes from PopulateKitSelectionViewBag with no kit excluded.
            var itemTemplates = await _context.ItemTemplates
                .AsNoTracking()
                .Include(i => i.Category)
                .Where(i => i.OrganizationId == organizationId && i.SubUnitParentTemplateSyncId == null)
                .ToListAsync();

            var itemTemplatesForSelect = itemTemplates
                .Select(i => new
                {
                    Id = i.Id,
                    Name = i.Name,
                    CategoryId = i.CategoryId,
                    CategoryName = i.Category != null ? i.Category.Name : null
                })
                .OrderBy(i => i.Name)
                .ToList();

            ViewBag.ItemTemplates = new SelectList(itemTemplatesForSelect, "Id", "Name");

            // Create a dictionary of item template IDs to category names for easy lookup in JavaScript
            var itemTemplateCategories = new Dictionary<string, string>();
            foreach (var item in itemTemplatesForSelect)
            {
                if (item.CategoryId.HasValue)
                {
                    itemTemplateCategories[item.Id.ToString()] = item.CategoryName;
                }
            }

            ViewBag.ItemTemplateCategories = itemTemplateCategories;

            await PopulateKitSelectionViewBag(organizationId, null);

            // Returns the posted model, so the items the user entered are shown again instead of
            // being reloaded from the database.
            return View(viewModel);
        }

        // GET: Kits/Edit/5
        public async Task<IActionResult> Edit(int id)
        {
            // Loads the kit as a view model, then fills the same picker data as Create, except
            // that the kit being edited is left out of the sub-kit list.
            KitViewModel viewModel = await PrepareEditViewModel(id);
            // PrepareEditViewModel returns null both for a missing kit and for a kit of another
            // organization. Both cases answer 404 here, whereas Details answers 403 for the
            // second.
            if (viewModel == null)
                return NotFound();

            // Get item templates for item selection
            int organizationId = await GetUserOrganizationId();

            var itemTemplates = await _context.ItemTemplates
                .AsNoTracking()
                .Include(i => i.Category)
                .Where(i => i.OrganizationId == organizationId && i.SubUnitParentTemplateSyncId == null)
                .ToListAsync();

            var itemTemplatesForSelect = itemTemplates
                .Select(i => new
                {
                    Id = i.Id,
                    Name = i.Name,
                    CategoryId = i.CategoryId,
                    CategoryName = i.Category != null ? i.Category.Name : null
                })
                .OrderBy(i => i.Name)
                .ToList();

            ViewBag.ItemTemplates = new SelectList(itemTemplatesForSelect, "Id", "Name");

            // Create a dictionary of item template IDs to category names for easy lookup in JavaScript
            var itemTemplateCategories = new Dictionary<string, string>();
            foreach (var item in itemTemplatesForSelect)
            {
                if (item.CategoryId.HasValue)
                {
                    itemTemplateCategories[item.Id.ToString()] = item.CategoryName;
                }
            }

            ViewBag.ItemTemplateCategories = itemTemplateCategories;

            // Get existing kits for sub-kit options (excluding the current kit)
            var existingKits = await _context.Kits
                .AsNoTracking()
                .Where(k => k.OrganizationId == organizationId && k.Id != id)
                .OrderBy(k => k.Name)
                .ToListAsync();

            // Add kit types
            ViewBag.KitTypes = new SelectList(existingKits, "Id", "Name");

            // If we have existing kits, fetch all their items and build dictionaries
            if (existingKits.Any())
            {
                // Unlike the Create GET path, the item query below projects only the needed
                // columns and reads the category name in SQL, using null when an item has no
                // category.
                var kitIds = existingKits.Select(k => k.Id).ToList();

                // Create a dictionary of kit names for easier lookup
                var kitNamesDict = existingKits.ToDictionary(k => k.Id, k => k.Name);

                // Fetch all kit items for these kits
                var allKitItems = await _context.KitItems
                    .AsNoTracking()
                    .Include(ki => ki.Category)
                    .Where(ki => kitIds.Contains(ki.KitId))
                    .Select(ki => new {
                        Id = ki.Id,
                        KitId = ki.KitId,
                        Name = ki.Name,
                        Quantity = ki.Quantity,
                        ItemTemplateId = ki.ItemTemplateId,
                        CategoryId = ki.CategoryId,
                        CategoryName = ki.Category != null ? ki.Category.Name : null
                    })
                    .ToListAsync();

                // Attach kit names in memory
                var kitItemsWithNames = allKitItems
                    .Select(ki => new {
                        Id = ki.Id,
                        KitId = ki.KitId,
                        Name = ki.Name,
                        Quantity = ki.Quantity,
                        ItemTemplateId = ki.ItemTemplateId,
                        CategoryId = ki.CategoryId,
                        CategoryName = ki.CategoryName,
                        KitName = kitNamesDict.TryGetValue(ki.KitId, out var name) ? name : "Unknown Kit"
                    })
                    .ToList();

                // Group by kit ID and convert to dictionary format expected by frontend
                var kitItemsDict = allKitItems
                    .GroupBy(ki => ki.KitId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(item => new {
                            Id = item.ItemTemplateId,
                            Name = item.Name,
                            Quantity = item.Quantity,
                            CategoryName = item.CategoryName ?? "No category"
                        }).Cast<object>().ToList()
                    );

                // Same JSON shape as in Create: keys are kit IDs, and each entry's Id is the
                // ItemTemplateId, which is null for items without a template.
                ViewBag.KitItemsData = JsonSerializer.Serialize(kitItemsDict);

                // Create a dictionary of kit item categories
                var kitCategoriesDict = new Dictionary<string, string>();
                foreach (var item in kitItemsWithNames)
                {
                    // Requires both a category ID and a non-empty category name. An item whose
                    // category has an empty name gets no entry here, whereas
                    // PopulateKitSelectionViewBag would store it.
                    if (item.CategoryId.HasValue && !string.IsNullOrEmpty(item.CategoryName))
                    {
                        kitCategoriesDict[$"{item.KitId}_{item.Id}"] = item.CategoryName;
                    }
                }

                ViewBag.KitCategories = kitCategoriesDict;
            }
            else
            {
                // Empty dictionaries if no other kits exist
                ViewBag.KitCategories = new Dictionary<string, string>();
                // Reached when the organization has no kit other than the one being edited.
                ViewBag.KitItemsData = "{}";
            }

            return View(viewModel);
        }

        // Helper method to prepare the edit view model with proper category data
        private async Task<KitViewModel> PrepareEditViewModel(int id)
        {
            // Loads the kit with each item's properties and their calculations, template and
            // category, then maps it to the edit view model. Returns null both when no kit has
            // this ID and when the kit belongs to another organization, leaving the caller to
            // choose the response.
            var kit = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                .Include(k => k.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(k => k.Items)
                    .ThenInclude(i => i.Category)
                .FirstOrDefaultAsync(k => k.Id == id);

            if (kit == null)
                return null;

            // Check organization access
            var organizationId = await GetUserOrganizationId();
            if (kit.OrganizationId != organizationId)
                return null;

            // Log debug info about items and calculations
            _logger.LogInformation("Building view model for kit {KitId} with {ItemCount} items", kit.Id, kit.Items.Count);

            // RowVersion is carried into the view model along with the kit's ID, name and
            // description.
            var viewModel = new KitViewModel
            {
                Id = kit.Id,
                Name = kit.Name,
                Description = kit.Description,
                RowVersion = kit.RowVersion,
                Items = kit.Items.Select(i => {
                    // This log, and the one per calculated property, run while ToList enumerates
                    // the Select, once per item, after the database query has completed.
                    _logger.LogInformation("Processing kit item {ItemId}, {ItemName}, has calculations: {HasCalculations}", i.Id, i.Name, i.HasCalculatedProperties);

                    // TempId is set to the database ID, so on POST an existing item's mapping
                    // entry points from its own ID to itself.
                    var itemViewModel = new KitItemViewModel
                    {
                        Id = i.Id,
                        TempId = i.Id, // Use actual DB ID as temp ID for display
                        KitId = i.KitId,
                        Name = i.Name,
                        Description = i.Description,
                        ParentKitItemId = i.ParentKitItemId,
                        Quantity = i.Quantity,
                        HasCalculatedProperties = i.HasCalculatedProperties,
                        CategoryId = i.CategoryId,
                        Category = i.Category,
                        ItemTemplateId = i.ItemTemplateId,
                        ItemTemplateName = i.ItemTemplate?.Name
                    };

                    // Include properties with calculations
                    itemViewModel.Properties = i.Properties?.Select(p => {
                        // Get the first calculation, if any
                        var calculation = p.Calculations?.FirstOrDefault();

                        // Only the first calculation in the loaded collection feeds the view
                        // model. No ordering is applied to pick it, and further calculations on
                        // the same property are not carried into the view model.
                        if (calculation != null)
                        {
                            _logger.LogInformation("  Property {PropertyName} has calculation: {Expression}", p.PropertyName, calculation.Expression);
                        }

                        // A property without calculations gets HasCalculation false and a null
                        // expression. An item whose Properties collection is null gets an empty
                        // list from the fallback below.
                        return new ItemPropertyViewModel
                        {
                            Id = p.Id,
                            Name = p.PropertyName,
                            Value = p.PropertyValue,
                            CalculationExpression = calculation?.Expression,
                            HasCalculation = calculation != null
                        };
                    }).ToList() ?? new List<ItemPropertyViewModel>();

                    return itemViewModel;
                }).ToList()
            };

            return viewModel;
        }

        // POST: Kits/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, KitViewModel viewModel)
        {
            // Applies an edit in one transaction, in this order: name and description, then
            // removals listed in RemovedItemIds, then quantity changes for existing items, then
            // new items through the same three routes as Create. Success redirects back to the
            // edit page; failure redisplays the posted model.
            _logger.LogInformation("Edit POST method called for kit ID {KitId}", id);

            // The route ID and the posted model's ID must match; a mismatch answers 404 before any
            // form data is parsed.
            if (id != viewModel.Id)
                return NotFound();

            // Parse removed item IDs from the form data
            var removedItemsJson = Request.Form["RemovedItemIds"].FirstOrDefault() ?? "";
            // RemovedItemIds is a comma-separated list read directly from the form; for example,
            // "4,9" becomes [4, 9], and an empty or absent field gives an empty list. Parsing
            // happens outside the try block, so an entry int.Parse cannot read, such as the empty
            // piece produced by "4,", throws out of the action.
            var removedItemIds = !string.IsNullOrEmpty(removedItemsJson)
                ? removedItemsJson.Split(',').Select(int.Parse).ToList()
                : new List<int>();

            _logger.LogInformation("Items marked for removal: {Count}", removedItemIds.Count);

            // Load the entire kit with all related items and their properties
            var kit = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(k => k.Id == id);

            // As in Details, a missing kit gives 404 and another organization's kit gives 403;
            // both checks run before model validation.
            if (kit == null)
                return NotFound();

            // Check organization access
            var organizationId = await GetUserOrganizationId();
            if (kit.OrganizationId != organizationId)
                return Forbid();

            if (ModelState.IsValid)
            {
                try
                {
                    using var transaction = await _context.Database.BeginTransactionAsync();

                    // Update kit basic info
                    kit.Name = viewModel.Name;
                    kit.Description = viewModel.Description;
                    // The kit row is tracked from the query above, so setting the two fields and
                    // saving issues an update of the existing kit.
                    await _context.SaveChangesAsync();

                    // Handle removing items first (from the removedItemIds collection)
                    foreach (var itemId in removedItemIds)
                    {
                        // Removal IDs are looked up only among this kit's loaded items, so an ID
                        // belonging to another kit, or one already gone, is ignored without error.
                        var itemToRemove = kit.Items.FirstOrDefault(i => i.Id == itemId);
                        if (itemToRemove != null)
                        {
                            // Remove properties and their calculations
                            if (itemToRemove.Properties != null)
                            {
                                // Calculations, then properties, then the item are each marked
                                // deleted explicitly. ToList takes a snapshot so each loop walks a
                                // fixed list while the context marks entities deleted.
                                foreach (var prop in itemToRemove.Properties.ToList())
                                {
                                    if (prop.Calculations != null)
                                    {
                                        foreach (var calc in prop.Calculations.ToList())
                                        {
                                            _context.PropertyCalculations.Remove(calc);
                                        }
                                    }
                                    _context.ItemProperties.Remove(prop);
                                }
                            }

                            // Remove the item
                            _context.KitItems.Remove(itemToRemove);
                            _logger.LogInformation("Removed kit item {ItemId}", itemId);
                        }
                    }

                    // One save writes all removals, and with nothing removed it writes nothing. It
                    // runs before any new item is added, so removed and added rows are never
                    // written in the same save.
                    await _context.SaveChangesAsync();

                    // Track mappings of temp ID to actual ID for new items
                    Dictionary<int, int> itemIdMapping = new Dictionary<int, int>();

                    // Process all submitted items
                    foreach (var itemVM in viewModel.Items)
                    {
                        // Handle existing items (update quantities)
                        if (itemVM.Id > 0)
                        {
                            // Items with a positive Id are treated as existing. Only Quantity is
                            // taken from the form; the other submitted fields of an existing item
                            // are not applied. An Id not found among this kit's items is skipped.
                            var existingItem = kit.Items.FirstOrDefault(i => i.Id == itemVM.Id);
                            if (existingItem != null)
                            {
                                existingItem.Quantity = itemVM.Quantity;
                                await _context.SaveChangesAsync();
                                // Map the temporary ID to the existing actual ID
                                itemIdMapping[itemVM.TempId] = existingItem.Id;
                                _logger.LogInformation("Updated quantity for kit item {ItemId} to {Quantity}", existingItem.Id, existingItem.Quantity);
                            }
                        }
                        // Handle new items
                        else
                        {
                            // Case 1: Item from inventory
                            if (itemVM.ItemTemplateId.HasValue)
                            {
                                // Same organization-scoped template lookup as in Create; an
                                // unknown or foreign template ID logs a warning and adds nothing.
                                var itemTemplate = await _context.ItemTemplates
                                    .Include(i => i.Category)
                                    .Include(i => i.Properties)
                                        .ThenInclude(p => p.Calculations)
                                    .FirstOrDefaultAsync(i => i.Id == itemVM.ItemTemplateId.Value &&
                                                            i.OrganizationId == kit.OrganizationId);

                                if (itemTemplate != null)
                                {
                                    var kitItem = new KitItem
                                    {
                                        Name = itemTemplate.Name,
                                        Description = itemTemplate.Description,
                                        KitId = kit.Id,
                                        Quantity = itemVM.Quantity,
                                        CategoryId = itemTemplate.CategoryId,
                                        ItemTemplateId = itemTemplate.Id
                                    };

                                    _context.KitItems.Add(kitItem);
                                    // Saved so kitItem.Id exists before its properties point to it
                                    // and before the TempId mapping records it.
                                    await _context.SaveChangesAsync();
                                    
                                    // Store ID mapping from temp ID to actual database ID
                                    itemIdMapping[itemVM.TempId] = kitItem.Id;
                                    _logger.LogInformation("Created kit item {ItemId} from item template {ItemTemplateId} ({Name})", kitItem.Id, itemTemplate.Id, itemTemplate.Name);

                                    // Copy properties from item template
                                    if (itemTemplate.Properties != null && itemTemplate.Properties.Any())
                                    {
                                        // Each template property is copied with its name and
                                        // value. A property with calculations is saved first so
                                        // its ID can be written into each copied calculation; the
                                        // rest are written by the save after the loop.
                                        foreach (var property in itemTemplate.Properties)
                                        {
                                            var itemProperty = new ItemProperty
                                            {
                                                KitItemId = kitItem.Id,
                                                ItemId = null,
                                                BundleTemplateItemId = null,
                                                PropertyName = property.PropertyName,
                                                PropertyValue = property.PropertyValue
                                            };

                                            _context.ItemProperties.Add(itemProperty);
                                            _logger.LogInformation("Copied property {PropertyName}={PropertyValue} from inventory item to kit item", itemProperty.PropertyName, itemProperty.PropertyValue);

                                            // Copy calculations if any
                                            if (property.Calculations != null && property.Calculations.Any())
                                            {
                                                // Save so the property has its database ID
                                                await _context.SaveChangesAsync();

                                                foreach (var calc in property.Calculations)
                                                {
                                                    var itemCalc = new PropertyCalculation
                                                    {
                                                        ItemPropertyId = itemProperty.Id,
                                                        Name = calc.Name,
                                                        Expression = calc.Expression,
                                                        IsEnabled = calc.IsEnabled
                                                    };

                                                    _context.PropertyCalculations.Add(itemCalc);
                                                    _logger.LogInformation("Copied calculation for property {PropertyName}", itemProperty.PropertyName);
                                                }
                                            }
                                        }

                                        await _context.SaveChangesAsync();
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning("Could not find item template with ID {ItemTemplateId}", itemVM.ItemTemplateId.Value);
                                }
                            }
                            // Case 2: Copy of existing kit item
                            else if (itemVM.SourceKitId.HasValue && itemVM.SourceKitItemId.HasValue)
                            {
                                // Both source IDs must match one row together, under the same
                                // organization check as Create; a mismatched pair logs a warning
                                // and adds nothing.
                                var sourceKitItem = await _context.KitItems
                                    .Include(ki => ki.Category)
                                    .Include(ki => ki.Properties)
                                        .ThenInclude(p => p.Calculations)
                                    .FirstOrDefaultAsync(ki => ki.Id == itemVM.SourceKitItemId.Value &&
                                                             ki.KitId == itemVM.SourceKitId.Value &&
                                                             ki.Kit.OrganizationId == kit.OrganizationId);

                                // The copy's name comes from the form, while its description,
                                // category and template link come from the source row.
                                if (sourceKitItem != null)
                                {
                                    // Create a new kit item with all properties from the source
                                    var kitItem = new KitItem
                                    {
                                        Name = itemVM.Name,
                                        Description = sourceKitItem.Description,
                                        KitId = kit.Id,
                                        Quantity = itemVM.Quantity,
                                        CategoryId = sourceKitItem.CategoryId,
                                        ItemTemplateId = sourceKitItem.ItemTemplateId
                                    };

                                    _context.KitItems.Add(kitItem);
                                    await _context.SaveChangesAsync();
                                    
                                    // Store ID mapping from temp ID to actual database ID
                                    itemIdMapping[itemVM.TempId] = kitItem.Id;
                                    _logger.LogInformation("Created kit item {ItemId} from source kit item {SourceKitId}/{SourceKitItemId} ({Name})", kitItem.Id, itemVM.SourceKitId, itemVM.SourceKitItemId, sourceKitItem.Name);

                                    // Copy properties
                                    if (sourceKitItem.Properties != null && sourceKitItem.Properties.Any())
                                    {
                                        foreach (var sourceProperty in sourceKitItem.Properties)
                                        {
                                            var itemProperty = new ItemProperty
                                            {
                                                KitItemId = kitItem.Id,
                                                ItemId = null,
                                                PropertyName = sourceProperty.PropertyName,
                                                PropertyValue = sourceProperty.PropertyValue
                                            };

                                            _context.ItemProperties.Add(itemProperty);
                                            _logger.LogInformation("Copied property {PropertyName}={PropertyValue} from source kit item to kit item", itemProperty.PropertyName, itemProperty.PropertyValue);

                                            // Copy calculations if any
                                            if (sourceProperty.Calculations != null && sourceProperty.Calculations.Any())
                                            {
                                                // Save so the property has its database ID
                                                await _context.SaveChangesAsync();

                                                foreach (var sourceCalc in sourceProperty.Calculations)
                                                {
                                                    var itemCalc = new PropertyCalculation
                                                    {
                                                        ItemPropertyId = itemProperty.Id,
                                                        Name = sourceCalc.Name,
                                                        Expression = sourceCalc.Expression,
                                                        IsEnabled = sourceCalc.IsEnabled
                                                    };

                                                    _context.PropertyCalculations.Add(itemCalc);
                                                    _logger.LogInformation("Copied calculation for property {PropertyName}", itemProperty.PropertyName);
                                                }
                                            }
                                        }

                                        // Writes the properties added since the last intermediate
                                        // save, plus any pending calculations.
                                        await _context.SaveChangesAsync();
                                    }
                                }
                                else
                                {
                                    _logger.LogWarning("Could not find source kit item with ID {SourceKitItemId} in kit {SourceKitId}", itemVM.SourceKitItemId.Value, itemVM.SourceKitId.Value);
                                }
                            }
                            // Case 3: User-created ad-hoc item (no source)
                            else
                            {
                                // Reached only when a new item has neither a template ID nor both
                                // source IDs. A null submitted name is stored as Unknown Item, and
                                // no description, category or properties are set.
                                var kitItem = new KitItem
                                {
                                    Name = itemVM.Name ?? "Unknown Item",
                                    KitId = kit.Id,
                                    Quantity = itemVM.Quantity,
                                    ItemTemplateId = null,
                                    ParentKitItemId = null
                                };

                                _context.KitItems.Add(kitItem);
                                await _context.SaveChangesAsync();
                                
                                // Store ID mapping from temp ID to actual database ID
                                itemIdMapping[itemVM.TempId] = kitItem.Id;
                                _logger.LogInformation("Created basic kit item {ItemId} with name {Name}", kitItem.Id, kitItem.Name);
                            }
                        }
                    }

                    // All edits become durable together here; an exception anywhere above leaves
                    // the kit as it was before the request.
                    await transaction.CommitAsync();
                    TempData["SuccessMessage"] = "Kit updated successfully.";
                    // Unlike Create, success returns to this kit's edit page, which reloads it
                    // through the GET action.
                    return RedirectToAction(nameof(Edit), new { id = id });
                }
                catch (Exception ex)
                {
                    // Any exception, including a failed save, lands here. The uncommitted
                    // transaction is disposed, and the form is redisplayed with the exception text
                    // as a model error.
                    _logger.LogError(ex, "Error updating kit {KitId}", id);
                    ModelState.AddModelError("", "An error occurred while updating the kit: " + ex.Message);
                }
            }
            else
            {
                // Log validation errors for debugging
                foreach (var modelStateEntry in ModelState.Values)
                {
                    foreach (var error in modelStateEntry.Errors)
                    {
                        _logger.LogWarning("Model validation error: {Error}", error.ErrorMessage);
                    }
                }
            }

            // If we got this far, something failed; redisplay form
            // Get item templates for item selection
            var userOrgId = await GetUserOrganizationId();

            // This redisplay path fills ViewBag.ItemTemplates from ItemTemplates, as the GET path does.
            var itemTemplates = await _context.ItemTemplates
                .AsNoTracking()
                .Include(i => i.Category)
                .Where(i => i.OrganizationId == userOrgId && i.SubUnitParentTemplateSyncId == null)
                .ToListAsync();

            // Same template projection and name ordering as the GET path, under a different
            // variable name.
            var itemTypesForSelect = itemTemplates
                .Select(i => new
                {
                    Id = i.Id,
                    Name = i.Name,
                    CategoryId = i.CategoryId,
                    CategoryName = i.Category != null ? i.Category.Name : null
                })
                .OrderBy(i => i.Name)
                .ToList();

            ViewBag.ItemTemplates = new SelectList(itemTypesForSelect, "Id", "Name");

            // Create a dictionary of item template IDs to category names for easy lookup in JavaScript
            var itemTemplateCategories = new Dictionary<string, string>();
            foreach (var item in itemTypesForSelect)
            {
                if (item.CategoryId.HasValue)
                {
                    itemTemplateCategories[item.Id.ToString()] = item.CategoryName;
                }
            }

            ViewBag.ItemTemplateCategories = itemTemplateCategories;

            // Passes the kit's ID so that kit is left out of the sub-kit list, matching the GET
            // action's filter.
            await PopulateKitSelectionViewBag(userOrgId, id);

            // Redisplays the posted model as submitted instead of reloading the kit, so the page
            // shows what the user sent.
            return View(viewModel);
        }

        // GET: Kits/Delete/5
        public async Task<IActionResult> Delete(int id)
        {
            // Confirmation page: loads the kit with its items and their properties and applies the
            // same 404-then-403 order as Details; nothing is deleted here.
            var kit = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.Properties)
                .FirstOrDefaultAsync(k => k.Id == id);

            if (kit == null)
                return NotFound();

            // Check organization access
            var organizationId = await GetUserOrganizationId();
            if (kit.OrganizationId != organizationId)
                return Forbid();

            return View(kit);
        }

        // POST: Kits/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id, bool deleteTransferTemplates = false)
        {
            // Deletes the kit, its items, and their properties and calculations in one
            // transaction. If transfer templates reference the kit and deleteTransferTemplates is
            // false, nothing is deleted and the page is shown again listing those templates. A
            // later post with the flag set to true removes them along with the kit.
            var kit = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(k => k.Id == id);

            if (kit == null)
                return NotFound();

            // Check organization access
            var organizationId = await GetUserOrganizationId();
            if (kit.OrganizationId != organizationId)
                return Forbid();

            try
            {
                // Check for related transfer templates
                var relatedTransferTemplates = await _context.TransferTemplates
                    .Where(t => t.KitId == id)
                    .ToListAsync();

                // If there are related transfer templates and user hasn't confirmed deletion, show confirmation
                if (relatedTransferTemplates.Any() && !deleteTransferTemplates)
                {
                    // These ViewData entries carry the blocking templates and their count; for
                    // example, two referencing templates give a count of 2. The kit is returned
                    // unchanged as the model.
                    ViewData["HasRelatedTransferTemplates"] = true;
                    ViewData["RelatedTransferTemplates"] = relatedTransferTemplates;
                    ViewData["RelatedTransferTemplateCount"] = relatedTransferTemplates.Count;
                    return View(kit);
                }

                // The transaction starts only after the confirmation check, so the early return
                // above never opens one.
                using var transaction = await _context.Database.BeginTransactionAsync();

                // Delete related transfer templates if requested
                if (deleteTransferTemplates && relatedTransferTemplates.Any())
                {
                    foreach (var transferTemplate in relatedTransferTemplates)
                    {
                        _context.TransferTemplates.Remove(transferTemplate);
                    }
                    // Transfer templates are removed in their own save before the items and kit
                    // are marked. This save is still inside the transaction, so it is rolled back
                    // too if the later save fails.
                    await _context.SaveChangesAsync();
                }

                // Delete all kit items and their properties
                foreach (var item in kit.Items.ToList())
                {
                    // Delete properties and their calculations
                    if (item.Properties != null)
                    {
                        // Same explicit deletion order as Edit's removal path: calculations, then
                        // properties, then the item, each taken from a ToList snapshot.
                        foreach (var prop in item.Properties.ToList())
                        {
                            if (prop.Calculations != null)
                            {
                                foreach (var calc in prop.Calculations.ToList())
                                {
                                    _context.PropertyCalculations.Remove(calc);
                                }
                            }
                            _context.ItemProperties.Remove(prop);
                        }
                    }

                    _context.KitItems.Remove(item);
                }

                // Now delete the kit
                _context.Kits.Remove(kit);
                // One save writes every item, property, calculation and kit deletion marked above,
                // and the commit follows only if that save succeeds.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                TempData["SuccessMessage"] = "Kit deleted successfully.";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // On failure the uncommitted transaction is disposed and the kit is shown on the
                // same view with the error text; the transfer-template ViewData entries are not
                // set on this path.
                _logger.LogError(ex, "Error deleting kit {KitId}", id);
                ModelState.AddModelError("", "An error occurred while deleting the kit: " + ex.Message);
                return View(kit);
            }
        }

        // GET: Kits/GetKitItemCategoryProperties
        [HttpGet]
        public async Task<IActionResult> GetKitItemCategoryProperties(int categoryId)
        {
            try
            {
                // JSON endpoint whose responses all use the default status: success true with the
                // property list, or success false with a message, including for a missing user or
                // an exception.
                _logger.LogInformation("GetKitItemCategoryProperties called with categoryId: {CategoryId}", categoryId);
                int organizationId = await GetUserOrganizationId();
                _logger.LogInformation("User organization ID: {OrganizationId}", organizationId);

                // Get the category and verify it belongs to user's organization
                var category = await _context.ItemCategories
                    .FirstOrDefaultAsync(c => c.Id == categoryId && c.OrganizationId == organizationId);

                // The category is matched by ID and organization together, so a category of
                // another organization is reported exactly like a missing one.
                if (category == null)
                {
                    _logger.LogWarning("Category {CategoryId} not found or doesn't belong to organization {OrganizationId}",
                        categoryId, organizationId);
                    return Json(new { success = false, message = "Category not found or doesn't belong to your organization" });
                }

                _logger.LogInformation("Found category: {CategoryName} (ID: {CategoryId})",
                    category.Name, category.Id);

                var inheritedProperties = await _categoryService.GetEffectivePropertiesAsync(categoryId);

                // The properties from the category service are reduced below to name, default
                // value, data type as ToString text, and required flag, in the order the service
                // returned them, without further filtering.
                _logger.LogInformation("Retrieved {PropertyCount} properties for category {CategoryId}",
                    inheritedProperties.Count, categoryId);

                // Transform properties to JSON format
                var properties = inheritedProperties.Select(p => new
                {
                    propertyName = p.PropertyName,
                    defaultValue = p.DefaultValue,
                    dataType = p.DataType.ToString(),
                    isRequired = p.IsRequired
                }).ToList();

                _logger.LogInformation("Returning {PropertyCount} properties for category {CategoryId}",
                    properties.Count, categoryId);

                // Log each property for debugging
                foreach (var prop in properties)
                {
                    // One information-level log line per property, so a category with many
                    // properties produces that many lines per call.
                    _logger.LogInformation("Category property: {PropertyName} = {DefaultValue} ({DataType})",
                        prop.propertyName, prop.defaultValue, prop.dataType);
                }

                return Json(new { success = true, properties = properties });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting kit item category properties for category {CategoryId}", categoryId);
                // Exceptions are reported to the client with their message text and success false.
                return Json(new { success = false, message = ex.Message });
            }
        }

        // GET: Kits/GetKitItems
        [HttpGet]
        public async Task<IActionResult> GetKitItems(int kitId)
        {
            try
            {
                // Returns the items of one kit as JSON after checking that the kit belongs to the
                // caller's organization.
                _logger.LogInformation("GetKitItems called with kitId: {KitId}", kitId);
                int organizationId = await GetUserOrganizationId();

                // Check if kit exists and belongs to user's organization
                var kit = await _context.Kits
                    .FirstOrDefaultAsync(k => k.Id == kitId && k.OrganizationId == organizationId);

                // Kit ID and organization are matched in one query, so a kit of another
                // organization gets the same not-found message as a missing one.
                if (kit == null)
                {
                    _logger.LogWarning("Kit {KitId} not found or doesn't belong to organization {OrganizationId}",
                        kitId, organizationId);
                    return Json(new { success = false, message = "Kit not found or doesn't belong to your organization" });
                }

                // Get items from this kit
                var items = await _context.KitItems
                    .AsNoTracking()
                    .Include(ki => ki.Category)
                    .Where(ki => ki.KitId == kitId)
                    .Select(ki => new {
                        Id = ki.Id,
                        Name = ki.Name,
                        Quantity = ki.Quantity,
                        ItemTemplateId = ki.ItemTemplateId,
                        CategoryId = ki.CategoryId,
                        CategoryName = ki.Category != null ? ki.Category.Name : "No category"
                    })
                    .OrderBy(ki => ki.Name)
                    .ToListAsync();

                // Items arrive sorted by name, with the category name filled in SQL and falling
                // back to No category.
                _logger.LogInformation("Found {Count} items for kit {KitId}", items.Count, kitId);

                // Each item's tempId is its KitItem ID as a string, so item 17 gives "17".
                // itemTemplateId stays null for items without a template, and kitName comes from
                // the kit row checked above.
                return Json(new { 
                    success = true, 
                    kitName = kit.Name,
                    items = items.Select(i => new {
                        tempId = i.Id.ToString(), // Use the KitItem ID as a temp ID for the frontend
                        itemTemplateId = i.ItemTemplateId,
                        name = i.Name,
                        quantity = i.Quantity,
                        categoryId = i.CategoryId,
                        categoryName = i.CategoryName
                    })
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting kit items for kit {KitId}", kitId);
                return Json(new { success = false, message = ex.Message });
            }
        }

        // GET: Kits/GetKits
        [HttpGet]
        public async Task<IActionResult> GetKits(string search)
        {
            try
            {
                // Search endpoint for kit pickers. Any failure, including a missing user, returns
                // an empty JSON array, which the caller cannot tell apart from a search with no
                // matches.
                var organizationId = await GetUserOrganizationId();

                // Items and their templates are loaded with each kit because the response takes
                // each item's name and description from its template. Each item's id is its
                // ItemTemplateId, and its name becomes Unknown Item when no template is loaded,
                // whatever name the kit item itself has.
                var kitsQuery = _context.Kits
                    .Include(k => k.Items)
                        .ThenInclude(ki => ki.ItemTemplate)
                    .Where(k => k.OrganizationId == organizationId);

                // A null, empty or whitespace search keeps all kits of the organization; otherwise
                // a kit matches when the search text occurs in its name or in its non-null
                // description. At most 20 kits are returned after sorting by name, so with 25
                // matches the first 20 names in order come back.
                if (!string.IsNullOrWhiteSpace(search))
                {
                    kitsQuery = kitsQuery.Where(k =>
                        k.Name.Contains(search) || (k.Description != null && k.Description.Contains(search)));
                }

                // Get the kits (limit to 20 for performance)
                var kits = await kitsQuery
                    .OrderBy(k => k.Name)
                    .Take(20)
                    .ToListAsync();

                // Return the kits with their items
                return Json(kits.Select(k => new
                {
                    id = k.Id,
                    name = k.Name,
                    description = k.Description,
                    items = k.Items.Select(ki => new
                    {
                        id = ki.ItemTemplateId,
                        name = ki.ItemTemplate?.Name ?? "Unknown Item",
                        description = ki.ItemTemplate?.Description,
                        quantity = ki.Quantity
                    }).ToList()
                }).ToList());
            }
            catch (Exception ex)
            {
                // The exception is logged with its details and not passed to the client.
                _logger.LogError(ex, "Error searching kits");
                return Json(new List<object>());
            }
        }
    }
}
