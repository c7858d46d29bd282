using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.Models.Containers;
using Flex.Services.Sync;
using Flex.ViewModels;
using Serilog;

namespace Flex.Services;

/// <summary>
/// Inter-container stock transfers. Two entry points cover the same entity:
///
///   CreateForContainerAsync(sourceContainerRef, destinationContainerRef, lines)
///     — operational. The source container must already hold the units at
///       send time; for each line we un-count from source and count to
///       destination, in the same transaction.
///
///   CreateUncountedForContainerAsync(sourceContainerRef, destinationContainerRef, lines)
///     — back-office. Both containers are admin-facing inventory; the model
///       just records the association without un-counting either side. Used
///       for cross-branch corrections and buying from another manager.
/// </summary>
public interface IStockTransferService
{
    /// <summary>Operational transfer — un-counts source AND counts destination in one transaction.</summary>
    Task<StockTransferActionResult> CreateForContainerAsync(
        string sourceContainerRef,
        string destinationContainerRef,
        IEnumerable<StockTransferLineInput> lines,
        ApplicationUser createdBy,
        bool timeBandDownFlag = false,
        CancellationToken ct = default);

    /// <summary>Back-office transfer — records the association without un-counting either side.</summary>
    Task<StockTransferActionResult> CreateUncountedForContainerAsync(
        string sourceContainerRef,
        string destinationContainerRef,
        IEnumerable<StockTransferLineInput> lines,
        ApplicationUser createdBy,
        bool timeBandDownFlag = false,
        CancellationToken ct = default);
}

/// <summary>
/// Inter-container transfer service. Both public entry points share CreateCoreAsync and differ only
/// in skipDecrement, so every validation and post-commit step applies to both unless it tests that
/// flag.
/// </summary>
public sealed class StockTransferService : IStockTransferService
{
    private readonly ApplicationDbContext _context;
    private readonly ISubUnitStockService _subUnits;
    private readonly IContainerResolver _containers;
    private readonly IStockMovementWriter _movements;
    private readonly IBulkLotExpiryCounter _bulkCounter;
    private readonly IUserNotificationService _notifications;
    private readonly Microsoft.Extensions.Logging.ILogger<StockTransferService> _logger;

    public StockTransferService(
        ApplicationDbContext context,
        ISubUnitStockService subUnits,
        IContainerResolver containers,
        IStockMovementWriter movements,
        IBulkLotExpiryCounter bulkCounter,
        IUserNotificationService notifications,
        Microsoft.Extensions.Logging.ILogger<StockTransferService> logger)
    {
        _context = context;
        _subUnits = subUnits;
        _containers = containers;
        _movements = movements;
        _bulkCounter = bulkCounter;
        _notifications = notifications;
        _logger = logger;
    }

    public Task<StockTransferActionResult> CreateForContainerAsync(
        string sourceContainerRef,
        string destinationContainerRef,
        IEnumerable<StockTransferLineInput> lines,
        ApplicationUser createdBy,
        bool timeBandDownFlag = false,
        CancellationToken ct = default)
        => CreateCoreAsync(
            sourceContainerRef, destinationContainerRef, lines, createdBy,
            skipDecrement: false, timeBandDownFlag, ct);

    public Task<StockTransferActionResult> CreateUncountedForContainerAsync(
        string sourceContainerRef,
        string destinationContainerRef,
        IEnumerable<StockTransferLineInput> lines,
        ApplicationUser createdBy,
        bool timeBandDownFlag = false,
        CancellationToken ct = default)
        => CreateCoreAsync(
            sourceContainerRef, destinationContainerRef, lines, createdBy,
            skipDecrement: true, timeBandDownFlag, ct);

