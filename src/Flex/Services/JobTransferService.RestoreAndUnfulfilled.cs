/*
 * Reverses counter-sale consumption for a single job line, and works out per-line shortfalls and
 * open transfer stock for a job. The restore method returns untracked quantity first, then
 * un-deletes tracked units from unit and grouped lines. It then cancels transfers whose lines are
 * all returned and adjusts the job line's delivered quantity, status and the job's material cost,
 * changing only tracked entities. The three query methods load the job with its non-deleted items
 * and transfers in the same way and pass it to one of two static calculators. Each calculator
 * totals transfer quantity into job-line-specific and template-level pools, then walks Planned and
 * Reserved lines, using specific quantity first and drawing the rest from the shared template pool
 * in item order.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public partial class JobTransferService : IJobTransferService
    {
        /// <summary>Reverses a (possibly partial) counter-sale consumption for one job line. It looks at the completed
        /// "Counter sale for Job #" transfers of the job and first takes back untracked stock on those transfer lines.
        /// Then it un-deletes consumed units from tracked or grouped lines, peeling them off the tail of a group. A
        /// transfer whose lines have all been returned is marked cancelled. The caller owns all saves.</summary>
        public async Task<(int Restored, string Message)> RestoreCounterSaleConsumptionAsync(int jobId, int jobItemId, int quantity)
        {
            // Zero or negative quantities return before any database read.
            if (quantity <= 0) return (0, "Nothing to restore.");

            // The filtered include keeps only non-deleted job items, so a deleted jobItemId ends
            // in "Job line not found."
            var job = await _context.Jobs.Include(j => j.Items.Where(ji => !ji.IsDeleted))
                .Include(j => j.Transfers).ThenInclude(t => t.TransferItems)
                .FirstOrDefaultAsync(j => j.Id == jobId);
            if (job == null) return (0, "Job not found.");
            var jobItem = job.Items.FirstOrDefault(ji => ji.Id == jobItemId);
            if (jobItem == null) return (0, "Job line not found.");

            // A transfer with null Notes is excluded through the ?? false, as is any status other
            // than Completed.
            var counterSaleTransfers = (job.Transfers ?? Enumerable.Empty<LocationTransferLog>())
                .Where(t => t.Status == TransferStatus.Completed && (t.Notes?.StartsWith(CounterSaleNotePrefix) ?? false))
                .ToList();

            // The restore is capped at what was delivered: quantity 5 with 3 delivered restores at
            // most 3. A delivered quantity of zero or less makes both passes stop at once,
            // returning 0.
            int toRestore = Math.Min(quantity, jobItem.DeliveredQuantity);
            int restored = 0;
            // Captured once, so every transfer cancelled in this call gets the same UpdatedAt.
            var now = DateTime.UtcNow;

            // Untracked lines (no unit id, no group) are pulled back before tracked units, largest sub-unit shortfall first.
            var untrackedLines = counterSaleTransfers.SelectMany(t => t.TransferItems)
                .Where(l => l.JobItemId == jobItemId && l.Status != TransferItemStatus.Returned
                    && l.ItemId == null && string.IsNullOrEmpty(l.GroupedItemIds))
                .OrderByDescending(bi => bi.SubUnitShortfallUnits)
                .ToList();
            // Untracked lines whose template is held at sub-unit grain are handed back through the sub-unit service.
            var subUnitLineInfos = await _subUnits.GetInfoForChildrenAsync(
                untrackedLines.Where(l => l.ItemTemplateId.HasValue).Select(l => l.ItemTemplateId!.Value));
            foreach (var ti in untrackedLines)
            {
                if (restored >= toRestore) break;
                // Uses delivered quantity, or Quantity when that is null, minus what was already
                // returned, floored at 0. For example, Quantity 4, QuantityDelivered null and
                // QuantityReturned 1 give 3.
                var available = Math.Max(0, (ti.QuantityDelivered ?? ti.Quantity) - ti.QuantityReturned);
                var take = Math.Min(toRestore - restored, available);
                if (take > 0)
                {
                    // The sub-unit service is handed the line before its quantities are reduced
                    // below.
                    if (ti.ItemTemplateId.HasValue && subUnitLineInfos.ContainsKey(ti.ItemTemplateId.Value))
                        await _subUnits.ReturnUnitsAsync(ti, take);
                    // Worked case: Quantity 4, QuantityDelivered 4 and take 3 leave both at 1, and
                    // the line stays open.
                    ti.Quantity -= take;
                    // When QuantityDelivered is null, the pre-restore Quantity stands in for it.
                    ti.QuantityDelivered = Math.Max(0, (ti.QuantityDelivered ?? ti.Quantity + take) - take);
                    // A fully taken line is zeroed and marked Returned, so the cancellation check
                    // below counts it as returned.
                    if (ti.Quantity <= 0) { ti.Quantity = 0; ti.QuantityDelivered = 0; ti.Status = TransferItemStatus.Returned; }
                    restored += take;
                }
            }

            // Tracked lines are handled transfer by transfer in loaded order, continuing from
            // whatever the untracked pass already restored.
            foreach (var transfer in counterSaleTransfers)
            {
                if (restored >= toRestore) break;
                foreach (var ti in transfer.TransferItems
                    .Where(by => by.JobItemId == jobItemId && by.Status != TransferItemStatus.Returned && (by.ItemId != null || !string.IsNullOrEmpty(by.GroupedItemIds))))
                {
                    if (restored >= toRestore) break;
                    // A single-unit line becomes a one-element list. A group is parsed from its
                    // comma-separated ids, and int.Parse throws on any non-numeric entry.
                    var itemIds = string.IsNullOrEmpty(ti.GroupedItemIds)
                        ? new List<int> { ti.ItemId!.Value }
                        : ti.GroupedItemIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

                    // Peel the tail of the group, so one transfer line can be carved up across several restore calls.
                    var takeIds = itemIds.AsEnumerable().Reverse().Take(toRestore - restored).ToList();
                    // For example, ids 10,11,12 with two still to restore give takeIds 12,11.
                    // IgnoreQueryFilters lets the query reach soft-deleted rows. Only units still
                    // deleted and in the job's organization are loaded, so an id already restored
                    // or from another organization is skipped and not counted.
                    var units = await _context.Items.IgnoreQueryFilters().Where(i => takeIds.Contains(i.Id) && i.IsDeleted && i.OrganizationId == job.OrganizationId).ToListAsync();
                    var restoredIds = new List<int>();
                    foreach (var unit in units)
                    {
                        unit.IsDeleted = false;
                        unit.IsInTransit = false;
                        unit.ActiveTransferId = null;
                        unit.ActiveTransferSyncId = null;
                        if (!string.IsNullOrEmpty(unit.Description))
                        {
                            // Strips the consumption note matched by ConsumedNotePattern; a
                            // description left blank becomes null.
                            unit.Description = ConsumedNotePattern.Replace(unit.Description, "").Trim();
                            if (string.IsNullOrWhiteSpace(unit.Description)) unit.Description = null;
                        }
                        // Drops the job line's link to its actual unit when that unit is the one
                        // being put back.
                        if (jobItem.ActualItemId == unit.Id) { jobItem.ActualItemId = null; jobItem.ActualItemSyncId = null; }
                        restoredIds.Add(unit.Id);
                    }

                    if (restoredIds.Any())
                    {
                        // Keeps the original order of the ids that were not restored, so the next
                        // call peels from the new tail.
                        var remainingIds = itemIds.Where(id => !restoredIds.Contains(id)).ToList();
                        if (!remainingIds.Any())
                        {
                            // Once every unit is back, the line is marked Returned and its id
                            // lists are left as they were.
                            ti.Status = TransferItemStatus.Returned;
                        }
                        else
                        {
                            ti.GroupedItemIds = string.Join(",", remainingIds);
                            if (!string.IsNullOrEmpty(ti.GroupedItemSyncIds))
                            {
                                // GroupedItemIds and GroupedItemSyncIds are parallel comma-separated lists; keep the two in lockstep.
                                var syncParts = ti.GroupedItemSyncIds.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                                // The sync ids are paired with item ids by position and filtered
                                // only when both lists have the same length; otherwise the sync
                                // list is left unchanged. For example, ids 10,11,12 with sync ids
                                // s10,s11,s12 and 12 restored leave s10,s11.
                                if (syncParts.Count == itemIds.Count)
                                {
                                    var filteredSync = new List<string>();
                                    for (int ix = 0; ix < itemIds.Count; ix++)
                                    {
                                        if (!restoredIds.Contains(itemIds[ix])) filteredSync.Add(syncParts[ix]);
                                    }
                                    ti.GroupedItemSyncIds = string.Join(",", filteredSync);
                                }
                            }
                            // Both quantities are reset to the remaining unit count, so a group of
                            // 3 with 1 restored reads 2.
                            ti.Quantity = remainingIds.Count;
                            ti.QuantityDelivered = remainingIds.Count;
                        }
                        // Counts only units actually un-deleted, which can be fewer than takeIds.
                        restored += restoredIds.Count;
                    }
                }
            }

            // Only a transfer where EVERY line got fully pulled back is cancelled; otherwise it stays Completed.
            foreach (var transfer in counterSaleTransfers)
            {
                // The Any() guard matters because All is true on an empty collection; without it a
                // transfer with no lines would be cancelled.
                if (transfer.TransferItems.Any() && transfer.TransferItems.All(cd => cd.Status == TransferItemStatus.Returned))
                {
                    transfer.Status = TransferStatus.Cancelled;
                    transfer.UpdatedAt = now;
                }
            }

            if (restored > 0)
            {
                // The delivered quantity is reduced by what was actually restored, not by what was
                // requested, and floored at 0.
                jobItem.DeliveredQuantity = Math.Max(0, jobItem.DeliveredQuantity - restored);
                // Only a Used line falls back to Planned, and only when delivery drops below the
                // ordered quantity; other statuses are left alone.
                if (jobItem.Status == JobItemStatus.Used && jobItem.DeliveredQuantity < jobItem.Quantity)
                {
                    jobItem.Status = JobItemStatus.Planned;
                    jobItem.UsedDate = null;
                }
                // For example, UnitCost 12.5 with 2 restored takes 25 off the job cost, never
                // going below zero.
                job.ActualMaterialCost = Math.Max(0, job.ActualMaterialCost - jobItem.UnitCost * restored);
            }

            // The message is returned even when nothing was restored.
            return (restored, $"{restored} item(s) restored to stock.");
        }

        /// <summary>
        /// Sums every line's shortfall with reservations counted as in transit; returns 0 for a
        /// missing job.
        /// </summary>
        public async Task<int> CountUnfulfilledQuantityAsync(int jobId)
        {
            var job = await _context.Jobs.Include(j => j.Items.Where(ji => !ji.IsDeleted))
                .Include(j => j.Transfers).ThenInclude(t => t.TransferItems)
                .FirstOrDefaultAsync(j => j.Id == jobId);
            if (job == null) return 0;
            return ComputeUnfulfilledByJobItem(job).Values.Sum();
        }

        /// <summary>Per-line version of CountUnfulfilledQuantityAsync's own computation. Returns only lines that still
        /// have a shortfall. With <paramref name="countReservationsAsInTransit"/>=false only moving transfers count, and
        /// their returned or failed lines are skipped.</summary>
        public async Task<Dictionary<int, int>> GetUnfulfilledByJobItemAsync(int jobId, bool countReservationsAsInTransit = true)
        {
            var job = await _context.Jobs.Include(j => j.Items.Where(ji => !ji.IsDeleted))
                .Include(j => j.Transfers).ThenInclude(t => t.TransferItems)
                .FirstOrDefaultAsync(j => j.Id == jobId);
            if (job == null) return new Dictionary<int, int>();
            return ComputeUnfulfilledByJobItem(job, countReservationsAsInTransit);
        }

        /// <summary>Open transfer stock keyed by JobItem Id, capped at each line's outstanding quantity, independent
        /// of whether the line is already counted as fulfilled by <see cref="ComputeUnfulfilledByJobItem"/>.</summary>
        public async Task<Dictionary<int, int>> GetOpenTransferQuantityByJobItemAsync(int jobId)
        {
            var job = await _context.Jobs.Include(j => j.Items.Where(ji => !ji.IsDeleted))
                .Include(j => j.Transfers).ThenInclude(t => t.TransferItems)
                .FirstOrDefaultAsync(j => j.Id == jobId);
            if (job == null) return new Dictionary<int, int>();
            return ComputeOpenTransferQuantityByJobItem(job);
        }

        /// <summary>
        /// Returns, per Planned or Reserved line, how much of its outstanding quantity open
        /// transfers could cover. Lines with nothing covered are omitted.
        /// </summary>
        private static Dictionary<int, int> ComputeOpenTransferQuantityByJobItem(Job job)
        {
            var open = new Dictionary<int, int>();
            var openBySupply = new Dictionary<int, int>();
            foreach (var t in (job.Transfers ?? Enumerable.Empty<LocationTransferLog>())
                .Where(t => JobTransferStock.IsOpen(t.Status)))
            {
                foreach (var ti in (t.TransferItems ?? Enumerable.Empty<LocationTransferItem>()))
                {
                    // Returned and failed lines, and lines of zero or negative quantity, add
                    // nothing to the pools.
                    if (ti.Status == TransferItemStatus.Returned || ti.Status == TransferItemStatus.Failed) continue;
                    if (ti.Quantity <= 0) continue;
                    // Transfer lines tied to a job line feed that line only. Lines with just a
                    // template feed a shared pool, and lines with neither are ignored.
                    if (ti.JobItemId.HasValue)
                        open[ti.JobItemId.Value] = (open.GetValueOrDefault(ti.JobItemId.Value)) + ti.Quantity;
                    else if (ti.ItemTemplateId.HasValue)
                        openBySupply[ti.ItemTemplateId.Value] = (openBySupply.GetValueOrDefault(ti.ItemTemplateId.Value)) + ti.Quantity;
                }
            }

            var openByJobItem = new Dictionary<int, int>();
            foreach (var ji in job.Items.Where(ji => !ji.IsDeleted && (ji.Status == JobItemStatus.Planned || ji.Status == JobItemStatus.Reserved)))
            {
                // Worked case: Quantity 10 and delivered 4 give lineMax 6. Specific open stock of
                // 2 covers 2, leaving 4. A template pool of 3 covers 3 more, so the line gets 5
                // and the pool drops to 0.
                var lineMax = Math.Max(0, ji.Quantity - ji.DeliveredQuantity);
                var byJobSpecific = Math.Min(lineMax, open.GetValueOrDefault(ji.Id));
                var remaining = lineMax - byJobSpecific;
                if (remaining > 0 && openBySupply.TryGetValue(ji.ItemTemplateId, out var pool) && pool > 0)
                {
                    var take = Math.Min(remaining, pool);
                    byJobSpecific += take;
                    // The pool is drained as lines are visited, so earlier lines in job.Items take
                    // template stock first.
                    openBySupply[ji.ItemTemplateId] = pool - take;
                }
                if (byJobSpecific > 0) openByJobItem[ji.Id] = byJobSpecific;
            }
            return openByJobItem;
        }

        /// <summary>
        /// Returns, per Planned or Reserved line, the positive quantity that is neither delivered
        /// nor covered by transfer stock.
        /// </summary>
        private static Dictionary<int, int> ComputeUnfulfilledByJobItem(Job job, bool countReservationsAsInTransit = true)
        {
            // Transfer quantity from open (or, without reservations, only moving) transfers, split into
            // job-specific and generic supply parts.
            var inTransitByJobItem = new Dictionary<int, int>();
            var inTransitBySupply = new Dictionary<int, int>();

            foreach (var t in (job.Transfers ?? Enumerable.Empty<LocationTransferLog>())
                .Where(t => countReservationsAsInTransit ? JobTransferStock.IsOpen(t.Status) : JobTransferStock.IsMoving(t.Status)))
            {
                foreach (var ti in (t.TransferItems ?? Enumerable.Empty<LocationTransferItem>()))
                {
                    // When reservations count as in transit, Returned and Failed lines are not
                    // skipped, and no quantity check is made either way.
                    if (!countReservationsAsInTransit && (ti.Status == TransferItemStatus.Returned || ti.Status == TransferItemStatus.Failed)) continue;
                    if (ti.JobItemId.HasValue)
                        inTransitByJobItem[ti.JobItemId.Value] = (inTransitByJobItem.GetValueOrDefault(ti.JobItemId.Value)) + ti.Quantity;
                    else if (ti.ItemTemplateId.HasValue)
                        inTransitBySupply[ti.ItemTemplateId.Value] = (inTransitBySupply.GetValueOrDefault(ti.ItemTemplateId.Value)) + ti.Quantity;
                }
            }

            var unfulfilled = new Dictionary<int, int>();
            foreach (var ji in job.Items.Where(ji => !ji.IsDeleted && (ji.Status == JobItemStatus.Planned || ji.Status == JobItemStatus.Reserved)))
            {
                // Worked case: Quantity 8, delivered 3 and specific transfer stock 2 leave 3. A
                // template pool of 5 covers all 3, so the line is omitted and 2 stay in the pool
                // for later lines.
                var remaining = ji.Quantity - ji.DeliveredQuantity - inTransitByJobItem.GetValueOrDefault(ji.Id);
                if (remaining > 0 && inTransitBySupply.TryGetValue(ji.ItemTemplateId, out var pool) && pool > 0)
                {
                    var take = Math.Min(remaining, pool);
                    remaining -= take;
                    inTransitBySupply[ji.ItemTemplateId] = pool - take;
                }
                // A zero or negative result, from a line delivered in full or over-covered, is
                // left out of the map.
                if (remaining > 0) unfulfilled[ji.Id] = remaining;
            }
            return unfulfilled;
        }
    }
}
