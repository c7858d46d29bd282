using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Security.Claims;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageInventory")]
    [ComingSoon("Bundle Templates", Except = new string[] { 
        "GetCalculatedProperties", 
        "SaveCalculation",
        "GetAvailableItemTemplates"
    })]
    public partial class BundleTemplatesController : Controller
    {
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<BundleTemplatesController> _logger;
        private readonly IChangeLogService _changeLogService;
        private readonly IBundleTemplateCalculationService _templateCalculationService;
        private readonly IBundleTemplateService _templateService;
        private readonly ICategoryService _categoryService;

        public BundleTemplatesController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<BundleTemplatesController> logger,
            IChangeLogService changeLogService,
            IBundleTemplateCalculationService templateCalculationService,
            IBundleTemplateService templateService,
            ICategoryService categoryService)
        {
            _context = context;
            _userManager = userManager;
            _logger = logger;
            _changeLogService = changeLogService;
            _templateCalculationService = templateCalculationService;
            _templateService = templateService;
            _categoryService = categoryService;
        }

        // Helper method to get the user's organization ID
        private async Task<int> GetUserOrganizationId()
        {
            // Every query that reads or creates data in this controller is scoped to the
            // organization returned here.
            return await _userManager.GetOrganizationIdAsync(User);
        }

        // GET: BundleTemplates
        public async Task<IActionResult> Index()
        {
            int organizationId = await GetUserOrganizationId();
            
            // The list is filtered to the user's organization inside the query, so no per-template
            // ownership check is needed.
            var templates = await _context.BundleTemplates
                .Include(bt => bt.Items)
                    .ThenInclude(i => i.Properties)
                .Include(bt => bt.Items)
                    .ThenInclude(i => i.ParentTemplateItem)
                .Where(bt => bt.OrganizationId == organizationId)
                .ToListAsync();
            
            return View(templates);
        }

        // GET: BundleTemplates/Create
        public async Task<IActionResult> Create()
        {
            var viewModel = new BundleTemplateViewModel();
            
            return View(viewModel);
        }

        // POST: BundleTemplates/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(BundleTemplateViewModel viewModel)
        {
            try
            {
                // Items may be null when the form posts no items, and the count then logs as 0.
                _logger.LogInformation("Starting bundle template creation with {ItemCount} items", 
                    viewModel.Items?.Count ?? 0);
                
                // Debug received model
                if (viewModel.Items != null)
                {
                    for (int i = 0; i < viewModel.Items.Count; i++)
                    {
                        var item = viewModel.Items[i];
                        _logger.LogInformation("Item[{Index}]: TempId={TempId}, ParentTempId={ParentTempId}, Name={Name}", 
                            i, item.TempId, item.ParentTempId ?? "none", item.Name);
                    }
                }
                
                int organizationId = await GetUserOrganizationId();
                
                // Create the template
                var template = new BundleTemplate
                {
                    Name = viewModel.Name,
                    Description = viewModel.Description,
                    VendorId = viewModel.VendorId,
                    WholesalePrice = viewModel.WholesalePrice,
                    VendorPartNumber = viewModel.VendorPartNumber,
                    OrganizationId = organizationId
                };
                
                _context.BundleTemplates.Add(template);
                // The template is saved before its items so that template.Id is set and can be
                // used as each item's BundleTemplateId. Nothing here runs in a transaction, so if
                // a later step throws, the rows already saved stay in the database.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Created bundle template: Id={TemplateId}", template.Id);
                
                // Track mappings between temp IDs and actual database IDs
                Dictionary<string, int> tempToRealIdMap = new Dictionary<string, int>();
                
                // STEP 1: First create all template items WITHOUT parent references
                var parentChildMapping = new Dictionary<BundleTemplateItem, string>(); // Maps item to its parent's TempID
                
                if (viewModel.Items != null && viewModel.Items.Any())
                {
                    _logger.LogInformation("Adding {ItemCount} items to bundle template", viewModel.Items.Count);
                    
                    // Track the main item
                    BundleTemplateItem mainItem = null;
                    
                    // First pass: Create all items without setting parent relationships yet
                    foreach (var itemViewModel in viewModel.Items)
                    {
                        var item = new BundleTemplateItem
                        {
                            Name = itemViewModel.Name,
                            Description = itemViewModel.Description,
                            Quantity = itemViewModel.Quantity,
                            BundleTemplateId = template.Id,
                            ItemTemplateId = itemViewModel.ItemTemplateId,
                            CategoryId = itemViewModel.CategoryId,
                            HasCalculatedProperties = itemViewModel.HasCalculatedProperties,
                            vendorId = itemViewModel.VendorId,
                            cost = itemViewModel.Cost,
                            listPrice = itemViewModel.ListPrice,
                            vendorPartNumber = itemViewModel.VendorPartNumber,
                            notes = itemViewModel.Notes,
                            isInventory = itemViewModel.IsInventory
                            // Note: ParentTemplateItemId is set in the second pass
                        };
                        
                        _context.BundleTemplateItems.Add(item);
                        // Each item is saved on its own so the database assigns its Id now; the
                        // second pass needs real Ids to turn parent TempIds into
                        // ParentTemplateItemId values.
                        await _context.SaveChangesAsync(); // Save to get the ID
                        
                        // Store mapping of temp ID to real database ID
                        string tempId = itemViewModel.TempId.ToString();
                        // TempIds are compared as strings, so the ParentTempId sent by the client
                        // must match the TempId text exactly. If two items share a TempId, the
                        // later one wins, and children of the earlier one end up pointing at it.
                        tempToRealIdMap[tempId] = item.Id;
                        _logger.LogInformation("Mapped item tempId '{TempId}' to database ID {ActualId}", tempId, item.Id);
                        
                        // Store parent relationship for second pass
                        if (!string.IsNullOrEmpty(itemViewModel.ParentTempId))
                        {
                            parentChildMapping[item] = itemViewModel.ParentTempId;
                            _logger.LogInformation("Recording parent relationship: {ItemName} -> {ParentTempId}", 
                                item.Name, itemViewModel.ParentTempId);
                        }
                        
                        // Identify the main item
                        if (itemViewModel.IsMainItem)
                        {
                            mainItem = item;
                            _logger.LogInformation("Identified main bundle item: {ItemName} (ID: {ItemId})", 
                                item.Name, item.Id);
                        }
                    }
                    
                    // STEP 2: Second pass - establish all parent-child relationships by looking up actual database IDs
                    _logger.LogInformation("Establishing parent-child relationships for bundle template items");
                    
                    foreach (var mapping in parentChildMapping)
                    {
                        var childItem = mapping.Key;
                        string parentTempId = mapping.Value;
                        
                        // Look up actual parent ID using our mapping
                        if (tempToRealIdMap.TryGetValue(parentTempId, out int actualParentId))
                        {
                            _logger.LogInformation("Setting parent for item '{ItemName}' to actual database ID {ParentId}", 
                                childItem.Name, actualParentId);
                            
                            // Update the parent ID reference
                            childItem.ParentTemplateItemId = actualParentId;
                            // Only the foreign key changes here; the later SaveChangesAsync writes
                            // every child updated in this loop in one round trip.
                            _context.Update(childItem);
                        }
                        else
                        {
                            // A ParentTempId that names no submitted item leaves the child without
                            // a parent, so it is stored as a top-level item and the whole template
                            // is still saved.
                            _logger.LogWarning("Could not find a matching database ID for parent tempId '{ParentTempId}', skipping parent relationship", 
                                parentTempId);
                        }
                    }
                    
                    // Save the updated parent relationships
                    await _context.SaveChangesAsync();
                    
                    // Update the main bundle item if this is a bundle
                    if (viewModel.IsBundle)
                    {
                        // If no item was explicitly marked as main, use the first one
                        if (mainItem == null && viewModel.Items.Any())
                        {
                            _logger.LogInformation("No main item was marked as main but this is a bundle, using the first item");
                            var firstItemTempId = viewModel.Items[0].TempId.ToString();
                            
                            if (tempToRealIdMap.TryGetValue(firstItemTempId, out int firstItemId))
                            {
                                // Find returns the entity already tracked from the first pass
                                // without another query, so mainItem is the same object that was
                                // just saved.
                                mainItem = _context.BundleTemplateItems.Find(firstItemId);
                            }
                        }
                        
                        if (mainItem != null)
                        {
                            _logger.LogInformation("Setting {ItemName} (ID: {ItemId}) as main bundle item for bundle template {TemplateId}", 
                                mainItem.Name, mainItem.Id, template.Id);
                            
                            // MainBundleItemId can only be set after the items exist, so the
                            // template is saved a second time here.
                            template.MainBundleItemId = mainItem.Id;
                            _context.Update(template);
                            await _context.SaveChangesAsync();
                        }
                        else
                        {
                            _logger.LogWarning("Bundle template has {ItemCount} items but no main item could be identified", 
                                viewModel.Items.Count);
                        }
                    }
                    
                    // Verify item count
                    int actualItemCount = await _context.BundleTemplateItems
                        .Where(i => i.BundleTemplateId == template.Id)
                        .CountAsync();
                        
                    _logger.LogInformation("Verification: Bundle template {TemplateId} has {ActualItemCount} items in database", 
                        template.Id, actualItemCount);
                }
                else
                {
                    _logger.LogWarning("No items were provided in the ViewModel for bundle template {TemplateId}", 
                        template.Id);
                }
                
                // Create user-friendly success message
                TempData["SuccessMessage"] = "Bundle template created successfully!";
                // IsBundle is read from the saved entity, not from viewModel.IsBundle, so this
                // extra text depends on how BundleTemplate computes that value.
                if (template.IsBundle)
                {
                    TempData["SuccessMessage"] += " You can now use this bundle template to create new bundles or transfer templates.";
                }
                
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                // When the save fails, the form is shown again with the posted model. The template
                // and any items saved before the error are not rolled back.
                _logger.LogError(ex, "Error occurred while creating bundle template");
                ModelState.AddModelError(string.Empty, "An error occurred while saving the bundle template. Please try again.");
                return View(viewModel);
            }
        }

        // GET: BundleTemplates/Edit/5
        public async Task<IActionResult> Edit(int id)
        {
            _logger.LogInformation("Edit GET called with ID: {Id}", id);
            
            try
            {
                var template = await PrepareEditViewModel(id);
                
                if (template == null)
                {
                    return NotFound();
                }
                
                return View(template);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error preparing edit view for template ID {Id}", id);
                TempData["ErrorMessage"] = $"Error preparing the template for editing: {ex.Message}";
                return RedirectToAction(nameof(Index));
            }
        }
        
        private async Task<BundleTemplateViewModel> PrepareEditViewModel(int id)
        {
            var template = await _context.BundleTemplates
                    .Include(t => t.Items)
                        .ThenInclude(i => i.Properties)
                            .ThenInclude(p => p.Calculations)
                .FirstOrDefaultAsync(bt => bt.Id == id);

            if (template == null)
            {
                return null;
            }

            var organizationId = await GetUserOrganizationId();
            // A template owned by another organization yields null, the same as a missing one, so
            // Edit GET returns NotFound and does not reveal that the Id exists.
            if (template.OrganizationId != organizationId)
            {
                return null;
            }

            _logger.LogInformation("Building view model for template {TemplateId} with {ItemCount} items", 
                template.Id, template.Items.Count);
            
            var viewModel = new BundleTemplateViewModel
            {
                Id = template.Id,
                Name = template.Name,
                Description = template.Description,
                VendorId = template.VendorId,
                WholesalePrice = template.WholesalePrice,
                VendorPartNumber = template.VendorPartNumber,
                Items = template.Items.Select(i => {
                    _logger.LogInformation("Processing template item {ItemId}, {ItemName}, has calculations: {HasCalculations}", 
                        i.Id, i.Name, i.HasCalculatedProperties);
                    
                    var itemViewModel = new BundleTemplateItemViewModel
                    {
                        Id = i.Id,
                        TempId = i.Id, // Use real ID as temp ID in edit mode
                        BundleTemplateId = i.BundleTemplateId,
                        Name = i.Name,
                        Description = i.Description,
                        ParentTemplateItemId = i.ParentTemplateItemId, // Include parent reference
                        Quantity = i.Quantity,
                        HasCalculatedProperties = i.HasCalculatedProperties, // Ensure calculation flag is copied
                        CategoryId = i.CategoryId,
                        ItemTemplateId = i.ItemTemplateId,
                        Properties = i.Properties?.Select(p => {
                            // Only the first calculation of a property is put into the view model;
                            // any other calculations on it are not shown or edited here.
                            var calculation = p.Calculations?.FirstOrDefault();
                            
                            // Debug logging for calculations
                            if (calculation != null)
                            {
                                _logger.LogInformation("  Property {PropertyName} has calculation: {Expression}", 
                                    p.PropertyName, calculation.Expression);
                            }
                            
                            return new ItemPropertyViewModel
                            {
                                Id = p.Id, // Preserve ID for proper updates and calculation matching
                                Name = p.PropertyName,
                                Value = p.PropertyValue,
                                PropertyName = p.PropertyName, // Map both property name properties
                                PropertyValue = p.PropertyValue,
                                CalculationExpression = calculation?.Expression,
                                HasCalculation = calculation != null
                            };
                        }).ToList() ?? new List<ItemPropertyViewModel>()
                    };
                    return itemViewModel;
                }).ToList()
            };
            
            return viewModel;
        }
        
        // POST: BundleTemplates/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, BundleTemplateViewModel viewModel)
        {
            _logger.LogInformation("Edit POST called with ID: {Id}", id);

            if (id != viewModel.Id)
            {
                _logger.LogInformation("ID mismatch: URL ID {UrlId} != ViewModel ID {ViewModelId}", id, viewModel.Id);
                return NotFound();
            }

            try
            {
                _logger.LogInformation("Bundle template items count in viewModel: {Count}", viewModel.Items?.Count ?? 0);
                
                // Items and properties are loaded but only the template's own fields are copied
                // from the form, so item changes made in the edit view are not saved by this
                // action.
                var template = await _context.BundleTemplates
                    .Include(t => t.Items).ThenInclude(i => i.Properties)
                    .FirstOrDefaultAsync(bt => bt.Id == id);

                if (template == null)
                    return NotFound();

                var organizationId = await GetUserOrganizationId();
                // Unlike Edit GET, a template from another organization gets Forbid rather than
                // NotFound here.
                if (template.OrganizationId != organizationId)
                    return Forbid();

                // Update template properties
                template.Name = viewModel.Name;
                template.Description = viewModel.Description;
                template.VendorId = viewModel.VendorId;
                template.WholesalePrice = viewModel.WholesalePrice;
                template.VendorPartNumber = viewModel.VendorPartNumber;
                
                // Update the template in the database
                _context.Update(template);
                await _context.SaveChangesAsync();
                
                TempData["SuccessMessage"] = "Bundle template updated successfully!";
                return RedirectToAction(nameof(Index));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating bundle template");
                // The exception message is added to ModelState, so it appears on the page shown to
                // the user.
                ModelState.AddModelError(string.Empty, $"Error updating bundle template: {ex.Message}");
                
                // Repopulate items for view
                _logger.LogInformation("Repopulating items for view after error");
                // This can return null for a template that is missing or owned by another
                // organization, and the view is then rendered with a null model.
                var viewModelWithItems = await PrepareEditViewModel(id);
                return View(viewModelWithItems);
            }
        }

        // GET: BundleTemplates/Details/5
        public async Task<IActionResult> Details(int id)
        {
            // The template is loaded by Id alone; the ownership check comes after the load, and a
            // mismatch returns Forbid.
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                    .ThenInclude(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                .Include(t => t.Items)
                    .ThenInclude(i => i.ParentTemplateItem)
                .Include(t => t.Items)
                    .ThenInclude(i => i.Category)
                .FirstOrDefaultAsync(t => t.Id == id);

            if (template == null)
                return NotFound();
            
            // Verify the template belongs to the user's organization
            int organizationId = await GetUserOrganizationId();
            if (template.OrganizationId != organizationId)
                return Forbid();
                
            return View(template);
        }

        // GET: BundleTemplates/Delete/5
        public async Task<IActionResult> Delete(int id)
        {
            _logger.LogInformation($"Delete GET called for bundle template ID: {id}");
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                    .ThenInclude(i => i.Category) // Include Category for each item
                .Include(t => t.Items)
                    .ThenInclude(i => i.Properties) // Include properties for count
                .FirstOrDefaultAsync(t => t.Id == id);
            
            if (template != null)
            {
                // Debug each item's category
                foreach (var item in template.Items)
                {
                    _logger.LogInformation($"Item: {item.Name}, CategoryId: {item.CategoryId}, Category loaded: {item.Category != null}");
                }
                
                // Get the count of active bundles using this template
                var activeBundleCount = await _context.Bundles
                    .Where(b => b.BundleTemplateId == id && !b.IsDeleted)
                    .CountAsync();
                
                // Get the count of soft-deleted bundles using this template
                var deletedBundleCount = await _context.Bundles
                    .IgnoreQueryFilters()
                    .Where(b => b.BundleTemplateId == id && b.IsDeleted && b.OrganizationId == template.OrganizationId)
                    .CountAsync();
                    
                // Count transfer templates that use this bundle template
                var transferTemplateCount = await _context.TransferTemplates
                    .Where(t => t.BundleTemplateId == id)
                    .CountAsync();
                
                ViewBag.ActiveBundleCount = activeBundleCount;
                ViewBag.DeletedBundleCount = deletedBundleCount;
                ViewBag.TransferTemplateCount = transferTemplateCount;
                // TotalReferences adds active bundles, soft-deleted bundles and transfer
                // templates, so soft-deleted bundles also count as references that block deletion.
                ViewBag.TotalReferences = activeBundleCount + deletedBundleCount + transferTemplateCount;
            }
            
            // The reference counts above run before the ownership check, but a template from
            // another organization still gets Forbid and its view is never rendered.
            if (template == null)
                return NotFound();
            
            // Verify the template belongs to the user's organization
            int organizationId = await GetUserOrganizationId();
            if (template.OrganizationId != organizationId)
                return Forbid();
                
            return View(template);
        }
    }
}
