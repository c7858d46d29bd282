/*
 * Serves the purchase order list, detail and creation pages, scoped to the signed-in user's
 * organization. Each action resolves the current user through UserManager, returns Unauthorized
 * when none is found, and then limits every query to that user's OrganizationId. Index builds one
 * filtered query step by step and runs it once. Details loads a single order with its items,
 * shipments and receiving sessions. The GET and POST Create actions show and accept the form, and
 * both call PopulateDropdowns whenever the form is displayed.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManagePurchaseOrders")]
    public partial class PurchaseOrdersController : Controller
    {
        /// <summary>
        /// Supplied by dependency injection through the constructor for each controller instance.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<PurchaseOrdersController> _logger;
        private readonly IDefaultCategoryService _defaultCategoryService;
        public PurchaseOrdersController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<PurchaseOrdersController> logger,
            IDefaultCategoryService defaultCategoryService)
        {
            _context = context;
            _userManager = userManager;
            _logger = logger;
            _defaultCategoryService = defaultCategoryService;
        }

        // GET: PurchaseOrders
        public async Task<IActionResult> Index(
            PurchaseOrderStatus? status,
            int? vendorId,
            string? searchTerm,
            DateTime? dateFrom,
            DateTime? dateTo,
            bool overdueOnly = false)
        {
            // GetUserAsync returns null when the principal's id matches no stored user, so a valid
            // cookie for a removed account still gets Unauthorized.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // The query is deferred, so each filter below joins the same statement and nothing
            // runs until ToListAsync. Soft-deleted orders are excluded here.
            var purchaseOrders = _context.PurchaseOrders
                .Include(po => po.Vendor)
                .Include(po => po.ReceivingLocation)
                .Include(po => po.Items)
                .Include(po => po.Shipments)
                .Where(po => po.OrganizationId == user.OrganizationId && !po.IsDeleted);

            // Apply filters
            if (status.HasValue)
            {
                // Filters combine with AND, so each supplied parameter narrows the result further.
                purchaseOrders = purchaseOrders.Where(po => po.Status == status.Value);
            }

            if (vendorId.HasValue)
            {
                purchaseOrders = purchaseOrders.Where(po => po.VendorId == vendorId.Value);
            }

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // Matches a substring of the order number, external number, vendor name or any
                // shipment tracking number. EF translates this to SQL, so case sensitivity follows
                // the database collation.
                purchaseOrders = purchaseOrders.Where(po =>
                    po.OrderNumber.Contains(searchTerm) ||
                    po.ExternalOrderNumber.Contains(searchTerm) ||
                    po.VendorName.Contains(searchTerm) ||
                    po.Shipments.Any(s => s.TrackingNumber.Contains(searchTerm)));
            }

            if (dateFrom.HasValue)
            {
                // Taking Date drops any time part, so the whole starting day is included.
                var fromDate = dateFrom.Value.Date;
                purchaseOrders = purchaseOrders.Where(po => po.OrderDate >= fromDate);
            }

            if (dateTo.HasValue)
            {
                // Include the whole day of dateTo
                var toDateExclusive = dateTo.Value.Date.AddDays(1);
                // For a dateTo on day D, the bound becomes midnight of D+1. An order at 23:59 on D
                // is kept, and one at midnight of D+1 is not.
                purchaseOrders = purchaseOrders.Where(po => po.OrderDate < toDateExclusive);
            }

            if (overdueOnly)
            {
                // Today is the server's local date. An order counts as overdue only if it has an
                // expected date strictly before today and any status other than Received. Orders
                // with no expected date never match.
                var today = DateTime.Today;
                purchaseOrders = purchaseOrders.Where(po =>
                    po.ExpectedDeliveryDate.HasValue &&
                    po.ExpectedDeliveryDate.Value < today &&
                    po.Status != PurchaseOrderStatus.Received);
            }

            // Newest-created orders come first.
            var orders = await purchaseOrders
                .OrderByDescending(po => po.CreatedAt)
                .ToListAsync();

            // Keep filters on the view for reuse
            ViewBag.Vendors = new SelectList(
                await _context.Vendors
                    .Where(v => v.OrganizationId == user.OrganizationId && v.IsActive)
                    .OrderBy(v => v.Name)
                    .ToListAsync(),
                "Id",
                "Name",
                vendorId);

            // The current filter values go back to the view so the form keeps them. The vendor
            // list built above holds only active vendors and preselects vendorId. Dates use
            // yyyy-MM-dd, the format HTML date inputs read.
            ViewBag.CurrentStatus = status;
            ViewBag.CurrentVendorId = vendorId;
            ViewBag.CurrentSearchTerm = searchTerm;
            ViewBag.CurrentDateFrom = dateFrom?.ToString("yyyy-MM-dd");
            ViewBag.CurrentDateTo = dateTo?.ToString("yyyy-MM-dd");
            ViewBag.CurrentOverdueOnly = overdueOnly;

            return View(orders);
        }

        // GET: PurchaseOrders/Details
        public async Task<IActionResult> Details(int? id)
        {
            // A missing id is rejected before the user lookup.
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Items and Shipments are each included more than once because every ThenInclude chain
            // follows a single path. Matching OrganizationId in the same predicate means another
            // organization's order gives NotFound, the same result as an id that does not exist.
            var purchaseOrder = await _context.PurchaseOrders
                .Include(po => po.Vendor)
                .Include(po => po.ReceivingLocation)
                .Include(po => po.CreatedBy)
                .Include(po => po.UpdatedBy)
                .Include(po => po.ReceivedBy)
                .Include(po => po.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(po => po.Items)
                    .ThenInclude(i => i.BundleTemplate)
                .Include(po => po.Items)
                    .ThenInclude(i => i.Shipment)
                .Include(po => po.Shipments)
                    .ThenInclude(s => s.Items)
                    .ThenInclude(i => i.ItemTemplate)
                .Include(po => po.Shipments)
                    .ThenInclude(s => s.Items)
                    .ThenInclude(i => i.BundleTemplate)
                .Include(po => po.ReceivingSessions)
                    .ThenInclude(rs => rs.ReceivedItems)
                .FirstOrDefaultAsync(po => po.Id == id && po.OrganizationId == user.OrganizationId);

            if (purchaseOrder == null)
            {
                return NotFound();
            }

            return View(purchaseOrder);
        }

        // GET: PurchaseOrders/Create
        public async Task<IActionResult> Create(int? vendorId)
        {
            // The form starts with today's order date and any vendorId passed in the query string.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // Fills the select lists for this organization, which the view needs to render.
            await PopulateDropdowns(user.OrganizationId);

            var model = new CreatePurchaseOrderViewModel
            {
                OrderDate = DateTime.Today,
                VendorId = vendorId
            };

            return View(model);
        }

        // POST: PurchaseOrders/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(CreatePurchaseOrderViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Unauthorized();
            }

            // A posted vendor id must belong to the user's organization. Otherwise the added error
            // makes ModelState invalid and the form is shown again. A null VendorId passes this
            // check.
            if (model.VendorId.HasValue &&
                !await _context.Vendors.AnyAsync(v => v.Id == model.VendorId.Value && v.OrganizationId == user.OrganizationId))
            {
                ModelState.AddModelError(nameof(model.VendorId), "The selected vendor is not available.");
            }

            if (ModelState.IsValid)
            {
                // New orders always start as Draft, and Currency falls back to USD when null.
                // OrganizationId and CreatedById come from the user, not from the form.
                var purchaseOrder = new PurchaseOrder
                {
                    OrderNumber = model.OrderNumber,
                    ExternalOrderNumber = model.ExternalOrderNumber,
                    VendorId = model.VendorId,
                    VendorName = model.VendorName,
                    VendorContactEmail = model.VendorContactEmail,
                    VendorContactPhone = model.VendorContactPhone,
                    OrderDate = model.OrderDate,
                    ExpectedDeliveryDate = model.ExpectedDeliveryDate,
                    TotalCost = model.TotalCost,
                    Currency = model.Currency ?? "USD",
                    ReceivingLocationId = model.ReceivingLocationId,
                    Status = PurchaseOrderStatus.Draft,
                    Notes = model.Notes,
                    OrganizationId = user.OrganizationId,
                    CreatedById = user.Id
                };

                _context.PurchaseOrders.Add(purchaseOrder);
                // The order is saved first, giving it the Id the redirect uses. Changes made by
                // UpdatePurchaseOrderStatus are then stored by the second save.
                await _context.SaveChangesAsync();

                UpdatePurchaseOrderStatus(purchaseOrder);
                await _context.SaveChangesAsync();

                // TempData carries the message across the redirect to Details.
                TempData["Success"] = "Purchase order created successfully.";
                return RedirectToAction(nameof(Details), new { id = purchaseOrder.Id });
            }

            // Dropdown data does not survive between requests, so it is loaded again before the
            // invalid form is redisplayed.
            await PopulateDropdowns(user.OrganizationId);
            return View(model);
        }
    }
}
