/*
 * Manages each organization's job types: listing them with how many jobs use each name, seeding a
 * default set, validating and saving new or edited types, toggling them active, and reordering
 * them. Jobs are matched to a type by their JobType string equalling the type's Name, so a rename
 * in UpdateAsync also rewrites matching jobs in the same save. Reads filter by the organization id
 * passed in, and writes by the acting user's OrganizationId. Ordered sorts active types first,
 * then by DisplayOrder, name and id, and is shared by ListAsync and MoveAsync so the listed order
 * and the reordering agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public sealed class JobTypeService : IJobTypeService
{
    public const int NameMaxLength = 100;
    public const int DescriptionMaxLength = 500;
    public const string NameMessage = "Name is required (max 100 characters).";
    public const string DescriptionMessage = "Description must be at most 500 characters.";
    public const string NotFoundMessage = "Job type not found.";

    /// <summary>
    /// Seeded by EnsureDefaultsAsync in this order, which becomes their DisplayOrder 1 to 4.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultNames =
        ["Installation", "Service/Repair", "Maintenance", "Consultation"];

    private readonly ApplicationDbContext _context;
    private readonly ILogger<JobTypeService> _logger;

    public JobTypeService(ApplicationDbContext context, ILogger<JobTypeService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<IReadOnlyList<JobTypeListRow>> ListAsync(int organizationId, CancellationToken ct = default)
    {
        var types = await _context.OrganizationJobTypes
            .AsNoTracking()
            .Where(t => t.OrganizationId == organizationId)
            .ToListAsync(ct);

        // Only jobs whose JobType equals one of these names are counted, and each is grouped by
        // that name; a type with no jobs gets 0 from the TryGetValue fallback below.
        var names = types.Select(t => t.Name).ToList();
        var counts = await _context.Jobs
            .AsNoTracking()
            .Where(j => j.OrganizationId == organizationId && names.Contains(j.JobType))
            .GroupBy(j => j.JobType)
            .Select(g => new { Name = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Name, x => x.Count, ct);

        return Ordered(types)
            .Select(t => new JobTypeListRow(
                t.Id, t.Name, t.Description, t.DisplayOrder, t.IsActive,
                counts.TryGetValue(t.Name, out var c) ? c : 0))
            .ToList();
    }

    /// <summary>
    /// Every returned row is active, so Ordered's active-first key isn't needed here; DisplayOrder
    /// then Name gives the sequence.
    /// </summary>
    public Task<List<OrganizationJobType>> GetActiveAsync(int organizationId, CancellationToken ct = default) =>
        _context.OrganizationJobTypes
            .AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && t.IsActive)
            .OrderBy(t => t.DisplayOrder)
            .ThenBy(t => t.Name)
            .ToListAsync(ct);

    public async Task<bool> EnsureDefaultsAsync(int organizationId, string createdBy, CancellationToken ct = default)
    {
        // Any row, active or inactive, counts as existing, so defaults are seeded only for an
        // organization with no job types at all. The result is true only when rows were inserted.
        var anyExists = await _context.OrganizationJobTypes
            .AnyAsync(t => t.OrganizationId == organizationId, ct);
        if (anyExists)
        {
            return false;
        }

        // With an empty organization this adds four types numbered 1, 2, 3, 4.
        var order = 1;
        foreach (var name in DefaultNames)
        {
            _context.OrganizationJobTypes.Add(new OrganizationJobType
            {
                Name = name,
                DisplayOrder = order++,
                OrganizationId = organizationId,
                CreatedBy = createdBy,
            });
        }

        await _context.SaveChangesAsync(ct);
        return true;
    }

    public async Task<List<OrganizationJobType>> GetOptionsForJobAsync(int organizationId, string? currentType, CancellationToken ct = default)
    {
        var options = await GetActiveAsync(organizationId, ct);
        // A blank current type, or one that is still active, needs nothing extra; otherwise the
        // job's type is appended so a form editing that job can still show it.
        if (string.IsNullOrWhiteSpace(currentType) || options.Any(t => t.Name == currentType))
        {
            return options;
        }

        var retired = await _context.OrganizationJobTypes
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.OrganizationId == organizationId && t.Name == currentType, ct);
        // When no row carries that name, a placeholder with Id 0 and IsActive false is appended;
        // it is not added to the context, so it is never saved.
        options.Add(retired ?? new OrganizationJobType
        {
            Id = 0,
            Name = currentType,
            OrganizationId = organizationId,
            IsActive = false,
        });
        return options;
    }

    public async Task<JobTypeWriteResult> CreateAsync(
        JobTypeWriteRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The organization comes from the acting user, not the request.
        var orgId = actor.OrganizationId;

        var (name, description, invalid) = Validate(request);
        if (invalid is not null)
        {
            return invalid;
        }

        var existing = await _context.OrganizationJobTypes
            .Where(t => t.OrganizationId == orgId)
            .ToListAsync(ct);

        // Stored names are trimmed and compared ignoring case, so an existing " installation "
        // blocks "Installation". An active match gives Duplicate; an inactive one gives
        // InactiveMatch, steering the user to reactivate it. Both carry the matched row and the
        // field "Name".
        var match = existing.FirstOrDefault(t =>
            string.Equals(t.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match.IsActive
                ? JobTypeWriteResult.Fail(JobTypeWriteOutcome.Duplicate,
                    $"A job type named '{match.Name}' already exists.", "Name", match)
                : JobTypeWriteResult.Fail(JobTypeWriteOutcome.InactiveMatch,
                    $"'{match.Name}' already exists but is inactive. Reactivate it instead of adding a duplicate.",
                    "Name", match);
        }

        // One past the highest order across active and inactive types: existing orders 1, 2, 5
        // give 6, and an empty list gives 1.
        var type = new OrganizationJobType
        {
            Name = name,
            Description = description,
            DisplayOrder = existing.Count == 0 ? 1 : existing.Max(t => t.DisplayOrder) + 1,
            IsActive = true,
            OrganizationId = orgId,
            CreatedBy = actor.Email,
        };
        _context.OrganizationJobTypes.Add(type);
        await _context.SaveChangesAsync(ct);

        return JobTypeWriteResult.Ok(type, $"Job type '{type.Name}' added.");
    }

    public async Task<JobTypeWriteResult> UpdateAsync(
        int id,
        JobTypeWriteRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var orgId = actor.OrganizationId;

        var (name, description, invalid) = Validate(request);
        if (invalid is not null)
        {
            return invalid;
        }

        var types = await _context.OrganizationJobTypes
            .Where(t => t.OrganizationId == orgId)
            .ToListAsync(ct);

        // Searching only this organization's rows makes an id from another organization come back
        // as NotFound.
        var type = types.FirstOrDefault(t => t.Id == id);
        if (type is null)
        {
            return JobTypeWriteResult.Fail(JobTypeWriteOutcome.NotFound, NotFoundMessage);
        }

        // The row being edited is excluded, so changing only the case of its own name doesn't
        // clash with itself.
        var clash = types.FirstOrDefault(t =>
            t.Id != id && string.Equals(t.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (clash is not null)
        {
            var state = clash.IsActive ? "" : " (inactive)";
            return JobTypeWriteResult.Fail(JobTypeWriteOutcome.Duplicate,
                $"Another job type is already named '{clash.Name}'{state}.", "Name", clash);
        }

        var oldName = type.Name;
        // Ordinal comparison, so a case-only change such as "repair" to "Repair" counts as a
        // rename and relabels jobs.
        var renamed = !string.Equals(oldName, name, StringComparison.Ordinal);

        type.Name = name;
        type.Description = description;
        type.ModifiedDate = DateTime.UtcNow;
        type.ModifiedBy = actor.Email;

        var jobsUpdated = 0;
        if (renamed)
        {
            // Jobs are matched by the exact old name and changed in the same SaveChangesAsync as
            // the type, so the type and its jobs are written together.
            var jobs = await _context.Jobs
                .Where(j => j.OrganizationId == orgId && j.JobType == oldName)
                .ToListAsync(ct);
            foreach (var job in jobs)
            {
                job.JobType = name;
                job.ModifiedBy = actor.Email;
            }
            jobsUpdated = jobs.Count;
        }

        await _context.SaveChangesAsync(ct);

        // Logged after the save, so a failed save produces no rename entry.
        if (renamed)
        {
            _logger.LogInformation(
                "Job type {TypeId} renamed '{Old}' -> '{New}' in org {OrgId}; {Count} job(s) relabelled",
                type.Id, oldName, type.Name, orgId, jobsUpdated);
        }

        var message = renamed && jobsUpdated > 0
            ? $"Job type renamed to '{type.Name}'; {jobsUpdated} job(s) updated."
            : $"Job type '{type.Name}' updated.";
        return JobTypeWriteResult.Ok(type, message, jobsUpdated);
    }

    public async Task<JobTypeWriteResult> SetActiveAsync(
        int id,
        bool active,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        var type = await _context.OrganizationJobTypes
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == actor.OrganizationId, ct);
        if (type is null)
        {
            return JobTypeWriteResult.Fail(JobTypeWriteOutcome.NotFound, NotFoundMessage);
        }

        // Setting the state a type already has writes nothing but still returns Ok with the
        // message.
        if (type.IsActive != active)
        {
            type.IsActive = active;
            type.ModifiedDate = DateTime.UtcNow;
            type.ModifiedBy = actor.Email;
            await _context.SaveChangesAsync(ct);
        }

        return JobTypeWriteResult.Ok(type, active
            ? $"Job type '{type.Name}' reactivated."
            : $"Job type '{type.Name}' deactivated. Existing jobs keep it; it no longer appears on new jobs.");
    }

    public async Task<JobTypeWriteResult> MoveAsync(
        int id,
        bool up,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        var types = Ordered(await _context.OrganizationJobTypes
            .Where(t => t.OrganizationId == actor.OrganizationId)
            .ToListAsync(ct)).ToList();

        var type = types.FirstOrDefault(t => t.Id == id);
        if (type is null)
        {
            return JobTypeWriteResult.Fail(JobTypeWriteOutcome.NotFound, NotFoundMessage);
        }

        // Swaps happen only inside the moved type's own group. With active A(1), B(2) and inactive
        // C(3), moving B down gives j = 2, outside the active group's two rows, so nothing swaps.
        // Moving the first row up or the last row down is likewise a no-op, but renumbering below
        // still runs.
        var group = types.Where(t => t.IsActive == type.IsActive).ToList();
        var i = group.IndexOf(type);
        var j = up ? i - 1 : i + 1;

        if (j >= 0 && j < group.Count)
        {
            var neighbour = group[j];
            // Positions are looked up in the full list because the swap must reorder that list,
            // which is then renumbered.
            var a = types.IndexOf(type);
            var b = types.IndexOf(neighbour);
            (types[a], types[b]) = (types[b], types[a]);
        }

        var now = DateTime.UtcNow;
        // Renumbering the whole list as 1 to n closes gaps and removes repeated orders, so orders
        // 1, 2, 5 become 1, 2, 3. Only rows whose number changes get new modified stamps.
        for (var k = 0; k < types.Count; k++)
        {
            // One explicit order survives the active split: active block first, then retired.
            if (types[k].DisplayOrder != k + 1)
            {
                types[k].DisplayOrder = k + 1;
                types[k].ModifiedDate = now;
                types[k].ModifiedBy = actor.Email;
            }
        }

        await _context.SaveChangesAsync(ct);
        return JobTypeWriteResult.Ok(type);
    }

    /// <summary>
    /// Name and then Id break ties between equal DisplayOrder values, so the sequence is the same
    /// on every call.
    /// </summary>
    private static IEnumerable<OrganizationJobType> Ordered(IEnumerable<OrganizationJobType> types) =>
        types
            .OrderByDescending(t => t.IsActive)
            .ThenBy(t => t.DisplayOrder)
            .ThenBy(t => t.Name)
            .ThenBy(t => t.Id);

    /// <summary>
    /// Returns the trimmed name and description on success. On failure both are null and Invalid
    /// holds the result to return.
    /// </summary>
    private static (string? Name, string? Description, JobTypeWriteResult? Invalid) Validate(JobTypeWriteRequest request)
    {
        var name = request.Name?.Trim();
        // Length is checked after trimming, so surrounding spaces don't count toward the 100
        // limit.
        if (string.IsNullOrEmpty(name) || name.Length > NameMaxLength)
        {
            return (null, null, JobTypeWriteResult.Fail(JobTypeWriteOutcome.ValidationFailed, NameMessage, "Name"));
        }

        // A null, empty or whitespace-only description is stored as null rather than as an empty
        // string.
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        if (description is not null && description.Length > DescriptionMaxLength)
        {
            return (null, null, JobTypeWriteResult.Fail(
                JobTypeWriteOutcome.ValidationFailed, DescriptionMessage, "Description"));
        }

        return (name, description, null);
    }
}
