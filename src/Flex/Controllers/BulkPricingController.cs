using System.Collections.Generic;
using System.Linq;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

/// <summary>
/// Bulk Pricing tool. A Tier Group is a named, org-wide set of item templates that share one set
/// of quantity breakpoints, while each item keeps its own tier prices (the grid is an N-items x
/// M-tiers editing surface). A breakpoint's price is either stored per item or derived from a
/// group-level calculation (see <see cref="PriceTierFormula"/>).
/// </summary>
[Authorize]
public class BulkPricingController : Controller
{
    /// <summary>Name of the template property holding an item's base (1-item) price.</summary>
    private const string UnitPricePropertyName = "Unit Price";

    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<BulkPricingController> _logger;

    public BulkPricingController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<BulkPricingController> logger)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Loads all tier groups for the org plus the item tier data for their members in one shot, so
    /// the UI doesn't round-trip per item. The "Unit Price" property (quantity 1 always uses the
    /// item's base price) is read separately and used as the grid's base column.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> Data()
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        int orgId = user.OrganizationId;

        List<PriceTierGroup> groups = await _context.PriceTierGroups
            .Where(g => g.OrganizationId == orgId)
            .Include(g => g.Members).ThenInclude(m => m.ItemTemplate)
            .OrderBy(g => g.Name)
            .ToListAsync();

        List<int> groupIds = groups.Select(g => g.Id).ToList();
        List<PriceTierGroupCalculation> calcs = await _context.PriceTierGroupCalculations
            .Where(c => groupIds.Contains(c.PriceTierGroupId))
            .ToListAsync();
        ILookup<int, PriceTierGroupCalculation> calcsByGroup = calcs.ToLookup(c => c.PriceTierGroupId);

        HashSet<int> memberTemplateIds = groups.SelectMany(g => g.Members).Select(m => m.ItemTemplateId).ToHashSet();
        List<ItemTemplatePriceTier> allTiers = await _context.ItemTemplatePriceTiers
            .Where(t => memberTemplateIds.Contains(t.ItemTemplateId))
            .OrderBy(t => t.MinQuantity)
            .ThenBy(t => t.Id)
            .ToListAsync();
        ILookup<int, ItemTemplatePriceTier> tiersByTemplate = allTiers.ToLookup(t => t.ItemTemplateId);

        Dictionary<int, decimal?> basePrices = await GetBasePricesAsync(memberTemplateIds);

        var result = groups.Select(g =>
        {
            // Should duplicate live rows exist for one quantity, the lowest Id wins. This is the
            // same row SaveGroup keeps when it collapses duplicates.
            Dictionary<int, string> groupCalcs = calcsByGroup[g.Id]
                .GroupBy(c => c.MinQuantity)
                .ToDictionary(x => x.Key, x => x.OrderBy(c => c.Id).First().Formula);

            // The grid's columns are the quantities any member has a tier for, plus the quantities
            // that have a calculation; calculated cells are evaluated here per item.
            var memberTierQuantities = g.Members.SelectMany(m => tiersByTemplate[m.ItemTemplateId].Select(t => t.MinQuantity));
            // Columns are taken from the data rather than a stored list. A quantity appears as
            // soon as any member has a row or a calculation uses it, so members lacking that
            // quantity get null cells.
            var breakpoints = memberTierQuantities.Concat(groupCalcs.Keys).Distinct().OrderBy(x => x).ToList();

            var members = g.Members
                .Where(m => m.ItemTemplate != null && !m.ItemTemplate.IsDeleted)
                .GroupBy(m => m.ItemTemplateId)
                .Select(grp => grp.OrderBy(m => m.Id).First())
                .OrderBy(m => m.ItemTemplate!.Name)
                .Select(m =>
                {
                    decimal? basePrice = basePrices.GetValueOrDefault(m.ItemTemplateId);
                    var prices = breakpoints.Select(bp =>
                    {
                        if (!groupCalcs.ContainsKey(bp)) return tiersByTemplate[m.ItemTemplateId].FirstOrDefault(t => t.MinQuantity == bp)?.UnitPrice;
                        return EvaluateCalcForMember(bp, breakpoints, groupCalcs, tiersByTemplate[m.ItemTemplateId], basePrice) is { } v ? (decimal?)v : null;
                    }).ToList();
                    return new
                    {
                        itemTemplateId = m.ItemTemplateId,
                        name = m.ItemTemplate!.Name,
                        basePrice,
                        prices,
                    };
                })
                .ToList();

            return new
            {
                id = g.Id,
                name = g.Name,
                breakpoints,
                calcsByBreakpoint = breakpoints.Select((bp, i) => (bp, i)).Where(x => groupCalcs.ContainsKey(x.bp)).ToDictionary(x => (x.i + 2).ToString(), x => groupCalcs[x.bp]),
                members
            };
        }).ToList();

        return Json(new { success = true, groups = result });
    }

    /// <summary>Lists the org's own tier-builder types for the "Add Item" popup's type dropdown/filter.</summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> Builders()
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        int orgId = user.OrganizationId;

        var eligible = EligibleTemplates(orgId);
        var countByBuilder = await eligible
            .GroupBy(t => t.TemplateBuilderId)
            .Select(grp => new { builderId = grp.Key, count = grp.Count() })
            .ToListAsync();
        // Templates with no builder have a null key, which maps to 0 here and is reported as
        // unbuilderedCount. Builder Ids are assumed never to be 0, or the two counts would merge.
        var countMap = countByBuilder.ToDictionary(x => x.builderId.GetValueOrDefault(), x => x.count);

        var buildersRaw = await _context.TemplateBuilders
            .Where(tb => tb.OrganizationId == orgId)
            .OrderBy(tb => tb.Name)
            .Select(tb => new { tb.Id, tb.Name })
            .ToListAsync();
        var builders = buildersRaw.Select(tb => new { id = tb.Id, name = tb.Name, count = countMap.GetValueOrDefault(tb.Id) });

        return Json(new { success = true, builders, unbuilderedCount = countMap.GetValueOrDefault(0), totalCount = countMap.Sum(kv => kv.Value) });
    }

    /// <summary>
    /// Items for the "Add Item" picker: up to 300 eligible templates, optionally scoped to one
    /// builder type (or to those in no builder) and optionally filtered by a name search in
    /// <paramref name="term"/>. Each item carries its base price and parent id; the parent
    /// templates they belong to are returned alongside with their child ids.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ViewInventory")]
    public async Task<IActionResult> BrowseItems(int? templateBuilderId = null, bool unassigned = false, string? term = null)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        int orgId = user.OrganizationId;

        IQueryable<ItemTemplate> eligible = EligibleTemplates(orgId);

        if (templateBuilderId.HasValue)
            eligible = eligible.Where(t => t.TemplateBuilderId == templateBuilderId.Value);
        else if (unassigned)
            eligible = eligible.Where(t => t.TemplateBuilderId == null);

        if (!string.IsNullOrWhiteSpace(term))
        {
            string needle = term.Trim().ToLower();
            // Search is case-insensitive through ToLower on both sides, which runs in the
            // database, and matches anywhere in the name.
            eligible = eligible.Where(t => t.Name.ToLower().Contains(needle));
        }

        var rows = await eligible
            .OrderBy(t => t.Name)
            .Take(300)
            .Select(t => new { t.Id, t.Name, t.ParentTemplateId })
            .ToListAsync();

        var parentIds = rows
            .Where(l => l.ParentTemplateId.HasValue)
            .Select(l => l.ParentTemplateId!.Value)
            .Distinct()
            .ToList();
        ILookup<int, int> childrenByParent = rows
            .Where(l => l.ParentTemplateId.HasValue)
            .ToLookup(l => l.ParentTemplateId!.Value, l => l.Id);

        Dictionary<int, decimal?> basePrices = await GetBasePricesAsync(rows.Select(l => l.Id).ToHashSet());

        // Parents are looked up only for the rows returned. Their childIds therefore list just the
        // children inside this page, not every child of the parent.
        var parentsRaw = await _context.ItemTemplates
            .Where(t => parentIds.Contains(t.Id) && t.OrganizationId == orgId)
            .OrderBy(t => t.Name)
            .Select(t => new { t.Id, t.Name })
            .ToListAsync();
        var parents = parentsRaw.Select(p => new { id = p.Id, name = p.Name, childIds = childrenByParent[p.Id].ToList() });
        var items = rows.Select(l => new { id = l.Id, name = l.Name, basePrice = basePrices.GetValueOrDefault(l.Id), parentId = l.ParentTemplateId });

        return Json(new { success = true, parents, items });
    }

    /// <summary>
    /// Creates a tier group (or updates the one named by <see cref="SaveGroupRequest.Id"/>) with
    /// its members, the quantity breakpoints they all share, each member's prices and optional
    /// calculated tiers. An item may belong to only one group.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> SaveGroup([FromBody] SaveGroupRequest request)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        int orgId = user.OrganizationId;

        if (request == null || string.IsNullOrWhiteSpace(request.Name))
            return Json(new { success = false, message = "Group name is required." });
        if (request.Name.Trim().Length > 200)
            return Json(new { success = false, message = "Group name is too long (max 200 characters)." });

        string? breakError = ValidateBreakpoints(request.Breakpoints);
        if (breakError != null) return Json(new { success = false, message = breakError });
        if (request.Members.Count == 0)
            return Json(new { success = false, message = "A tier group needs at least one item." });
        if (request.Members.Select(m => m.ItemTemplateId).Distinct().Count() != request.Members.Count)
            return Json(new { success = false, message = "Duplicate item in group." });

        // N breakpoints give N+1 tiers, so valid calculation tiers run from 2 to N+1. Tier 1 can
        // never be calculated.
        int tierCount = request.Breakpoints.Count + 1; // q1..q{N}: q1 is the item's own base price
        var calcFormulas = new Dictionary<int, string>();
        foreach (var kvp in request.Calculations)
        {
            // Tier 1 and tiers past the last breakpoint are rejected. Text that isn't a number is
            // rejected too, rather than skipped.
            if (!int.TryParse(kvp.Key, out int tier) || tier < 2 || tier > tierCount)
                return Json(new { success = false, message = $"Invalid calculation tier '{kvp.Key}'." });
            calcFormulas[tier] = (kvp.Value ?? "").Trim();
        }

        // Every calculated tier's referenced tiers must exist, and the dependency graph must be
        // acyclic so chained calculations can never loop.
        var dependencies = new Dictionary<int, HashSet<int>>();
        foreach (var kvp in calcFormulas)
        {
            int tier = kvp.Key;
            string formula = kvp.Value;
            string? parseError = PriceTierFormula.Validate(formula, out HashSet<int> referenced);
            if (parseError != null)
                return Json(new { success = false, message = $"Tier {tier} calculation: {parseError}" });
            if (referenced.Contains(tier))
                return Json(new { success = false, message = $"Tier {tier} calculation cannot reference itself." });
            if (referenced.Any(r => r > tierCount))
                return Json(new { success = false, message = $"Tier {tier} calculation references tier {referenced.First(r => r > tierCount)}, which doesn't exist." });
            dependencies[tier] = referenced;
        }
        // References were already checked to exist; here the check covers chains such as 3 to 4 to
        // 3, which the self-reference test above cannot see.
        string? circularError = PriceTierFormula.CheckCircular(dependencies);
        if (circularError != null) return Json(new { success = false, message = circularError });

        // Values posted for non-calculated tiers must be present and non-negative.
        foreach (var member in request.Members)
        {
            // Prices must line up with Breakpoints one to one, even for calculated tiers whose
            // values are ignored. Otherwise the index arithmetic below would read the wrong tier.
            if (member.Prices.Count != request.Breakpoints.Count)
                return Json(new { success = false, message = "Every item needs a value for every tier." });
            for (int i = 0; i < request.Breakpoints.Count; i++)
            {
                int tier = i + 2;
                if (calcFormulas.ContainsKey(tier)) continue;
                // The pattern rejects both a missing value and a negative one in a single test.
                if (member.Prices[i] is null or < 0)
                    return Json(new { success = false, message = "Every item needs a non-negative price for every non-calculated tier." });
            }
        }

        List<int> templateIds = request.Members.Select(m => m.ItemTemplateId).ToList();
        var templatesRaw = await _context.ItemTemplates
            .Where(t => templateIds.Contains(t.Id) && t.OrganizationId == orgId)
            .ToDictionaryAsync(t => t.Id);
        var templates = templatesRaw;
        // Ids are checked against the org's templates, so an item id from another org reads as not
        // found.
        foreach (int id in templateIds)
        {
            if (!templates.TryGetValue(id, out var t))
                return Json(new { success = false, message = "Item not found." });
            if (t.IsMiscItem || t.IsParentTemplate)
                return Json(new { success = false, message = $"'{t.Name}' is a misc/parent item and cannot have tier pricing." });
            if (t.SubUnitParentTemplateSyncId != null)
                return Json(new { success = false, message = $"'{t.Name}' is a sub-unit item and cannot have tier pricing." });
            if (t.IsDraft)
                return Json(new { success = false, message = $"'{t.Name}' is a draft template and cannot have tier pricing yet." });
        }

        // Per-item calculated values must also be non-negative (they can be negative even when all
        // the posted input prices aren't, e.g. a heavy discount chain).
        var basePrices = await GetBasePricesAsync(templateIds.ToHashSet());
        foreach (var member in request.Members)
        {
            decimal? basePrice = basePrices.GetValueOrDefault(member.ItemTemplateId);
            foreach (int tier in calcFormulas.Keys)
            {
                // Evaluated per member because a formula can combine that item's base price with
                // its posted prices. A result that is valid for one item can therefore be negative
                // or missing for another.
                decimal value = EvaluateCalcChain(tier, calcFormulas, member.Prices, basePrice, out string? chainError);
                if (chainError != null)
                    return Json(new { success = false, message = $"Tier {tier} calculation ('{templates[member.ItemTemplateId].Name}'): {chainError}" });
                if (value < 0)
                    return Json(new { success = false, message = $"Tier {tier} calculation gives a negative price for '{templates[member.ItemTemplateId].Name}'." });
            }
        }

        // The group is loaded or created before the other-group check. On failure the method
        // returns without calling SaveChanges, so nothing tracked so far is written.
        PriceTierGroup? group;
        if (request.Id.HasValue)
        {
            group = await _context.PriceTierGroups
                .Include(g => g.Members)
                .FirstOrDefaultAsync(g => g.Id == request.Id.Value && g.OrganizationId == orgId);
            if (group == null)
                return Json(new { success = false, message = "Group not found." });
            group.Name = request.Name.Trim();
            group.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            group = new PriceTierGroup
            {
                Name = request.Name.Trim(),
                OrganizationId = orgId,
                CreatedAt = DateTime.UtcNow
            };
            _context.PriceTierGroups.Add(group);
        }

        // An item belongs to at most one group: a member row for any of these items in another
        // group is rejected outright rather than silently moved.
        var existingMembersOfTargets = await _context.PriceTierGroupMembers
            .Where(m => templateIds.Contains(m.ItemTemplateId) && (request.Id == null || m.PriceTierGroupId != request.Id.Value))
            .Include(m => m.ItemTemplate)
            .FirstOrDefaultAsync();
        if (existingMembersOfTargets != null)
            return Json(new { success = false, message = $"'{existingMembersOfTargets.ItemTemplate?.Name}' is already in another tier group." });

        List<PriceTierGroupMember> existingMembers = group.Members.Where(m => !m.IsDeleted).ToList();
        foreach (var m in existingMembers.Where(m => !templateIds.Contains(m.ItemTemplateId)))
        {
            m.IsDeleted = true;
            // Removing an item from the group also soft-deletes all of its tier rows, not only
            // those at this group's breakpoints.
            await SoftDeleteTiersAsync(m.ItemTemplateId);
        }
        // Collapse any duplicate live members of the same item down to the first one.
        foreach (var dup in group.Members.Where(m => !m.IsDeleted).GroupBy(m => m.ItemTemplateId))
            foreach (var extra in dup.OrderBy(m => m.Id).Skip(1)) extra.IsDeleted = true;
        foreach (int id in templateIds)
        {
            // Only match a still-live member, so a soft-deleted row from an earlier remove is not
            // quietly reused instead of adding a fresh one.
            if (!group.Members.Any(m => m.ItemTemplateId == id && !m.IsDeleted))
                group.Members.Add(new PriceTierGroupMember
                {
                    ItemTemplateId = id,
                    ItemTemplateSyncId = templates[id].SyncId,
                    PriceTierGroupSyncId = group.SyncId == Guid.Empty ? null : group.SyncId
                });
        }

        var breakpoints = request.Breakpoints;
        List<(int bp, int tier)> storedTiers = breakpoints
            .Select((bp, i) => (bp, i + 2))
            .Where(x => !calcFormulas.ContainsKey(x.Item2))
            .ToList();
        foreach (var member in request.Members)
        {
            List<(int minQuantity, decimal unitPrice)> desired = storedTiers
                .Select(x => (x.bp, PriceTierFormula.RoundToCent(member.Prices[x.tier - 2]!.Value)))
                .ToList();
            await UpsertTiersAsync(templates[member.ItemTemplateId], desired);
        }

        List<PriceTierGroupCalculation> existingCalcs = request.Id.HasValue
            ? await _context.PriceTierGroupCalculations.Where(c => c.PriceTierGroupId == request.Id.Value).ToListAsync()
            : new List<PriceTierGroupCalculation>();
        // Calculations are stored against their breakpoint quantity, not the tier number.
        Dictionary<int, string> desiredCalcs = calcFormulas.ToDictionary(kvp => request.Breakpoints[kvp.Key - 2], kvp => kvp.Value);

        foreach (var removed in existingCalcs.Where(c => !desiredCalcs.ContainsKey(c.MinQuantity)))
            removed.IsDeleted = true;

        // Runs after the removals, so only rows still live take part. The lowest Id per quantity
        // survives, and that is the row updated below.
        foreach (var dupGroup in existingCalcs.Where(c => !c.IsDeleted).GroupBy(c => c.MinQuantity))
            foreach (var extra in dupGroup.OrderBy(c => c.Id).Skip(1))
                extra.IsDeleted = true;

        foreach (var kvp in desiredCalcs)
        {
            int minQuantity = kvp.Key;
            string formula = kvp.Value;
            var row = existingCalcs.Where(c => !c.IsDeleted).OrderBy(c => c.Id).FirstOrDefault(c => c.MinQuantity == minQuantity);
            if (row != null)
            {
                if (row.Formula != formula) row.Formula = formula;
            }
            else
            {
                _context.PriceTierGroupCalculations.Add(new PriceTierGroupCalculation
                {
                    PriceTierGroup = group,
                    PriceTierGroupSyncId = group.SyncId == Guid.Empty ? null : group.SyncId,
                    MinQuantity = minQuantity,
                    Formula = formula
                });
            }
        }

        // First save. It assigns the new group's Id and SyncId, which the stamping below depends
        // on.
        await _context.SaveChangesAsync();

        // Members and calculations added before the group had a SyncId get it stamped now that
        // the group row is saved.
        var freshlyInsertedMembers = group.Members.Where(m => !m.PriceTierGroupSyncId.HasValue && !m.IsDeleted).Cast<object>();
        // Calculation rows are re-read from the database here, because new ones were added through
        // the DbSet rather than the group's collection.
        List<PriceTierGroupCalculation> freshlyInsertedCalcs = await _context.PriceTierGroupCalculations
            .Where(c => c.PriceTierGroupId == group.Id && c.PriceTierGroupSyncId == null)
            .ToListAsync();
        var freshlyInserted = freshlyInsertedMembers
            .Concat(freshlyInsertedCalcs.Cast<object>())
            .ToList();
        if (freshlyInserted.Count > 0)
        {
            foreach (var o in freshlyInserted)
            {
                if (o is PriceTierGroupMember mm) mm.PriceTierGroupSyncId = group.SyncId;
                if (o is PriceTierGroupCalculation cc) cc.PriceTierGroupSyncId = group.SyncId;
            }
            // A second save is needed only when rows were created before the group's SyncId
            // existed.
            await _context.SaveChangesAsync();
        }

        _logger.LogInformation("Bulk Pricing: saved tier group {GroupId} '{Name}' ({MemberCount} members, {TierCount} breakpoints, {CalcCount} calculated)",
            group.Id, group.Name, request.Members.Count, breakpoints.Count, calcFormulas.Count);
        return Json(new { success = true, groupId = group.Id });
    }

    public class SaveGroupRequest
    {
        public int? Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Quantity breakpoints, strictly increasing; breakpoint i is tier i+2 (tier 1 is the base price).</summary>
        public List<int> Breakpoints { get; set; } = new();
        /// <summary>Tier number (as text) -> formula for the calculated tiers.</summary>
        public Dictionary<string, string> Calculations { get; set; } = new();
        public List<SaveGroupMember> Members { get; set; } = new();
    }

    public class SaveGroupMember
    {
        public int ItemTemplateId { get; set; }
        /// <summary>One entry per breakpoint, in Breakpoints order. Values for calculated tiers
        /// are ignored.</summary>
        public List<decimal?> Prices { get; set; } = new();
    }

    public class DeleteGroupRequest
    {
        public int Id { get; set; }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageInventory")]
    public async Task<IActionResult> DeleteGroup([FromBody] DeleteGroupRequest request)
    {
        ApplicationUser? user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();

        PriceTierGroup? group = await _context.PriceTierGroups
            .Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.Id == request.Id && g.OrganizationId == user.OrganizationId);
        if (group == null) return Json(new { success = false, message = "Group not found." });

        group.IsDeleted = true;
        group.UpdatedAt = DateTime.UtcNow;
        // Members and their tier rows are soft-deleted along with the group. The items then drop
        // out of EligibleTemplates' exclusion only if soft-deleted members are filtered out there.
        foreach (var m in group.Members.Where(m => !m.IsDeleted))
        {
            m.IsDeleted = true;
            await SoftDeleteTiersAsync(m.ItemTemplateId);
        }
        List<PriceTierGroupCalculation> calcs = await _context.PriceTierGroupCalculations
            .Where(c => c.PriceTierGroupId == group.Id)
            .ToListAsync();
        calcs.ForEach(c => c.IsDeleted = true);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Bulk Pricing: soft-deleted tier group {GroupId} '{Name}'", group.Id, group.Name);
        return Json(new { success = true });
    }

    /// <summary>
    /// Catalog items eligible for a tier group: not drafts, misc, parent or sub-unit items, and
    /// not already a member of one of the org's groups.
    /// </summary>
    private IQueryable<ItemTemplate> EligibleTemplates(int orgId)
    {
        // Every member row of the org counts here, with no IsDeleted check, so an item counts as
        // grouped whether or not its member row is live.
        IQueryable<int> groupedTemplateIds = _context.PriceTierGroupMembers
            .Where(m => m.PriceTierGroup.OrganizationId == orgId)
            .Select(m => m.ItemTemplateId);
        return _context.ItemTemplates.Where(t =>
            t.OrganizationId == orgId
            && !t.IsDraft && !t.IsMiscItem && !t.IsParentTemplate && t.SubUnitParentTemplateSyncId == null
            && !groupedTemplateIds.Contains(t.Id));
    }

    private static string? ValidateBreakpoints(List<int>? breakpoints)
    {
        if (breakpoints == null || breakpoints.Count == 0)
            return "At least one tier breakpoint is required.";
        // Quantity 1 is always the item's base price, so no breakpoint may sit at or below it.
        if (breakpoints.Any(b => b < 2))
            return "Tier breakpoints must be 2 or greater (quantity 1 is the base price).";
        for (int i = 1; i < breakpoints.Count; i++)
            if (breakpoints[i] <= breakpoints[i - 1])
                return "Tier breakpoints must be strictly increasing.";
        return null;
    }

    /// <summary>
    /// Evaluates tier <paramref name="tierNumber"/>'s calculation for one posted member: tier 1 is
    /// the item's base price, tiers in <paramref name="calcFormulas"/> are evaluated recursively
    /// and any other tier uses the member's posted price. The first problem found is returned in
    /// <paramref name="error"/>.
    /// </summary>
    private static decimal EvaluateCalcChain(int tierNumber, Dictionary<int, string> calcFormulas, List<decimal?> postedPrices, decimal? basePrice, out string? error)
    {
        var memo = new Dictionary<int, decimal?>();
        string? chainError = null;
        decimal? Resolve(int n)
        {
            if (memo.TryGetValue(n, out var cached)) return cached;
            decimal? v;
            if (n == 1)
            {
                v = basePrice;
                // ??= keeps only the first error met along the chain, so the message names the
                // earliest failing dependency.
                chainError ??= v == null ? "the item has no base price set." : null;
            }
            else if (calcFormulas.TryGetValue(n, out string? formula))
            {
                // Placeholder null marks the tier as in progress, so a formula that reaches back
                // to this tier reads null instead of recursing forever; the real value replaces it
                // at the end.
                memo[n] = null; // break cycles defensively (validation already rejected real cycles)
                v = PriceTierFormula.Evaluate(formula, Resolve, out string? err);
                chainError ??= err;
                if (v != null) v = PriceTierFormula.RoundToCent(v.Value);
            }
            else
            {
                // The posted Prices list is indexed from tier 2, so tier n reads index n-2. A tier
                // outside the list resolves to null, which is reported as a missing price rather
                // than throwing.
                v = n - 2 >= 0 && n - 2 < postedPrices.Count ? postedPrices[n - 2] : null;
                chainError ??= v == null ? $"tier {n} has no price." : null;
            }
            memo[n] = v;
            return v;
        }
        decimal? result = Resolve(tierNumber);
        error = chainError;
        // On error the returned 0 is meaningless, and callers must check error first. A good
        // result is rounded once more here, so the value checked matches the rounding applied when
        // storing.
        return result == null ? 0 : PriceTierFormula.RoundToCent(result.Value);
    }

    /// <summary>Evaluates a breakpoint's price for one member item: calculated breakpoints use their formula, with tier 1 as the item's base price and other tiers resolved through their breakpoint; stored breakpoints use the item's <see cref="ItemTemplatePriceTier"/> rows. Returns null if the result can't be computed or is negative.</summary>
    private static decimal? EvaluateCalcForMember(int breakpoint, List<int> breakpoints, Dictionary<int, string> calcsByBreakpoint, IEnumerable<ItemTemplatePriceTier> memberRows, decimal? basePrice)
    {
        List<ItemTemplatePriceTier> rows = memberRows.ToList();
        var memo = new Dictionary<int, decimal?>();
        decimal? ResolveBreakpoint(int bp)
        {
            if (memo.TryGetValue(bp, out var cached)) return cached;
            decimal? v;
            if (calcsByBreakpoint.TryGetValue(bp, out string? formula))
            {
                // Same in-progress marker as in the posted-price path: a cycle through stored
                // calculations resolves to null rather than overflowing the stack.
                memo[bp] = null; // break cycles defensively
                // Evaluation errors are discarded here. A calculation that can't be computed, or
                // that comes out negative, shows as an empty cell instead of failing the whole
                // grid load.
                v = PriceTierFormula.Evaluate(formula, ResolveTier, out _);
                if (v != null)
                {
                    v = PriceTierFormula.RoundToCent(v.Value);
                    if (v < 0) v = null;
                }
            }
            else
            {
                v = rows.FirstOrDefault(r => r.MinQuantity == bp)?.UnitPrice;
            }
            memo[bp] = v;
            return v;
        }
        decimal? ResolveTier(int n)
        {
            // Tier numbers come from the formula, so they are translated to this group's current
            // breakpoint list. Tier n is breakpoints[n-2]; anything out of range yields null.
            if (n == 1) return basePrice;
            int idx = n - 2;
            if (idx < 0 || idx >= breakpoints.Count) return null;
            return ResolveBreakpoint(breakpoints[idx]);
        }
        return ResolveBreakpoint(breakpoint);
    }

    /// <summary>
    /// Brings an item's tier rows in line with the desired (quantity, price) list: rows for
    /// quantities no longer wanted are soft-deleted, duplicate rows per quantity are collapsed to
    /// the first, existing rows are updated and missing ones added.
    /// </summary>
    private async Task UpsertTiersAsync(ItemTemplate template, List<(int minQuantity, decimal unitPrice)> desired)
    {
        List<ItemTemplatePriceTier> existing = await _context.ItemTemplatePriceTiers
            .Where(t => t.ItemTemplateId == template.Id)
            .ToListAsync();

        // Rows whose quantity is no longer wanted are soft-deleted first, so the duplicate pass
        // and the update only ever see rows still in use.
        foreach (var removed in existing.Where(r => desired.All(d => d.minQuantity != r.MinQuantity)))
            removed.IsDeleted = true;

        foreach (var dupGroup in existing.Where(r => !r.IsDeleted).GroupBy(r => r.MinQuantity))
            foreach (var extra in dupGroup.OrderBy(r => r.Id).Skip(1))
                extra.IsDeleted = true;

        foreach (var (minQuantity, unitPrice) in desired)
        {
            // Reuses the lowest-Id live row, the same survivor the duplicate pass kept, so updates
            // land on one row per quantity.
            var row = existing.Where(r => !r.IsDeleted).OrderBy(r => r.Id).FirstOrDefault(r => r.MinQuantity == minQuantity);
            if (row != null)
            {
                if (row.UnitPrice != unitPrice) row.UnitPrice = unitPrice;
            }
            else
            {
                _context.ItemTemplatePriceTiers.Add(new ItemTemplatePriceTier
                {
                    ItemTemplateId = template.Id,
                    ItemTemplateSyncId = template.SyncId,
                    MinQuantity = minQuantity,
                    UnitPrice = unitPrice
                });
            }
        }
    }

    private async Task SoftDeleteTiersAsync(int itemTemplateId)
    {
        List<ItemTemplatePriceTier> rows = await _context.ItemTemplatePriceTiers.Where(t => t.ItemTemplateId == itemTemplateId).ToListAsync();
        rows.ForEach(r => r.IsDeleted = true);
    }

    /// <summary>
    /// Base price of each template: its "Unit Price" template property, parsed as a number; null
    /// when the value can't be parsed.
    /// </summary>
    private async Task<Dictionary<int, decimal?>> GetBasePricesAsync(HashSet<int> templateIds)
    {
        // An empty set skips the query and returns an empty map.
        if (templateIds.Count == 0) return new Dictionary<int, decimal?>();
        var raw = await _context.ItemTemplateProperties
            .Where(p => templateIds.Contains(p.ItemTemplateId) && p.PropertyName == UnitPricePropertyName)
            .Select(p => new { p.ItemTemplateId, p.PropertyValue })
            .ToListAsync();
        var result = new Dictionary<int, decimal?>();
        foreach (var p in raw)
            result[p.ItemTemplateId] = decimal.TryParse(p.PropertyValue, out decimal v) ? v : null;
        return result;
    }
}
