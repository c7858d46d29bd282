/*
 * Serves the sales order pages and the JSON actions behind them, and scopes every query to the
 * organization taken from the caller's "OrganizationId" claim. The transfer actions move a
 * location transfer from Pending to InTransit and then to Completed. Each step records an update
 * entry on the linked order through AddSOUpdateEntry and calls SaveChangesAsync. Only after that
 * does it ask the transfer service to recalculate the order's status, and it returns that status
 * so the page can refresh its badge without reloading. Completing a transfer also moves its items
 * to the destination, and soft-deletes them when the destination consumes stock. Return lookups
 * are handed to the item return service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels;

namespace Flex.Controllers;

/// <summary>
/// Manages sales orders - reservations of stock for specific customers
/// </summary>
[Authorize(Policy = "ManageSalesOrders")]
public partial class SalesOrdersController : Controller
{
    /// <summary>
    /// The one context used for every query and save here. AddSOUpdateEntry is always called before
    /// SaveChangesAsync, so any changes it stages on this context are saved in the same call as the
    /// transfer changes.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Creates transfers and recalculates an order's status. Both recalculation calls here come
    /// after SaveChangesAsync, so a recalculation that reads the database sees the transfer's new
    /// state.
    /// </summary>
    private readonly ISalesOrderTransferService _salesOrderTransferService;
    private readonly ILocationPathHelper _locationPathHelper;
    private readonly ILogger<SalesOrdersController> _logger;
    private readonly IBarcodeService _barcodeService;
    private readonly IItemReturnService _itemReturnService;

    /// <summary>
    /// All dependencies are supplied by ASP.NET Core dependency injection.
    /// </summary>
    public SalesOrdersController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ISalesOrderTransferService salesOrderTransferService,
        ILocationPathHelper locationPathHelper,
        ILogger<SalesOrdersController> logger,
        IBarcodeService barcodeService,
        IItemReturnService itemReturnService)
    {
        _context = context;
        _userManager = userManager;
        _salesOrderTransferService = salesOrderTransferService;
        _locationPathHelper = locationPathHelper;
        _logger = logger;
        _barcodeService = barcodeService;
        _itemReturnService = itemReturnService;
    }

    // GET: SalesOrders
    public async Task<IActionResult> Index()
    {
        // A missing or empty claim gives 401. A value that is present but not numeric makes
        // int.Parse throw a FormatException.
        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId))
        {
            return Unauthorized();
        }
        int organizationId = int.Parse(orgId);
        // Loads the customer, delivery address, items and invoices the list view needs. Orders are
        // sorted newest date first, and orders on the same date are sorted by higher Id first.
        var salesOrders = await _context.SalesOrders
            .Include(so => so.Customer)
            .Include(so => so.DeliveryAddress)
            .Include(so => so.Items)
            .Include(so => so.Invoices)
            .Where(so => so.OrganizationId == organizationId)
            .OrderByDescending(so => so.OrderDate)
            .ThenByDescending(so => so.Id)
            .ToListAsync();

        return View(salesOrders);
    }

    // GET: SalesOrders/Create
    public async Task<IActionResult> Create()
    {
        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId))
        {
            return Unauthorized();
        }
        int organizationId = int.Parse(orgId);
        // Get organization settings for defaults
        var settings = await _context.OrganizationSettings
            .FirstOrDefaultAsync(os => os.OrganizationId == organizationId);

        // When the organization has no settings row, the defaults are "Due on Receipt" terms and a
        // 0 tax rate. OrderDate uses the server's local time, not UTC.
        var model = new CreateSalesOrderViewModel
        {
            OrderDate = DateTime.Now,
            PaymentTerms = settings?.DefaultPaymentTerms ?? "Due on Receipt",
            TaxRate = settings?.DefaultTaxRate ?? 0
        };

        // The customer dropdown leaves out customers with Difficult status and soft-deleted ones,
        // sorts by name, and uses Id as the value and Name as the text.
        ViewBag.Customers = new SelectList(
            await _context.Customers
                .Where(c => c.OrganizationId == organizationId
                         && c.CustomerStatus != CustomerStatus.Difficult
                         && !c.IsDeleted)
                .OrderBy(c => c.Name)
                .ToListAsync(),
            "Id", "Name");

        return View(model);
    }

    // GET: SalesOrders/Edit/5
    public IActionResult Edit(int? id)
    {
        // Edit has no view of its own. A null id gives 404, and any other id redirects to Details,
        // where editing is done inline.
        if (id == null)
        {
            return NotFound();
        }

        // Redirect to Details where edit is handled inline
        return RedirectToAction(nameof(Details), new { id });
    }


    /// <summary>
    /// Creates a transfer plan for a sales order
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateTransfer(int id)
    {
        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId))
        {
            return Unauthorized();
        }
        int organizationId = int.Parse(orgId);
        var user = await _userManager.GetUserAsync(User);

        // The organization filter is part of the query, so an order belonging to another
        // organization is reported the same way as one that does not exist.
        var salesOrder = await _context.SalesOrders
            .Include(so => so.Items)
            .Include(so => so.SourceLocations)
            .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

        if (salesOrder == null)
            return Json(new { success = false, message = "Sales order not found" });

        // Status is compared as an exact string, so only "Cancelled" and "Complete" are refused
        // here.
        if (salesOrder.Status == "Cancelled" || salesOrder.Status == "Complete")
            return Json(new { success = false, message = $"Cannot create transfer for order with status: {salesOrder.Status}" });

        try
        {
            // user! assumes GetUserAsync found a user. If it did not, the dereference throws
            // inside the try, and the catch returns the exception message as a failure.
            var transfer = await _salesOrderTransferService.CreateTransferForSalesOrderAsync(
                salesOrder.Id,
                user!.Id
            );

            // Log transfer creation
            var userDisplayName = (user.FirstName + " " + user.LastName).Trim();
            // The display name is trimmed so that a missing first or last name leaves no stray
            // space. For example, "Ann" plus an empty last name gives "Ann".
            AddSOUpdateEntry(salesOrder.Id, SalesOrderUpdateType.StatusChange,
                "Transfer created", user.Email, userDisplayName);
            // The entry is saved before recalculation so the recalculated status reflects a
            // committed state.
            await _context.SaveChangesAsync();

            // Return updated status so the badge can update without a page reload
            string? newStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(salesOrder.Id);

            // newStatus may be null; the response carries whatever the service returned.
            return Json(new
            {
                success = true,
                message = "Transfer created successfully",
                transferId = transfer.Id,
                newStatus
            });
        }
        catch (Exception ex)
        {
            // Every exception, including any from the service, becomes success=false with the
            // exception text. The HTTP status is still 200 because Json returns an OK result.
            return Json(new { success = false, message = $"Error creating transfer: {ex.Message}" });
        }
    }

    /// <summary>
    /// Marks a transfer as in transit (after scanning is complete)
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CompleteTransferScanning(int transferId)
    {
        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId))
        {
            return Unauthorized();
        }
        int organizationId = int.Parse(orgId);
        var user = await _userManager.GetUserAsync(User);
        // Don't need to include transfer items here - just updating the status
        try
        {
            // The query is scoped by organization, so a transfer id from another organization
            // gives "Transfer not found".
            var transfer = await _context.LocationTransferLogs
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }

            // Only a Pending transfer can be dispatched; calling again once it is InTransit
            // returns an error rather than logging a second dispatch.
            if (transfer.Status == TransferStatus.Pending)
            {
                // Only these three fields change. IsPendingSync is set whenever a transfer or item
                // is modified in this controller.
                transfer.Status = TransferStatus.InTransit;
                transfer.UpdatedAt = DateTime.UtcNow;
                transfer.IsPendingSync = true;

                // Log "Dispatched" event on the Sales Order if linked
                if (transfer.SalesOrderId.HasValue)
                {
                    // This is reached only for a Pending transfer linked to an order, and it
                    // relies on the user having been found.
                    var dispatchUser = user!;
                    var dispatchUserName = (dispatchUser.FirstName + " " + dispatchUser.LastName).Trim();
                    AddSOUpdateEntry(transfer.SalesOrderId.Value, SalesOrderUpdateType.StatusChange,
                        "Transfer dispatched", dispatchUser.Email, dispatchUserName);
                }

                // Saves the status change and any staged update entry together, before the status
                // is recalculated.
                await _context.SaveChangesAsync();

                // Return updated sales order status if transfer is linked to a sales order
                if (transfer.SalesOrderId.HasValue)
                {
                    string? newStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(transfer.SalesOrderId.Value);
                    return Json(new { success = true, message = "Transfer status updated to In Transit.", statusUpdated = true, newStatus });
                }

                // A transfer with no linked order returns no status fields, so the client has
                // nothing to refresh.
                return Json(new { success = true, message = "Transfer status updated to In Transit" });
            }
            else
            {
                // The current status is included in the message, for example "Transfer is already
                // in InTransit status".
                return Json(new { success = false, message = $"Transfer is already in {transfer.Status} status" });
            }
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = $"Error updating transfer status: {ex.Message}" });
        }
    }

    /// <summary>
    /// Marks a transfer as completed (from sales order Complete button)
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CompleteTransferFromSalesOrder(int transferId)
    {
        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId))
        {
            return Unauthorized();
        }
        int organizationId = int.Parse(orgId);
        var user = await _userManager.GetUserAsync(User);

        try
        {
            // Get the transfer with all related data
            var transfer = await _context.LocationTransferLogs
                .Include(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .Include(t => t.DestinationLocation)
                    .ThenInclude(l => l.LocationType)
                .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

            if (transfer == null)
            {
                return Json(new { success = false, message = "Transfer not found" });
            }

            // AtWaypoint is accepted as well as InTransit, so a transfer can be completed straight
            // from a waypoint without going through CompleteTransferScanning; Pending, Completed and
            // other states are refused.
            if (transfer.Status != TransferStatus.InTransit && transfer.Status != TransferStatus.AtWaypoint)
            {
                // Pending, Completed and any other status stop here before anything is changed.
                return Json(new { success = false, message = $"Transfer must be In Transit to complete. Current status: {transfer.Status}" });
            }

            // If transfer has waypoints, check if all waypoints are completed
            if (transfer.HasWaypoints && transfer.CurrentWaypointId != null)
            {
                // Load waypoints if not already loaded
                await _context.Entry(transfer).Collection(t => t.Waypoints).LoadAsync();

                // Waypoints are sorted by WaypointOrder so the last one is the final stop. With
                // orders 1, 2 and 3, a current waypoint of order 2 is refused and a current
                // waypoint of order 3 is allowed.
                var waypoints = transfer.Waypoints.OrderBy(w => w.WaypointOrder).ToList();
                var currentWaypoint = waypoints.FirstOrDefault(w => w.Id == transfer.CurrentWaypointId);
                var lastWaypoint = waypoints.LastOrDefault();

                // Only allow completion if we've reached the last waypoint
                if (currentWaypoint != null && lastWaypoint != null && currentWaypoint.Id != lastWaypoint.Id)
                {
                    return Json(new
                    {
                        success = false,
                        message = "Transfer has more waypoints to reach before completion. Please complete all waypoints first."
                    });
                }
            }

            // Check if destination location consumes inventory
            var destinationLocation = transfer.DestinationLocation;
            // Either flag counts as consuming, and a missing destination or location type counts
            // as not consuming.
            bool consumesInventory = destinationLocation?.LocationType?.ConsumesInventory == true
                                   || destinationLocation?.LocationType?.IsJobSite == true;

            // Mark transfer as completed
            transfer.Status = TransferStatus.Completed;
            transfer.UpdatedAt = DateTime.UtcNow;
            transfer.IsPendingSync = true;

            // Update all transfer items and their items
            foreach (var transferItem in transfer.TransferItems)
            {
                // Transfer items without a destination are left untouched: their status is not set
                // to Delivered and their items are not moved.
                if (transferItem.DestinationLocationId.HasValue)
                {
                    // Mark transfer item as complete
                    transferItem.Status = TransferItemStatus.Delivered;
                    // A picked quantity wins over the planned one. With Quantity 5 and 4 picked, 4
                    // is delivered; with nothing picked recorded, 5 is delivered.
                    transferItem.QuantityDelivered = transferItem.QuantityPicked ?? transferItem.Quantity;
                    transferItem.IsPendingSync = true;

                    // Parse GroupedItemIds if available
                    List<Item> itemsToMove = new List<Item>();

                    // GroupedItemIds is read as a comma list. "12, 15,,x" yields 12 and 15,
                    // because the empty entry is dropped and "x" parses to 0, which the id > 0
                    // filter removes.
                    if (!string.IsNullOrEmpty(transferItem.GroupedItemIds))
                    {
                        // Multiple grouped items - parse all IDs
                        var groupedIds = transferItem.GroupedItemIds
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(id => int.TryParse(id.Trim(), out var parsedId) ? parsedId : 0)
                            .Where(id => id > 0)
                            .ToList();

                        // Fetches all grouped items in one query. Ids with no matching row, and
                        // items already deleted, are simply missing, and the logged count shows
                        // how many were found.
                        itemsToMove = await _context.Items
                            .Where(i => groupedIds.Contains(i.Id) && !i.IsDeleted)
                            .ToListAsync();

                        _logger.LogInformation("Transfer item {TransferItemId} has GroupedItemIds: {GroupedItemIds} - found {Count} items",
                            transferItem.Id, transferItem.GroupedItemIds, itemsToMove.Count);
                    }
                    else
                    {
                        // Single item
                        itemsToMove = await _context.Items
                            .Where(i => i.Id == transferItem.ItemId && !i.IsDeleted)
                            .ToListAsync();

                        // In the single-item path, items that are already soft-deleted are not
                        // moved either.
                        _logger.LogInformation("Transfer item {TransferItemId} has no GroupedItemIds - using single item {ItemId}",
                            transferItem.Id, transferItem.ItemId);
                    }

                    _logger.LogInformation("Moving {Count} items from transfer item {TransferItemId} to location {LocationId}",
                        itemsToMove.Count, transferItem.Id, transferItem.DestinationLocationId.Value);

                    // Move ALL items in the group to destination
                    foreach (var item in itemsToMove)
                    {
                        // Update item location
                        item.LocationId = transferItem.DestinationLocationId.Value;
                        // Clearing both transit markers releases the item from this transfer at
                        // its new location.
                        item.IsInTransit = false;
                        item.ActiveTransferId = null;
                        item.IsPendingSync = true;

                        // If consumed at destination, mark as deleted (consumed)
                        if (consumesInventory)
                        {
                            // Consumption is recorded as a soft delete, with a note appended to
                            // the description that names the destination and the UTC time, for
                            // example "[CONSUMED at Site A on 2000-01-01 09:30 - Sales Order
                            // Transfer]".
                            item.IsDeleted = true;
                            var consumptionServiceNote = $"[CONSUMED at {transfer.DestinationLocation?.Name} on {DateTime.UtcNow:yyyy-MM-dd HH:mm} - Sales Order Transfer]";
                            item.Description = string.IsNullOrEmpty(item.Description)
                                ? consumptionServiceNote
                                : item.Description + " " + consumptionServiceNote;
                        }

                        // Update marks the whole entity as modified, so every column of the item
                        // is written on save, not only the ones changed above.
                        _context.Items.Update(item);
                    }
                }
            }

            // Log "Transfer completed" on the Sales Order if linked
            if (transfer.SalesOrderId.HasValue)
            {
                // The entry is added before the single save below, so it is written together with
                // the transfer and item changes.
                var completeUserName = (user!.FirstName + " " + user.LastName).Trim();
                AddSOUpdateEntry(transfer.SalesOrderId.Value, SalesOrderUpdateType.StatusChange,
                    "Transfer completed — items delivered", user.Email, completeUserName);
            }

            // One call saves the transfer status, the transfer items, the moved or consumed items
            // and the update entry. An exception here goes to the catch, which logs it and reports
            // failure.
            await _context.SaveChangesAsync();

            // Recalculate Sales Order status if transfer is linked to a sales order
            if (transfer.SalesOrderId.HasValue)
            {
                // Runs only after the save, so the recalculated order status takes the delivered
                // items into account.
                var newStatus = await _salesOrderTransferService.RecalculateSalesOrderStatusAsync(transfer.SalesOrderId.Value);
                _logger.LogInformation(
                    "Transfer {TransferId} completed. Sales Order status recalculated to {NewStatus} by user {UserId}",
                    transferId, newStatus, user!.Id);

                return Json(new
                {
                    success = true,
                    message = $"Transfer completed. Order status: {newStatus}.",
                    statusUpdated = true,
                    newStatus
                });
            }

            _logger.LogInformation(
                "Transfer {TransferId} completed from sales order by user {UserId}",
                transferId, user!.Id);

            return Json(new { success = true, message = "Transfer completed successfully" });
        }
        catch (Exception ex)
        {
            // The full exception is logged on the server, while the client gets only its message.
            _logger.LogError(ex,
                "Error completing transfer {TransferId}",
                transferId);
            return Json(new { success = false, message = $"Error completing transfer: {ex.Message}" });
        }
    }

    // ==================== CANCEL ====================

    /// <summary>
    /// GET: SalesOrders/Cancel/{id} — Show cancellation confirmation page
    /// </summary>
    public async Task<IActionResult> Cancel(int? id)
    {
        // Unlike Create and Index, this checks the route id before reading the organization claim.
        if (id == null) return NotFound();

        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId)) return Unauthorized();
        int organizationId = int.Parse(orgId);

        var salesOrder = await _context.SalesOrders
            .Include(so => so.Customer)
            .FirstOrDefaultAsync(so => so.Id == id && so.OrganizationId == organizationId);

        if (salesOrder == null) return NotFound();

        // Closed orders go back to Details, and TempData keeps the error message across the
        // redirect.
        if (salesOrder.Status == "Complete" || salesOrder.Status == "Cancelled")
        {
            TempData["Error"] = "This order has already been completed or cancelled.";
            return RedirectToAction(nameof(Details), new { id });
        }

        // Shows the confirmation page with the customer loaded, so the customer can be named.
        return View(salesOrder);
    }

    // ==================== ITEM RETURNS ====================

    /// <summary>
    /// HTTP GET: SalesOrders/GetReturnableItems — Return items eligible for return on this SO
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ManageReturns")]
    public async Task<IActionResult> GetReturnableItems(int id)
    {
        // This action needs the "ManageReturns" policy as well as the class-level
        // "ManageSalesOrders" policy, because ASP.NET Core requires every Authorize attribute to
        // pass.
        var orgId = User.FindFirst("OrganizationId")?.Value;
        if (string.IsNullOrEmpty(orgId)) return Unauthorized();
        int organizationId = int.Parse(orgId);

        // The order id and organization go to the service unchanged, and its result is serialized
        // to JSON as it is returned.
        var result = await _itemReturnService.GetReturnableItemsForSalesOrderAsync(id, organizationId);
        return Json(result);
    }
}
