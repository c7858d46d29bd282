/*
 * Serves the location transfer list page and two JSON endpoints for it. GetTransfers loads the
 * current organization's transfer logs with their locations, items, users and job, narrows them by
 * optional status, date, job, location and initiator filters, and then shapes each one into a
 * table row with display text and HTML action buttons. GetGroupedItemsAtLocation returns the
 * non-deleted items at one location, grouped by template and name, with counts and item ids. Both
 * actions first resolve the signed-in user through UserManager to scope their queries by
 * OrganizationId. Both turn any exception into a 500 response.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    [Authorize(Policy = "ManageTransfers")]
    public partial class LocationTransfersController : Controller
    {
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<LocationTransfersController> _logger;
        private readonly ITransferApprovalService _approvalService;
        private readonly ITransferValidationService _validationService;
        private readonly ILocationPathHelper _locationPathHelper;
        private readonly ITransferCleanupService _transferCleanupService;
        private readonly IBarcodeService _barcodeService;
        private readonly ISalesOrderTransferService _salesOrderTransferService;
        private readonly IJobLifecycleService _jobLifecycleService;
        private readonly ISubUnitStockService _subUnits;

        /// <summary>
        /// Each dependency comes from dependency injection and is stored in a readonly field for
        /// the actions to use.
        /// </summary>
        public LocationTransfersController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            ILogger<LocationTransfersController> logger,
            ITransferApprovalService approvalService,
            ITransferValidationService validationService,
            ILocationPathHelper locationPathHelper,
            ITransferCleanupService transferCleanupService,
            IBarcodeService barcodeService,
            ISalesOrderTransferService salesOrderTransferService,
            IJobLifecycleService jobLifecycleService,
            ISubUnitStockService subUnits)
        {
            _context = context;
            _userManager = userManager;
            _logger = logger;
            _approvalService = approvalService;
            _validationService = validationService;
            _locationPathHelper = locationPathHelper;
            _transferCleanupService = transferCleanupService;
            _barcodeService = barcodeService;
            _salesOrderTransferService = salesOrderTransferService;
            _jobLifecycleService = jobLifecycleService;
            _subUnits = subUnits;
        }
        // GET: LocationTransfers
        public async Task<IActionResult> Index()
        {
            // Returns the view without a model.
            return View();
        }

        // GET: LocationTransfers/GetTransfers
        [HttpGet]
        public async Task<IActionResult> GetTransfers(string? statusFilter = null, string? dateRangeFilter = "", string? jobFilter = "", int? sourceLocationId = null, int? destinationLocationId = null, string? initiatedBy = "")
        {
            try
            {
                // The user's OrganizationId scopes the query below, so only transfers belonging to
                // that organization can be returned.
                var user = await _userManager.GetUserAsync(User);
                // The row projection runs in memory after ToListAsync, so every navigation
                // property it reads must be eager-loaded here.
                var transfersQuery = _context.LocationTransferLogs
                    .Include(t => t.SourceLocation)
                    .Include(t => t.DestinationLocation)
                    .Include(t => t.TransferItems)
                        .ThenInclude(ti => ti.Item)
                    .Include(t => t.InitiatedBy)
                    .Include(t => t.CompletedBy)
                    .Include(t => t.Job)
                    .Where(t => t.OrganizationId == user.OrganizationId)
                    .AsQueryable();

                // Debug log
                _logger.LogInformation($"GetTransfers called with statusFilter='{statusFilter}', dateRangeFilter='{dateRangeFilter}', jobFilter='{jobFilter}'");

                // Apply status filter
                // Only default to "Active" on initial page load (when no filter params at all)
                // If user explicitly selects "All" via dropdown, directly set statusFilter to empty string before calling API
                if (!Request.Query.ContainsKey("statusFilter"))
                {
                    // Initial load: no statusFilter param at all → default to Active
                    statusFilter = "Active";
                    _logger.LogInformation("No statusFilter parameter provided (initial load), defaulting to Active");
                }
                else if (string.IsNullOrEmpty(statusFilter))
                {
                    // DataTables calling API with empty parameter (user clicked "All")
                    _logger.LogInformation("statusFilter is empty/null, showing all statuses");
                    statusFilter = ""; // Normalize to empty string for consistency
                }

                // After the step above, an empty value means no status filter. A request with no
                // parameter gets "Active", one with "?statusFilter=" gets every status, and one
                // with "?statusFilter=Pending" is parsed as an enum name.
                if (!string.IsNullOrEmpty(statusFilter))
                {
                    if (statusFilter == "Active")
                    {
                        // "Active" keeps every status except the three end states: Completed,
                        // Cancelled and Rejected.
                        transfersQuery = transfersQuery.Where(t =>
                            t.Status != TransferStatus.Completed &&
                            t.Status != TransferStatus.Cancelled &&
                            t.Status != TransferStatus.Rejected);
                    }
                    else if (statusFilter == "InTransit")
                    {
                        // "InTransit" is a group label covering four statuses, not only
                        // TransferStatus.InTransit itself.
                        transfersQuery = transfersQuery.Where(t =>
                            t.Status == TransferStatus.Approved ||
                            t.Status == TransferStatus.InTransit ||
                            t.Status == TransferStatus.PartiallyReceived ||
                            t.Status == TransferStatus.ReceivedWithExceptions);
                    }
                    else if (Enum.TryParse<TransferStatus>(statusFilter, out var status))
                    {
                        // Enum.TryParse is case-sensitive here, and text that matches no enum name
                        // adds no condition. For example, "pending" or "Bogus" leaves every status
                        // in the results.
                        transfersQuery = transfersQuery.Where(t => t.Status == status);
                    }
                }

                // Apply date range filter
                if (!string.IsNullOrEmpty(dateRangeFilter))
                {
                    var now = DateTime.UtcNow;
                    var startDate = now;

                    // A value that matches no case leaves startDate at the current instant, so
                    // only transfers dated at or after now pass the filter.
                    switch (dateRangeFilter)
                    {
                        case "today":
                            // This is midnight UTC of the current day.
                            startDate = now.Date;
                            break;
                        case "week":
                            // This is a rolling window of exactly seven days back from the current
                            // time, not from the start of a day.
                            startDate = now.AddDays(-7);
                            break;
                        case "month":
                            // AddMonths clamps to the last valid day. From the 31st of a month,
                            // the start falls on the 30th, or earlier if the previous month is
                            // shorter.
                            startDate = now.AddMonths(-1);
                            break;
                        case "3months":
                            startDate = now.AddMonths(-3);
                            break;
                        case "6months":
                            startDate = now.AddMonths(-6);
                            break;
                        case "year":
                            // This is midnight on January 1 of the current UTC year.
                            startDate = new DateTime(now.Year, 1, 1);
                            break;
                    }

                    // The filter tests TransferDate, while the ordering below uses CreatedAt, so
                    // the two dates can differ for the same row.
                    transfersQuery = transfersQuery.Where(t => t.TransferDate >= startDate);
                }

                // Apply job filter
                if (!string.IsNullOrEmpty(jobFilter))
                {
                    if (jobFilter == "job")
                    {
                        // A transfer counts as a job transfer if either the flag is set or a JobId
                        // is present. The "nonjob" branch requires both to be absent, so the two
                        // sets never overlap. Any other value adds no condition.
                        transfersQuery = transfersQuery.Where(t => t.IsJobTransfer || t.JobId.HasValue);
                    }
                    else if (jobFilter == "nonjob")
                    {
                        transfersQuery = transfersQuery.Where(t => !t.IsJobTransfer && !t.JobId.HasValue);
                    }
                }

                // Apply location filters
                if (sourceLocationId.HasValue)
                {
                    transfersQuery = transfersQuery.Where(t => t.SourceLocationId == sourceLocationId.Value);
                }

                if (destinationLocationId.HasValue)
                {
                    transfersQuery = transfersQuery.Where(t => t.DestinationLocationId == destinationLocationId.Value);
                }

                // Apply initiated by filter
                if (!string.IsNullOrEmpty(initiatedBy))
                {
                    // This is an exact match on the initiating user's id, not on the user name
                    // shown in the row.
                    transfersQuery = transfersQuery.Where(t => t.InitiatedById == initiatedBy);
                }

                // Rows come back newest first by CreatedAt, and all shaping below runs on this
                // in-memory list.
                var transfers = await transfersQuery
                    .OrderByDescending(t => t.CreatedAt)
                    .ToListAsync();

                // Materialize and reassign to fix local variable scoping issue
                var transferList = transfers;

                // Missing items show as "Unknown Item", and missing locations show as "(Deleted
                // Location)". For a destination named "Customer: Acme - Dock 2", the text after
                // the last " - " is kept, giving "Dock 2", and destinationLocationId becomes null.
                // If such a name has no " - ", LastIndexOf returns -1, so Substring(2) drops only
                // the first two characters. The Details link is added to every row. The Scan
                // button is added only for Pending, Approved, InTransit, PartiallyReceived and
                // ReceivedWithExceptions.
                var result = transferList
                    .Select(t => new
                    {
                        id = t.Id,
                        date = t.TransferDate.ToString("MM/dd/yyyy HH:mm"),
                        items = string.Join(", ", t.TransferItems.Select(ti => ti.Item?.Name ?? "Unknown Item")),
                        itemIds = t.TransferItems.Select(ti => new { ItemId = ti.Item?.Id, ItemName = ti.Item?.Name ?? "Unknown Item" }).ToList(),
                        source = t.SourceLocation != null ? t.SourceLocation.Name : "(Deleted Location)",
                        sourceLocationId = t.SourceLocation != null ? t.SourceLocationId : null,
                        destination = t.DestinationLocation != null
                            ? t.DestinationLocation.Name.StartsWith("Customer:")
                                ? t.DestinationLocation.Name.Substring(t.DestinationLocation.Name.LastIndexOf(" - ") + 3)
                                : t.DestinationLocation.Name
                            : "(Deleted Location)",
                        destinationLocationId = t.DestinationLocation != null && !t.DestinationLocation.Name.StartsWith("Customer:")
                            ? t.DestinationLocationId
                            : null,
                        status = t.Status.ToString(),
                        initiatedByName = t.InitiatedBy.UserName,
                        jobNumber = t.Job?.JobNumber,
                        jobId = t.JobId,
                        isJobTransfer = t.IsJobTransfer,
                        actionButtons = $@"<a href='/LocationTransfers/Details/{t.Id}' class='btn btn-info btn-sm me-1' data-bs-toggle='tooltip' title='View Details'><i class='fas fa-info-circle'></i></a>" +
                                        (t.Status == TransferStatus.Pending || t.Status == TransferStatus.Approved || t.Status == TransferStatus.InTransit || t.Status == TransferStatus.PartiallyReceived || t.Status == TransferStatus.ReceivedWithExceptions ?
                                            $"<button class='btn btn-success btn-sm me-1' onclick='openScanModal({t.Id})' data-bs-toggle='tooltip' title='Scan Items'><i class='fas fa-barcode'></i></button>" : string.Empty)
                    })
                    .ToList();

                _logger.LogInformation($"Returning {result.Count} transfers. Status filter applied: '{statusFilter}'");

                // Log the status values being returned for debugging
                if (result.Any())
                {
                    // The log line summarizes rows per status string, for example "Pending: 3,
                    // InTransit: 1".
                    var statusCounts = result.GroupBy(t => t.status).Select(g => $"{g.Key}: {g.Count()}");
                    _logger.LogInformation($"Transfer statuses: {string.Join(", ", statusCounts)}");
                }

                // The anonymous objects serialize with the lowercase property names given above,
                // which are the field names the caller receives.
                return Json(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching transfers");
                // The 500 response body is a plain message string, unlike the JSON error object
                // returned by GetGroupedItemsAtLocation.
                return StatusCode(500, "Error fetching transfers");
            }
        }

        // GET: LocationTransfers/GetGroupedItemsAtLocation
        [HttpGet]
        public async Task<IActionResult> GetGroupedItemsAtLocation(int locationId, string searchTerm = "")
        {
            try
            {
                var user = await _userManager.GetUserAsync(User);
                if (user == null)
                {
                    // An unresolved user gets a 401 with a JSON error instead of an exception, so
                    // the organization filter below always has a user to read.
                    return Unauthorized(new { error = "User not authenticated" });
                }

                // Get items at this location
                var itemsQuery = _context.Items
                    .Include(i => i.Template)
                    .Include(i => i.Categories)
                    .Where(i => i.LocationId == locationId && !i.IsDeleted && i.OrganizationId == user.OrganizationId);

                // Apply search filter if provided
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    // The search term is matched against the item name, the description (only when
                    // not null) and the template name. Whether Contains ignores case depends on
                    // how the database provider and its collation translate it.
                    itemsQuery = itemsQuery.Where(i =>
                        i.Name.Contains(searchTerm) ||
                        (i.Description != null && i.Description.Contains(searchTerm)) ||
                        (i.Template != null && i.Template.Name.Contains(searchTerm)));
                }

                // Materialize the query to avoid scoping issues in the LINQ pipeline
                var items = await itemsQuery.ToListAsync();

                // Group by TemplateId and Name - use the materialized list
                var grouped = items
                    .GroupBy(i => new { i.TemplateId, i.Name })
                    .Select(g => new
                    {
                        templateId = g.Key.TemplateId,
                        name = g.Key.Name,
                        category = g.First().Categories.FirstOrDefault()?.Name ?? "Uncategorized",
                        count = g.Count(),
                        description = g.First().Description,
                        barcode = "",
                        itemIds = g.Select(i => i.Id).ToList()
                    })
                    .OrderBy(g => g.name)
                    .ToList();

                // Items are grouped by TemplateId and Name together, so items with the same name
                // but different templates form separate rows. Category and description come from
                // the first item in each group, barcode is always an empty string, and itemIds
                // lists every id in the group. For example, three "Drill" items on template 5 give
                // count 3 and three ids. The rows are sorted by name.
                return Json(new { success = true, items = grouped });
            }
            catch (Exception ex)
            {
                // The location id is logged as a structured parameter, so the failing location can
                // be filtered in the logs.
                _logger.LogError(ex, "Error getting grouped items at location {LocationId}", locationId);
                return StatusCode(500, new { error = "Error retrieving items" });
            }
        }
    }
}
