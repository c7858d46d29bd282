/*
 * Applies a sales order status string to each Transfer linked to that sales order through
 * SalesOrderTransfers, then saves once. The query eagerly loads transfer items and their Item, and
 * waypoints are loaded only when "Packed" needs them. "Delivered" completes a transfer and fills
 * in delivered quantities. "Cancelled" releases the item and bundle locks that the transfer still
 * holds. Each linked transfer that loads is flagged IsPendingSync, and all changes are committed
 * by the single SaveChangesAsync at the end.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class SalesOrderTransferService : ISalesOrderTransferService
    {
        public async Task UpdateTransferStatusAsync(int salesOrderId, string newStatus)
        {
            var transfers = await _context.SalesOrderTransfers
                .Include(st => st.Transfer)
                    .ThenInclude(t => t.TransferItems)
                    .ThenInclude(ti => ti.Item)
                .Where(st => st.SalesOrderId == salesOrderId)
                .ToListAsync();

            foreach (var st in transfers)
            {
                // A link whose Transfer did not load is skipped completely, so it also misses the
                // IsPendingSync flag below.
                if (st.Transfer == null) continue;

                // Matching is exact and case-sensitive. Any other string changes no status but
                // still reaches the IsPendingSync flag.
                switch (newStatus) 
                {
                    case "Picking":
                        st.Transfer.Status = TransferStatus.InTransit;
                        break;

                    case "Packed":
                        if (st.Transfer.HasWaypoints)
                        {
                            // The Waypoints collection is loaded explicitly because the query does
                            // not include it. If HasWaypoints is true but the collection is empty,
                            // the status falls back to InTransit.
                            await _context.Entry(st.Transfer).Collection(t => t.Waypoints).LoadAsync();
                            st.Transfer.Status = st.Transfer.Waypoints != null && st.Transfer.Waypoints.Any()
                                ? TransferStatus.AtWaypoint
                                : TransferStatus.InTransit;
                        }
                        else
                        {
                            st.Transfer.Status = TransferStatus.InTransit;
                        }
                        break;

                    case "Shipped":
                        st.Transfer.Status = TransferStatus.InTransit;
                        break;

                    case "Delivered":
                        st.Transfer.Status = TransferStatus.Completed;
                        st.Transfer.CompletedById = st.Transfer.InitiatedById;

                        if (st.Transfer.TransferItems != null)
                        {
                            foreach (var item in st.Transfer.TransferItems)
                            {
                                // Failed and Returned items keep their existing QuantityDelivered.
                                if (item.Status != TransferItemStatus.Failed && 
                                    item.Status != TransferItemStatus.Returned)
                                {
                                    // The picked quantity is used when it is recorded, otherwise
                                    // the ordered quantity. For example, Quantity 5 with
                                    // QuantityPicked 3 gives 3, and with QuantityPicked null gives
                                    // 5.
                                    item.QuantityDelivered = item.QuantityPicked ?? item.Quantity;
                                }
                            }
                        }
                        break;

                    case "Cancelled": 
                        st.Transfer.Status = TransferStatus.Cancelled;

                        if (st.Transfer.TransferItems != null)
                        {
                            var allItemIds = new List<int>();
                            foreach (var ti in st.Transfer.TransferItems)
                            {
                                // GroupedItemIds takes precedence over ItemId. A value like "12,
                                // 15,,18" yields 12, 15 and 18: RemoveEmptyEntries drops the empty
                                // piece and Trim removes the spaces before parsing.
                                if (!string.IsNullOrEmpty(ti.GroupedItemIds))
                                {
                                    var groupedIds = ti.GroupedItemIds
                                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(id => int.Parse(id.Trim()))
                                        .ToList();
                                    allItemIds.AddRange(groupedIds);
                                }
                                else if (ti.ItemId.HasValue)
                                {
                                    allItemIds.Add(ti.ItemId.Value);
                                }
                            }

                            // All ids are fetched in one query, and an id listed twice still
                            // matches its item only once.
                            var itemsToUnlock = await _context.Items
                                .Where(i => allItemIds.Contains(i.Id))
                                .ToListAsync();

                            var bundleIds = new HashSet<int>();
                            foreach (var item in itemsToUnlock)
                            {
                                // An item is released only while its ActiveTransferId still points
                                // at this transfer. Items now held by another transfer are left
                                // untouched.
                                if (item.ActiveTransferId == st.Transfer.Id)
                                {
                                    item.ActiveTransferId = null;
                                    item.ActiveTransferSyncId = null;
                                    item.IsInTransit = false;
                                    item.IsPendingSync = true;
                                    // Update marks the whole entity as modified, so every column
                                    // is written on save.
                                    _context.Items.Update(item);

                                    // Bundles are collected only from items this transfer still
                                    // holds, so a bundle now held by another transfer keeps its lock.
                                    if (item.BundleId.HasValue)
                                    {
                                        bundleIds.Add(item.BundleId.Value);
                                    }
                                }
                            }

                            if (bundleIds.Any())
                            {
                                var bundlesToUnlock = await _context.Bundles
                                    .Where(b => bundleIds.Contains(b.Id))
                                    .ToListAsync();

                                foreach (var bundle in bundlesToUnlock)
                                {
                                    // A bundle is released if it has no active transfer or is held
                                    // by this one. A bundle held by a different transfer is
                                    // skipped.
                                    if (bundle.ActiveTransferId.HasValue && bundle.ActiveTransferId != st.Transfer.Id) continue;
                                    bundle.IsInTransit = false;
                                    bundle.ActiveTransferId = null;
                                    bundle.IsPendingSync = true;
                                }
                            }
                        }

                        break;
                }

                st.Transfer.IsPendingSync = true;
            }
            // The status changes, delivered quantities and released locks for every linked
            // transfer are saved together in this one call, which is made without a cancellation
            // token.
            await _context.SaveChangesAsync();
        }
    }
}
