/*
 * Serves the bundle template pages for the signed-in user's organization: the list, a blank create
 * form, details, a delete confirmation, and a helper that maps a stored template into an edit view
 * model. Each read loads templates through the EF Core context, eagerly including items and, as
 * each page needs, their properties, calculations, parent items and categories. The loaded
 * template's OrganizationId is then compared with the value from GetUserOrganizationId. The class
 * is limited to users meeting the "ManageInventory" authorization policy.
 */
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
        // _context is the EF Core context that every action here queries directly; all of these
        // fields are set once in the constructor and never reassigned.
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

        // GET: BundleTemplates
        public async Task<IActionResult> Index()
        {
            // Index lists only the current organization's templates, and an organization with none
            // gets an empty list rather than an error.
            int organizationId = await GetUserOrganizationId();
            
            // Items is included twice so that each ThenInclude branch loads a different navigation
            // (Properties and ParentTemplateItem); EF Core merges the repeated Include into a
            // single load of Items.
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
            // The create form starts from a default view model; nothing is read from the database.
            var viewModel = new BundleTemplateViewModel();
            
            return View(viewModel);
        }
        
        // Returns null both when no template has the id and when it belongs to another
        // organization, so a caller cannot tell the two apart and must treat null as unavailable.
        private async Task<BundleTemplateViewModel> PrepareEditViewModel(int id)
        {
            // The chain reaches down to each property's Calculations because the mapping below
            // copies a calculation expression onto each property.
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
            // The ownership check runs after the load, so a template from another organization
            // ends with the same null result as a missing one.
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
                            // Only the first calculation of a property is carried over; a property
                            // with two calculations gets its CalculationExpression from whichever
                            // comes first in the loaded collection. When Properties is null, the
                            // item ends up with an empty list instead of null.
                            var calculation = p.Calculations?.FirstOrDefault();
                            
                            // Debug logging for calculations
                            if (calculation != null)
                            {
                                _logger.LogInformation("  Property {PropertyName} has calculation: {Expression}", 
                                    p.PropertyName, calculation.Expression);
                            }
                            
                            // Name and PropertyName hold the same text, and Value and
                            // PropertyValue hold the same value, so the view model can be read
                            // through either pair.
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

        // GET: BundleTemplates/Details/5
        public async Task<IActionResult> Details(int id)
        {
            // Details loads every related navigation the page shows: properties with their
            // calculations, parent items and categories.
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                    .ThenInclude(i => i.Properties)
                        .ThenInclude(p => p.Calculations)
                .Include(t => t.Items)
                    .ThenInclude(i => i.ParentTemplateItem)
                .Include(t => t.Items)
                    .ThenInclude(i => i.Category)
                .FirstOrDefaultAsync(t => t.Id == id);

            // Unlike PrepareEditViewModel, this action separates the two failure cases: it returns
            // 404 for a missing id and Forbid for a template owned by another organization.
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
            // Delete first gathers reference counts that tell the confirmation page how widely the
            // template is used.
            _logger.LogInformation($"Delete GET called for bundle template ID: {id}");
            var template = await _context.BundleTemplates
                .Include(t => t.Items)
                    .ThenInclude(i => i.Category) // Include Category for each item
                .Include(t => t.Items)
                    .ThenInclude(i => i.Properties) // Include properties for count
                .FirstOrDefaultAsync(t => t.Id == id);
            
            // The counts below are computed before the ownership check further down; when that
            // check fails, Forbid is returned and the counts go unused.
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
                
                // The deleted-bundle count uses IgnoreQueryFilters, which also drops any global
                // filters on Bundles. That is why its query repeats the template's OrganizationId
                // explicitly.
                ViewBag.ActiveBundleCount = activeBundleCount;
                ViewBag.DeletedBundleCount = deletedBundleCount;
                ViewBag.TransferTemplateCount = transferTemplateCount;
                // TotalReferences adds all three counts. For example, 2 active bundles, 1
                // soft-deleted bundle and 3 transfer templates give 6.
                ViewBag.TotalReferences = activeBundleCount + deletedBundleCount + transferTemplateCount;
            }
            
            // A missing template reaches this point with no ViewBag values set and returns 404.
            if (template == null)
                return NotFound();
            
            // Verify the template belongs to the user's organization
            int organizationId = await GetUserOrganizationId();
            // This is the same organization check used in Details, so another organization's
            // template gets Forbid rather than a confirmation page.
            if (template.OrganizationId != organizationId)
                return Forbid();
                
            // The view receives the tracked entity itself, not a view model, and reads the counts
            // from ViewBag.
            return View(template);
        }
    }
}
