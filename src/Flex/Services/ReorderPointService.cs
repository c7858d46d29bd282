using System.Globalization;
using System.Linq.Expressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Manages min/max stock alerts (reorder points) for item templates.
/// Creating/editing/deleting a reorder point never touches stock; only the threshold row is written.
///
/// <b>Location is the default-null path:</b> a <c>NULL</c> <c>LocationId</c> is the org's
/// <em>default</em> reorder point for the item; a non-null one is a per-location override.
/// </summary>
public class ReorderPointService : IReorderPointService
{
    /// <summary>
    /// A rule either has no location, or its location is still visible. Applied to the read paths
    /// (CRUD + Dashboard low-stock) so a rule on a deleted location does not leak alerts.
    /// </summary>
    public static readonly Expression<Func<ItemStockThreshold, bool>> OnLiveLocation =
        t => t.LocationId == null || t.Location != null;

    public const string ReorderPointNotFoundMessage = "No reorder point with this id exists in your organization.";
    private const string CostProperty = "Cost";
    private readonly ApplicationDbContext _context;

    public ReorderPointService(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Every active rule of this org (on a live item template and a live location) whose on-hand is
    /// below its minimum. On-hand is the number of non-deleted items of the template — at the rule's
    /// location for a per-location rule, across all locations for a default rule.
    /// </summary>
    /// <returns>One <c>(Threshold, OnHand)</c> pair per below-minimum rule, in thresholds id order.</returns>
    public static async Task<List<(ItemStockThreshold Threshold, int OnHand)>> ComputeBelowThresholdAsync(
        ApplicationDbContext context, int organizationId, CancellationToken ct = default)
    {
        // The returned thresholds are untracked snapshots and must not be saved back through this
        // context.
        var thresholds = await context.ItemStockThresholds.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && t.IsActive && !t.ItemTemplate.IsDeleted)
            .Where(OnLiveLocation)
            .OrderBy(t => t.Id)
            .ToListAsync(ct);

        // With no rules, the stock query never runs.
        if (thresholds.Count == 0) return [];

        var templateIds = thresholds.Select(t => t.ItemTemplateId).Distinct().ToList();

        // On-hand is the count of live items, grouped per (template, location) so a per-location rule
        // sees ITS location's stock. ONE round trip; the per-rule sum is done in memory below, so a
        // large org does not pay a query per rule.
        var stock = await context.Set<Item>().AsNoTracking()
            .Where(i => i.TemplateId != null && templateIds.Contains(i.TemplateId.Value) && !i.IsDeleted)
            .GroupBy(i => new { TemplateId = i.TemplateId!.Value, i.LocationId })
            .Select(g => new
            {
                g.Key.TemplateId,
                g.Key.LocationId,
                Count = g.Count()
            })
            .ToListAsync(ct);

        var below = new List<(ItemStockThreshold Threshold, int OnHand)>();
        foreach (var threshold in thresholds)
        {
            // A default rule (LocationId null) adds up every (template, location) group of its
            // template, including items with no location. A per-location rule takes only its own
            // location's group. With groups (T, L1)=3, (T, L2)=4 and (T, null)=1, the default rule
            // sees 8 and a rule on L1 sees 3.
            var onHand = stock
                .Where(s => s.TemplateId == threshold.ItemTemplateId &&
                            (threshold.LocationId == null || s.LocationId == threshold.LocationId))
                .Sum(s => s.Count);

            // Strictly below: an on-hand equal to the minimum raises no alert, and a minimum of 0
            // never does, since a count cannot be negative.
            if (onHand < threshold.MinimumStock)
                below.Add((threshold, onHand));
        }

        return below;
    }