    /// <summary>
    /// Order matters here. The header and lines are written inside one transaction. Movements,
    /// marker moves, location upkeep, summaries, the sync mark and the breadcrumb all run after the
    /// commit, outside it.
    /// </summary>
    private async Task<StockTransferActionResult> CreateCoreAsync(
        string sourceContainerRef,
        string destinationContainerRef,
        IEnumerable<StockTransferLineInput> lines,
        ApplicationUser createdBy,
        bool skipDecrement,
        bool timeBandDownFlag,
        CancellationToken ct)
    {
        // The input is materialized once because it is walked several times below. A null sequence
        // is treated as empty and rejected.
        var lineList = lines?.ToList() ?? new();
        if (lineList.Count == 0)
            return StockTransferActionResult.Fail("A transfer needs at least one line.");

        var source = await _containers.ResolveRefAsync(sourceContainerRef, ct);
        if (source == null)
            return StockTransferActionResult.Fail("Source container not found.");

        var destination = await _containers.ResolveRefAsync(destinationContainerRef, ct);
        if (destination == null)
            return StockTransferActionResult.Fail("Destination container not found.");

        // Ids are only unique per container type, so a store and a bulk lot sharing Id 7 are still
        // different containers.
        if (source.Id == destination.Id && source.Type == destination.Type)
            return StockTransferActionResult.Fail("Source and destination are the same container.");

        // Back-office transfers (skipDecrement) move no actual stock, so a
        // valuation range wouldn't mean anything — reconciliation is about
        // catching shrink in the physical regions, while cross-branch
        // corrections are an accounting operation on top of stock the system
        // has already accounted for.
        if (timeBandDownFlag && skipDecrement)
            return StockTransferActionResult.Fail(
                "Back-office transfers can't be flagged time-band-down — they don't move actual stock.");

        // A flagged hand-off is a snapshot of stock in the region as-counted,
        // so when the source lot counts sub-units, every one must be sold — a
        // transfer leaver sells its whole parent allocation first, which makes
        // this a no-op for sub-unit lots.
        var stockService = _subUnits as SubUnitStockService;
        // This is computed before the transaction and only decides which breadcrumb gets left. It
        // never blocks the transfer. When _subUnits is not a SubUnitStockService the check is
        // skipped and the value stays false.
        bool incompleteParents = false;
        if (timeBandDownFlag && stockService != null)
        {
            // Grouping by product checks each product once, even when it is split across several
            // lines.
            foreach (var group in lineList.GroupBy(l => l.LocationProductId))
                incompleteParents |= await stockService.HasIncompleteParentsAsync(group.Key, ct);
        }

        // This is loaded only for a bulk-lot source. The finally block disposes it on every path
        // out of the try.
        var counter = source.Type == ContainerType.BulkLot
            ? await _bulkCounter.LoadCounterForLotAsync(source.Id, LotExpiryCountStage.Before, ct)
            : null;

        int? committedTransferId = null;
        var tx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            // Both flags go to the movement writer. fromBack also decides whether MarkHandOffAsync
            // receives a source lot id.
            bool toBack = destination.IsBackOffice;
            bool fromBack = source.IsBackOffice;

            var transfer = new StockTransfer
            {
                SourceContainerType = source.Type,
                SourceContainerId = source.Id,
                DestinationContainerType = destination.Type,
                DestinationContainerId = destination.Id,
                CreatedByUserId = createdBy.Id,
                TimeBandDownWindow = timeBandDownFlag,
                CreatedAt = DateTime.UtcNow
            };
            _context.StockTransfers.Add(transfer);
            // The header is saved first so transfer.Id exists before the lines reference it as
            // TransferId.
            await _context.SaveChangesAsync(ct);

            // A store source takes precedence over a store destination. A BulkLot→BulkLot transfer
            // throws here, and the catch turns that into a Fail result.
            int storeId = (source.Type == ContainerType.Store ? source.Id : (int?)null)
                       ?? (destination.Type == ContainerType.Store ? destination.Id : (int?)null)
                       ?? throw new InvalidOperationException(
                              "Container→container transfer must involve a store on at least one side.");

            // This is filled only when the destination is a store, always with ItemTemplateId 0.
            // Summaries are therefore refreshed only for store destinations.
            var affectedProductIds = new HashSet<(int LocationProductId, int ItemTemplateId)>();

            foreach (var line in lineList)
            {
                // The check runs per line, so a bad line late in the list still rolls back the
                // header and any earlier line work done in this transaction.
                if (line.Count <= 0)
                {
                    await tx.RollbackAsync(ct);
                    return StockTransferActionResult.Fail("Transfer line counts must be positive.");
                }

                // Stock-unit carrier columns must be all-or-nothing in
                // tandem — half-populated rows would corrupt PermissiveQty /
                // valuation downstream and break the cost-basis freeze.
                bool anyStockUnitField =
                    line.StockUnitItemTemplateId != null ||
                    line.StockUnitsPerParent != null ||
                    line.StockUnitName != null ||
                    line.StockUnitUnitPrice != null;
                bool allStockUnitFields =
                    line.StockUnitItemTemplateId != null &&
                    line.StockUnitsPerParent != null &&
                    line.StockUnitName != null &&
                    line.StockUnitUnitPrice != null;
                // For example, a line carrying only StockUnitName fails the whole transfer.
                if (anyStockUnitField && !allStockUnitFields)
                {
                    await tx.RollbackAsync(ct);
                    return StockTransferActionResult.Fail(
                        "Stock-unit carrier fields must be all-or-nothing in every StockTransferLineInput.");
                }

                if (!skipDecrement)
                {
                    // The second count passed is the number of lines in the transfer, not this
                    // line's quantity.
                    await _subUnits.DecrementAsync(
                        source.Type, source.Id, line.LocationProductId,
                        line.Count, lineList.Count, createdBy, ct);

                    // A caught hand-off window rebaselines the Before count
                    // of whichever lot now holds the parent's sub-units, so
                    // the next open box doesn't make the destination counter
                    // log these units as shrink.
                    if (source.Type == ContainerType.BulkLot)
                    {
                        // A back-office source is passed as no source lot.
                        await _bulkCounter.MarkHandOffAsync(
                            line.LocationProductId, fromBack ? (int?)null : source.Id,
                            destination.Id, ct);
                    }
                }

                // Lines are recorded whether or not stock was decremented. For the uncounted entry
                // point, this record is the entire effect.
                _context.StockTransferLines.Add(new StockTransferLine
                {
                    TransferId = transfer.Id,
                    LocationProductId = line.LocationProductId,
                    Count = line.Count,
                    StockUnitItemTemplateId = line.StockUnitItemTemplateId,
                    StockUnitsPerParent = line.StockUnitsPerParent,
                    StockUnitName = line.StockUnitName,
                    StockUnitUnitPrice = line.StockUnitUnitPrice
                });
            }

            // All lines are saved in one call, and the commit follows. Everything after this point
            // is no longer covered by the transaction.
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            committedTransferId = transfer.Id;

            await _movements.RecordTransferAsync(
                transfer, storeId, toBack, fromBack,
                source.Type.ToString(), source.Id.ToString(),
                destination.Type.ToString(), destination.Id.ToString(), ct);

            // Move the in-store location markers along with the stock: every
            // location mention of the transferred product inside the source
            // container now points at the destination, so the customer's
            // "Stock #12" tag ends up on the bucket's new home instead of
            // dangling on the bucket that just had its units deducted.
            // Cross-store transfers aren't supported — the destination must
            // be in the same store as the source for these to land.
            if (destination.Type == ContainerType.Store)
            {
                // Distinct ids ensure a product that appears on several lines has its markers
                // moved only once.
                var lpIds = lineList.Select(l => l.LocationProductId).Distinct().ToList();
                await _containers.MoveProductMarkerAsync(
                    lpIds, source.Type.ToString(), source.Id.ToString(),
                    destination.Type.ToString(), destination.Id.ToString(), ct);

                foreach (var lp in lineList)
                    affectedProductIds.Add((lp.LocationProductId, 0));
            }

            // Keep the affected products' locations in step with the canonical
            // write above — existing markers were just re-homed onto the
            // destination, and a store destination provides the store anchor
            // for lines that were re-issued with *no* location of their own
            // (e.g. moved out of a bottle-less NoLiquid bulk lot). Without
            // this, that stock would keep no location at all, silently
            // dropping off the End of Window region report. Cross-store
            // destinations are unsupported (see above), so no destination
            // store is needed here.
            foreach (var lp in lineList)
                await _subUnits.EnsureProductLocationsAsync(
                    destination.Type.ToString(), destination.Id, lp.LocationProductId, ct: ct);

            // Back-office sides keep no sourced summary, so they are skipped. The refresh runs
            // only when a store destination filled the set.
            if (affectedProductIds.Count > 0 && source.Type != ContainerType.BackOffice)
                await _subUnits.RefreshSourcedStockSummaryAsync(source.Type, source.Id, affectedProductIds, ct);
            if (affectedProductIds.Count > 0 && destination.Type != ContainerType.BackOffice)
                await _subUnits.RefreshSourcedStockSummaryAsync(destination.Type, destination.Id, affectedProductIds, ct);

            Log.Information(
                "Flex: stock transfer #{TransferId} {SrcType}#{SrcId} → {DstType}#{DstId}, {LineCount} lines, skipDecrement={SkipDecrement}",
                transfer.Id, source.Type, source.Id, destination.Type, destination.Id,
                lineList.Count, skipDecrement);

            await MarkSyncedAsync(transfer);

            // Breadcrumbs go to the creating user, attributed to the resolved storeId.
            if (timeBandDownFlag)
            {
                if (skipDecrement)
                    await LeaveBreadcrumbAsync(storeId, createdBy,
                        "Time-band-down flag ignored on back-office transfer — back-office transfers don't move actual stock.");
                else if (incompleteParents)
                    await LeaveBreadcrumbAsync(storeId, createdBy,
                        "Time-band-down flag recorded as handed-off, but open units remain — sub-unit lots aren't valued without their parents.");
            }

            return StockTransferActionResult.SavedOk(transfer.Id);
        }
        catch (Exception ex)
        {
            if (committedTransferId != null)
            {
                Log.Error(ex, "Stock transfer #{TransferId} was saved but follow-up steps failed", committedTransferId);
                return StockTransferActionResult.SavedOk(committedTransferId.Value);
            }
            await tx.RollbackAsync(ct);
            Log.Error(ex, "Error recording stock transfer");
            // The exception message is passed through to the caller's failure text.
            return StockTransferActionResult.Fail($"Error recording transfer: {ex.Message}");
        }
        finally
        {
            if (counter != null) await counter.DisposeAsync();
        }
    }

    private Task MarkSyncedAsync(StockTransfer transfer) => SyncEchoMarker.MarkAsync(_context, transfer);

    /// <summary>
    /// Best-effort store-inbox note about a time-band-down flag, attributed to the system
    /// notification sender — setting these up isn't a chore, so no staff need to send one.
    /// Partial success (a commit failed after the transfer went through, shard unreachable)
    /// must not read as an error.
    /// </summary>
    private async Task LeaveBreadcrumbAsync(int storeId, ApplicationUser recipient, string message)
    {
        // Any failure here is logged as a warning and swallowed, so the transfer result stays
        // SavedOk.
        try
        {
            var sender = await _notifications.GetSystemSenderAsync(recipient);
            // With no system sender there is no note and no warning.
            if (sender == null) return;

            await _notifications.CreateNotificationAsync(new UserMessage
            {
                SenderUserId = sender.Id,
                RecipientUserId = recipient.Id,
                StoreId = storeId,
                MessageText = message,
                Category = TenantMessageCategory.StaffInbox,
                CreatedByUserId = recipient.Id
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Transfer succeeded but the time-band-down breadcrumb wasn't left for store {StoreId}", storeId);
        }
    }
}
