using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public sealed partial class SalesOrderFulfillmentService : ISalesOrderFulfillmentService
{
    public async Task AddSalesOrderItemFromLocationContextAsync(
        SalesOrderItem salesOrderItem,
        ApplicationUser actor,
        decimal quantityToAdd,
        CancellationToken ct)
    {
        // Existing validations/order checks first.
        await EnsureSalesOrderRowAccess(salesOrderItem.SalesOrderId, actor, ct);

        // Determine primary location (source of items) and source chain.
        var primaryLocationId = await ResolveCheckedOutLocationId(actor, ct);
        var allLocationIds = await GetAccessibleLocationIds(actor.Id, ct);

        // Active transfer to primary (optional)
        var activeTransfer = await _trackingTransferService
            .GetActiveTransferBetweenLocationsAsync(allLocationIds, primaryLocationId, ct);

        // This check runs before any inventory is read or staged.
        if (activeTransfer is not null)
        {
            // New line items cannot be added while moving into completion location.
            throw new InvalidOperationException(
                $"Cannot fulfill new item while a transfer is in progress into {activeTransfer.ToLocation.Name}.");
        }

        // Pull inventory chain: primary + optional child parts.
        var primaryLocationChildIds = await _context.Locations
            .Where(l => l.ParentLocationId == primaryLocationId)
            .Select(l => l.Id)
            .ToListAsync(ct);

        var query = _trackingTrackingService
            .GetLocationScopedItemsQuery(primaryLocationId, primaryLocationChildIds)
            .Where(i => i.IsInUse)
            .Where(i => i.Status == "New" || i.Status == "Ready");

        var items = await query.ToListAsync(ct);
        if (items.Count == 0)
            throw new InvalidOperationException("No available inventory to fulfill at this location.");

        // Build ordered source chain (source on top):
        // - child-location items first
        // - inside source location: partial bundles first, then non-bundled, then bundled
        var sourceLocationIds = new List<int> { primaryLocationId };
        // The primary location sits at index 0, which the tiebreak below relies on.
        sourceLocationIds.AddRange(primaryLocationChildIds);

        var partialBundleIds = items
            .Where(i => i.BundleId != null && i.BundleStatus == BundleStatus.Partial)
            .Select(i => i.BundleId)
            .Distinct()
            .ToList();

        // Each item counts as one unit, so the quantity is rounded up: 2.5 pulls 3 items, and zero
        // or a negative quantity pulls none.
        var pullCandidates = items
            .OrderBy(i =>
            {
                // The rank treats the primary location and its direct children alike.
                var inPrimaryLocation = i.LocationId == primaryLocationId || primaryLocationChildIds.Contains(i.LocationId.GetValueOrDefault());
                // Items with no bundle never match, because only non-null bundle ids are
                // collected.
                var isPartialBundle = partialBundleIds.Contains(i.BundleId);

                var isCompleteBundle = i.BundleId != null && !isPartialBundle;

                if (inPrimaryLocation && isPartialBundle) return 0;   // Partial bundles first
                if (inPrimaryLocation && !isCompleteBundle) return 1; // Then non-bundled
                if (inPrimaryLocation) return 2;                       // Then bundled
                if (!inPrimaryLocation && isPartialBundle) return 3;  // Child partial bundles
                return 4;                                              // Child non-bundled / bundled
            })
            .ThenBy(i =>
            {
                // Within a rank, items at the primary location come before those in child
                // locations, and children keep their query order. Items with no location sort last
                // (999).
                var sourceIdx = sourceLocationIds.IndexOf(i.LocationId ?? -1);
                return sourceIdx < 0 ? 999 : sourceIdx;
            })
            .Take((int)Math.Ceiling(quantityToAdd))
            .ToList();

        // Create SO item and move inventory into this completion location.
        await salesOrderItem.AddItemAsync(_context, pullCandidates, actor, quantityToAdd, ct);

        // Hard guarantee: every moved item must now already be here.
        var moved = await _context.Items
            .Where(i => salesOrderItem.StagedInventoryIds.Contains(i.Id))
            .Where(i => i.LocationId != primaryLocationId)
            .ToListAsync(ct);

        // Any staged item still outside the primary location aborts the call before tracking is
        // recorded.
        if (moved.Count > 0)
            throw new InvalidOperationException("Item movement failed.");

        await _trackingService.TrackItemsByLocationAsync(salesOrderItem.StagedInventoryIds, primaryLocationId, actor, ct);
    }
}
