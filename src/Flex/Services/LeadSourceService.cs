using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Customers;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Manages each organization's editable pool of referral / marketing sources
/// ("Where did you hear about us?") that an admin can curate.
///
/// It (1) tells an admin which entries are still referenced before they delete or
/// merge a lead source, and (2) lets a CSV / Excel import find-or-create a lead source
/// by name, because those files use the lead source's name rather than its database id.
/// </summary>
public class LeadSourceService : ILeadSourceService
{
    private readonly ApplicationDbContext _context;

    public LeadSourceService(ApplicationDbContext context)
    {
        _context = context;
    }

    // ---- Reads ---------------------------------------------------------------

    public async Task<IReadOnlyList<LeadSourceOption>> ListAsync(
        int orgId, bool includeInactive = false, CancellationToken ct = default)
    {
        // DisplayOrder (then name) so the administrator's ordering is what later
        // loads show.
        return await _context.LeadSources
            .AsNoTracking()
            .Where(s => s.OrganizationId == orgId
                        && !s.IsDeleted
                        && (includeInactive || s.IsActive))
            .OrderBy(s => s.DisplayOrder)
            .ThenBy(s => s.Name)
            .Select(s => new LeadSourceOption(s.Id, s.Name, s.IsActive))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Every non-deleted entry in display order, with the number of non-deleted customers that use
    /// it.
    /// </summary>
    public async Task<IReadOnlyList<LeadSourceUsage>> ListWithUsageAsync(
        int orgId, CancellationToken ct = default)
    {
        var sources = await _context.LeadSources
            .AsNoTracking()
            .Where(s => s.OrganizationId == orgId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder)
            .ThenBy(s => s.Name)
            .ToListAsync(ct);

        // Counted straight off the customers' lead source ids, restricted to this
        // org's non-deleted customers.
        var counts = await _context.Customers
            .IgnoreQueryFilters()
            .Where(c => c.OrganizationId == orgId && !c.IsDeleted && c.LeadSourceId != null)
            .GroupBy(c => c.LeadSourceId!.Value)
            .Select(g => new { LeadSourceId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.LeadSourceId, x => x.Count, ct);

        // Entries with no customers get 0 from GetValueOrDefault.
        return sources.Select(s => new LeadSourceUsage(
            s.Id,
            s.Name,
            s.DisplayOrder,
            s.IsActive,
            counts.GetValueOrDefault(s.Id))).ToList();
    }

    // ---- CRUD ----------------------------------------------------------------

    public async Task<LeadSourceWriteResult> CreateAsync(
        int orgId, string name, string? actorUserId, CancellationToken ct = default)
    {
        // Validation and the duplicate check both run on the cleaned name, which is the form that
        // is stored.
        var clean = LeadSource.CleanName(name);
        var invalid = ValidateName(clean);
        if (invalid is not null) return invalid;

        var normalized = LeadSource.Normalize(clean);
        // Soft-deleted entries are excluded, so the name of a deleted or merged source can be used
        // again.
        if (await _context.LeadSources.AnyAsync(
                s => s.OrganizationId == orgId && !s.IsDeleted && s.NormalizedName == normalized, ct))
        {
            return LeadSourceWriteResult.Fail(
                LeadSourceWriteOutcome.Duplicate,
                $"A lead source named '{clean}' already exists.");
        }

        var order = await NextDisplayOrderAsync(_context, orgId, ct);
        var actorEmail = await ActorEmailAsync(actorUserId, ct);
        var source = NewSource(orgId, clean, order, actorEmail);

        _context.LeadSources.Add(source);
        await _context.SaveChangesAsync(ct);

        return LeadSourceWriteResult.Ok(source, $"Lead source '{clean}' added.");
    }

    public async Task<LeadSourceWriteResult> UpdateAsync(
        int orgId, int id, string? name, bool? isActive, CancellationToken ct = default)
    {
        // Entries from other orgs and soft-deleted entries both come back as NotFound.
        var source = await FindAsync(orgId, id, ct);
        if (source is null) return NotFound();

        if (name is not null)
        {
            var clean = LeadSource.CleanName(name);
            var invalid = ValidateName(clean);
            if (invalid is not null) return invalid;

            var normalized = LeadSource.Normalize(clean);
            // The entry's own id is excluded, so it can be renamed to a different casing or
            // spacing of its current name.
            if (await _context.LeadSources.AnyAsync(
                    s => s.OrganizationId == orgId && !s.IsDeleted && s.Id != id && s.NormalizedName == normalized, ct))
            {
                return LeadSourceWriteResult.Fail(
                    LeadSourceWriteOutcome.Duplicate,
                    $"A lead source named '{clean}' already exists. Merge the two instead.");
            }

            source.Name = clean;
            source.NormalizedName = normalized;
        }

        if (isActive.HasValue)
            source.IsActive = isActive.Value;

        source.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return LeadSourceWriteResult.Ok(source, $"Lead source '{source.Name}' saved.");
    }

    public async Task<LeadSourceWriteResult> MoveAsync(
        int orgId, int id, int delta, CancellationToken ct = default)
    {
        // The full ordered list, so the move is relative to what the administrator
        // SEES (active + inactive): moving an inactive entry still has to be able to
        // cross an active one, or it could never be re-placed.
        var list = await _context.LeadSources
            .Where(s => s.OrganizationId == orgId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder)
            .ThenBy(s => s.Name)
            .ToListAsync(ct);

        var index = list.FindIndex(s => s.Id == id);
        if (index < 0) return NotFound();

        // Math.Sign limits every move to a single step, whatever the size of delta. A delta of 5
        // moves one place down, and a delta of -3 moves one place up.
        var target = index + Math.Sign(delta);
        // A zero delta, or a move past either end, returns success without saving anything.
        if (delta == 0 || target < 0 || target >= list.Count)
            return LeadSourceWriteResult.Ok(list[index]); // already at the edge; nothing to persist

        (list[index], list[target]) = (list[target], list[index]);

        // Renumber the WHOLE list 1..n rather than just swapping two display orders:
        // swapping is both ambiguous with ties and unfixable once duplicates exist.
        for (var i = 0; i < list.Count; i++)
        {
            // Only rows whose position changes are written, so UpdatedAt moves only on those.
            // Orders 1,1,3 become 1,2,3.
            if (list[i].DisplayOrder != i + 1)
            {
                list[i].DisplayOrder = i + 1;
                list[i].UpdatedAt = DateTime.UtcNow;
            }
        }

        await _context.SaveChangesAsync(ct);
        return LeadSourceWriteResult.Ok(list[target]);
    }

    public async Task<LeadSourceWriteResult> MergeAsync(
        int orgId, int sourceId, int targetId, CancellationToken ct = default)
    {
        // Checked before loading. Otherwise a source merged into itself would move nothing and
        // then be deleted.
        if (sourceId == targetId)
        {
            return LeadSourceWriteResult.Fail(
                LeadSourceWriteOutcome.ValidationFailed, "Choose two different lead sources to merge.");
        }

        var source = await FindAsync(orgId, sourceId, ct);
        var target = await FindAsync(orgId, targetId, ct);
        if (source is null || target is null) return NotFound();

        // Soft-deleted customers are moved as well, so that no customer row keeps pointing at the
        // source that is deleted below. The moves and the deletion commit in one SaveChanges.
        var moved = await _context.Customers
            .IgnoreQueryFilters()
            .Where(c => c.OrganizationId == orgId && c.LeadSourceId == sourceId)
            .ToListAsync(ct);

        foreach (var customer in moved)
            SetOnCustomer(customer, target);

        source.IsDeleted = true;
        source.IsActive = false;
        source.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(ct);
        return LeadSourceWriteResult.Ok(target,
            $"Merged '{source.Name}' into '{target.Name}' ({moved.Count} customer{(moved.Count == 1 ? "" : "s")} moved).",
            moved.Count);
    }

    public async Task<LeadSourceWriteResult> DeleteUnusedAsync(
        int orgId, int id, CancellationToken ct = default)
    {
        var source = await FindAsync(orgId, id, ct);
        if (source is null) return NotFound();

        // Referenced by any customer row of this org, query filters ignored, is the test.
        var referenced = await _context.Customers.IgnoreQueryFilters()
            .AnyAsync(c => c.OrganizationId == orgId && c.LeadSourceId == id, ct);

        if (referenced)
        {
            return LeadSourceWriteResult.Fail(LeadSourceWriteOutcome.ValidationFailed,
                $"'{source.Name}' is still used by customers. Deactivate it or merge it into another lead source instead.");
        }

        source.IsDeleted = true;
        source.IsActive = false;
        source.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(ct);
        return LeadSourceWriteResult.Ok(source, $"Lead source '{source.Name}' deleted.");
    }

    // ---- Customer linker -----------------------------------------------------

    public async Task<LeadSourceResolution> ApplyToCustomerAsync(
        Customer customer,
        LeadSourceSelection? selection,
        bool allowCreate,
        string? actorUserId,
        CancellationToken ct = default)
    {
        var actorEmail = await ActorEmailAsync(actorUserId, ct);
        var resolution = await ResolveAsync(
            _context, customer.OrganizationId, selection, customer.LeadSourceId, allowCreate, actorEmail, ct);
        if (resolution.Succeeded)
            SetOnCustomer(customer, resolution.Source);
        return resolution;
    }

    /// <summary>
    /// Keeps <c>Customer.LeadSourceId</c> and <c>Customer.LeadSourceSyncId</c> paired.
    /// </summary>
    public static void SetOnCustomer(Customer customer, LeadSource? source)
    {
        if (source is null)
        {
            customer.LeadSource = null;
            customer.LeadSourceId = null;
            customer.LeadSourceSyncId = null;
            return;
        }

        customer.LeadSource = source;
        // A brand-new, not-yet-saved source has Id 0; only a real id is copied.
        if (source.Id > 0)
            customer.LeadSourceId = source.Id;
        customer.LeadSourceSyncId = source.SyncId;
    }

    /// <summary>
    /// Resolves a selection to a lead source: an existing one picked by id, an existing
    /// one found by name, or (when <paramref name="allowCreate"/> is set) a new one added
    /// to the supplied <paramref name="context"/>. Shared with the CSV / Excel customer
    /// importers, which are handed a name.
    /// </summary>
    internal static async Task<LeadSourceResolution> ResolveAsync(
        ApplicationDbContext context,
        int orgId,
        LeadSourceSelection? selection,
        int? currentSourceId,
        bool allowCreate,
        string? actorEmail,
        CancellationToken ct)
    {
        // A null result makes SetOnCustomer clear the navigation, the id and the sync id together.
        if (selection is null || selection.IsClear)
            return LeadSourceResolution.Ok(null);

        // ---- Existing, picked by id ----
        if (selection.Id is > 0)
        {
            var picked = await context.LeadSources.FirstOrDefaultAsync(
                s => s.Id == selection.Id && s.OrganizationId == orgId && !s.IsDeleted, ct);
            if (picked is null)
                return LeadSourceResolution.Fail("Unknown lead source.");
            // A deactivated source is accepted only when it is already the customer's current one.
            // That way, re-saving a customer does not fail on its existing value.
            if (!picked.IsActive && selection.Id != currentSourceId)
                return LeadSourceResolution.Fail($"The lead source '{picked.Name}' is deactivated.");

            return LeadSourceResolution.Ok(picked);
        }

        // ---- Existing by name, else created ----
        var name = LeadSource.CleanName(selection.Name);
        // This path never calls ValidateName, so the same 100-character limit is repeated here.
        if (name.Length > 100)
            return LeadSourceResolution.Fail("Lead source names can be at most 100 characters.");

        var existing = await FindByNameAsync(context, orgId, name, ct);
        if (existing is null)
        {
            if (!allowCreate)
                return LeadSourceResolution.Fail($"Unknown lead source '{name}'.");

            var order = await NextDisplayOrderAsync(context, orgId, ct);
            var created = NewSource(orgId, name, order, actorEmail);
            context.LeadSources.Add(created);
            // The new source is only added to the context, never saved here. The caller's
            // SaveChanges persists it together with the customer.
            return LeadSourceResolution.Ok(created, created: true);
        }

        // Same rule as the picked-by-id branch: a deactivated match is rejected unless the
        // customer already has it.
        if (!existing.IsActive && existing.Id != currentSourceId)
            return LeadSourceResolution.Fail($"The lead source '{existing.Name}' is deactivated.");

        return LeadSourceResolution.Ok(existing);
    }

    /// <summary>
    /// The organization's lead source with this name (any casing / spacing), including one
    /// the caller added to the context but has not saved yet, so that two import rows
    /// naming one new lead source create ONE lead source, not two.
    /// </summary>
    internal static async Task<LeadSource?> FindByNameAsync(
        ApplicationDbContext context, int orgId, string name, CancellationToken ct)
    {
        var normalized = LeadSource.Normalize(name);
        // A name that normalizes to nothing never matches an existing entry.
        if (normalized.Length == 0) return null;

        // Unsaved additions are checked first. Without this, two import rows naming the same new
        // source would each create one, because the database query below misses unsaved rows.
        var pending = context.ChangeTracker.Entries<LeadSource>()
            .Where(e => e.State == EntityState.Added && e.Entity.OrganizationId == orgId
                        && e.Entity.NormalizedName == normalized)
            .Select(e => e.Entity)
            .FirstOrDefault();
        if (pending is not null) return pending;

        return await context.LeadSources
            .Where(s => s.OrganizationId == orgId && !s.IsDeleted && s.NormalizedName == normalized)
            .OrderBy(s => s.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>One past the highest saved or pending display order for this org.</summary>
    internal static async Task<int> NextDisplayOrderAsync(
        ApplicationDbContext context, int orgId, CancellationToken ct)
    {
        // Deleted rows count too, and query filters are ignored, so a new entry is placed after
        // every order this org has ever used. Unsaved sources added earlier in the same import
        // also count. With saved max 4 and pending 5 and 6, the result is 7.
        var current = await context.LeadSources.IgnoreQueryFilters()
            .Where(s => s.OrganizationId == orgId)
            .MaxAsync(s => (int?)s.DisplayOrder, ct) ?? 0;

        // The database query cannot see entities that are added but not yet saved.
        // DefaultIfEmpty(0) keeps Max from throwing when there are none.
        var pending = context.ChangeTracker.Entries<LeadSource>()
            .Where(e => e.State == EntityState.Added && e.Entity.OrganizationId == orgId)
            .Select(e => e.Entity.DisplayOrder)
            .DefaultIfEmpty(0)
            .Max();

        return Math.Max(current, pending) + 1;
    }

    internal static LeadSource NewSource(int orgId, string cleanName, int displayOrder, string? actorEmail)
        => new()
        {
            OrganizationId = orgId,
            Name = cleanName,
            NormalizedName = LeadSource.Normalize(cleanName),
            DisplayOrder = displayOrder,
            IsActive = true,
            CreatedBy = actorEmail,
            SyncId = Guid.NewGuid()
        };

    // ---- helpers -------------------------------------------------------------

    private Task<LeadSource?> FindAsync(int orgId, int id, CancellationToken ct)
        => _context.LeadSources.FirstOrDefaultAsync(
            s => s.Id == id && s.OrganizationId == orgId && !s.IsDeleted, ct);

    private static LeadSourceWriteResult NotFound()
        => LeadSourceWriteResult.Fail(LeadSourceWriteOutcome.NotFound, "Lead source not found.");

    private static LeadSourceWriteResult? ValidateName(string clean)
    {
        if (clean.Length == 0)
            return LeadSourceWriteResult.Fail(LeadSourceWriteOutcome.ValidationFailed, "Enter a lead source name.");

        return clean.Length > 100
            ? LeadSourceWriteResult.Fail(LeadSourceWriteOutcome.ValidationFailed,
                "Lead source names can be at most 100 characters.")
            : null;
    }

    /// <summary>Snapshot the acting admin's identifier once, for the audit columns.</summary>
    private async Task<string?> ActorEmailAsync(string? actorUserId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(actorUserId)) return null;
        var user = await _context.Users.FindAsync(new object?[] { actorUserId }, ct);
        // Falls back to UserName when Email is null. Returns null when the user is not found.
        return user?.Email ?? user?.UserName;
    }
}
