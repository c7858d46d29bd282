/*
 * Returns stock that was sent to a job or sales order, or cancels the whole entity, and lists the
 * locations stock can be returned to. ReturnAllItemsAsync reverses each completed transfer and any
 * undelivered picks, refunds the requested service lines, recalculates totals, adjusts invoices
 * and may issue store credit. CancelAndReturnAllAsync cancels every transfer that is not already
 * cancelled and soft-deletes all lines. Each of these two methods ends with one SaveChangesAsync
 * call, so its own edits to tracked entities stay pending until the end. The private helpers group
 * returnable units for display, build an item fingerprint and look up an entity's organization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;
using Flex.Services;

namespace Flex.Services
{
    public partial class ItemReturnService : IItemReturnService
    {
        /// <summary>
        /// Gathers three sources of returnable stock: completed transfers, undelivered picks and
        /// the requested service lines. It merges the per-line deductions from the first two into
        /// one map that drives the invoice adjustment. Any exception is logged and turned into a
        /// failed result rather than rethrown.
        /// </summary>
        public async Task<ReturnResult> ReturnAllItemsAsync(
            ReturnAllRequest request,
            int? organizationId = null)
        {
            try
            {
                // Completed transfers and the undelivered context are loaded separately; a null
                // context simply means there are no undelivered candidates.
                var transfers = await GetCompletedTransfers(request.EntityId, request.EntityType);
                var undeliveredCtx = await LoadUndeliveredContextAsync(request.EntityId, request.EntityType, organizationId);
                var undeliveredCandidates = undeliveredCtx == null
                    ? new List<JobItem>()
                    : UndeliveredCandidates(undeliveredCtx);

                // The call fails only when both sources are empty; having undelivered picks alone
                // is enough to proceed.
                if (!transfers.Any() && undeliveredCandidates.Count == 0)
                {
                    return new ReturnResult
                    {
                        Success = false,
                        Message = "No completed transfers found."
                    };
                }

                int totalReturned = 0;
                int transfersCancelled = 0;
                // Maps a line id to the quantity to deduct from invoices, summed across all
                // transfers and the undelivered pass.
                var allDeductions = new Dictionary<int, int>();

                foreach (var transfer in transfers)
                {
                    var allItemIds = GetAllItemIdsFromTransfer(transfer);

                    // Global query filters are bypassed here, so the organization check against
                    // the transfer's own organization is the only scoping on this query.
                    var items = await _context.Items.IgnoreQueryFilters()
                        .Where(i => allItemIds.Contains(i.Id) && i.OrganizationId == transfer.OrganizationId)
                        .ToListAsync();

                    // Starts the deduction map from the transfer's lines; the untracked pass below
                    // receives this same dictionary, and the job or sales order update then
                    // replaces it with its own result.
                    var transferDeductions = BuildItemToSourceItemMap(
                        transfer.TransferItems.ToList(),
                        allItemIds,
                        request.EntityType);

                    // A null OverrideLocationId is passed through unchanged to
                    // ReturnItemsToLocationAsync.
                    var returnedFromTransfer = await ReturnItemsToLocationAsync(
                        allItemIds, request.OverrideLocationId, transfer, items);
                    totalReturned += returnedFromTransfer;

                    // Reverse the untracked half of the transfer too — a transfer
                    // can carry Untracked ("other") lines alongside tracked used
                    // items, and those must come back to Inventory.
                    totalReturned += await ReturnAllUntrackedOnTransferAsync(
                        transfer, request.EntityType, transferDeductions);

                    // The transfer is cancelled whether or not any items were actually returned
                    // from it.
                    transfer.Status = TransferStatus.Cancelled;
                    transfer.UpdatedAt = DateTime.UtcNow;
                    transfersCancelled++;

                    // Any EntityType other than "Job" takes the sales order path.
                    if (request.EntityType == "Job")
                        transferDeductions = await UpdateJobItemsAfterReturn(request.EntityId, items, transferDeductions);
                    else
                        transferDeductions = await UpdateSalesOrderItemsAfterReturn(request.EntityId, items, transferDeductions);

                    // Sums rather than overwrites, so a line served by several transfers
                    // accumulates. For example, transfer A giving {5: 2} and transfer B giving {5:
                    // 1} leave allDeductions[5] = 3.
                    foreach (var kvp in transferDeductions)
                    {
                        if (allDeductions.ContainsKey(kvp.Key))
                            allDeductions[kvp.Key] += kvp.Value;
                        else
                            allDeductions[kvp.Key] = kvp.Value;
                    }
                }

                // Undelivered picks have no transfer and so never show up in
                // the loop above — return them too so onHold lines don't stay
                // reserved forever.
                int undeliveredReturned = 0;
                if (undeliveredCtx != null && undeliveredCandidates.Count > 0)
                {
                    // tdUndelivered collects line deductions for this pass, and affectedPending
                    // collects the pending transfers that ProcessUndeliveredReturnsAsync touched.
                    // Both are kept apart from the delivered-transfer maps until they are merged
                    // below.
                    var tdUndelivered = new Dictionary<int, int>();
                    var affectedPending = new Dictionary<int, LocationTransferLog>();
                    // Each candidate job line gets an entry with Quantity set to int.MaxValue, so
                    // this side places no upper limit on the amount. The line's recorded Quantity
                    // is passed as ExpectedQuantity.
                    var fullEntries = undeliveredCandidates
                        .Select(ji => new UndeliveredReturnEntry
                        {
                            JobItemId = ji.Id,
                            Quantity = int.MaxValue,
                            ExpectedQuantity = ji.Quantity
                        }).ToList();

                    undeliveredReturned = await ProcessUndeliveredReturnsAsync(
                        undeliveredCtx, fullEntries, tdUndelivered, affectedPending);
                    totalReturned += undeliveredReturned;

                    // A pending transfer whose lines are now all returned is
                    // cancelled, same as the delivered transfers above.
                    foreach (var pending in affectedPending.Values)
                    {
                        // Only pending transfers whose lines are all returned are cancelled; a
                        // partly returned pending transfer keeps its current status.
                        if (AreAllTransferItemsReturned(pending))
                        {
                            pending.Status = TransferStatus.Cancelled;
                            pending.UpdatedAt = DateTime.UtcNow;
                            transfersCancelled++;
                        }
                    }

                    // GetValueOrDefault yields 0 for a missing key, so this merge sums the same
                    // way as the loop over delivered transfers.
                    await ApplyUndeliveredJobItemDeductionsAsync(undeliveredCtx, tdUndelivered);
                    foreach (var kvp in tdUndelivered)
                        allDeductions[kvp.Key] = allDeductions.GetValueOrDefault(kvp.Key) + kvp.Value;
                }

                // Refund individual service lines before the totals are
                // recalculated, so the totals include them.
                var (serviceRefunded, touchedInvoiceIds, refundedNames, skippedService) =
                    await ApplyServiceLineRefundsAsync(
                        request.EntityId, request.EntityType, request.ServiceLines);

                // Totals are recalculated before invoices are adjusted, so the adjustment sees the
                // post-return totals.
                await RecalculateEntityTotalsAsync(request.EntityId, request.EntityType);

                // Invoices touched by the service refunds are passed along with the deductions;
                // the call returns any overpayment, the customer and the amount paid.
                var (overpayment, custId, amtPaid) = await AdjustInvoicesAfterItemRemovalAsync(
                    request.EntityType, request.EntityId, allDeductions, touchedInvoiceIds.ToList());

                decimal credited = 0m;
                // The 0.005 threshold ignores sub-cent overpayments, and no credit is possible
                // without a customer id. For example, an overpayment of 0.004 leaves credited at
                // 0.
                if (overpayment > 0.005m && custId.HasValue)
                {
                    credited = await ApplyReturnRefundAsync(
                        request.EntityId, request.EntityType,
                        custId.Value, overpayment,
                        request.UserId, request.UserName);
                }

                // Fulfillment status is refreshed only for sales orders, and only when at least
                // one transfer was cancelled.
                if (request.EntityType == "SalesOrder" && transfersCancelled > 0)
                    await _salesOrderTransferService.UpdateFulfillmentStatusAsync(request.EntityId);

                // The activity log is added before the save, so it is written in the same
                // SaveChangesAsync as the rest of the return.
                await CreateReturnActivityLog(
                    request.EntityId, request.EntityType, totalReturned,
                    request.Reason, request.UserId, request.UserName,
                    undeliveredReturned);

                await _context.SaveChangesAsync();

                // OverpaymentAmount reports what was not turned into store credit. For example, an
                // overpayment of 20 with 15 credited reports 5; with no customer id the full
                // overpayment is reported.
                return new ReturnResult
                {
                    Success = true,
                    Message = BuildReturnMessage(
                        totalReturned, serviceRefunded, refundedNames, skippedService,
                        credited, $"Successfully returned {totalReturned} item(s) and cancelled {transfersCancelled} transfer(s).",
                        undeliveredReturned),
                    ItemsReturned = totalReturned,
                    TransfersCancelled = transfersCancelled,
                    TotalAmountPaid = amtPaid,
                    OverpaymentAmount = overpayment - credited,
                    CustomerId = custId,
                    StoreCreditIssued = credited,
                    ServiceLinesRefunded = serviceRefunded,
                    SkippedServiceLines = skippedService,
                    UndeliveredReturned = undeliveredReturned
                };
            }
            catch (Exception ex)
            {
                // Logs the entity type and id with the exception; the caller only sees a generic
                // failure message.
                _logger.LogError(ex, "Error returning all items for {EntityType} {EntityId}",
                    request.EntityType, request.EntityId);

                return new ReturnResult
                {
                    Success = false,
                    Message = "An error occurred while processing the return."
                };
            }
        }

        /// <summary>
        /// Cancels every transfer of the entity that is not already cancelled and soft-deletes all
        /// of its live lines. Unlike ReturnAllItemsAsync, it refunds nothing, credits nothing and
        /// adjusts no invoices.
        /// </summary>
        public async Task<ReturnResult> CancelAndReturnAllAsync(CancelAndReturnRequest request)
        {
            try
            {
                int totalReturned = 0;
                int transfersCancelled = 0;

                // Transfers are matched on JobId for "Job" and on SalesOrderId for any other
                // entity type.
                IQueryable<LocationTransferLog> transferQuery;
                if (request.EntityType == "Job")
                    transferQuery = _context.LocationTransferLogs.Where(t => t.JobId == request.EntityId);
                else
                    transferQuery = _context.LocationTransferLogs.Where(t => t.SalesOrderId == request.EntityId);

                // Source locations and transfer items are included because both the return helpers
                // and GetAllItemIdsFromTransfer read them from each transfer.
                var allTransfers = await transferQuery
                    .Where(t => t.Status != TransferStatus.Cancelled)
                    .Include(t => t.TransferItems)
                    .Include(t => t.SourceLocation)
                    .ToListAsync();

                // Tracked/used items in a non-completed transfer aren't delivered,
                // so they go back to Inventory (and cancel the transfer), not Customer.
                var completedTransfers = allTransfers.Where(t => t.Status == TransferStatus.Completed).ToList();
                // Completed transfers have delivered stock that must be reversed; the rest only
                // hold reservations that need releasing.
                var nonCompletedTransfers = allTransfers.Where(t => t.Status != TransferStatus.Completed).ToList();

                foreach (var transfer in completedTransfers)
                {
                    var allItemIds = GetAllItemIdsFromTransfer(transfer);

                    var items = await _context.Items.IgnoreQueryFilters()
                        .Where(i => allItemIds.Contains(i.Id) && i.OrganizationId == transfer.OrganizationId)
                        .ToListAsync();

                    // A null override sends items to wherever ReturnItemsToLocationAsync chooses
                    // without an override, the same as a request without OverrideLocationId.
                    var returned = await ReturnItemsToLocationAsync(
                        allItemIds, null, transfer, items);

                    // Only completed transfers add to totalReturned; released reservations below
                    // are not counted as returned items.
                    totalReturned += returned;

                    // Reverse the untracked half of the transfer too — a transfer
                    // can carry Untracked ("other") lines alongside tracked used
                    // items, and those must come back to Inventory, not to the
                    // customer who is being removed from the job/order.
                    totalReturned += await ReturnAllUntrackedOnTransferAsync(
                        transfer, request.EntityType, new Dictionary<int, int>());

                    // Marks the completed transfer as cancelled once its tracked and untracked
                    // lines have been reversed.
                    transfer.Status = TransferStatus.Cancelled;
                    transfer.UpdatedAt = DateTime.UtcNow;
                    transfersCancelled++;
                }

                // Tracked items reserved by a non-completed transfer are never
                // delivered, so they go back to Inventory (the transfer is being
                // cancelled too).
                foreach (var transfer in nonCompletedTransfers)
                {
                    var allItemIds = GetAllItemIdsFromTransfer(transfer);

                    // Only items still reserved by this exact transfer are released, so an item
                    // already moved on to another transfer is left untouched.
                    var items = await _context.Items.IgnoreQueryFilters()
                        .Where(i => allItemIds.Contains(i.Id)
                            && i.ActiveTransferId == transfer.Id
                            && i.OrganizationId == transfer.OrganizationId)
                        .ToListAsync();

                    // Clearing the active transfer fields and the in-transit flag frees the item
                    // for other picks; marking it Modified makes sure the save writes it.
                    foreach (var item in items)
                    {
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;
                        item.IsInTransit = false;
                        _context.Entry(item).State = EntityState.Modified;
                    }

                    // Non-completed transfers are cancelled even when none of their items were
                    // still reserved.
                    transfer.Status = TransferStatus.Cancelled;
                    transfer.UpdatedAt = DateTime.UtcNow;
                    transfersCancelled++;
                }

                // Revert job items to cancelled (so they don't appear in view mode)
                if (request.EntityType == "Job")
                {
                    // Only live lines are loaded, so lines that are already soft-deleted keep
                    // their existing status and quantities.
                    var jobItems = await _context.JobItems
                        .Where(ji => ji.JobId == request.EntityId && !ji.IsDeleted)
                        .ToListAsync();
                    foreach (var ji in jobItems)
                    {
                        // Each line is soft-deleted and set to Cancelled with its actual item link
                        // and delivered quantity cleared, so nothing still points at returned
                        // stock.
                        ji.IsDeleted = true;
                        ji.Status = JobItemStatus.Cancelled;
                        ji.ActualItemId = null;
                        ji.ActualItemSyncId = null;
                        ji.DeliveredQuantity = 0;
                        _context.Entry(ji).State = EntityState.Modified;
                    }

                    // The id list is taken after the loop but holds the same lines; the count
                    // check skips the modifier query when the job had no live lines.
                    var cancelledLineIds = jobItems.Select(ji => ji.Id).ToList();
                    if (cancelledLineIds.Count > 0)
                    {
                        // Modifier selections of the cancelled lines are soft-deleted so they
                        // don't outlive their lines.
                        var cancelledSelections = await _context.JobItemModifierSelections
                            .Where(s => cancelledLineIds.Contains(s.JobItemId))
                            .ToListAsync();
                        foreach (var s in cancelledSelections)
                            s.IsDeleted = true;
                    }
                }
                else
                {
                    // Sales order lines are soft-deleted with picked and shipped quantities reset
                    // to zero.
                    var salesOrderItems = await _context.SalesOrderItems
                        .Where(soi => soi.SalesOrderId == request.EntityId && !soi.IsDeleted)
                        .ToListAsync();
                    foreach (var soi in salesOrderItems)
                    {
                        soi.IsDeleted = true;
                        soi.QuantityPicked = 0;
                        soi.QuantityShipped = 0;
                        _context.Entry(soi).State = EntityState.Modified;
                    }
                }

                // Totals are recalculated after the lines are soft-deleted, so they reflect the
                // now-empty entity.
                await RecalculateEntityTotalsAsync(request.EntityId, request.EntityType);

                // Unlike ReturnAllItemsAsync, fulfillment status is refreshed for every sales
                // order cancellation, even when no transfer was cancelled.
                if (request.EntityType == "SalesOrder")
                    await _salesOrderTransferService.UpdateFulfillmentStatusAsync(request.EntityId);

                // The note's "delivered item(s)" count is totalReturned, which covers completed
                // transfers only.
                var desc = $"Cancelled by {request.UserName}. {totalReturned} delivered item(s) returned to inventory. " +
                          $"{transfersCancelled} transfer(s) cancelled. Reason: {request.Reason}";

                if (request.EntityType == "Job")
                {
                    // For a job, the cancellation note is recorded as a non-internal status
                    // change.
                    _context.JobUpdates.Add(new JobUpdate
                    {
                        JobId = request.EntityId,
                        UpdateType = JobUpdateType.StatusChange,
                        Description = desc,
                        IsInternal = false,
                        CreatedBy = request.UserId,
                        CreatedByName = request.UserName
                    });
                }
                else
                {
                    // For a sales order, the same note is recorded as a non-internal cancellation
                    // update.
                    _context.SalesOrderUpdates.Add(new SalesOrderUpdate
                    {
                        SalesOrderId = request.EntityId,
                        UpdateType = SalesOrderUpdateType.Cancellation,
                        Description = desc,
                        IsInternal = false,
                        CreatedBy = request.UserId,
                        CreatedByName = request.UserName
                    });
                }

                // The single save commits the transfer, item, line, modifier and update-note
                // changes together.
                await _context.SaveChangesAsync();

                return new ReturnResult
                {
                    Success = true,
                    Message = $"Cancelled successfully. {totalReturned} item(s) returned, {transfersCancelled} transfer(s) cancelled.",
                    ItemsReturned = totalReturned,
                    TransfersCancelled = transfersCancelled
                };
            }
            catch (Exception ex)
            {
                // Logs the entity type and id with the exception and reports a generic failure.
                _logger.LogError(ex, "Error during cancellation cleanup for {EntityType} {EntityId}",
                    request.EntityType, request.EntityId);

                return new ReturnResult
                {
                    Success = false,
                    Message = "An error occurred during cancellation."
                };
            }
        }

        /// <summary>
        /// Non-transport, fixed (non job-site) locations for the return panel's
        /// location selector — scoped to the organization, excluding system
        /// locations, and ordered by name.
        /// </summary>
        public async Task<List<ReturnLocationOption>> GetReturnLocationOptionsAsync(int organizationId)
        {
            // System location types are included alongside the organization's own types; the id
            // list is materialized first so the next query can use it in Contains.
            var fixedLocationTypeIds = await _context.LocationTypes
                .Where(lt => !lt.IsJobSite && !lt.IsTransportVehicle &&
                             (lt.OrganizationId == organizationId || lt.IsSystemType))
                .Select(lt => lt.Id)
                .ToListAsync();

            // Deliberately exclude vehicles and job sites: only the
            // organization's fixed locations are offered as return targets.
            return await _context.Locations
                .Where(l => l.OrganizationId == organizationId
                    && !l.IsDeleted
                    && !l.IsSystemLocation
                    && fixedLocationTypeIds.Contains(l.LocationTypeId))
                .OrderBy(l => l.Name)
                .Select(l => new ReturnLocationOption
                {
                    LocationId = l.Id,
                    Name = l.Name,
                    Path = l.Path
                })
                .ToListAsync();
        }

        /// <summary>
        /// The cast to int? makes a missing entity come back as null rather than 0. Any type other
        /// than "Job" is looked up as a sales order.
        /// </summary>
        private async Task<int?> ResolveEntityOrganizationIdAsync(int entityId, string entityType)
        {
            if (entityType == "Job")
            {
                return await _context.Jobs
                    .Where(j => j.Id == entityId)
                    .Select(j => (int?)j.OrganizationId)
                    .FirstOrDefaultAsync();
            }

            return await _context.SalesOrders
                .Where(so => so.Id == entityId)
                .Select(so => (int?)so.OrganizationId)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Collapse the individual delivered units into one row per (item template + properties + price),
        /// carrying the serial numbers of the tracked units in each group, and fold the untracked
        /// lines in.
        /// </summary>
        private List<ReturnableItemGroup> BuildAggregatedItemGroups(
            List<ReturnableItem> items,
            List<ReturnableUntrackedLine> untrackedLines,
            List<LocationTransferLog> transfers)
        {
            // Builds a lookup of the given transfers keyed by their Id.
            var transferLookup = transfers.ToDictionary(t => t.Id);

            // Units without a template are keyed on their negated item id, so each stays in its
            // own group and never merges with a template group. For example, template 7 with no
            // properties, price 10 and discount 0 gives "7||10|0", while item 42 without a
            // template gives a key starting "-42|".
            var groups = items
                .GroupBy(i => $"{(i.TemplateId ?? -i.ItemId)}|{i.UniqueProperties ?? ""}|{i.UnitPrice}|{i.DiscountPercent}")
                .Select(g => new ReturnableItemGroup
                {
                    ItemName = g.First().ItemName,
                    TemplateId = g.First().TemplateId,
                    MaxReturnQuantity = g.Count(),
                    SerialNumbers = g
                        .Where(i => !string.IsNullOrEmpty(i.ItemSerialNumber))
                        .Select(i => i.ItemSerialNumber!)
                        .OrderBy(s => s)
                        .ToList(),
                    // Every unit in this group shares one transfer line, so the first one's match
                    // id resolves the on-card serial-match toggle for the whole group.
                    TransferItemLogMatchId = g.Select(i => i.TransferItemLogMatchId)
                        .FirstOrDefault(m => !string.IsNullOrEmpty(m)),
                    IsUnique = g.First().IsUnique,
                    UniqueValue = g.First().UniqueValue,
                    UnitPrice = g.First().UnitPrice,
                    DiscountPercent = g.First().DiscountPercent,
                    EffectivePrice = g.First().UnitPrice * (1 - g.First().DiscountPercent / 100)
                })
                .ToList();

            // Fold the untracked lines in — one entry per (template, identical
            // price line). Lines with differing prices stay separate entries.
            foreach (var g in untrackedLines
                .GroupBy(u => $"{u.TemplateId ?? 0}|{u.UnitPrice}|{u.DiscountPercent}"))
            {
                // The first line of each untracked group supplies its template, name and prices;
                // the group's AvailableQuantity values are summed.
                var first = g.First();
                var add = g.Sum(u => u.AvailableQuantity);
                // Untracked lines join the first non-unique tracked group with the same template,
                // unit price and discount; unique properties are not compared. Lines with no
                // template never match, because the group must have a TemplateId.
                var existing = groups.FirstOrDefault(grp =>
                    !grp.IsUnique && grp.TemplateId.HasValue
                        && grp.TemplateId == first.TemplateId
                        && grp.UnitPrice == first.UnitPrice
                        && grp.DiscountPercent == first.DiscountPercent);
                // On a match, the untracked quantity adds both to the group's maximum and to its
                // untracked share, and the source lines are kept as mappings.
                if (existing != null)
                {
                    existing.MaxReturnQuantity += add;
                    existing.UntrackedQuantity += add;
                    existing.UntrackedMappings.AddRange(g);
                }
                else
                {
                    // Without a match, the untracked lines become their own non-unique group with
                    // no serial numbers.
                    groups.Add(new ReturnableItemGroup
                    {
                        ItemName = first.ItemName,
                        TemplateId = first.TemplateId,
                        MaxReturnQuantity = add,
                        UntrackedQuantity = add,
                        UntrackedMappings = g.ToList(),
                        IsUnique = false,
                        UnitPrice = first.UnitPrice,
                        DiscountPercent = first.DiscountPercent,
                        EffectivePrice = first.UnitPrice * (1 - first.DiscountPercent / 100)
                    });
                }
            }

            // Sorting by name and then by IsUnique puts non-unique groups before unique ones that
            // share a name.
            return groups.OrderBy(g => g.ItemName).ThenBy(g => g.IsUnique).ToList();
        }

        /// <summary>
        /// Builds a string that identifies how an item differs from its template: an overwritten
        /// name plus the properties that IsCustomization accepts against templateProps.
        /// </summary>
        private static string BuildItemFingerprint(
            Models.Item item,
            IReadOnlyDictionary<string, string> templateProps)
        {
            var parts = new List<string>();
            // The name is part of the fingerprint only when it has been overwritten.
            if (item.IsNameOverwritten)
                parts.Add("name=" + item.Name);
            if (item.Properties != null)
            {
                // Properties are sorted by name so the fingerprint doesn't depend on their stored
                // order.
                foreach (var p in item.Properties
                    .Where(p => InventoryStockService.IsCustomization(p, templateProps))
                    .OrderBy(p => p.PropertyName))
                {
                    parts.Add(p.PropertyName + "=" + p.PropertyValue);
                }
            }
            // Joins the parts with "|". For example, an overwritten name "Chair" and a customized
            // Color=Red give "name=Chair|Color=Red"; an item with neither gives an empty string.
            return string.Join("|", parts);
        }
    }
}
