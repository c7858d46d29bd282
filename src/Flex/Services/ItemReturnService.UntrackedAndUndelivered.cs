/*
 * Handles returns of quantities that have no per-unit item row: untracked accessory lines on
 * completed transfers, and billed job items that were never delivered. Untracked returns load the
 * completed transfers of a job or sales order and raise each line's QuantityReturned. They add
 * per-source-item value deductions to a dictionary the caller supplies, and record the transfers
 * they touch in another. Undelivered returns first build a context holding the job and its billed
 * sets; that context gates both listing lines in the return modal and applying JobItem quantity
 * deductions, and ValidateUndeliveredEntriesAsync checks entries against current quantities. No
 * method here calls SaveChanges, so the caller must persist the modified entities.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public partial class ItemReturnService : IItemReturnService
{
    /// <summary>
    /// Trim method for grouped-ids line under selective return
    /// </summary>
    private static int TrimGroupedIds(LocationTransferItem line, IReadOnlyCollection<int> removeIds)
    {
        // The kept ids stay in their original order, and every occurrence of a removed id is
        // dropped.
        var itemIds = GetItemIdsFromTransferItem(line);
        var kept = itemIds.Where(id => !removeIds.Contains(id)).ToList();

        // Becomes an empty string when every grouped id is removed.
        line.GroupedItemIds = string.Join(",", kept);

        // Trim the parallel GroupedItemSyncIds by original index so the two lists stay
        // aligned.
        if (!string.IsNullOrEmpty(line.GroupedItemSyncIds))
        {
            var syncParts = line.GroupedItemSyncIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Sync ids are trimmed by position only when both lists have the same length;
            // otherwise GroupedItemSyncIds is left as it was. For example, ids 5,7,9 with sync
            // a,b,c, removing 7, gives "5,9" and "a,c".
            if (syncParts.Count == itemIds.Count)
            {
                var keptSync = new List<string>();
                for (int i = 0; i < itemIds.Count; i++)
                {
                    if (!removeIds.Contains(itemIds[i]))
                        keptSync.Add(syncParts[i]);
                }
                line.GroupedItemSyncIds = string.Join(",", keptSync);
            }
        }

        // The line quantity follows the remaining grouped ids, and the same count is returned so
        // the caller can tally it.
        line.Quantity = kept.Count;
        return kept.Count;
    }

    /// <summary>
    /// Return the requested untracked unit (accessory/adapter/case) quantities from
    /// completed transfers of the job/order.
    /// </summary>
    private async Task<int> ProcessUntrackedReturnsAsync(
        List<UntrackedReturnEntry> entries,
        int entityId,
        string entityType,
        Dictionary<int, int> deductions,
        Dictionary<int, LocationTransferLog> affectedTransfers)
    {
        // Several entries may name the same line, so ids are deduplicated before the query.
        var lineIds = entries.Select(e => e.TransferItemId).Distinct().ToList();
        // Any entityType other than "Job" is matched against SalesOrderId. Only completed
        // transfers that contain at least one requested line are loaded, together with their
        // lines.
        var transfers = await (entityType == "Job"
                ? _context.LocationTransferLogs.Where(t => t.JobId == entityId)
                : _context.LocationTransferLogs.Where(t => t.SalesOrderId == entityId))
            .Where(t => t.Status == TransferStatus.Completed
                        && t.TransferItems.Any(ti => lineIds.Contains(ti.Id)))
            .Include(t => t.TransferItems)
            .ToListAsync();

        var returned = 0;
        foreach (var transfer in transfers)
        {
            foreach (var line in transfer.TransferItems.Where(ti => lineIds.Contains(ti.Id)))
            {
                // Entries for the same line are summed into one request, e.g. 2 + 3 asks for 5;
                // ReturnUntrackedQuantityAsync then caps it at what is outstanding.
                var qty = entries.Where(e => e.TransferItemId == line.Id).Sum(e => e.Quantity);
                returned += await ReturnUntrackedQuantityAsync(line, entityType, deductions, qty);
            }
            // The transfer is recorded even if none of its lines returned anything; keying by id
            // makes repeats overwrite instead of duplicate.
            affectedTransfers[transfer.Id] = transfer;
        }

        return returned;
    }

    /// <summary>
    /// Return every still-loaned untracked unit (accessory / adapter / case) on the
    /// transfer, value-only.
    /// </summary>
    private async Task<int> ReturnAllUntrackedOnTransferAsync(
        LocationTransferLog transfer,
        string entityType,
        Dictionary<int, int> deductions)
    {
        var returned = 0;
        foreach (var line in transfer.TransferItems)
        {
            // int.MaxValue asks for everything outstanding; tracked or grouped lines give 0, so
            // summing over all lines only counts untracked units.
            returned += await ReturnUntrackedQuantityAsync(line, entityType, deductions, int.MaxValue);
        }
        return returned;
    }

    /// <summary>
    /// Core untracked return: ONLY the holder's QuantityReturned bookkeeping
    /// plus the value deduction. No warehouse restore, no location write (the
    /// accessory has no shelf row), no journal entry.
    /// </summary>
    private async Task<int> ReturnUntrackedQuantityAsync(
        LocationTransferItem line,
        string entityType,
        Dictionary<int, int> deductions,
        int requestedQty)
    {
        // A line counts as untracked only when it has neither a single ItemId nor any grouped ids.
        bool isUntracked = line.ItemId == null && string.IsNullOrEmpty(line.GroupedItemIds);
        if (!isUntracked) return 0;

        // Example: delivered 10, returned 4 gives 6 outstanding, so a request of 8 returns 6. A
        // null QuantityDelivered counts as 0, so nothing can be returned.
        var outstanding = Math.Max(0, (line.QuantityDelivered ?? 0) - line.QuantityReturned);
        var qty = Math.Min(requestedQty, outstanding);
        if (qty <= 0) return 0;

        line.QuantityReturned = line.QuantityReturned + qty;
        // The line is marked Returned once everything delivered has come back; a partial return
        // leaves its status alone.
        if (line.QuantityReturned >= (line.QuantityDelivered ?? 0))
        {
            line.Status = TransferItemStatus.Returned;
        }
        _context.Entry(line).State = EntityState.Modified;

        // Sub-unit child lines: give the units back to their Origin.
        if (line.ItemTemplateId is int tplId && await _subUnits.GetInfoForChildAsync(tplId) != null)
        {
            await _subUnits.ReturnUnitsAsync(line, qty);
        }

        // Accumulate deduction for parent job/order (pure value deduction — the
        // accessory has no warehouse row to restock).
        var entityItemId = entityType == "Job" ? line.JobItemId : line.SalesOrderItemId;
        // Lines without a job or order item id still count toward the returned total but add no
        // deduction.
        if (entityItemId.HasValue)
        {
            // Deductions accumulate across lines and calls, so several lines of one source item
            // add up.
            deductions[entityItemId.Value] = deductions.GetValueOrDefault(entityItemId.Value) + qty;
        }

        _logger.LogInformation(
            "Returned {Qty} untracked unit(s) from transfer line {LineId} (value-only, no restock)",
            qty, line.Id);

        return qty;
    }

    /// <summary>
    /// Loads the parent job plus the set of billed job items.
    /// Returns null when the job is missing, belongs to another organization, has
    /// counter-sales mode on, or has no billed job items.
    /// </summary>
    private async Task<UndeliveredReturnContext?> LoadUndeliveredContextAsync(
        int entityId, string entityType, int? organizationId = null)
    {
        // Undelivered returns exist only for jobs; any other entity type yields no context.
        if (entityType != "Job") return null;

        // The filtered include leaves deleted job items out of job.Items, and transfers with their
        // lines are loaded for the moving, reservation and liveness checks.
        var job = await _context.Jobs
            .Include(j => j.Items.Where(ji => !ji.IsDeleted))
                .ThenInclude(ji => ji.ItemTemplate)
            .Include(j => j.Transfers)
                .ThenInclude(t => t.TransferItems)
            .FirstOrDefaultAsync(j => j.Id == entityId);
        if (job == null) return null;

        // The organization check runs only when the caller passes an organization id.
        if (organizationId.HasValue && job.OrganizationId != organizationId.Value)
        {
            _logger.LogWarning(
                "Undelivered return refused: job {JobId} belongs to org {JobOrgId}, caller is org {CallerOrgId}",
                job.Id, job.OrganizationId, organizationId.Value);
            return null;
        }

        // With no settings row the result defaults to true, so the job is refused unless
        // counter-sales mode is explicitly off.
        var modeOn = await _context.OrganizationSettings
            .AsNoTracking()
            .Where(s => s.OrganizationId == job.OrganizationId)
            .Select(s => (bool?)s.CounterSalesMode)
            .FirstOrDefaultAsync() ?? true;
        if (modeOn) return null;

        // Billed-line identity resolved through IInvoicedLineService.
        var billed = await _invoicedLineService.GetBilledLineSetsAsync(entityId);
        // A job with neither billed item ids nor billed sync ids has nothing to offer.
        if (billed.JobItemIds.Count == 0 && billed.JobItemSyncIds.Count == 0) return null;

        return new UndeliveredReturnContext { Job = job, Billed = billed };
    }

    // ===== UNDELIVERED COUNTER-SALE LINE RETURNS =====
    // Returning an undelivered billed job item restores JobItem contract QUANTITY,
    // never warehouse stock.

    private static IEnumerable<LocationTransferLog> JobTransfers(Job job) => job.Transfers ?? Enumerable.Empty<LocationTransferLog>();

    /// <summary>
    /// Tolerates a transfer whose lines collection is null.
    /// </summary>
    private static IEnumerable<LocationTransferItem> LinesOf(LocationTransferLog transfer)
        => transfer.TransferItems ?? Enumerable.Empty<LocationTransferItem>();

    // Thin convenience over the shared JobTransferStock contract.
    private static int MovingQuantityFor(Job job, int jobItemId)
        => JobTransferStock.MovingQuantityFor(job, jobItemId);

    /// <summary>Reservation lines of the job item (by JobItemId), with their owning transfer, newest first.</summary>
    private static List<(LocationTransferLog Transfer, LocationTransferItem Line)> ReservationLinesFor(
        Job job, int jobItemId)
    {
        // Lines already Returned are skipped, and ordering by TransferDate descending puts the
        // newest reservation first.
        return JobTransfers(job)
            .Where(t => ReservationTransferStatuses.Contains(t.Status))
            .OrderByDescending(t => t.TransferDate)
            .SelectMany(t => LinesOf(t)
                .Where(ti => ti.JobItemId == jobItemId
                             && ti.Status != TransferItemStatus.Returned)
                .Select(ti => (Transfer: t, Line: ti)))
            .ToList();
    }

    /// <summary>
    /// Active transfer lines (transfer not cancelled, failed or completed) for the job
    /// item — the liveness check that gates the Reserved→Planned downgrade.
    /// </summary>
    private static bool HasActiveTransferLine(Job job, int jobItemId)
    {
        // Any non-returned line on a transfer that is not cancelled, failed or completed counts as
        // active.
        return JobTransfers(job)
            .Where(t => t.Status != TransferStatus.Cancelled
                        && t.Status != TransferStatus.Failed
                        && t.Status != TransferStatus.Completed)
            .SelectMany(t => LinesOf(t))
            .Any(ti => ti.JobItemId == jobItemId
                       && ti.Status != TransferItemStatus.Returned);
    }

    /// <summary>
    /// Example: Quantity 10, delivered 3, moving 2 gives 5; a negative result is clamped to 0.
    /// </summary>
    private static int UndeliveredAvailable(Job job, JobItem item)
        => Math.Max(0, item.Quantity - item.DeliveredQuantity - MovingQuantityFor(job, item.Id));

    private static bool IsUndeliveredCandidate(UndeliveredReturnContext ctx, JobItem item)
    {
        if (item.IsDeleted) return false;
        // Only Planned or Reserved, non-deleted, billed items qualify.
        if (item.Status != JobItemStatus.Planned && item.Status != JobItemStatus.Reserved) return false;
        return ctx.Billed.IsBilled(item);
    }

    private static List<JobItem> UndeliveredCandidates(UndeliveredReturnContext ctx)
    {
        // Items must already be loaded; sorting by template name then id keeps the modal order
        // stable.
        return ctx.Job.Items!
            .Where(ji => IsUndeliveredCandidate(ctx, ji) && UndeliveredAvailable(ctx.Job, ji) > 0)
            .OrderBy(ji => ji.ItemTemplate?.Name)
            .ThenBy(ji => ji.Id)
            .ToList();
    }

    /// <summary>
    /// Add the job's undelivered lines to the modal data.
    /// Each becomes its own aggregated group that maps back to its JobItem.
    /// </summary>
    private async Task PopulateUndeliveredLinesAsync(ReturnModalData data, int jobId, int organizationId)
    {
        // When the context is refused, the modal simply gets no undelivered lines.
        var ctx = await LoadUndeliveredContextAsync(jobId, "Job", organizationId);
        if (ctx == null) return;

        foreach (var item in UndeliveredCandidates(ctx))
        {
            var available = UndeliveredAvailable(ctx.Job, item);
            // Reserved quantity sums the non-returned reservation lines of the item across
            // qualifying transfers.
            var reserved = ReservationLinesFor(ctx.Job, item.Id).Sum(x => x.Line.Quantity);
            var unitPrice = await ComputeLaborRefundAmountAsync(item, ctx.Job.JobDiscountFactor);

            var line = new ReturnableUndeliveredLine
            {
                JobItemId = item.Id,
                ItemName = item.ItemTemplate?.Name ?? "Item",
                TemplateId = item.ItemTemplateId,
                AvailableQuantity = available,
                ReservedQuantity = reserved,
                ExpectedQuantity = item.Quantity,
                UnitPrice = unitPrice,
                DiscountPercent = 0m
            };
            data.UndeliveredLines.Add(line);

            // Each undelivered line gets its own group whose single mapping points back to the
            // JobItem, with both its maximum and its undelivered quantity set to the available
            // amount.
            data.AggregatedItems.Add(new ReturnableItemGroup
            {
                ItemName = line.ItemName,
                TemplateId = line.TemplateId,
                MaxReturnQuantity = available,
                IsUnique = false,
                UnitPrice = unitPrice,
                DiscountPercent = 0m,
                EffectivePrice = unitPrice,
                IsUndelivered = true,
                UndeliveredQuantity = available,
                UndeliveredMappings = new List<ReturnableUndeliveredLine> { line }
            });
        }
    }

    /// <summary>
    /// Pre-commit validation for undelivered-line entries: each line must still be live on
    /// the job with the quantity the modal was shown. Returns an error message, or null.
    /// </summary>
    private async Task<string?> ValidateUndeliveredEntriesAsync(
        List<UndeliveredReturnEntry> entries, int entityId, string entityType)
    {
        // An empty entry list is valid and skips the database.
        if (entries.Count == 0) return null;
        if (entityType != "Job")
            return "Undelivered-line returns apply to jobs only.";

        // Only this job's items are loaded, so an id from another job is treated as missing.
        var ids = entries.Select(e => e.JobItemId).Distinct().ToList();
        var lines = await _context.JobItems
            .Include(ji => ji.ItemTemplate)
            .Where(ji => ji.JobId == entityId && ids.Contains(ji.Id))
            .ToListAsync();

        foreach (var entry in entries)
        {
            // The first failing entry ends validation with its message.
            var item = lines.FirstOrDefault(ji => ji.Id == entry.JobItemId);
            if (item == null || item.IsDeleted)
            {
                return "One of the selected lines is no longer on this job. Reopen Return Items and try again.";
            }
            // The quantity shown in the modal must still match the current contract quantity, so a
            // concurrent edit forces the modal to be reopened.
            if (item.Quantity != entry.ExpectedQuantity)
            {
                return $"The quantity of '{item.ItemTemplate?.Name ?? "a line"}' changed since the return screen was opened " +
                       $"(expected {entry.ExpectedQuantity}, now {item.Quantity}). Reopen Return Items and try again.";
            }
        }

        return null;
    }

    /// <summary>Empties a reservation line and marks it returned.</summary>
    private static void MarkReservationLineEmptied(LocationTransferItem line)
    {
        // Clearing both the quantities and the item identity leaves the line as an empty returned
        // placeholder.
        line.Quantity = 0;
        line.QuantityPicked = 0;
        line.Status = TransferItemStatus.Returned;
        line.ItemId = null;
        line.ItemSyncId = null;
    }

    private async Task ApplyUndeliveredJobItemDeductionsAsync(
        UndeliveredReturnContext ctx,
        Dictionary<int, int> undeliveredDeductions)
    {
        // One timestamp is shared by every item updated in this pass.
        var now = DateTime.UtcNow;
        foreach (var kvp in undeliveredDeductions)
        {
            // The tracked instance from the context is preferred; FindAsync covers ids that were
            // not loaded, and deleted ones are skipped below.
            var jobItem = ctx.Job.Items!.FirstOrDefault(ji => ji.Id == kvp.Key)
                          ?? await _context.JobItems.FindAsync(kvp.Key);
            if (jobItem == null || jobItem.IsDeleted) continue;

            // The deduction is capped at the undelivered amount: requesting 5 with Quantity 10 and
            // Delivered 7 deducts 3.
            var deduction = Math.Min(kvp.Value, Math.Max(0, jobItem.Quantity - jobItem.DeliveredQuantity));
            if (deduction <= 0) continue;

            // The discount shrinks in proportion, computed before Quantity changes: DiscountAmount
            // 30, deducting 3 of 10, removes 9 and leaves 21.
            if (jobItem.DiscountAmount > 0 && jobItem.Quantity > 0)
            {
                var discountReduction = PriceTierFormula.RoundToCent(
                    jobItem.DiscountAmount * deduction / jobItem.Quantity);
                jobItem.DiscountAmount = Math.Max(0, jobItem.DiscountAmount - discountReduction);
            }

            jobItem.Quantity -= deduction;

            // A line reduced to zero is retired, with its quantities and actual-item identity
            // cleared.
            if (jobItem.Quantity <= 0)
            {
                // A retired contract line is soft-deleted together with its
                // modifier selections.
                foreach (var selection in await _context.JobItemModifierSelections
                    .Where(s => s.JobItemId == jobItem.Id).ToListAsync())
                    selection.IsDeleted = true;
                jobItem.IsDeleted = true;
                jobItem.Status = JobItemStatus.Returned;
                jobItem.Quantity = 0;
                jobItem.DeliveredQuantity = 0;
                // Clear the actual-item identity of the retired line.
                jobItem.ActualItemId = null;
                jobItem.ActualItemSyncId = null;
            }
            else if (jobItem.DeliveredQuantity >= jobItem.Quantity)
            {
                // If the rest is fully delivered the item becomes Used, and UsedDate is set only
                // when it is still empty.
                jobItem.Status = JobItemStatus.Used;
                jobItem.UsedDate ??= now;
            }
            else if (!HasActiveTransferLine(ctx.Job, jobItem.Id))
            {
                // Falls back to Planned and clears ReservedDate only when no active transfer line
                // still holds the item.
                jobItem.Status = JobItemStatus.Planned;
                jobItem.ReservedDate = null;
            }

            _context.Entry(jobItem).State = EntityState.Modified;
            _logger.LogInformation(
                "Updated JobItem {JobItemId} (undelivered return): deducted {Deduction}, new Quantity={Quantity}, DeliveredQuantity={DeliveredQuantity} (unchanged), Status={Status}",
                jobItem.Id, deduction, jobItem.Quantity, jobItem.DeliveredQuantity, jobItem.Status);
        }
    }

    /// <summary>
    /// Build mapping from source entity item IDs to the number of returned items on their lines.
    /// </summary>
    private Dictionary<int, int> BuildItemToSourceItemMap(
        List<LocationTransferItem> transferItems,
        List<int> returnedItemIds,
        string entityType)
    {
        var mapping = new Dictionary<int, int>();

        foreach (var line in transferItems)
        {
            // Lines already returned are ignored, so their ids add nothing.
            if (line.Status == TransferItemStatus.Returned)
                continue;

            var sourceItemId = entityType == "Job" ? line.JobItemId : line.SalesOrderItemId;
            if (sourceItemId != null)
            {
                var itemsInLine = GetItemIdsFromTransferItem(line);
                // Example: a line grouping ids 4,5,6 with 5 and 6 returned adds 2 to its source
                // item; lines sharing one source item add up.
                var returnedItemsInLine = itemsInLine.Count(id => returnedItemIds.Contains(id));

                if (returnedItemsInLine > 0)
                {
                    if (mapping.ContainsKey(sourceItemId.Value))
                    {
                        mapping[sourceItemId.Value] += returnedItemsInLine;
                    }
                    else
                    {
                        mapping[sourceItemId.Value] = returnedItemsInLine;
                    }
                }
            }
        }

        return mapping;
    }
}
