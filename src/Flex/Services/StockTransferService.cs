/*
 * Runs desktop actions on a single stock transfer: creating it, picking lines in full or in part,
 * moving it to in transit, failing one line, and moving child items to a destination. Pick and
 * scan entry points look up the transfer's sales order and, if it has one, run under that sales
 * order's pick lock; creation runs under the organization's stock-claim lock. Each pick moves the
 * transfer line's QuantityPicked and its allocated sales order line's QuantityPicked by the same
 * amount, and records a pick audit for that sales order. The pick, in-transit and fail methods
 * stage changes on the shared ApplicationDbContext and call SaveChangesAsync once at the end, so
 * any rejection they return comes before any change. Every result carries a
 * StockTransferActionOutcome and a message for the caller to show.
 */
namespace Flex.Services;

using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using static Flex.Services.StockTransferLines;

/// <summary>
/// Desktop transfer surface: pick / scan / failed actions scoped to one transfer.
/// </summary>
public sealed partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Every query and save in this class goes through this one context, so changes staged by one
    /// step are saved by the later SaveChangesAsync in the same method.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly ITransferApprovalService _approvalService;
    private readonly IJobLifecycleService _jobLifecycleService;
    private readonly ISubUnitStockService _subUnits;
    private readonly ILogger<StockTransferService> _logger;
    /// <summary>
    /// The constructor builds this from the same context and logger instead of receiving it by
    /// injection, so it shares the change tracker.
    /// </summary>
    private readonly TransferValidationRules _validation;

    public StockTransferService(
        ApplicationDbContext context,
        ITransferApprovalService approvalService,
        IJobLifecycleService jobLifecycleService,
        ISubUnitStockService subUnits,
        ILogger<StockTransferService> logger)
    {
        _context = context;
        _approvalService = approvalService;
        _jobLifecycleService = jobLifecycleService;
        _subUnits = subUnits;
        _logger = logger;
        // Built here so the rules run against the same context instance as the rest of the
        // service.
        _validation = new TransferValidationRules(context, logger);
    }

    /// <summary>
    /// Thin wrapper that lets this class call StockTransferLines.ItemIds without qualifying it;
    /// MarkInTransitAsync uses it to find which Items rows a line moves.
    /// </summary>
    private static List<int> GetAllItemIdsForTransferItem(LocationTransferItem transferItem) =>
        StockTransferLines.ItemIds(transferItem);

    /// <inheritdoc cref="StockTransferLines.RowsOnOtherMovingTransfersAsync"/>
    private Task<HashSet<int>> RowsOnOtherMovingTransfersAsync(int transferId, int organizationId) =>
        StockTransferLines.RowsOnOtherMovingTransfersAsync(_context, transferId, organizationId);

    /// <summary>
    /// The stock-claim lock is keyed only by organization, so two creations in the same
    /// organization run one at a time.
    /// </summary>
    public Task<StockTransferCreateResult> CreateAsync(
        StockTransferCreateRequest request,
        int organizationId,
        ApplicationUser actor) =>
        WriteLocks.RunAsync(WriteLocks.StockClaim(organizationId), () => this.CreateTransferAsync(organizationId, request, actor));

    /// <summary>
    /// Runs <paramref name="body"/> while holding the organization's sales-order pick lock when the
    /// transfer is sales-order-scoped. Transfers without a sales order run unguarded; a transfer that
    /// cannot be found runs unguarded too, and the caller's own existence check decides what to do with it.
    /// </summary>
    private async Task<T> WithSalesOrderPickLockAsync<T>(int transferId, int organizationId, Func<Task<T>> body)
    {
        // Reads only SalesOrderId without tracking, so choosing the lock adds no entity to the
        // shared change tracker. An unknown id or another organization's transfer gives null, so
        // the body runs unlocked.
        var salesOrderId = await _context.LocationTransferLogs.AsNoTracking()
            .Where(t => t.Id == transferId && t.OrganizationId == organizationId)
            .Select(t => t.SalesOrderId)
            .FirstOrDefaultAsync();

        // Example: a transfer for sales order 42 in organization 7 runs body under
        // SalesOrderPick(7, 42); a transfer with no sales order runs body directly.
        return salesOrderId.HasValue
            ? await WriteLocks.RunAsync(WriteLocks.SalesOrderPick(organizationId, salesOrderId.Value), body)
            : await body();
    }

    /// <summary>
    /// Runs under the sales order pick lock, so a concurrent pick or scan on the same sales order
    /// cannot read a stale QuantityPicked between the read and the save.
    /// </summary>
    public Task<StockTransferPickResult> PickAllAsync(int transferId, int organizationId, ApplicationUser actor) =>
        this.WithSalesOrderPickLockAsync(transferId, organizationId, () => this.PickAllLockedAsync(transferId, organizationId, actor));

    /// <summary>
    /// Tops up every line of the transfer to its full Quantity, then saves everything at once.
    /// NotFound means no lines matched the transfer id and organization.
    /// </summary>
    private async Task<StockTransferPickResult> PickAllLockedAsync(int transferId, int organizationId, ApplicationUser actor)
    {
        var user = actor;

        // The organization is checked through the Transfer navigation, so a transfer id from
        // another organization gives an empty list and a NotFound result.
        var transferItems = await _context.LocationTransferItems
            .Include(ti => ti.Item)
            .Where(ti => ti.LocationTransferLogId == transferId && ti.Transfer.OrganizationId == organizationId)
            .ToListAsync();

        // A transfer with no lines gives the same NotFound as a transfer that does not exist or
        // belongs to another organization.
        if (!transferItems.Any())
            return new StockTransferPickResult(StockTransferActionOutcome.NotFound, "No items found in this transfer", 0, 0);

        int itemsUpdated = 0;
        int totalQuantityPicked = 0;
        var pickedSalesOrderIds = new HashSet<int>();
        // Every line is visited whatever its Status; only the picked amount decides whether it is
        // skipped.
        foreach (var ti in transferItems)
        {
            // A null QuantityPicked counts as zero picked.
            var alreadyPicked = ti.QuantityPicked ?? 0;
            if (alreadyPicked >= ti.Quantity)
                continue;

            // Example: Quantity 5 with 2 picked gives additionalPicked 3, QuantityPicked becomes
            // 5, and 3 is added to the total and to the sales order line.
            var additionalPicked = ti.Quantity - alreadyPicked;
            ti.QuantityPicked = ti.Quantity;
            ti.Scanned = true;
            ti.ScannedAt = DateTime.UtcNow;
            ti.ScannedById = user.Id;
            itemsUpdated++;
            totalQuantityPicked += additionalPicked;

            _logger.LogInformation("PickAll: Set item {ItemId} QuantityPicked: {QuantityBefore} -> {QuantityNow}", ti.ItemId, alreadyPicked, ti.Quantity);

            // Keep the allocated SO line's picked count in lockstep (decimal column vs int units).
            if (ti.SalesOrderItemId.HasValue)
            {
                // Loaded one line at a time inside the loop; a missing sales order line is skipped
                // quietly and the transfer line still counts as picked.
                var soItem = await _context.SalesOrderItems.FirstOrDefaultAsync(soi => soi.Id == ti.SalesOrderItemId.Value);
                if (soItem != null)
                {
                    soItem.QuantityPicked += additionalPicked;
                    // A HashSet, so a sales order with several lines on this transfer gets one
                    // audit entry rather than one per line.
                    pickedSalesOrderIds.Add(soItem.SalesOrderId);

                    _logger.LogInformation("PickAll: Added {Added} to SalesOrderItem {SoItemId}", additionalPicked, soItem.Id);
                }
            }
        }

        // Returns before any audit or save, so repeating a pick-all on a fully picked transfer
        // writes nothing.
        if (itemsUpdated == 0)
            return new StockTransferPickResult(StockTransferActionOutcome.Success, "All items were already fully picked", 0, 0);

        // Audits are recorded before the single SaveChangesAsync below.
        foreach (var salesOrderId in pickedSalesOrderIds)
            await SalesOrderPickAudit.RecordAsync(_context, salesOrderId, user);

        // One save covers the line updates, the sales order line increments and whatever the audit
        // calls added to the context.
        await _context.SaveChangesAsync();

        return new StockTransferPickResult(
            StockTransferActionOutcome.Success,
            $"✓ Picked all items ({itemsUpdated} items, {totalQuantityPicked} total quantity)",
            itemsUpdated,
            totalQuantityPicked);
    }

    /// <summary>
    /// Picks part or all of one transfer line, under the same sales order lock as PickAllAsync.
    /// </summary>
    public Task<StockTransferLinePickResult> PickLineAsync(
        int transferId,
        int? transferItemId,
        int itemId,
        int locationId,
        int? units,
        int organizationId,
        ApplicationUser actor) =>
        this.WithSalesOrderPickLockAsync(
            transferId,
            organizationId,
            () => this.PickLineLockedAsync(transferId, transferItemId, itemId, locationId, units, organizationId, actor));

    private async Task<StockTransferLinePickResult> PickLineLockedAsync(
        int transferId,
        int? transferItemId,
        int itemId,
        int locationId,
        int? units,
        int organizationId,
        ApplicationUser actor)
    {
        var user = actor;

        // Prefer the exact row the caller identified; otherwise match on item and location.
        var transferItem = transferItemId.HasValue
            ? await _context.LocationTransferItems
                .Include(ti => ti.Item).ThenInclude(i => i.Template)
                .FirstOrDefaultAsync(ti => ti.Id == transferItemId.Value && ti.LocationTransferLogId == transferId && ti.Transfer.OrganizationId == organizationId)
            : await _context.LocationTransferItems
                .Include(ti => ti.Item).ThenInclude(i => i.Template)
                .Where(ti => ti.LocationTransferLogId == transferId &&
                             ti.Transfer.OrganizationId == organizationId &&
                             ti.ItemId == itemId &&
                             ti.Item.LocationId == locationId)
                .FirstOrDefaultAsync();

        // Covers a wrong transferItemId, a line on another transfer or organization, and no line
        // for that item at that location.
        if (transferItem == null)
        {
            _logger.LogWarning(
                "No transfer item found for transferId={TransferId}, itemId={ItemId}, locationId={LocationId}, transferItemId={TransferItemId}",
                transferId, itemId, locationId, transferItemId);

            return new StockTransferLinePickResult(StockTransferActionOutcome.NotFound, "Item not found in this transfer for the selected location");
        }

        // Picking a line that is already full is rejected, where PickAllAsync quietly skips it.
        var alreadyPicked = transferItem.QuantityPicked ?? 0;
        if (alreadyPicked >= transferItem.Quantity)
        {
            return new StockTransferLinePickResult(
                StockTransferActionOutcome.Rejected,
                $"Item '{transferItem.Item?.Name ?? "Misc item"}' is already fully picked ({alreadyPicked}/{transferItem.Quantity})");
        }

        // Example: Quantity 5 with 2 picked leaves 3; units of null applies 3, units of 2 applies
        // 2, units of 0 or 4 is rejected.
        var left = transferItem.Quantity - alreadyPicked;
        // No units sent: pick everything that is left.
        var applied = units ?? left;
        // Keeps QuantityPicked within 1 to Quantity for every accepted pick, so the sales order
        // line is never pushed past what the transfer allocated.
        if (applied < 1 || applied > left)
        {
            return new StockTransferLinePickResult(
                StockTransferActionOutcome.Rejected,
                $"Cannot pick {applied} of '{transferItem.Item?.Name ?? "Misc item"}': {left} left to pick ({alreadyPicked}/{transferItem.Quantity})");
        }

        // Scanned and the scan stamps are set on every pick, including a partial one.
        transferItem.QuantityPicked = alreadyPicked + applied;
        transferItem.Scanned = true; // Mark as scanned/picked (use existing Scanned field)
        transferItem.ScannedAt = DateTime.UtcNow;
        transferItem.ScannedById = user.Id;

        _logger.LogInformation(
            "ManualPick: QuantityPicked for transfer item {TransferItemId}: {QuantityBefore} -> {QuantityNow}",
            transferItem.Id, alreadyPicked, transferItem.QuantityPicked);

        // Keep the allocated SO line's picked count in lockstep (decimal column vs int units).
        if (transferItem.SalesOrderItemId.HasValue)
        {
            // A missing sales order line skips the increment and the audit, but the transfer
            // line's pick is still saved.
            var soItem = await _context.SalesOrderItems.FirstOrDefaultAsync(soi => soi.Id == transferItem.SalesOrderItemId.Value);
            if (soItem != null)
            {
                soItem.QuantityPicked += applied;

                _logger.LogInformation("ManualPick: Incrementing SalesOrderItem {SoItemId} QuantityPicked by {Added}", soItem.Id, applied);
                // Unlike PickAllAsync, this audits on each pick, so several partial picks of one
                // line give several audit calls.
                await SalesOrderPickAudit.RecordAsync(_context, soItem.SalesOrderId, user);
            }
        }

        // One save commits the transfer line, the sales order line and the audit together.
        await _context.SaveChangesAsync();

        // The result reports the saved totals, so the caller can show progress such as 3/5.
        var picked = transferItem.QuantityPicked ?? 0;
        var total = transferItem.Quantity;
        var itemName = transferItem.Item?.Name ?? "Misc item";

        return new StockTransferLinePickResult(
            StockTransferActionOutcome.Success,
            $"✓ Picked: {itemName} ({picked}/{total})",
            transferItem.Id,
            picked,
            total);
    }

    /// <summary>
    /// Marks a pending transfer as in transit: every line that is not failed or returned must be fully
    /// picked, and none of its units may already be on another transfer. The units and their bundles
    /// are flagged as in transit.
    /// </summary>
    public async Task<StockTransferActionResult> MarkInTransitAsync(int transferId, int organizationId, ApplicationUser actor)
    {
        var user = actor;

        // Loads lines with their items, since the unpicked message below uses the item names.
        var transfer = await _context.LocationTransferLogs
            .Include(t => t.TransferItems).ThenInclude(ti => ti.Item)
            .FirstOrDefaultAsync(t => t.Id == transferId && t.OrganizationId == organizationId);

        if (transfer == null)
            return new StockTransferActionResult(StockTransferActionOutcome.NotFound, null, "Transfer not found");

        // Only Pending may move forward; a transfer already in transit or later is rejected rather
        // than marked again.
        if (transfer.Status != TransferStatus.Pending)
        {
            return new StockTransferActionResult(
                StockTransferActionOutcome.Rejected,
                transfer.Id,
                $"Transfer must be in Pending status to mark as In Transit. Current status: {transfer.Status}");
        }

        // Returned and Failed lines are exempt. Any other line with null QuantityPicked, or less
        // than Quantity, blocks the move.
        var unpicked = transfer.TransferItems
            .Where(ti => ti.Status != TransferItemStatus.Returned &&
                         ti.Status != TransferItemStatus.Failed &&
                         (!ti.QuantityPicked.HasValue || ti.QuantityPicked.Value < ti.Quantity))
            .ToList();
        if (unpicked.Any())
        {
            // Falls back to Item plus the id when a line has no loaded item, so the message never
            // shows a blank name.
            var unpickedNames = string.Join(", ", unpicked.Select(ti => ti.Item?.Name ?? $"Item {ti.ItemId}"));
            return new StockTransferActionResult(
                StockTransferActionOutcome.Rejected,
                transfer.Id,
                $"Cannot mark as In Transit. The following items have not been fully picked: {unpickedNames}");
        }

        // Checked after picking, so units claimed by another transfer stop the move before any
        // status or item changes.
        var conflictingUnits = await UnitsOnAnotherTransferAsync(_context, transfer, organizationId);
        if (conflictingUnits.Count > 0)
        {
            return new StockTransferActionResult(
                StockTransferActionOutcome.Rejected,
                transfer.Id,
                $"Cannot mark as In Transit. These units are already on another transfer: {string.Join(", ", conflictingUnits)}");
        }

        // From here on, changes are only staged; none is saved until the single SaveChangesAsync
        // below.
        transfer.Status = TransferStatus.InTransit;

        HashSet<int> bundleIds = new();

        // Returned and Failed lines keep their status, and their items are not flagged, so those
        // units stay where they were.
        foreach (var bti in transfer.TransferItems)
        {
            if (bti.Status == TransferItemStatus.Returned || bti.Status == TransferItemStatus.Failed)
                continue;

            bti.Status = TransferItemStatus.InTransit;

            // Every item id ItemIds returns for the line is flagged, not only the line's own
            // ItemId.
            var allItemIds = GetAllItemIdsForTransferItem(bti);
            var itemsToSetInTransit = await _context.Items
                .Where(i => allItemIds.Contains(i.Id))
                .ToListAsync();

            foreach (var item in itemsToSetInTransit)
            {
                item.IsInTransit = true;
                if (item.BundleId.HasValue)
                    bundleIds.Add(item.BundleId.Value);
            }
        }

        // Bundles are gathered in a set first, so a bundle holding several moving items is loaded
        // and flagged once.
        foreach (var bundleId in bundleIds)
        {
            var bundle = await _context.Bundles.FindAsync(bundleId);
            if (bundle != null)
            {
                bundle.IsInTransit = true;
            }
        }

        // The status change, line statuses, item flags and bundle flags are saved together.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Transfer {TransferId} marked as In Transit by {UserName}", transfer.Id, user.UserName);

        return new StockTransferActionResult(StockTransferActionOutcome.Success, transfer.Id, "Transfer marked as In Transit successfully");
    }

    public async Task<StockTransferActionResult> MarkLineFailedAsync(
        int transferItemId,
        int organizationId,
        string? failureReason,
        ApplicationUser actor)
    {
        var user = actor;

        // Looked up by id alone; the organization is checked next so that another organization's
        // line returns AccessDenied rather than NotFound.
        var transferItem = await _context.LocationTransferItems
            .Include(ti => ti.Transfer)
            .Include(ti => ti.Item)
            .FirstOrDefaultAsync(ti => ti.Id == transferItemId);

        if (transferItem == null)
            return new StockTransferActionResult(StockTransferActionOutcome.NotFound, null, "Transfer item not found");

        if (transferItem.Transfer.OrganizationId != organizationId)
            return new StockTransferActionResult(StockTransferActionOutcome.AccessDenied, null, "Access denied");

        // The transfer must be in one of the InTransitStatuses, and the line itself must be
        // InTransit; failing a Pending line is rejected.
        if (!InTransitStatuses.Contains(transferItem.Transfer.Status))
        {
            return new StockTransferActionResult(
                StockTransferActionOutcome.Rejected,
                transferItem.LocationTransferLogId,
                "Transfer is not in transit");
        }

        if (transferItem.Status != TransferItemStatus.InTransit)
            return new StockTransferActionResult(
                StockTransferActionOutcome.Rejected,
                transferItem.LocationTransferLogId,
                "Item is not in transit");

        // Mark as failed
        transferItem.Status = TransferItemStatus.Failed;
        // A null failureReason is stored as given; the line is failed with no reason.
        transferItem.FailureReason = failureReason;
        transferItem.FailedAt = DateTime.UtcNow;
        transferItem.FailedById = user.Id;

        // Only the line changes here; the item's location and flags are left as they were.
        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "Item {ItemId} marked as failed in transfer {TransferId} by user {UserName}",
            transferItem.ItemId,
            transferItem.LocationTransferLogId,
            user.UserName);

        return new StockTransferActionResult(StockTransferActionOutcome.Success, transferItem.LocationTransferLogId, "Item marked as failed");
    }

    /// <summary>
    /// Recursively updates the locations of child items of a parent item.
    /// When a currentTransferId is provided, children that are not on that transfer, or are marked as
    /// failed/returned in it, are skipped to preserve their locations.
    /// </summary>
    private async Task UpdateChildItemLocations(
        int parentItemId,
        int destinationLocationId,
        int? currentTransferId = null)
    {
        // Soft-deleted children are excluded, and so are their descendants, since recursion only
        // follows the children loaded here.
        var childItems = await _context.Items
            .Where(i => i.ParentItemId == parentItemId && !i.IsDeleted)
            .ToListAsync();

        foreach (var child in childItems)
        {
            // Without a transfer id, every non-deleted descendant is moved; with one, only
            // descendants that are on that transfer and not Failed or Returned are moved.
            if (currentTransferId.HasValue)
            {
                var childTransferItem = await _context.LocationTransferItems
                    .FirstOrDefaultAsync(ti => ti.LocationTransferLogId == currentTransferId.Value && ti.ItemId == child.Id);

                // Skipping a child also skips its whole subtree, because the recursive call below
                // is never reached for it.
                if (childTransferItem == null)
                {
                    _logger.LogInformation("Skipping child item {ChildItemId} - not part of transfer {TransferId}", child.Id, currentTransferId);
                    continue;
                }

                // A failed or returned child keeps its location, so its own children are not
                // visited either.
                if (childTransferItem.Status == TransferItemStatus.Failed || childTransferItem.Status == TransferItemStatus.Returned)
                {
                    _logger.LogInformation(
                        "Skipping child item {ChildItemId} - marked as failed/returned in transfer {TransferId}",
                        child.Id, currentTransferId);
                    continue;
                }
            }

            // Changes are only staged on the context; nothing here calls SaveChangesAsync, so the
            // caller's save persists them.
            child.LocationId = destinationLocationId;
            child.IsInTransit = false;
            child.ActiveTransferId = null;
            child.ActiveTransferSyncId = null;

            _logger.LogInformation("Updated child item {ChildItemId} location to {DestinationLocationId}", child.Id, destinationLocationId);

            // Recursively update grandchildren
            await UpdateChildItemLocations(child.Id, destinationLocationId, currentTransferId);
        }
    }

    /// <summary>
    /// Scans a barcode against the transfer while holding the sales-order pick lock.
    /// </summary>
    public Task<StockTransferScanResult> ScanBarcodeAsync(
        int transferId,
        string barcodeValue,
        int? currentLocationId,
        int organizationId,
        ApplicationUser actor) =>
        this.WithSalesOrderPickLockAsync(
            transferId,
            organizationId,
            () => this.ScanBarcodeLockedAsync(transferId, barcodeValue, currentLocationId, organizationId, actor));
}
