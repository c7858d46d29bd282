/*
 * Creates, reads and adjusts the stock transfers that move items for a sales order, and the
 * reservations that tie physical items to order lines. The creation entry point picks one of three
 * routes: explicitly chosen lines, the order's default buffer location, or a set of source
 * locations. Every route reserves free stock first, then picks the oldest free items per line. It
 * then calls CreateTransfersAsync, records a SalesOrderTransfer row linking the order to the new
 * location transfer log, and calls UpdateSalesOrderStatusAsync. Reservations in
 * SalesOrderReservations and the open-transfer item set from
 * GetItemIdsInProgressForSalesOrderAsync are shared by the readers, the creators and the split and
 * receive handlers, all through the one `context`.
 */
using System.Linq.Expressions;
using Flex.Models;
using Flex.Dtos;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public partial class SalesOrderTransferService : ISalesOrderTransferService
{
    // ---------------------------------------------------------------
    // SALES ORDER STOCK RESERVATION
    // ---------------------------------------------------------------

    public async Task<SalesOrderStockStatusDto> GetSalesOrderStockStatusAsync(int salesOrderId, CancellationToken cancellationToken = default)
    {
        // Loads the order with its lines and every linked transfer, including the transfer's
        // locations and items. A missing order throws KeyNotFoundException, while the other
        // readers here return null instead.
        var salesOrder = await context.SalesOrders
            .Include(o => o.Items).ThenInclude(i => i.Item).ThenInclude(i => i.ItemTemplate)
            .Include(o => o.Items).ThenInclude(i => i.ItemTemplate)
            .Include(o => o.StockTransfers).ThenInclude(st => st.Transfer).ThenInclude(t => t.OriginLocation)
            .Include(o => o.StockTransfers).ThenInclude(st => st.Transfer).ThenInclude(t => t.DestinationLocation)
            .Include(o => o.StockTransfers).ThenInclude(st => st.Transfer).ThenInclude(t => t.Items)
            .FirstOrDefaultAsync(o => o.Id == salesOrderId, cancellationToken)
            ?? throw new KeyNotFoundException($"SalesOrder {salesOrderId} not found");

        // Code format: order 42 with transfer number 1 gives "SOT-0042", and transfer number 3
        // gives "SOT-0042-03". Log id 123 gives OriginalCode "T-0123". This summary leaves the
        // cancellation fields unset.
        var transfers = salesOrder.StockTransfers.Select(st => new StockTransferSummaryDto
        {
            Id = st.Id,
            Code = $"SOT-{salesOrder.Id:D4}{(st.TransferNumber == 1 ? "" : $"-{st.TransferNumber:D2}")}",
            OriginalCode = $"T-{st.LocationTransferLogId:D4}",
            OriginLocationName = st.Transfer.OriginLocation.Name,
            DestinationLocationName = st.Transfer.DestinationLocation.Name,
            Status = st.Transfer.Status,
            ShippedAt = st.Transfer.ShippedAt,
            ReceivedAt = st.Transfer.ReceivedAt,
            Notes = st.Transfer.Notes,
            ItemCount = st.Transfer.Items.Count
        }).ToList();

        // Item ids on this order's transfers that are neither received nor cancelled; an order
        // line is flagged in progress when one of its reserved units appears in this set.
        var inProgressIds = await GetItemIdsInProgressForSalesOrderAsync(salesOrderId, cancellationToken);
        // Fetches (line id, item id) pairs for every reservation on the order in one query. The
        // per-line check below then runs in memory.
        var lineItemIds = await context.SalesOrderReservations
            .Where(r => r.SalesOrderItem.SalesOrderId == salesOrderId)
            .Select(r => new { r.SalesOrderItemId, r.ItemId })
            .ToListAsync(cancellationToken);

        var items = salesOrder.Items.Select(i => new SalesOrderItemStockDto
        {
            Id = i.Id,
            ItemTemplateName = i.ItemTemplate.Title,
            Quantity = i.Quantity,
            StockReserved = i.StockReserved,
            IsInProgress = lineItemIds.Any(r => r.SalesOrderItemId == i.Id && inProgressIds.Contains(r.ItemId)),
            Status = i.Status.ToString()
        }).ToList();

        // Shippability comes straight from the order entity's CanBeShipped.
        return new SalesOrderStockStatusDto
        {
            SalesOrderId = salesOrder.Id,
            CanBeShipped = salesOrder.CanBeShipped,
            Transfers = transfers,
            Items = items
        };
    }

    /// <summary>
    /// Looks the link up by its location transfer log id, not by the SalesOrderTransfer id, and
    /// returns null when no link exists.
    /// </summary>
    public async Task<StockTransferSummaryDto?> GetSalesOrderStockTransferDetailAsync(int locationTransferLogId, CancellationToken cancellationToken = default)
    {
        // Read-only query, so nothing loaded here is tracked for later saves.
        var st = await context.SalesOrderTransfers
            .AsNoTracking()
            .Include(st => st.Transfer).ThenInclude(t => t.OriginLocation)
            .Include(st => st.Transfer).ThenInclude(t => t.DestinationLocation)
            .Include(st => st.Transfer).ThenInclude(t => t.Items)
            .FirstOrDefaultAsync(st => st.LocationTransferLogId == locationTransferLogId, cancellationToken);

        if (st == null) return null;

        return new StockTransferSummaryDto
        {
            Id = st.Id,
            Code = $"SOT-{st.SalesOrderId:D4}{(st.TransferNumber == 1 ? "" : $"-{st.TransferNumber:D2}")}",
            OriginalCode = $"T-{st.LocationTransferLogId:D4}",
            OriginLocationName = st.Transfer.OriginLocation.Name,
            DestinationLocationName = st.Transfer.DestinationLocation.Name,
            Status = st.Transfer.Status,
            ShippedAt = st.Transfer.ShippedAt,
            ReceivedAt = st.Transfer.ReceivedAt,
            CancelledAt = st.Transfer.CancelledAt,
            CancelledByUserId = st.Transfer.CancelledByUserId,
            CancelledByUserName = st.Transfer.CancelledByUser?.UserName,
            CancellationReason = st.Transfer.CancellationReason,
            Notes = st.Transfer.Notes,
            ItemCount = st.Transfer.Items.Count
        };
    }

    /// <summary>
    /// Returns sales-order transfers that start or end at the given location and are still Pending
    /// or InTransit. They are sorted newest by TimestampDate first, with the transfer Id as
    /// tie-breaker for equal timestamps.
    /// </summary>
    public async Task<List<StockTransferSummaryDto>> ListSalesOrderPendingTransfersAsync(int locationId, CancellationToken cancellationToken = default)
    {
        var transfers = await context.SalesOrderTransfers
            .AsNoTracking()
            .Include(st => st.Transfer).ThenInclude(t => t.OriginLocation)
            .Include(st => st.Transfer).ThenInclude(t => t.DestinationLocation)
            .Include(st => st.Transfer).ThenInclude(t => t.Items)
            .Where(st => (st.Transfer.OriginLocationId == locationId || st.Transfer.DestinationLocationId == locationId)
                      && (st.Transfer.Status == TransferStatus.Pending || st.Transfer.Status == TransferStatus.InTransit))
            .OrderByDescending(st => st.Transfer.TimestampDate)
            .ThenByDescending(st => st.Transfer.Id)
            .ToListAsync(cancellationToken);

        return transfers.Select(st => new StockTransferSummaryDto
        {
            Id = st.Id,
            Code = $"SOT-{st.SalesOrderId:D4}{(st.TransferNumber == 1 ? "" : $"-{st.TransferNumber:D2}")}",
            OriginalCode = $"T-{st.LocationTransferLogId:D4}",
            OriginLocationName = st.Transfer.OriginLocation.Name,
            DestinationLocationName = st.Transfer.DestinationLocation.Name,
            Status = st.Transfer.Status,
            ShippedAt = st.Transfer.ShippedAt,
            ReceivedAt = st.Transfer.ReceivedAt,
            CancelledAt = st.Transfer.CancelledAt,
            CancelledByUserId = st.Transfer.CancelledByUserId,
            CancelledByUserName = st.Transfer.CancelledByUser?.UserName,
            CancellationReason = st.Transfer.CancellationReason,
            Notes = st.Transfer.Notes,
            ItemCount = st.Transfer.Items.Count
        }).ToList();
    }

    /// <summary>
    /// Picks the link with the highest Id whose transfer is Pending, InTransit or Completed, so a
    /// completed transfer can still be returned. Returns null when no link qualifies.
    /// </summary>
    public async Task<StockTransferSummaryDto?> GetSalesOrderCurrentInTransitTransferAsync(int salesOrderId, CancellationToken cancellationToken = default)
    {
        var st = await context.SalesOrderTransfers
            .AsNoTracking()
            .Include(st => st.Transfer).ThenInclude(t => t.OriginLocation)
            .Include(st => st.Transfer).ThenInclude(t => t.DestinationLocation)
            .Include(st => st.Transfer).ThenInclude(t => t.Items)
            .Where(st => st.SalesOrderId == salesOrderId
                      && (st.Transfer.Status == TransferStatus.Pending
                       || st.Transfer.Status == TransferStatus.InTransit
                       || st.Transfer.Status == TransferStatus.Completed))
            .OrderByDescending(st => st.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (st == null) return null;

        return new StockTransferSummaryDto
        {
            Id = st.Id,
            Code = $"SOT-{st.SalesOrderId:D4}{(st.TransferNumber == 1 ? "" : $"-{st.TransferNumber:D2}")}",
            OriginalCode = $"T-{st.LocationTransferLogId:D4}",
            OriginLocationName = st.Transfer.OriginLocation.Name,
            DestinationLocationName = st.Transfer.DestinationLocation.Name,
            Status = st.Transfer.Status,
            ShippedAt = st.Transfer.ShippedAt,
            ReceivedAt = st.Transfer.ReceivedAt,
            CancelledAt = st.Transfer.CancelledAt,
            CancelledByUserId = st.Transfer.CancelledByUserId,
            CancelledByUserName = st.Transfer.CancelledByUser?.UserName,
            CancellationReason = st.Transfer.CancellationReason,
            Notes = st.Transfer.Notes,
            ItemCount = st.Transfer.Items.Count
        };
    }

    // ---------------------------------------------------------------
    // BATCH CREATION (unified logic dispatcher for frontend)
    // ---------------------------------------------------------------

    public async Task<List<int>?> CreateMultipleSalesOrderTransfersAsync(CreateSalesOrderTransfersRequest request, int userId, CancellationToken cancellationToken = default)
    {
        // Untracked load used only to decide the route. Each creation path reloads the order
        // itself.
        var salesOrder = await context.SalesOrders
            .AsNoTracking()
            .Include(so => so.Customer)
            .Include(so => so.Items).ThenInclude(i => i.ItemTemplate)
            .Include(so => so.Items).ThenInclude(i => i.Item)
            .FirstOrDefaultAsync(so => so.Id == request.SalesOrderId, cancellationToken);
        // A missing order or an order with no lines produces null rather than an empty list.
        if (salesOrder == null || salesOrder.Items.Count == 0) return null;

        // Completed and Cancelled orders never get new transfers.
        if (salesOrder.Status == SalesOrderStatus.Completed || salesOrder.Status == SalesOrderStatus.Cancelled) return null;

        var results = new List<int>();
        // Without an explicit starting number, the next number is the count of existing links plus
        // one: two links already present give 3.
        int transferNumber = request.InitialTransferNumber ?? (await context.SalesOrderTransfers.CountAsync(st => st.SalesOrderId == request.SalesOrderId, cancellationToken)) + 1;

        // Route priority: an explicit list of line ids wins. Next comes a default buffer that
        // differs from the destination. Otherwise the source-location route is used.
        if (request.SalesOrderItemIds.Any())
        {
            // The item route derives its own source locations from the customer's location tree
            // and ignores request.SourceLocationIds.
            var result = await CreateSalesOrderTransferForItemsAsync(request.SalesOrderId, request.SalesOrderItemIds, request.DestinationLocationId, userId, transferNumber, request.Notes, cancellationToken);
            if (result.HasValue) results.Add(result.Value);
        }
        else if (salesOrder.DefaultBufferLocationId.HasValue && salesOrder.DefaultBufferLocationId.Value != request.DestinationLocationId)
        {
            // Partial when total picked is below total ordered: 3 picked of 5 ordered makes the
            // buffer transfer one-phase with a forward location.
            bool isPartial = salesOrder.Items.Sum(i => i.QuantityPicked) < salesOrder.Items.Sum(i => i.QuantityOrdered);
            // The post-increment passes the current number to this call. Stock is sent to the
            // buffer location, and the requested destination becomes the forward target.
            var result = await CreateSalesOrderTransferForOrderInternalAsync(request.SalesOrderId, request.DestinationLocationId, userId, transferNumber++, request.Notes, salesOrder.DefaultBufferLocationId.Value, isPartial, null, cancellationToken);
            if (result.HasValue) results.Add(result.Value);
        }
        else
        {
            var result = await CreateSalesOrderTransferInternalAsync(request.SalesOrderId, request.SourceLocationIds, request.DestinationLocationId, userId, transferNumber, request.Notes, cancellationToken);
            if (result.HasValue) results.Add(result.Value);
        }

        // An empty result is reported as null so callers can treat "nothing created" the same as a
        // rejected order.
        return results.Count != 0 ? results : null;
    }

    // ---------------------------------------------------------------
    // CORE TRANSFER CREATION LOGIC (SELL SPECIFIC)
    // ---------------------------------------------------------------

    public async Task<int?> CreateSalesOrderTransferAsync(int salesOrderId, List<int> sourceLocationIds, int destinationLocationId, int userId, string? notes = null, CancellationToken cancellationToken = default)
    {
        // Passes no transfer number, so the link row created downstream gets number 1.
        return await CreateSalesOrderTransferInternalAsync(salesOrderId, sourceLocationIds, destinationLocationId, userId, null, notes, cancellationToken);
    }

    /// <summary>
    /// Tracked load. Only the customer id is used here, to locate the source tree.
    /// </summary>
    public async Task<int?> CreateSalesOrderTransferForItemsAsync(int salesOrderId, List<int> salesOrderItemIds, int destinationLocationId, int userId, int? transferNumber = null, string? notes = null, CancellationToken cancellationToken = default)
    {
        var salesOrder = await context.SalesOrders
            .Include(so => so.Items)
            .Include(so => so.Customer)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId, cancellationToken);
        // An unknown order yields null before any location lookup.
        if (salesOrder == null) return null;

        // Sources are taken from the location whose Id equals the order's CustomerId, expanded by
        // GetAllDescendantLocations with children loaded two levels deep.
        var sourceLocationIds = (await context.Locations.Include(l => l.Children).ThenInclude(l => l.Children)
            .Where(l => l.Id == salesOrder.CustomerId).ToListAsync()).SelectMany(l => l.GetAllDescendantLocations()).Select(l => l.Id).ToList();

        return await CreateSalesOrderTransferInternalAsync(salesOrderId, sourceLocationIds, destinationLocationId, userId, transferNumber, notes, salesOrderItemIds, cancellationToken);
    }

    /// <summary>
    /// Overload without a line filter. Null item ids make every under-reserved line eligible.
    /// </summary>
    private async Task<int?> CreateSalesOrderTransferInternalAsync(int salesOrderId, List<int> sourceLocationIds, int destinationLocationId, int userId, int? transferNumber, string? notes, CancellationToken cancellationToken)
        => await CreateSalesOrderTransferInternalAsync(salesOrderId, sourceLocationIds, destinationLocationId, userId, transferNumber, notes, null, cancellationToken);

    /// <summary>
    /// Core creation: reserve, select FIFO items per line, create one location transfer, link it to
    /// the order, then refresh order status.
    /// </summary>
    private async Task<int?> CreateSalesOrderTransferInternalAsync(int salesOrderId, List<int> sourceLocationIds, int destinationLocationId, int userId, int? transferNumber, string? notes, List<int>? salesOrderItemIds, CancellationToken cancellationToken)
    {
        var salesOrder = await context.SalesOrders
            .Include(so => so.Items).ThenInclude(i => i.ItemTemplate)
            .Include(so => so.Items).ThenInclude(i => i.Item)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId, cancellationToken);
        if (salesOrder == null) return null;

        // A line is pending while StockReserved is below QuantityOrdered. When a filter is given,
        // it must also contain the line id.
        var pendingItems = salesOrder.Items.Where(i => i.StockReserved < i.QuantityOrdered && (salesOrderItemIds == null || salesOrderItemIds.Contains(i.Id))).ToList();

        // 1. Reserve available stock
        await ReserveAvailableStockAsync(salesOrder, sourceLocationIds, cancellationToken);

        // 2. Identify FIFO batch
        var inProgressItemIds = await GetItemIdsInProgressForSalesOrderAsync(salesOrderId, cancellationToken);
        // Template ids of the pending lines, used to count existing reservations per template.
        var itemTemplateIds = pendingItems.Select(i => i.ItemTemplateId).Distinct().ToList();
        // Per template, sums the quantities of this order's reservations whose items are not
        // already on an open transfer. The count tells how many of the oldest candidates are
        // already reserved and must be skipped.
        var reservedCounts = await context.SalesOrderReservations
            .Where(r => r.SalesOrderItem.SalesOrderId == salesOrderId && itemTemplateIds.Contains(r.Item.ItemTemplateId) && !inProgressItemIds.Contains(r.ItemId))
            .GroupBy(r => r.Item.ItemTemplateId)
            .Select(g => new { ItemTemplateId = g.Key, ReservedCount = g.Sum(r => r.Quantity) })
            .ToDictionaryAsync(x => x.ItemTemplateId, x => x.ReservedCount, cancellationToken);

        var itemIdsToTransfer = new List<int>();
        // Each pending line selects its own items. Items are not removed between lines, so two
        // lines with the same template compute the same skip offset.
        foreach (var orderItem in pendingItems)
        {
            // Read after the reservation step, so it uses whatever StockReserved that step left on
            // the tracked line.
            int remainingNeeded = orderItem.QuantityOrdered - orderItem.StockReserved;
            if (remainingNeeded <= 0) continue;

            // Candidates share the line's template, have no active transfer and sit in a source
            // location, oldest first. Reserved items are not filtered out here.
            var candidateItems = await context.Items
                .Where(i => i.ItemTemplateId == orderItem.ItemTemplateId && !i.ActiveTransferId.HasValue && sourceLocationIds.Contains(i.LocationId!.Value))
                .OrderBy(i => i.CreatedAt)
                .Take(orderItem.QuantityOrdered + (reservedCounts.GetValueOrDefault(orderItem.ItemTemplateId, 0) + 20) * 2)
                .ToListAsync(cancellationToken);

            // Group templates containing the line's template decide whether the FIFO order is
            // refined.
            var groupTemplateIds = await context.GroupTemplateItems.Where(gti => gti.ItemTemplateId == orderItem.ItemTemplateId).Select(gti => gti.GroupTemplateId).ToListAsync(cancellationToken);
            if (groupTemplateIds.Count > 0)
            {
                // For each such group, counts how many of its member rows use a template found
                // among the candidates.
                var membershipCounts = await context.GroupTemplateItems
                    .Where(gti => groupTemplateIds.Contains(gti.GroupTemplateId) && candidateItems.Select(i => i.ItemTemplateId).Contains(gti.ItemTemplateId))
                    .GroupBy(gti => gti.GroupTemplateId)
                    .Select(g => new { GroupTemplateId = g.Key, MatchingTemplatesCount = g.Count() })
                    .ToDictionaryAsync(x => x.GroupTemplateId, x => x.MatchingTemplatesCount, cancellationToken);

                // Reorders candidates: exact template match first, then by the membership count of
                // each item's first group template (0 when absent), then by age.
                candidateItems = candidateItems.OrderByDescending(i => i.ItemTemplateId == orderItem.ItemTemplateId)
                                             .ThenByDescending(i => membershipCounts.GetValueOrDefault(i.GroupTemplates.Select(gt => gt.Id).FirstOrDefault(), 0))
                                             .ThenBy(i => i.CreatedAt)
                                             .ToList();
            }

            // Skips as many leading candidates as this order already holds reserved for the
            // template, then takes only the shortfall. With 3 reserved and 2 still needed, the 4th
            // and 5th candidates are chosen.
            int reservedForOthers = reservedCounts.GetValueOrDefault(orderItem.ItemTemplateId, 0);
            itemIdsToTransfer.AddRange(candidateItems.Skip(reservedForOthers).Take(remainingNeeded).Select(i => i.Id));
        }

        // When nothing can be moved, no transfer or link is created, but reservations saved in
        // step 1 remain.
        if (itemIdsToTransfer.Count == 0) return null;

        // 3. Dispatch
        var createRequest = new CreateLocationTransferRequest
        {
            ItemIds = itemIdsToTransfer,
            DestinationLocationId = destinationLocationId,
            Notes = BuildSalesOrderNotes(salesOrder, notes),
            ForwardTransfer = true,
            OriginLocationId = sourceLocationIds.FirstOrDefault()
        };

        // A null or empty result means no transfer was created, and the method returns null.
        var transferResult = await CreateTransfersAsync(createRequest, userId, cancellationToken);
        if (transferResult == null || transferResult.Count == 0) return null;

        // Only the first created log is linked to the order, even if several were returned.
        int locationTransferLogId = transferResult.First().Id;
        // A missing number defaults to 1.
        var salesOrderTransfer = new SalesOrderTransfer { LocationTransferLogId = locationTransferLogId, SalesOrderId = salesOrderId, TransferNumber = transferNumber ?? 1 };
        context.SalesOrderTransfers.Add(salesOrderTransfer);
        // The link is persisted before the status update runs.
        await context.SaveChangesAsync(cancellationToken);

        await UpdateSalesOrderStatusAsync(salesOrderId, cancellationToken);
        return locationTransferLogId;
    }

    /// <summary>
    /// Buffer route: gathers stock from the customer's location and its ancestors, and sends it to
    /// the buffer location. A partial order is flagged so the receive handler can forward it.
    /// </summary>
    private async Task<int?> CreateSalesOrderTransferForOrderInternalAsync(int salesOrderId, int finalDestinationLocationId, int userId, int transferNumber, string? notes, int bufferLocationId, bool isPartial, System.Collections.Generic.HashSet<int>? excludedItemIds, CancellationToken cancellationToken)
    {
        // Loads template properties, item transfer-log items and the existing transfers along with
        // the order.
        var salesOrder = await context.SalesOrders
            .Include(so => so.Items).ThenInclude(i => i.ItemTemplate).ThenInclude(it => it.Properties)
            .Include(so => so.Items).ThenInclude(i => i.Item).ThenInclude(i => i.LocationTransferLogItem)
            .Include(so => so.Customer)
            .Include(so => so.StockTransfers).ThenInclude(st => st.Transfer).ThenInclude(t => t.Items)
            .FirstOrDefaultAsync(so => so.Id == salesOrderId, cancellationToken);
        if (salesOrder == null) return null;

        // All under-reserved lines are considered; excluded lines are filtered later in the loop.
        var pendingItems = salesOrder.Items.Where(i => i.StockReserved < i.QuantityOrdered).ToList();

        // 1. Reserve available stock
        await ReserveAvailableStockAsync(salesOrder, excludedItemIds != null ? new List<int> { bufferLocationId } : null, cancellationToken);

        // 2. Sourcing logic (Local vs National)
        var sourceLocationIds = new List<int>();
        // Order 42 with order number 1 gives "O-0042", and order number 2 gives "O-0042-02". This
        // is used to find paired sibling locations.
        var orderTitle = $"O-{salesOrder.Id:D4}{(salesOrder.OrderNumber == 1 ? "" : $"-{salesOrder.OrderNumber:D2}")}";
        // Starts at the location whose Id equals the order's CustomerId and walks up through
        // parents until a root is reached.
        var currentLocation = await context.Locations.FindAsync(new object[] { salesOrder.CustomerId }, cancellationToken);
        while (currentLocation != null)
        {
            sourceLocationIds.Add(currentLocation.Id);
            string title = currentLocation.Title ?? "";
            // A location titled with an "_N" or "_S" suffix also pulls in the sibling under the
            // same parent titled with this order's title plus the opposite suffix. "…_N" looks for
            // "O-0042_S".
            if (title.EndsWith("_N") || title.EndsWith("_S"))
            {
                var sibling = await context.Locations.FirstOrDefaultAsync(l => l.ParentLocationId == currentLocation.ParentLocationId && (l.Title == $"{orderTitle}{(title.EndsWith("_N") ? "_S" : "_N")}"), cancellationToken);
                if (sibling != null) sourceLocationIds.Add(sibling.Id);
            }
            currentLocation = currentLocation.ParentLocationId.HasValue ? await context.Locations.FindAsync(new object[] { currentLocation.ParentLocationId.Value }, cancellationToken) : null;
        }

        // Same per-template skip counts as the core route: reservations of this order whose items
        // are not on an open transfer.
        var inProgressItemIds = await GetItemIdsInProgressForSalesOrderAsync(salesOrderId, cancellationToken);
        var itemTemplateIds = pendingItems.Select(i => i.ItemTemplateId).Distinct().ToList();
        var reservedCounts = await context.SalesOrderReservations.Where(r => r.SalesOrderItem.SalesOrderId == salesOrderId && itemTemplateIds.Contains(r.Item.ItemTemplateId) && !inProgressItemIds.Contains(r.ItemId)).GroupBy(r => r.Item.ItemTemplateId).Select(g => new { g.Key, Count = g.Sum(r => r.Quantity) }).ToDictionaryAsync(x => x.Key, x => x.Count, cancellationToken);

        var itemIdsToTransfer = new List<int>();
        foreach (var orderItem in pendingItems)
        {
            int remaining = orderItem.QuantityOrdered - orderItem.StockReserved;
            if (remaining <= 0) continue;
            // Lines listed in the exclusion set are left out of this transfer.
            if (excludedItemIds != null && excludedItemIds.Contains(orderItem.Id)) continue;

            // Same candidate filter and fetch limit as the core route. A template with no
            // reservations counts as 0.
            var candidates = await context.Items.Where(i => i.ItemTemplateId == orderItem.ItemTemplateId && !i.ActiveTransferId.HasValue && sourceLocationIds.Contains(i.LocationId!.Value)).OrderBy(i => i.CreatedAt).Take(orderItem.QuantityOrdered + (reservedCounts.GetValueOrDefault(orderItem.ItemTemplateId) + 20) * 2).ToListAsync(cancellationToken);

            var groupTemplateIds = await context.GroupTemplateItems.Where(gti => gti.ItemTemplateId == orderItem.ItemTemplateId).Select(gti => gti.GroupTemplateId).ToListAsync(cancellationToken);
            if (groupTemplateIds.Count > 0)
            {
                var counts = await context.GroupTemplateItems.Where(gti => groupTemplateIds.Contains(gti.GroupTemplateId) && candidates.Select(i => i.ItemTemplateId).Contains(gti.ItemTemplateId)).GroupBy(gti => gti.GroupTemplateId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, cancellationToken);
                // Ties are broken by the item's first group template that belongs to the line's
                // groups, falling back to key 0, and then by age.
                candidates = candidates.OrderByDescending(i => i.ItemTemplateId == orderItem.ItemTemplateId).ThenByDescending(i => counts.GetValueOrDefault(i.GroupTemplates.FirstOrDefault(gt => groupTemplateIds.Contains(gt.Id))?.Id ?? 0)).ThenBy(i => i.CreatedAt).ToList();
            }
            // Skips already-reserved candidates and takes the shortfall, as in the core route.
            itemIdsToTransfer.AddRange(candidates.Skip(reservedCounts.GetValueOrDefault(orderItem.ItemTemplateId)).Take(remaining).Select(i => i.Id));
        }

        if (itemIdsToTransfer.Count == 0) return null;

        // The transfer always targets the buffer location; the final destination is applied only
        // through the one-phase flag below.
        var createRequest = new CreateLocationTransferRequest { ItemIds = itemIdsToTransfer, DestinationLocationId = bufferLocationId, Notes = BuildSalesOrderNotes(salesOrder, notes), ForwardTransfer = true, OriginLocationId = sourceLocationIds.FirstOrDefault() };
        var res = await CreateTransfersAsync(createRequest, userId, cancellationToken);
        if (res == null || res.Count == 0) return null;

        // The link is only added here. It is saved together with the one-phase settings in the
        // single SaveChanges that follows.
        context.SalesOrderTransfers.Add(new SalesOrderTransfer { LocationTransferLogId = res.First().Id, SalesOrderId = salesOrderId, TransferNumber = transferNumber });
        
        // Marks the new log as one-phase and forwards it to the final destination.
        // OnTransferReceivedAsync acts only on completed one-phase logs.
        if (isPartial)
        {
            var st = await context.LocationTransferLogs.Include(st=>st.Items).FirstOrDefaultAsync(t=>t.Id==res.First().Id, cancellationToken);
            if (st != null) { st.FulfillmentType = FulfillmentType.OnePhase; st.ForwardLocationId = finalDestinationLocationId; }
        }

        await context.SaveChangesAsync(cancellationToken);
        await UpdateSalesOrderStatusAsync(salesOrderId, cancellationToken);
        // Returns the same log id that was linked to the order.
        return res.First().Id;
    }

    // ---------------------------------------------------------------
    // RESERVATION & STOCK HELPERS (SELL SPECIFIC)
    // ---------------------------------------------------------------

    public async Task ReserveAvailableStockAsync(SalesOrder salesOrder, CancellationToken cancellationToken = default)
    {
        // Null sources mean the whole location tree under the customer's location.
        await ReserveAvailableStockAsync(salesOrder, null, cancellationToken);
    }

    public async Task ReserveAvailableStockAsync(SalesOrder salesOrder, List<int>? sourceLocationIds, CancellationToken cancellationToken = default)
    {
        // Given ids are used as-is. Without them, the breadth-first walk collects the customer
        // location and all descendants before the locations are loaded.
        var sourceLocations = sourceLocationIds != null 
            ? await context.Locations.Where(l => sourceLocationIds.Contains(l.Id)).ToListAsync(cancellationToken)
            : await GetAllDescendantLocationIdsAsync(salesOrder.CustomerId, cancellationToken).ContinueWith(t => context.Locations.Where(l => t.Result.Contains(l.Id)).ToListAsync()).Unwrap();
        
        // With no source locations, nothing is reserved and nothing is saved.
        if (sourceLocations.Count == 0) return;
        
        var itemIdsInProgress = await GetItemIdsInProgressForSalesOrderAsync(salesOrder.Id, cancellationToken);
        var itemTemplateIds = salesOrder.Items.Select(i => i.ItemTemplateId).Distinct().ToList();
        
        // Free stock is located at a source, not on an active transfer, unreserved by any order
        // and of a needed template, sorted oldest first.
        var availableItemsByTemplateId = await context.Items
            .Where(i => i.LocationId.HasValue && sourceLocations.Select(l => l.Id).Contains(i.LocationId.Value))
            .Where(i => !i.ActiveTransferId.HasValue && !context.SalesOrderReservations.Any(r => r.ItemId == i.Id))
            .Where(i => itemTemplateIds.Contains(i.ItemTemplateId))
            .OrderBy(i => i.CreatedAt)
            .ToListAsync(cancellationToken);
        
        // One FIFO queue per template. Lines sharing a template draw from the same queue in line
        // order, so earlier lines get the older items.
        var availableItemsDict = availableItemsByTemplateId.GroupBy(i => i.ItemTemplateId).ToDictionary(g => g.Key, g => new Queue<Item>(g.ToList()));
        var reservationsToAdd = new List<SalesOrderReservation>();
        // Tracks items reserved in this pass so no item receives two reservations.
        var allocatedItemIds = new HashSet<int>();
        var now = DateTime.UtcNow;

        foreach (var orderItem in salesOrder.Items)
        {
            // Fully reserved lines are skipped entirely, including the refresh call below.
            if (orderItem.StockReserved >= orderItem.QuantityOrdered) continue;
            int remainingNeeded = orderItem.QuantityOrdered - orderItem.StockReserved;
            if (availableItemsDict.TryGetValue(orderItem.ItemTemplateId, out var queue))
            {
                // One reservation of quantity 1 per unit. Ordered 4 with 1 reserved and 2 queued
                // items adds two reservations and leaves the line one short.
                while (remainingNeeded > 0 && queue.Count > 0)
                {
                    var item = queue.Dequeue();
                    if (allocatedItemIds.Contains(item.Id)) continue;
                    reservationsToAdd.Add(new SalesOrderReservation { SalesOrderItemId = orderItem.Id, ItemId = item.Id, Quantity = 1, ReservedAt = now });
                    allocatedItemIds.Add(item.Id);
                    remainingNeeded--;
                }
            }
            // Called for each line still short, before the new reservations are added to the
            // context.
            orderItem.UpdateStockReservedFromReservations();
        }
        // Saves only when at least one reservation was created.
        if (reservationsToAdd.Count > 0)
        {
            context.SalesOrderReservations.AddRange(reservationsToAdd);
            await context.SaveChangesAsync(cancellationToken);
        }
    }
    
    /// <summary>
    /// Order 42 with prefix "AB" and order number 3 gives "[SO:42:AB-3]", and user notes are
    /// appended after a space.
    /// </summary>
    private string BuildSalesOrderNotes(SalesOrder salesOrder, string? userNotes) => string.IsNullOrEmpty(userNotes) ? $"[SO:{salesOrder.Id}:{salesOrder.CustomerPrefix}-{salesOrder.OrderNumber}]" : $"[SO:{salesOrder.Id}:{salesOrder.CustomerPrefix}-{salesOrder.OrderNumber}] {userNotes}";

    /// <summary>
    /// Breadth-first walk issuing one query per visited node. The result always includes the
    /// starting id, even if no such location exists.
    /// </summary>
    private async Task<List<int>> GetAllDescendantLocationIdsAsync(int locationId, CancellationToken cancellationToken)
    {
        var result = new List<int>();
        var queue = new Queue<int>();
        queue.Enqueue(locationId);
        while (queue.Count > 0)
        {
            int currentId = queue.Dequeue();
            result.Add(currentId);
            var childIds = await context.Locations.Where(l => l.ParentLocationId == currentId).Select(l => l.Id).ToListAsync(cancellationToken);
            foreach (var childId in childIds) queue.Enqueue(childId);
        }
        return result;
    }

    /// <summary>
    /// Open items are those on any transfer linked to this order whose log has neither ReceivedAt
    /// nor CancelledAt set. They are returned as a set for fast Contains checks.
    /// </summary>
    private async Task<System.Collections.Generic.HashSet<int>> GetItemIdsInProgressForSalesOrderAsync(int salesOrderId, CancellationToken cancellationToken)
    {
        var itemIds = await context.LocationTransferLogItems
            .Where(lti => context.SalesOrderTransfers.Any(st => st.SalesOrderId == salesOrderId && st.LocationTransferLogId == lti.LocationTransferLog.Id))
            .Where(lti => lti.LocationTransferLog.ReceivedAt == null && lti.LocationTransferLog.CancelledAt == null)
            .Select(lti => lti.ItemId).Distinct().ToListAsync(cancellationToken);
        return new System.Collections.Generic.HashSet<int>(itemIds);
    }

    /// <summary>
    /// The lines are loaded with the order before CanBeShipped is read. A missing order counts as
    /// not complete.
    /// </summary>
    public async Task<bool> IsSalesOrderPickingCompleteAsync(int salesOrderId, CancellationToken cancellationToken = default)
    {
        var salesOrder = await context.SalesOrders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == salesOrderId, cancellationToken);
        return salesOrder?.CanBeShipped ?? false;
    }

    /// <summary>
    /// Also requires invoice totals to equal amounts paid. An order with no invoices has both sums
    /// at 0 and passes when shippable.
    /// </summary>
    public async Task<bool> IsSalesOrderFullyFulfilledAsync(int salesOrderId, CancellationToken cancellationToken = default)
    {
        var salesOrder = await context.SalesOrders.Include(o => o.Items).Include(o => o.Invoices).FirstOrDefaultAsync(o => o.Id == salesOrderId, cancellationToken);
        return salesOrder?.CanBeShipped == true && salesOrder.Invoices.Sum(i => i.Total) == salesOrder.Invoices.Sum(i => i.AmountPaid);
    }

    /// <summary>
    /// Sends the unreceived reserved units of one order line from a transfer back to the buffer,
    /// releasing their reservations.
    /// </summary>
    public async Task<int?> SplitRemainingInTransitItemsAsync(SplitSalesOrderRemainingItemsRequest request, int userId, CancellationToken cancellationToken = default)
    {
        var so = await context.SalesOrders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == request.SalesOrderId, cancellationToken);
        // Needs a buffer location to return to; otherwise returns null.
        if (so == null || !so.DefaultBufferLocationId.HasValue) return null;
        var st = await context.SalesOrderTransfers.Include(st=>st.Transfer).ThenInclude(t=>t.Items).FirstOrDefaultAsync(st => st.LocationTransferLogId == request.LocationTransferLogId, cancellationToken);
        // Completed transfers cannot be split.
        if (st == null || st.Transfer.Status == TransferStatus.Completed) return null;

        // 1. Calculate what's remaining
        var reservations = await context.SalesOrderReservations.Where(r => r.SalesOrderItemId == request.SalesOrderItemId).ToListAsync(cancellationToken);
        // Items counted as picked are those received on this transfer; every other reserved unit
        // of the line is treated as remaining.
        var pickedIds = st.Transfer.Items.Where(ti => ti.ReceivedAt != null).Select(ti => ti.ItemId).ToList();
        var remainingReservations = reservations.Where(r => !pickedIds.Contains(r.ItemId)).ToList();
        if (remainingReservations.Count == 0) return null;

        // 2. Create Return
        var returnPayload = new CreateLocationTransferRequest { ItemIds = remainingReservations.Select(r => r.ItemId).ToList(), DestinationLocationId = so.DefaultBufferLocationId.Value, Notes = request.Notes ?? "[Split Return]" };
        // Reservations stay untouched unless the return transfer was actually created.
        var result = await CreateTransfersAsync(returnPayload, userId, cancellationToken);
        if (result == null || result.Count == 0) return null;

        // 3. Remove reservations and flip flags on original transfer
        context.SalesOrderReservations.RemoveRange(remainingReservations);
        // Items on the original transfer that belong to the released reservations are flagged
        // residual.
        foreach (var i in st.Transfer.Items.Where(i => remainingReservations.Any(r => r.ItemId == i.ItemId))) i.IsResidual = true;
        
        await context.SaveChangesAsync(cancellationToken);
        // Returns the id of the first created return transfer.
        return result[0].Id;
    }

    /// <summary>
    /// Builds one location-based transfer per group of reserved items, with groups formed by item
    /// location and template groups.
    /// </summary>
    public async Task<List<StockTransferSummaryDto>?> GenerateAggregatedTransferClaimsAsync(GenerateAggregatedSalesOrderTransfersRequest request, int userId, CancellationToken cancellationToken = default)
    {
        // Only reservations on order lines that are not Completed are considered.
        var reservations = await context.SalesOrderReservations
            .Include(r => r.Item).ThenInclude(i => i.ItemTemplate).ThenInclude(it => it.TemplateGroups).ThenInclude(tg => tg.GroupTemplate)
            .Where(r => r.SalesOrderItem.SalesOrderId == request.SalesOrderId && r.SalesOrderItem.Status != SalesOrderItemStatus.Completed)
            .ToListAsync(cancellationToken);
        // Groups are processed largest first, so the location holding the most reserved items is
        // handled first.
        var itemsByLocationAndGroup = reservations
            .GroupBy(r => new { r.Item.LocationId, r.Item.ItemTemplate.TemplateGroups })
            .Select(g => new { g.Key.LocationId, g.Key.TemplateGroups, ItemIds = g.Select(r => r.ItemId).ToList(), OldestCreatedAt = g.Min(r => r.Item.CreatedAt) })
            .OrderByDescending(g => g.ItemIds.Count).ToList();

        var results = new List<StockTransferSummaryDto>();
        foreach (var group in itemsByLocationAndGroup)
        {
            // Reserved items without a location cannot be sourced and are skipped.
            if (!group.LocationId.HasValue) continue;
            // Each group becomes its own single-source request. The notes tag names the first
            // template group, or "Mix" when there is none.
            var request_st = new SalesOrderTransferByLocationsRequest { SalesOrderId = request.SalesOrderId, SourceLocationIds = new List<int>{group.LocationId.Value}, DestinationLocationId = request.DestinationLocationId, Notes = $" [SO:{request.SalesOrderId}:{group.TemplateGroups.FirstOrDefault()?.GroupTemplate.Name ?? "Mix"}]" };
            var res = await CreateSalesOrderTransferFromLocationsAsync(request_st, userId, cancellationToken);
            // Failed groups are dropped, so the result can be empty but is never null.
            if (res != null) results.Add(res);
        }
        return results;
    }

    // ---------------------------------------------------------------
    // EVENT HANDLERS
    // ---------------------------------------------------------------

    public async Task OnTransferReceivedAsync(int transferId, CancellationToken cancellationToken = default)
    {
        // Reacts only to completed one-phase logs, the kind set up by the buffer route for partial
        // orders.
        var transferLog = await context.LocationTransferLogs.Include(lti => lti.Items).FirstOrDefaultAsync(lti => lti.Id == transferId, cancellationToken);
        if (transferLog is { Status: TransferStatus.Completed, FulfillmentType: FulfillmentType.OnePhase })
        {
            // The forward location takes precedence over the log's own destination.
            var finalDest = transferLog.ForwardLocationId ?? transferLog.DestinationLocationId;
            // A final destination of type Country marks the national case.
            bool isNational = await context.Locations.AnyAsync(l => l.Id == finalDest && l.Type == LocationType.Country, cancellationToken);
            var soTransfer = await context.SalesOrderTransfers.FirstOrDefaultAsync(st => st.LocationTransferLogId == transferId);
            // Logs not linked to a sales order are ignored.
            if (soTransfer == null) return;
            var so = await context.SalesOrders.Include(o => o.Customer).FirstOrDefaultAsync(o => o.Id == soTransfer.SalesOrderId, cancellationToken);
            var dest = await context.Locations.FirstOrDefaultAsync(l => l.Id == finalDest, cancellationToken);
            var itemIds = transferLog.Items.Select(i => i.ItemId).ToList();
            // Inside this branch the status is always Completed, so national gives finalDest.
            // Otherwise the parent of the destination is used, or the destination itself when it
            // has no parent.
            var bufferId = isNational ? (transferLog.Status == TransferStatus.Completed ? finalDest : (transferLog.ForwardLocationId ?? finalDest)) : (dest!.ParentLocationId ?? finalDest);
            // The order's default buffer is written only when it changes.
            if (so!.DefaultBufferLocationId != bufferId) { so.DefaultBufferLocationId = bufferId; await context.SaveChangesAsync(cancellationToken); }
            if (isNational)
            {
                // In the national case, the transferred items are relocated directly to the buffer
                // location.
                var items = await context.Items.Where(i => itemIds.Contains(i.Id)).ToListAsync(cancellationToken);
                foreach (var i in items) i.LocationId = bufferId;
                await context.SaveChangesAsync(cancellationToken);
            }
        }
    }
}
