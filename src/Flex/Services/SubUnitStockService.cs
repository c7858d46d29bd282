/*
 * Tracks stock for child item templates sold by the unit, where each unit comes out of a parent
 * Item row holding UnitsPerParent units and the row's UnitsConsumed counts what has gone. Template
 * lookups resolve the child–parent link in either direction. AvailableParentRows decides which
 * parent rows may supply units, and availability and on-hand figures sum the units left on those
 * rows, less outstanding shortfall in organisation-wide views. FulfillSubUnitLinesAsync draws
 * units for delivered transfer lines through DrawUnitsAsync and stores the draws as JSON on each
 * line, which ReturnUnitsAsync later reads to put units back in reverse order. Changes are made
 * only to entities tracked by the shared context; nothing in this class calls SaveChanges, so
 * callers persist them.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Flex.Data;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Sub-unit inventory accounting: child templates sold by the unit are
    /// drawn from whole parent Item rows.
    /// </summary>
    /// <remarks>
    /// <para>Model: the parent Item row is the atomic source; each draw adds to
    /// a parent's UnitsConsumed until the demand is covered, and a parent that
    /// is used up is consumed WHOLE (row soft-deleted, description gets the
    /// consumption note).</para>
    ///
    /// <para>Units a draw could not satisfy are recorded on the transfer line
    /// as SubUnitShortfallUnits; outstanding shortfall on completed, delivered
    /// lines is subtracted from organisation-wide availability.</para>
    /// </remarks>
    public class SubUnitStockService : ISubUnitStockService
    {
        /// <summary>
        /// "[CONSUMED …]" — the whole-parent consumption tag inside an
        /// Items.Description.
        /// </summary>
        private static readonly Regex ConsumedNotePattern = new Regex(@"\[CONSUMED[^\]]*\]", RegexOptions.Compiled);

        /// <summary>
        /// Shared by every query and by the draw and return paths, which change Item entities
        /// tracked by this context and leave saving to the caller.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly ILogger<SubUnitStockService> _logger;

        public SubUnitStockService(ApplicationDbContext context, ILogger<SubUnitStockService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <inheritdoc />
        public static string FormatOnHand(decimal onHand) => Math.Round(onHand, 3, MidpointRounding.AwayFromZero).ToString("0.###");

        /// <inheritdoc />
        public static string SerializeDraws(IEnumerable<SubUnitDraw> draws)
            => JsonSerializer.Serialize(draws.Where(d => d.Units > 0).Select(d => new SubUnitDraw { ItemSyncId = d.ItemSyncId, Units = d.Units }));

        /// <inheritdoc />
        public static List<SubUnitDraw> DeserializeDraws(string? json)
        {
            // Null, empty or whitespace JSON means the line has no recorded draws, so an empty
            // list is returned rather than null.
            if (string.IsNullOrWhiteSpace(json)) return new List<SubUnitDraw>();
            try
            {
                // A JSON literal null deserializes to null and also falls back to an empty list.
                return JsonSerializer.Deserialize<List<SubUnitDraw>>(json) ?? new List<SubUnitDraw>();
            }
            catch
            {
                // Malformed JSON is swallowed and reads as no draws, so a return on such a line
                // can only release shortfall units.
                return new List<SubUnitDraw>();
            }
        }

        /// <inheritdoc />
        public string DefaultChildName(string? parentName, string? unitName) => (parentName?.Trim() ?? "") + " (" + (unitName?.Trim() ?? "") + ")";

        /// <summary>
        /// Single-id wrapper that yields null when the template is not a child or its parent
        /// template cannot be found.
        /// </summary>
        public async Task<SubUnitInfo?> GetInfoForChildAsync(int childTemplateId)
            => (await GetInfoForChildrenAsync(new[] { childTemplateId })).GetValueOrDefault(childTemplateId);

        /// <summary>
        /// Single-id wrapper that yields null when no template points at this one as its parent.
        /// </summary>
        public async Task<SubUnitInfo?> GetInfoForParentAsync(int parentTemplateId)
            => (await GetInfoForParentsAsync(new[] { parentTemplateId })).GetValueOrDefault(parentTemplateId);

        /// <summary>
        /// Child (sub-unit) configuration for the given template ids, keyed by
        /// child template id. The child points at its parent through
        /// <c>SubUnitParentTemplateSyncId</c>; children whose parent is not
        /// found are left out.
        /// </summary>
        public async Task<Dictionary<int, SubUnitInfo>> GetInfoForChildrenAsync(IEnumerable<int> templateIds)
        {
            // Duplicate ids are collapsed before the query, and an empty input returns an empty
            // map without touching the database.
            var ids = templateIds.Distinct().ToList();
            var result = new Dictionary<int, SubUnitInfo>();
            if (ids.Count == 0) return result;

            // Query filters are ignored, so soft-deleted child templates still resolve; only
            // templates with a parent sync id qualify.
            var children = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Where(t => ids.Contains(t.Id) && t.SubUnitParentTemplateSyncId != null)
                .Select(t => new { t.Id, t.Name, ParentSyncId = t.SubUnitParentTemplateSyncId!.Value })
                .ToListAsync();
            if (children.Count == 0) return result;
            var parentSyncIds = children.Select(c => c.ParentSyncId).Distinct().ToList();

            // Parents are matched by SyncId, not Id. A deleted parent is still returned, but it
            // reports SellByUnits as false.
            var parents = (await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Where(t => parentSyncIds.Contains(t.SyncId))
                .Select(t => new
                {
                    t.Id,
                    t.SyncId,
                    t.Name,
                    SellByUnits = t.SellByUnits && !t.IsDeleted,
                    t.UnitsPerParent,
                    t.UnitName,
                    t.OrganizationId
                })
                .ToListAsync())
                .ToDictionary(p => p.SyncId);

            foreach (var child in children)
            {
                if (!parents.TryGetValue(child.ParentSyncId, out var parent)) continue;
                // UnitsPerParent is clamped to at least 1, so null, 0 or negative settings all
                // become 1 and later divisions by it cannot divide by zero; a missing unit name
                // becomes "unit".
                result[child.Id] = new SubUnitInfo(
                    parent.Id,
                    parent.SyncId,
                    parent.Name,
                    parent.SellByUnits,
                    Math.Max(1, parent.UnitsPerParent ?? 1),
                    parent.UnitName ?? "unit",
                    child.Id,
                    child.Name,
                    parent.OrganizationId);
            }
            return result;
        }

        /// <summary>
        /// Parent → child lookup: given PARENT template ids, return each one's
        /// sub-unit configuration keyed by PARENT id. Where several children
        /// point at the same parent, a live child wins over a deleted one, then
        /// the lowest child id.
        /// </summary>
        public async Task<Dictionary<int, SubUnitInfo>> GetInfoForParentsAsync(IEnumerable<int> templateIds)
        {
            var ids = templateIds.Distinct().ToList();
            var result = new Dictionary<int, SubUnitInfo>();
            if (ids.Count == 0) return result;

            // The requested templates are looked up as parents with query filters ignored, so
            // deleted parents resolve too, with SellByUnits forced to false.
            var parents = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Where(t => ids.Contains(t.Id))
                .Select(t => new
                {
                    t.Id,
                    t.SyncId,
                    t.Name,
                    SellByUnits = t.SellByUnits && !t.IsDeleted,
                    t.UnitsPerParent,
                    t.UnitName,
                    t.OrganizationId
                })
                .ToListAsync();
            if (parents.Count == 0) return result;
            var syncIds = parents.Select(p => p.SyncId).ToList();

            // Ordering by IsDeleted puts live children (false) before deleted ones, then by Id, so
            // the First taken per group below is the preferred child; e.g. a deleted child 7 and a
            // live child 9 of one parent yield 9.
            var children = await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Where(t => t.SubUnitParentTemplateSyncId != null && syncIds.Contains(t.SubUnitParentTemplateSyncId!.Value))
                .OrderBy(t => t.IsDeleted)
                .ThenBy(t => t.Id)
                .Select(t => new { t.Id, t.Name, ParentSyncId = t.SubUnitParentTemplateSyncId!.Value })
                .ToListAsync();
            // GroupBy keeps the source order within each group, and that is what makes First
            // honour the ordering above.
            var childByParentSyncId = children
                .GroupBy(c => c.ParentSyncId)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var parent in parents)
            {
                // A template with no child is left out of the result, even when it is marked
                // SellByUnits.
                if (!childByParentSyncId.TryGetValue(parent.SyncId, out var child)) continue;
                result[parent.Id] = new SubUnitInfo(
                    parent.Id,
                    parent.SyncId,
                    parent.Name,
                    parent.SellByUnits,
                    Math.Max(1, parent.UnitsPerParent ?? 1),
                    parent.UnitName ?? "unit",
                    child.Id,
                    child.Name,
                    parent.OrganizationId);
            }
            return result;
        }

        /// <summary>
        /// Ids of every template in the organisation that has a parent link, deleted ones included,
        /// since query filters are ignored.
        /// </summary>
        public async Task<HashSet<int>> GetChildTemplateIdsAsync(int organizationId)
            => (await _context.ItemTemplates
                .IgnoreQueryFilters()
                .Where(t => t.OrganizationId == organizationId && t.SubUnitParentTemplateSyncId != null)
                .Select(t => t.Id)
                .ToListAsync()).ToHashSet();

        /// <summary>
        /// Parent rows that can supply sub-units at the given locations (null or
        /// empty ⇒ the whole organisation): not deleted, not in transit, not in a
        /// bundle, not held by an unfinished transfer, not assigned to a job and
        /// not sitting at a job site or a consuming location.
        /// </summary>
        private IQueryable<Item> AvailableParentRows(int parentTemplateId, List<int>? locationIds)
        {
            // Each condition is translated into the database query, and the nested Any calls
            // become subqueries. A row held by a transfer becomes usable again once that transfer
            // is Completed, Received or Cancelled, or when the referenced transfer no longer
            // exists.
            var q = _context.Items
                .Where(i => i.TemplateId == parentTemplateId
                    && !i.IsDeleted
                    && !i.IsInTransit
                    && i.BundleId == null
                    && (i.ActiveTransferId == null
                        || !_context.LocationTransferLogs.Any(t =>
                            t.Id == i.ActiveTransferId
                            && t.Status != TransferStatus.Completed
                            && t.Status != TransferStatus.Received
                            && t.Status != TransferStatus.Cancelled))
                    && !_context.JobItems.Any(ji => ji.ActualItemId == (int?)i.Id)
                    && (i.LocationId == null
                        || !_context.Locations.Any(l => l.Id == i.LocationId && (l.LocationType.IsJobSite || l.LocationType.ConsumesInventory))));

            // Filtering uses LocationId ?? 0, so a list containing 0 selects rows with no
            // location; a null or empty list applies no location filter.
            if (locationIds is { Count: > 0 })
                q = q.Where(i => locationIds.Contains(i.LocationId ?? 0));
            return q;
        }

        /// <summary>
        /// Outstanding shortfall units per child template, summed over delivered
        /// lines of completed transfers.
        /// </summary>
        private async Task<Dictionary<int, int>> OutstandingShortfallByChildAsync(IEnumerable<int> childTemplateIds)
        {
            // Only template lines (no ItemId) with positive shortfall count, and an empty input
            // returns an empty map with no query.
            var ids = childTemplateIds.Distinct().ToList();
            if (ids.Count == 0) return new Dictionary<int, int>();
            var pending = await _context.LocationTransferItems
                .Where(ti => ti.ItemId == null && ti.ItemTemplateId != null && ids.Contains(ti.ItemTemplateId.Value)
                    && ti.SubUnitShortfallUnits > 0
                    && ti.Transfer.Status == TransferStatus.Completed
                    && ti.Status == TransferItemStatus.Delivered)
                .GroupBy(ti => ti.ItemTemplateId!.Value)
                .Select(g => new { Id = g.Key, Units = g.Sum(ti => ti.SubUnitShortfallUnits) })
                .ToListAsync();
            // Templates with no outstanding shortfall are absent, so callers read them with
            // GetValueOrDefault to get 0.
            return pending.ToDictionary(r => r.Id, r => r.Units);
        }

        private async Task<HashSet<int>> ExpandLocationIdsAsync(int organizationId, IEnumerable<int>? locationIds)
        {
            // Non-positive ids are dropped. With no seed, the empty set is returned, which means
            // no location is preferred.
            var seed = locationIds?.Where(id => id > 0).Distinct().ToList() ?? new List<int>();
            var visited = new HashSet<int>(seed);
            if (seed.Count == 0) return visited;
            // The organisation's whole parent–child location tree is loaded once and walked in
            // memory.
            var tree = await _context.Locations
                .Where(l => l.OrganizationId == organizationId && l.ParentLocationId != null)
                .Select(l => new { l.Id, ParentId = l.ParentLocationId!.Value })
                .ToListAsync();
            var children = tree.GroupBy(l => l.ParentId).ToDictionary(g => g.Key, g => g.Select(l => l.Id).ToList());
            // A breadth-first walk adds every descendant of a seed location. The visited set stops
            // a location from being queued twice, so a cycle in the parent links cannot loop
            // forever.
            var queue = new Queue<int>(seed);
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                if (!children.TryGetValue(id, out var kids)) continue;
                foreach (var kid in kids)
                    if (visited.Add(kid)) queue.Enqueue(kid);
            }
            return visited;
        }

        /// <inheritdoc />
        public async Task<int> GetAvailableUnitsAsync(int childTemplateId, IEnumerable<int>? locationIds = null)
        {
            // A template that is not a resolvable child has no units.
            var info = await GetInfoForChildAsync(childTemplateId);
            if (info == null) return 0;
            var locs = locationIds?.ToList();
            var consumed = await AvailableParentRows(info.ParentTemplateId, locs)
                .Select(i => i.UnitsConsumed)
                .ToListAsync();
            // Each row contributes what is left of it, floored at zero; e.g. UnitsPerParent 10
            // with rows at UnitsConsumed 0 and 3 gives 10 + 7 = 17.
            int units = consumed.Sum(c => Math.Max(0, info.UnitsPerParent - c));
            if (locs == null || locs.Count == 0)
            {
                // Organisation-wide view: outstanding shortfall comes off availability.
                var shortfall = await OutstandingShortfallByChildAsync(new[] { childTemplateId });
                // With 2 outstanding shortfall units, the 17 above becomes 15; the result can go
                // negative when shortfall exceeds stock.
                units -= shortfall.GetValueOrDefault(childTemplateId);
            }
            return units;
        }

        /// <inheritdoc />
        public async Task<Dictionary<int, decimal>> GetParentOnHandAsync(IEnumerable<int> parentTemplateIds,
            IEnumerable<int>? locationIds = null)
        {
            var result = new Dictionary<int, decimal>();
            // Only templates that have a child resolve; any others never appear in the result.
            var infos = await GetInfoForParentsAsync(parentTemplateIds);
            if (infos.Count == 0) return result;
            var locs = locationIds?.ToList();
            // The per-location view must NOT subtract the organisation-wide
            // outstanding shortfall — see GetAvailableUnitsAsync.
            var shortfall = locs == null || locs.Count == 0
                ? await OutstandingShortfallByChildAsync(infos.Values.Select(i => i.ChildTemplateId))
                : new Dictionary<int, int>();
            // One query runs per parent template, since each has its own template id and
            // UnitsPerParent.
            foreach (var info in infos.Values)
            {
                var consumed = await AvailableParentRows(info.ParentTemplateId, locs)
                    .Select(i => i.UnitsConsumed)
                    .ToListAsync();
                // A parent not sold by units is reported only when some available row is partly
                // used or shortfall is outstanding for its child.
                if (!info.SellByUnits && consumed.All(c => c == 0) && shortfall.GetValueOrDefault(info.ChildTemplateId) == 0)
                    continue;
                int units = consumed.Sum(c => Math.Max(0, info.UnitsPerParent - c)) - shortfall.GetValueOrDefault(info.ChildTemplateId);
                // Units are turned back into parents at three decimals; e.g. 15 units at 10 per
                // parent give 1.5, and 7 units at 3 per parent give 2.333.
                result[info.ParentTemplateId] = Math.Round((decimal)units / info.UnitsPerParent, 3, MidpointRounding.AwayFromZero);
            }
            return result;
        }

        /// <summary>
        /// Parent on-hand per location (key 0 = no location), by the same rule as
        /// GetParentOnHandAsync with one location at a time; null when the template is not a
        /// sub-unit parent that GetParentOnHandAsync would report.
        /// </summary>
        public async Task<Dictionary<int, decimal>> GetParentOnHandByLocationAsync(int parentTemplateId)
        {
            var info = await GetInfoForParentAsync(parentTemplateId);
            // Templates without a child return null here.
            if (info == null) return null;
            // All locations are read at once and grouped in memory; shortfall is never subtracted
            // here, which matches the per-location rule of GetParentOnHandAsync.
            var rows = await AvailableParentRows(info.ParentTemplateId, null)
                .Select(i => new { i.LocationId, i.UnitsConsumed })
                .ToListAsync();
            // The same skip rule as GetParentOnHandAsync applies, without the shortfall test.
            if (!info.SellByUnits && rows.All(r => r.UnitsConsumed == 0)) return null;
            // Rows without a location are grouped under key 0; e.g. UnitsPerParent 4 with rows
            // consumed 1 and 0 at one location gives 7 / 4 = 1.75.
            return rows.GroupBy(r => r.LocationId ?? 0).ToDictionary(g => g.Key,
                g => Math.Round((decimal)g.Sum(r => Math.Max(0, info.UnitsPerParent - r.UnitsConsumed)) / info.UnitsPerParent, 3, MidpointRounding.AwayFromZero));
        }

        /// <inheritdoc />
        public async Task<SubUnitDrawResult> DrawUnitsAsync(int childTemplateId, int units,
            IEnumerable<int>? preferredLocationIds, string consumptionNote)
        {
            var result = new SubUnitDrawResult();
            // A zero or negative request returns an empty result with no shortfall.
            if (units <= 0) return result;
            var info = await GetInfoForChildAsync(childTemplateId);
            // When the child cannot be resolved, nothing is drawn and the whole request becomes
            // shortfall.
            if (info == null) { result.Shortfall = units; return result; }
            int n = info.UnitsPerParent;

            // Balances come from the database, not from tracked entities, so they can lag unsaved
            // changes made earlier on the same context; the loop below re-reads each row with
            // FindAsync before taking units.
            var balances = await AvailableParentRows(info.ParentTemplateId, null)
                .Select(i => new { i.Id, i.LocationId, i.UnitsConsumed })
                .ToListAsync();
            // Preferred locations include all their descendants, so a parent row in a sub-location
            // of a preferred location also counts as preferred.
            var preferred = await ExpandLocationIdsAsync(info.OrganizationId, preferredLocationIds);
            // Location groups are ordered preferred first, then by most remaining units. Rows with
            // no location fall under key 0, which is never preferred because
            // ExpandLocationIdsAsync drops ids below 1.
            var byLocation = balances.GroupBy(b => b.LocationId.GetValueOrDefault())
                .Select(g => new { LocationId = g.Key, Preferred = preferred.Contains(g.Key), Units = g.Sum(c => Math.Max(0, n - c.UnitsConsumed)), Rows = g.ToList() })
                .OrderByDescending(g => g.Preferred)
                .ThenByDescending(g => g.Units)
                .ToList();

            int remaining = units;
            foreach (var g in byLocation)
            {
                if (remaining <= 0) break;
                // Partly used parents first (most used first), then whole ones in random order.
                var partial = g.Rows.Where(r => r.UnitsConsumed > 0 && r.UnitsConsumed < n)
                    .OrderByDescending(r => r.UnitsConsumed)
                    .ToList();
                // Untouched rows are shuffled with Random.Shared, so which whole parent gets
                // opened is not deterministic between runs.
                var whole = g.Rows.Where(r => r.UnitsConsumed <= 0)
                    .OrderBy(_ => Random.Shared.Next())
                    .ToList();
                foreach (var row in partial.Concat(whole))
                {
                    if (remaining <= 0) break;
                    // FindAsync returns the tracked instance when one is loaded, so UnitsConsumed
                    // here includes unsaved draws from earlier calls; a row deleted in the
                    // meantime is skipped.
                    var item = await _context.Items.FindAsync(row.Id);
                    if (item == null || item.IsDeleted) continue;
                    // Each take is capped at what is left in this row; e.g. 12 requested from a
                    // row with 3 of 10 consumed takes 7, leaving 5 for the next row.
                    int take = Math.Min(remaining, n - item.UnitsConsumed);
                    if (take <= 0) continue;
                    item.UnitsConsumed += take;
                    remaining -= take;
                    result.Draws.Add(new SubUnitDraw { ItemId = item.Id, ItemSyncId = item.SyncId, LocationId = item.LocationId, Units = take });
                    // A used-up row is soft-deleted and released from transit and from any
                    // transfer. The note is appended after a space, or becomes the whole
                    // description when there was none.
                    if (item.UnitsConsumed >= n)
                    {
                        item.IsDeleted = true;
                        item.IsInTransit = false;
                        item.ActiveTransferId = null;
                        item.ActiveTransferSyncId = null;
                        item.Description = string.IsNullOrEmpty(item.Description) ? consumptionNote : item.Description + " " + consumptionNote;
                        result.ConsumedItemIds.Add(item.Id);
                    }
                }
            }
            // Whatever no row could supply is left as shortfall; e.g. requesting 20 when 17 remain
            // leaves 3.
            result.Shortfall = remaining;
            _logger.LogInformation("Sub-units: drew {Drawn} of {Requested} {Unit} for template {Child} (parent {Parent}); {Rows} row(s) emptied; shortfall {Shortfall}",
                result.UnitsDrawn, units, info.UnitName, childTemplateId, info.ParentTemplateId, result.ConsumedItemIds.Count, result.Shortfall);
            return result;
        }

        /// <inheritdoc />
        public async Task<int> ReturnUnitsAsync(LocationTransferItem line, int units)
        {
            // Nothing is returned for non-positive units or for a line with no template id.
            if (units <= 0 || line.ItemTemplateId is not int childId) return 0;
            var info = await GetInfoForChildAsync(childId);
            if (info == null) return 0;
            int n = info.UnitsPerParent;
            int remaining = units;
            int returned = 0;

            // Units that were never drawn (shortfall) are simply released first.
            if (line.SubUnitShortfallUnits > 0)
            {
                // Shortfall is released before any draw is undone; e.g. returning 8 on a line with
                // shortfall 2 clears the shortfall and leaves 6 to take back from draws.
                var covered = Math.Min(remaining, line.SubUnitShortfallUnits);
                line.SubUnitShortfallUnits -= covered;
                remaining -= covered;
                returned += covered;
            }

            // Draws as stored by SerializeDraws carry only ItemSyncId and Units, so rows are found
            // again by sync id.
            var draws = DeserializeDraws(line.SubUnitDrawsJson);

            // Reverse LIFO: restore the LINE's own draws last-in-first-out.
            var idx = draws.Count - 1;
            // The walk runs from the last draw backward; e.g. with draws of 7 from A and then 5
            // from B, returning 6 restores all 5 to B and then 1 to A, leaving A's draw at 6.
            while (idx >= 0 && remaining > 0)
            {
                var draw = draws[idx];
                int give = Math.Min(remaining, draw.Units);
                if (give > 0)
                {
                    // Query filters are ignored so that a soft-deleted, used-up row can be found,
                    // and the organisation check keeps the lookup inside the child's organisation.
                    var source = await _context.Items
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(i => i.SyncId == draw.ItemSyncId && i.OrganizationId == info.OrganizationId);
                    // The row must still belong to the parent template; otherwise the fallback
                    // branch below takes the units.
                    if (source != null && source.TemplateId == info.ParentTemplateId)
                    {
                        // Only a row that was deleted by being used up is revived. It is
                        // undeleted, cleared of transit and transfer links, and stripped of every
                        // [CONSUMED …] tag, and a description left empty is set to null.
                        if (source.IsDeleted && source.UnitsConsumed >= n)
                        {
                            source.IsDeleted = false;
                            source.IsInTransit = false;
                            source.ActiveTransferId = null;
                            source.ActiveTransferSyncId = null;
                            if (!string.IsNullOrEmpty(source.Description))
                            {
                                source.Description = ConsumedNotePattern.Replace(source.Description, "").Trim();
                                if (string.IsNullOrWhiteSpace(source.Description)) source.Description = null;
                            }
                        }
                        // UnitsConsumed is floored at zero, so returning more than the row holds
                        // cannot make it negative.
                        source.UnitsConsumed = Math.Max(0, source.UnitsConsumed - give);
                    }
                    else
                    {
                        // The original row is gone: give the units back to the most used live parent.
                        var fallback = await _context.Items
                            .Where(i => i.TemplateId == info.ParentTemplateId && !i.IsDeleted && i.UnitsConsumed > 0)
                            .OrderByDescending(i => i.UnitsConsumed)
                            .FirstOrDefaultAsync();
                        // When no live, partly used parent exists, the units are dropped with a
                        // warning but are still counted as returned.
                        if (fallback != null)
                            fallback.UnitsConsumed = Math.Max(0, fallback.UnitsConsumed - give);
                        else
                            _logger.LogWarning("Sub-units: no row to take {Units} returned {Unit} back into (line {LineId})",
                                give, info.UnitName, line.Id);
                    }
                    // Draw units are reduced in the in-memory list, which is written back to the
                    // line below.
                    draw.Units -= give;
                    remaining -= give;
                    returned += give;
                }
                idx--;
            }
            // Draws reduced to zero are dropped during serialization, so only what is still drawn
            // stays on the line.
            line.SubUnitDrawsJson = SerializeDraws(draws);
            // The count covers shortfall released plus draw units given back, and it is less than
            // requested when both run out.
            return returned;
        }

        /// <inheritdoc />
        public async Task<int> FulfillSubUnitLinesAsync(LocationTransferLog transfer, string consumptionNote)
        {
            // Only delivered template lines (no ItemId, no grouped items) that have never been
            // drawn qualify. A processed line always gets non-null JSON, at least an empty array,
            // so a later call skips it.
            var lines = (transfer.TransferItems ?? Enumerable.Empty<LocationTransferItem>())
                .Where(ti => ti.ItemId == null && string.IsNullOrEmpty(ti.GroupedItemIds) && ti.ItemTemplateId != null
                    && ti.SubUnitDrawsJson == null && ti.Status == TransferItemStatus.Delivered)
                .ToList();
            if (lines.Count == 0) return 0;
            // All child configurations are resolved in one batch.
            var infos = await GetInfoForChildrenAsync(lines.Select(l => l.ItemTemplateId!.Value));
            if (infos.Count == 0) return 0;
            // The transfer's source location, together with its sub-locations, is preferred for
            // every line's draw.
            var preferred = transfer.SourceLocationId is int s ? new[] { s } : null;
            int fulfilled = 0;
            foreach (var line in lines)
            {
                // Lines whose template is not a resolvable child are left untouched and keep null
                // draw JSON.
                if (!infos.ContainsKey(line.ItemTemplateId!.Value)) continue;
                // The delivered quantity is used when it is recorded; otherwise the requested
                // quantity applies.
                int units = line.QuantityDelivered ?? line.Quantity;
                var draw = await DrawUnitsAsync(line.ItemTemplateId!.Value, units, preferred, consumptionNote);
                line.SubUnitDrawsJson = SerializeDraws(draw.Draws);
                // The draw's shortfall replaces any earlier value on the line.
                line.SubUnitShortfallUnits = draw.Shortfall;
                fulfilled++;
            }
            // The return value counts the lines drawn for, not the units.
            return fulfilled;
        }
    }
}