    /// <summary>
    /// Rules currently below their minimum stock level — with the vendor that should be ordered from,
    /// the suggested order quantity, and the item's cost. The Dashboard alert list.
    /// Delegates the which-rule and on-hand computation to <see cref="ComputeBelowThresholdAsync"/>.
    /// </summary>
    public async Task<List<LowStockLine>> GetLowStockAsync(int organizationId, CancellationToken ct = default)
    {
        var below = await ComputeBelowThresholdAsync(context: _context, organizationId, ct);

        if (below.Count == 0)
            return [];

        var templateIds = below.Select(b => b.Threshold.ItemTemplateId).Distinct().ToList();

        // Item master details. Cost lives in the template's property bag; the import vendor is reached
        // through the template's import job.
        var masters = await _context.ItemTemplates
            .AsNoTracking()
            .Where(t => templateIds.Contains(t.Id))
            .Select(t => new
            {
                t.Id,
                Name = t.Name,
                Description = t.Description,
                PreferredVendorSyncId = t.PreferredVendorSyncId,
                VendorPartNumber = t.VendorPartNumber,
                ImportVendorId = t.ImportJob != null && t.ImportJob.Vendor != null ? t.ImportJob.Vendor.Id : (int?)null,
                ImportVendorName = t.ImportJob != null && t.ImportJob.Vendor != null ? t.ImportJob.Vendor.Name : null,

                Cost = t.Properties.Where(p => p.PropertyName == CostProperty).Select(p => p.PropertyValue)
                                   .FirstOrDefault()
            })
            .ToDictionaryAsync(t => t.Id, ct);

        // Location names — for per-location rules.
        var locationIds = below.Where(b => b.Threshold.LocationId != null)
                               .Select(b => b.Threshold.LocationId!.Value)
                               .Distinct()
                               .ToList();

        // Only per-location rules need a name. An id missing here later gives a null LocationName
        // through GetValueOrDefault.
        var locationNames = await _context.Locations
            .AsNoTracking()
            .Where(l => locationIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        // The org vendors named by these templates' preferred vendor sync ids.
        var vendorsBySync = await ItemVendorLink.LoadAsync(
            _context, organizationId, masters.Values.Select(t => t.PreferredVendorSyncId), ct);

        var lines = new List<LowStockLine>();
        foreach (var (threshold, onHand) in below)
        {
            // A rule whose template the master query did not return yields no line rather than a
            // nameless one.
            if (!masters.TryGetValue(threshold.ItemTemplateId, out var template)) continue;

            Vendor? vendor = template.PreferredVendorSyncId != null
                             && vendorsBySync.TryGetValue(template.PreferredVendorSyncId.Value, out var found)
                ? found : null;

            // A null ReorderQuantity suggests twice the minimum, so a minimum of 5 suggests 10. An
            // explicit 0 is kept as 0, because only null is replaced. With NumberStyles.Any and
            // the invariant culture, "149.99" reads as 149.99 and a comma counts as a group
            // separator, so "1,250" reads as 1250.
            lines.Add(new LowStockLine
            {
                ItemTemplateId = template.Id,
                ItemName = template.Name,
                Description = template.Description,
                ReorderPointId = threshold.Id,
                LocationId = threshold.LocationId,
                LocationName = threshold.LocationId != null
                                   ? locationNames.GetValueOrDefault(threshold.LocationId.Value)
                                   : null,
                OnHand = onHand,
                MinimumStock = threshold.MinimumStock,
                ReorderQuantity = threshold.ReorderQuantity,
                SuggestedOrderQuantity = threshold.ReorderQuantity ?? threshold.MinimumStock * 2,

                // Cost is stored as text in the catalog file ("149.99"). Parse it; a template with no
                // cost simply has none, and a value that isn't a number is treated the same way rather
                // than crashing the alert.
                Cost = decimal.TryParse(template.Cost, NumberStyles.Any,
                                        CultureInfo.InvariantCulture, out var c) ? c : null,

                VendorId = vendor?.Id ?? template.ImportVendorId,          // null = no preferred vendor and no import vendor
                VendorName = vendor?.Name ?? template.ImportVendorName,      // the preferred vendor wins over the import vendor
                IsPreferredVendor = vendor is not null,                    // vs. merely imported from one
                VendorPartNumber = template.VendorPartNumber
            });
        }

        // On HasValue, false sorts before true. A null location name sorts before any other name.
        return lines
            .OrderBy(l => l.ItemName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.LocationId.HasValue)   // general (org-wide) rules first
            .ThenBy(l => l.LocationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(l => l.ReorderPointId)
            .ToList();
    }

    /// <summary>
    /// All reorder points recorded for one item (its default plus any per-location rules), for the
    /// item's Reorder points panel. General rules sort first, then by location name.
    /// </summary>
    public async Task<List<ReorderPointView>?> GetForItemAsync(
        int organizationId, int templateId, CancellationToken ct = default)
    {
        // Returns null, not an empty list, when the item is missing, deleted or draft in this org.
        // An empty list means the item exists but has no rules.
        if (!await ItemExistsAsync(organizationId, templateId, ct))
            return null;

        var list = await _context.ItemStockThresholds.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && t.ItemTemplateId == templateId)
            .Where(OnLiveLocation)           // a deleted location's rule is not in View
            .Select(t => new { Threshold = t, LocationName = t.Location == null ? null : t.Location.Name })
            .ToListAsync(ct);

        // Sorting happens in memory because the ordinal ignore-case comparer has no SQL
        // translation. false sorts before true, so the default rule comes first.
        return list
            .OrderBy(r => r.Threshold.LocationId != null)   // general rule (no location) first
            .ThenBy(r => r.LocationName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Threshold.Id)
            .Select(r => ToView(r.Threshold, r.LocationName))
            .ToList();
    }

    /// <summary>
    /// Sets the minimum/reorder stock level for an item master (template), applying it org-wide when
    /// <c>LocationId</c> is NULL, or to one location when set.
    /// Updates the existing rule for (org, template, location) if there is one, otherwise creates it and
    /// stamps <c>CreatedAt</c>/<c>CreatedBy</c> once.
    /// </summary>
    public async Task<ReorderPointWriteResult> SetAsync(
        int templateId, SetReorderPointRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        var organizationId = actor.OrganizationId;
        var (rejected, locationName) = await ValidateAsync(organizationId, templateId, request, ct);
        if (rejected != null) return rejected;

        // The audit name falls back from user name to email to user id.
        var who = actor.UserName ?? actor.Email ?? actor.Id;
        var now = DateTime.UtcNow;
        // EF Core turns the comparison with a null request.LocationId into IS NULL, so a null
        // location finds the org-default row. If several rows share the key, the one with the
        // lowest id is updated.
        var existing = await _context.ItemStockThresholds
            .Where(t => t.OrganizationId == organizationId && t.ItemTemplateId == templateId
                        && t.LocationId == request.LocationId)
            .OrderBy(t => t.Id)
            .FirstOrDefaultAsync(ct);

        // This is decided before Apply, so the Created flag and the message reflect whether the
        // row already existed.
        var created = existing == null;
        // CreatedAt and CreatedBy are set only on a new row, and Apply never touches them, so an
        // update keeps the creator.
        var threshold = existing ?? new ItemStockThreshold
        {
            ItemTemplateId = templateId, OrganizationId = organizationId,
            CreatedAt = now, CreatedBy = who
        };
        Apply(threshold, request, who, now);
        // An existing row came from a tracked query, so only a new one needs Add.
        if (created)
            _context.ItemStockThresholds.Add(threshold);
        await _context.SaveChangesAsync(ct);

        // The view is built after SaveChanges, so a new row's view carries its stored Id.
        return new ReorderPointWriteResult
        {
            Outcome = ReorderPointWriteOutcome.Success, Created = created,
            ReorderPoint = ToView(threshold, locationName),
            Message = created ? "Reorder point created." : "Reorder point updated."
        };
    }

    /// <summary>
    /// All reorder points visible to the org, as a query for the paged alert list.
    /// Restricted to item templates that are live (not deleted, not draft) and to live locations.
    /// <paramref name="locationId"/> 0 is the organization default (LocationId NULL).
    /// </summary>
    public IQueryable<ItemStockThreshold> Query(
        int organizationId, int? itemId = null, int? locationId = null,
        bool? isActive = null, DateTime? updatedSince = null)
    {
        // Nothing runs until the caller enumerates the query. Rows are untracked, so they cannot
        // be edited and saved back through this context. Unlike ComputeBelowThresholdAsync, this
        // query also excludes draft templates.
        IQueryable<ItemStockThreshold> q = _context.Set<ItemStockThreshold>().AsNoTracking()
            .Include(t => t.Location)
            .Where(t => t.OrganizationId == organizationId
                        && !t.ItemTemplate.IsDeleted
                        && !t.ItemTemplate.IsDraft)
            .Where(OnLiveLocation);

        if (itemId.HasValue)
            q = q.Where(t => t.ItemTemplateId == itemId.Value);
        // 0 is reserved for the organization default, so it is never matched against a real
        // location id.
        if (locationId.HasValue)
            q = locationId.Value == 0
                ? q.Where(t => t.LocationId == null)          // organization default
                : q.Where(t => t.LocationId == locationId.Value);
        if (isActive.HasValue)
            q = q.Where(t => t.IsActive == isActive.Value);
        if (updatedSince.HasValue)
        {
            var since = updatedSince.Value;
            // The bound is inclusive: a row updated exactly at since is returned.
            q = q.Where(t => t.UpdatedAt >= since);
        }

        return q;
    }

    /// <summary>
    /// This always inserts and never looks for an existing rule with the same (org, template,
    /// location). SetAsync is the path that updates such a rule in place.
    /// </summary>
    public async Task<ReorderPointWriteResult> CreateAsync(
        int organizationId, int templateId, SetReorderPointRequest request,
        string actorName, CancellationToken ct = default)
    {
        var (rejected, locationName) = await ValidateAsync(organizationId, templateId, request, ct);
        if (rejected != null) return rejected;

        var now = DateTime.UtcNow;
        var threshold = new ItemStockThreshold
        {
            ItemTemplateId = templateId, OrganizationId = organizationId,
            CreatedAt = now, CreatedBy = actorName
        };
        Apply(threshold, request, actorName, now);
        _context.ItemStockThresholds.Add(threshold);
        await _context.SaveChangesAsync(ct);

        return new ReorderPointWriteResult
        {
            Outcome = ReorderPointWriteOutcome.Success, Created = true,
            ReorderPoint = ToView(threshold, locationName),
            Message = "Reorder point created."
        };
    }

    /// <summary>
    /// Edits an existing reorder point by its id. Never creates: a <paramref name="reorderPointId"/>
    /// that names no row in this org is <see cref="ReorderPointWriteOutcome.ReorderPointNotFound"/>.
    /// </summary>
    public async Task<ReorderPointWriteResult> UpdateAsync(
        int organizationId, int reorderPointId, int templateId, SetReorderPointRequest request,
        string actorName, CancellationToken ct = default)
    {
        // The lookup runs before validation, so an unknown id reports ReorderPointNotFound even
        // when the request is also invalid. The query is tracked, so SaveChanges writes the edits
        // Apply makes.
        var threshold = await _context.Set<ItemStockThreshold>()
            .Where(OnLiveLocation)            // a rule on a DELETED location is not reachable here
            .FirstOrDefaultAsync(t => t.Id == reorderPointId && t.OrganizationId == organizationId, ct);
        if (threshold == null)
            return new ReorderPointWriteResult
            {
                Outcome = ReorderPointWriteOutcome.ReorderPointNotFound, Message = ReorderPointNotFoundMessage
            };

        var (rejected, locationName) = await ValidateAsync(organizationId, templateId, request, ct);
        if (rejected != null) return rejected;

        // The rule may be moved to another template; ValidateAsync has already checked that this
        // template exists in the org and is neither deleted nor draft.
        threshold.ItemTemplateId = templateId;
        Apply(threshold, request, actorName, DateTime.UtcNow);
        await _context.SaveChangesAsync(ct);

        return new ReorderPointWriteResult
        {
            Outcome = ReorderPointWriteOutcome.Success,
            ReorderPoint = ToView(threshold, locationName), Message = "Reorder point updated."
        };
    }

    /// <summary>
    /// Deletes a reorder point by id. A missing reorder point returns <c>null</c>.
    /// </summary>
    public async Task<ReorderPointView?> DeleteAsync(int organizationId, int reorderPointId, CancellationToken ct = default)
    {
        // There is no OnLiveLocation filter here, so a rule on a deleted location can still be
        // deleted. Its Location navigation then loads as null, and the name is fetched past the
        // query filters below.
        var threshold = await _context.Set<ItemStockThreshold>()
            .Include(t => t.Location)
            .FirstOrDefaultAsync(t => t.Id == reorderPointId && t.OrganizationId == organizationId, ct);
        if (threshold == null)
            return null;

        // A rule on a deleted location still confirms with that location's name.
        var locationName = threshold.Location?.Name
                           ?? (threshold.LocationId.HasValue
                               ? await _context.Locations.IgnoreQueryFilters().AsNoTracking()
                                   .Where(l => l.Id == threshold.LocationId.Value).Select(l => l.Name)
                                   .FirstOrDefaultAsync(ct)
                               : null);
        // The view is built before Remove and SaveChanges, so it keeps the deleted row's values.
        var view = ToView(threshold, locationName);

        _context.Set<ItemStockThreshold>().Remove(threshold);
        await _context.SaveChangesAsync(ct);
        return view;
    }

    // Validation shared by set, create and update; also resolves the location's name.
    private async Task<(ReorderPointWriteResult? rejected, string? locationName)> ValidateAsync(
        int organizationId, int templateId, SetReorderPointRequest request, CancellationToken ct)
    {
        // Checks run in this order: item, then the numbers, then the location. The first failure
        // is the one reported.
        if (!await ItemExistsAsync(organizationId, templateId, ct))
            return (new ReorderPointWriteResult { Outcome = ReorderPointWriteOutcome.ItemNotFound,
                Message = "The requested item does not exist." }, null);

        // Zero is accepted; only a negative minimum is rejected.
        if (request.MinimumStock < 0)
            return (Invalid("minimumStock", "Minimum stock must be a positive number"), null);

        // A null reorder quantity passes; only a non-null negative value is rejected.
        if (request.ReorderQuantity is < 0)
            return (Invalid("reorderQuantity", "Reorder quantity must be a positive number"), null);

        // No location means the org default, so there is no lookup and the name stays null.
        if (request.LocationId is not int locationId) return (null, null);

        // The location must belong to this org; one from another org is reported as not found.
        var locationName = await _context.Locations.AsNoTracking()
            .Where(l => l.Id == locationId && l.OrganizationId == organizationId)
            .Select(l => l.Name)
            .FirstOrDefaultAsync(ct);
        return locationName == null
            ? (new ReorderPointWriteResult { Outcome = ReorderPointWriteOutcome.LocationNotFound,
                Field = "locationId",
                Message = "No location with this id exists in your organization." }, null)
            : (null, locationName);
    }

    /// <summary>
    /// Apply overwrites LocationId too, so an update can move a rule to another location or to the
    /// org default.
    /// </summary>
    private static void Apply(ItemStockThreshold threshold, SetReorderPointRequest request, string who, DateTime now)
    {
        // Fields only — lifecycle columns (CreatedAt/CreatedBy) stay with the creator.
        threshold.LocationId = request.LocationId;
        threshold.MinimumStock = request.MinimumStock;
        threshold.ReorderQuantity = request.ReorderQuantity;
        threshold.IsActive = request.IsActive;
        threshold.UpdatedAt = now;
        threshold.UpdatedBy = who;
    }

    private static ReorderPointWriteResult Invalid(string field, string message) =>
        new() { Outcome = ReorderPointWriteOutcome.ValidationFailed, Field = field, Message = message };

    private Task<bool> ItemExistsAsync(int organizationId, int templateId, CancellationToken ct) =>
        _context.ItemTemplates.AnyAsync(t => t.Id == templateId && t.OrganizationId == organizationId
                                             && !t.IsDeleted && !t.IsDraft, ct);

    /// <summary>
    /// CreatedBy and UpdatedBy are not part of the view.
    /// </summary>
    public static ReorderPointView ToView(ItemStockThreshold t, string? locationName) => new()
    {
        Id = t.Id, ItemTemplateId = t.ItemTemplateId, LocationId = t.LocationId,
        LocationName = locationName, MinimumStock = t.MinimumStock, ReorderQuantity = t.ReorderQuantity,
        IsActive = t.IsActive, CreatedAt = t.CreatedAt, UpdatedAt = t.UpdatedAt
    };
}
