/*
 * Manages an organization's tag pool and the link rows that attach tags to customers and jobs, all
 * through one injected database context. Read methods project tags into TagChip or TagUsage
 * records without change tracking and scope every query to the given organization. Pool writes
 * (create, update, merge, delete) validate input, check for normalized-name collisions among
 * non-deleted tags and save before returning. The overlay writes for customers and jobs both pass
 * the typed names through ResolveAsync, which reuses existing or pending tags and can create new
 * ones, and then reconcile the record's existing links against that result.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Tags;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Account tags and job tags: the shared, per-organization label pool, the
/// link rows, and the merge/rename/delete upkeep.
/// </summary>
public class TagService : ITagService
{
    /// <summary>
    /// Accepts exactly a hash sign followed by six hex digits in either case, so "#1A73E8" matches
    /// while "#fff" or "1a73e8" do not; callers trim the value before matching.
    /// </summary>
    private static readonly Regex ColorPattern =
        new(@"^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// Every public method reads and saves through this one context, so tags added to it but not
    /// yet saved stay visible to later ResolveAsync calls that share the context.
    /// </summary>
    private readonly ApplicationDbContext _context;

    public TagService(ApplicationDbContext context)
    {
        _context = context;
    }

    // ------------------------------------------------------------------
    // Reads
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<TagChip>> ListAsync(
        int orgId, bool includeInactive = false, CancellationToken ct = default)
    {
        // Soft-deleted tags are always excluded; inactive ones appear only when includeInactive is
        // true.
        return await _context.Tags.AsNoTracking()
            .Where(t => t.OrganizationId == orgId && !t.IsDeleted
                        && (includeInactive || t.IsActive))
            .OrderBy(t => t.Name)
            .Select(t => new TagChip(t.Id, t.Name, t.ColorHex))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<TagChip>> SearchAsync(
        int orgId, string query, int limit = 20, CancellationToken ct = default)
    {
        var q = _context.Tags.AsNoTracking()
            .Where(t => t.OrganizationId == orgId && !t.IsDeleted && t.IsActive);

        // A null or blank query normalizes to an empty needle, and in that case the filter is
        // skipped and the first active tags by name are returned.
        var needle = Tag.Normalize(query ?? string.Empty);
        if (needle.Length > 0)
            q = q.Where(t => t.NormalizedName.Contains(needle));

        // The limit is clamped before it reaches the query, so a limit of 0 becomes 1 and a limit
        // of 500 becomes 200.
        return await q.OrderBy(t => t.Name)
            .Take(Math.Clamp(limit, 1, 200))
            .Select(t => new TagChip(t.Id, t.Name, t.ColorHex))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<TagUsage>> ListWithUsageAsync(
        int orgId, CancellationToken ct = default)
    {
        // Inactive tags are listed here along with their IsActive flag, unlike in SearchAsync.
        var tags = await _context.Tags.AsNoTracking()
            .Where(t => t.OrganizationId == orgId && !t.IsDeleted)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

        // Links to soft-deleted customers are left out of the customer count, while the job count
        // below counts every job link in the organization.
        var customerCounts = await _context.CustomerTags.AsNoTracking()
            .Where(x => x.OrganizationId == orgId && !x.Customer.IsDeleted)
            .GroupBy(x => x.TagId)
            .Select(g => new { TagId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TagId, x => x.Count, ct);

        var jobCounts = await _context.JobTags.AsNoTracking()
            .Where(x => x.OrganizationId == orgId)
            .GroupBy(x => x.TagId)
            .Select(g => new { TagId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TagId, x => x.Count, ct);

        // A tag with no links has no key in either dictionary, so GetValueOrDefault reports 0 for
        // it.
        return tags.Select(t => new TagUsage(
            t.Id, t.Name, t.ColorHex, t.IsActive,
            customerCounts.GetValueOrDefault(t.Id),
            jobCounts.GetValueOrDefault(t.Id))).ToList();
    }

    /// <summary>
    /// The overlays are fetched by IN(...) rather than per-row LINQ: a page of
    /// customers needs one query, not one round trip each.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, IReadOnlyList<TagChip>>> GetCustomerTagsAsync(
        int orgId, IEnumerable<int> customerIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed before the IN list is built; an empty input returns an empty
        // map without a query.
        var ids = customerIds.Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, IReadOnlyList<TagChip>>();

        var rows = await _context.CustomerTags.AsNoTracking()
            .Where(x => x.OrganizationId == orgId && ids.Contains(x.CustomerId) && !x.Tag.IsDeleted)
            .Select(x => new { x.CustomerId, x.Tag.Id, x.Tag.Name, x.Tag.ColorHex })
            .ToListAsync(ct);

        // Customers with no visible tags get no key in the result. The inner GroupBy on tag id
        // collapses duplicate link rows, so a customer linked twice to tag 5 still shows one chip.
        return rows.GroupBy(r => r.CustomerId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<TagChip>)g
                    .GroupBy(r => r.Id)
                    .Select(r => new TagChip(r.Key, r.First().Name, r.First().ColorHex))
                    .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList());
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<TagChip>>> GetJobTagsAsync(
        int orgId, IEnumerable<int> jobIds, CancellationToken ct = default)
    {
        // Mirrors the customer overlay lookup: duplicate ids are removed, and an empty input
        // returns early.
        var ids = jobIds.Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<int, IReadOnlyList<TagChip>>();

        var rows = await _context.JobTags.AsNoTracking()
            .Where(x => x.OrganizationId == orgId && ids.Contains(x.JobId) && !x.Tag.IsDeleted)
            .Select(x => new { x.JobId, x.Tag.Id, x.Tag.Name, x.Tag.ColorHex })
            .ToListAsync(ct);

        // Groups rows the same way as the customer version; jobs without tags are absent from the
        // map, and each job's chips are ordered by name, ignoring case.
        return rows.GroupBy(r => r.JobId)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<TagChip>)g
                    .GroupBy(r => r.Id)
                    .Select(r => new TagChip(r.Key, r.First().Name, r.First().ColorHex))
                    .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList());
    }

    // ------------------------------------------------------------------
    // Tag pool writes
    // ------------------------------------------------------------------

    public async Task<TagWriteResult> CreateAsync(
        int orgId, string name, string? colorHex, string? actorUserId, CancellationToken ct = default)
    {
        var clean = Tag.CleanName(name);
        // Name errors take precedence because of the ??, so the color is only checked once the
        // cleaned name is non-empty and at most 50 characters.
        if ((ValidateName(clean) ?? ValidateColor(colorHex)) is { } bad)
            return bad;

        var normalized = Tag.Normalize(clean);
        // Only non-deleted tags count as taken, so the name of a soft-deleted or merged tag can be
        // reused.
        var taken = await _context.Tags.AnyAsync(
            t => t.OrganizationId == orgId && !t.IsDeleted && t.NormalizedName == normalized, ct);
        if (taken)
            return TagWriteResult.Fail(TagWriteOutcome.Duplicate,
                $"A tag named '{clean}' already exists.");

        var tag = NewTag(orgId, clean, await ActorEmailAsync(actorUserId, ct));
        // A blank color is stored as null; otherwise the trimmed value that passed ValidateColor
        // is stored.
        tag.ColorHex = string.IsNullOrWhiteSpace(colorHex) ? null : colorHex.Trim();
        _context.Tags.Add(tag);
        await _context.SaveChangesAsync(ct);
        return TagWriteResult.Ok(tag, $"Tag '{clean}' created.");
    }

    public async Task<TagWriteResult> UpdateAsync(
        int orgId, int tagId, string? name, string? colorHex, bool? isActive,
        CancellationToken ct = default)
    {
        var tag = await _context.Tags.FirstOrDefaultAsync(
            t => t.Id == tagId && t.OrganizationId == orgId && !t.IsDeleted, ct);
        if (tag is null)
            return TagWriteResult.Fail(TagWriteOutcome.NotFound, "Tag not found.");

        // Each of name, colorHex and isActive is optional. A null leaves that field unchanged, so
        // a call with all three null only touches UpdatedAt.
        if (name is not null)
        {
            var clean = Tag.CleanName(name);
            if (ValidateName(clean) is { } bad)
                return bad;

            var normalized = Tag.Normalize(clean);
            // The tag being edited is excluded from the check, so a case-only rename such as "vip"
            // to "VIP" succeeds.
            var collides = await _context.Tags.AnyAsync(
                t => t.OrganizationId == orgId && !t.IsDeleted && t.Id != tagId
                     && t.NormalizedName == normalized, ct);
            if (collides)
                return TagWriteResult.Fail(TagWriteOutcome.Duplicate,
                    $"A tag named '{clean}' already exists. Merge the two tags instead.");

            tag.Name = clean;
            tag.NormalizedName = normalized;
        }

        if (colorHex is not null)
        {
            if (ValidateColor(colorHex) is { } bad)
                return bad;
            // An empty or whitespace colorHex (which ValidateColor lets through) clears the color,
            // unlike null, which keeps it.
            tag.ColorHex = colorHex.Trim().Length == 0 ? null : colorHex.Trim();
        }

        if (isActive.HasValue)
            tag.IsActive = isActive.Value;

        tag.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return TagWriteResult.Ok(tag, $"Tag '{tag.Name}' saved.");
    }

    /// <summary>
    /// Merges one tag into another: links carrying <paramref name="sourceTagId"/>
    /// whose customer/job already carries <paramref name="targetTagId"/> are
    /// dropped, the rest are repointed at the target — including its sync
    /// identity — and the source is soft-deleted. Both tags must belong to
    /// <paramref name="orgId"/>; a tag from another org reads as not found.
    /// </summary>
    public async Task<TagWriteResult> MergeAsync(
        int orgId, int sourceTagId, int targetTagId, CancellationToken ct = default)
    {
        // Rejected before any lookup, because merging a tag into itself would repoint its links
        // onto itself and then soft-delete the only tag.
        if (sourceTagId == targetTagId)
            return TagWriteResult.Fail(TagWriteOutcome.ValidationFailed,
                "Choose two different tags to merge.");

        var source = await _context.Tags.FirstOrDefaultAsync(
            t => t.Id == sourceTagId && t.OrganizationId == orgId && !t.IsDeleted, ct);
        var target = await _context.Tags.FirstOrDefaultAsync(
            t => t.Id == targetTagId && t.OrganizationId == orgId && !t.IsDeleted, ct);
        if (source is null || target is null)
            return TagWriteResult.Fail(TagWriteOutcome.NotFound, "Tag not found.");

        // Links for both tags are loaded together so the set of records already carrying the
        // target can be built from the same list.
        var customerLinks = await _context.CustomerTags
            .Where(x => x.OrganizationId == orgId && (x.TagId == sourceTagId || x.TagId == targetTagId))
            .ToListAsync(ct);
        var customersWithTarget = customerLinks.Where(x => x.TagId == targetTagId)
            .Select(x => x.CustomerId).ToHashSet();
        foreach (var link in customerLinks.Where(x => x.TagId == sourceTagId))
        {
            // HashSet.Add returns false when the customer already has the target. For example, if
            // customer 7 carries both tags and customer 8 carries only the source, customer 7's
            // source link is removed and customer 8's link is repointed. Because each repointed
            // customer is added to the set, a second source link for customer 8 would also be
            // removed.
            if (!customersWithTarget.Add(link.CustomerId))
                _context.CustomerTags.Remove(link);          // both tagged: source link collapses away
            else
            {
                link.TagId = target.Id;
                // The sync id is copied along with the key so that the link's TagSyncId matches
                // the target tag.
                link.TagSyncId = target.SyncId;
            }
        }

        var jobLinks = await _context.JobTags
            .Where(x => x.OrganizationId == orgId && (x.TagId == sourceTagId || x.TagId == targetTagId))
            .ToListAsync(ct);
        var jobsWithTarget = jobLinks.Where(x => x.TagId == targetTagId)
            .Select(x => x.JobId).ToHashSet();
        foreach (var link in jobLinks.Where(x => x.TagId == sourceTagId))
        {
            if (!jobsWithTarget.Add(link.JobId))
                _context.JobTags.Remove(link);
            else
            {
                link.TagId = target.Id;
                link.TagSyncId = target.SyncId;
            }
        }

        // The source is soft-deleted in the same SaveChanges as the link changes, so the
        // repointing and the deletion are saved together.
        source.IsDeleted = true;
        source.IsActive = false;
        source.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return TagWriteResult.Ok(target, $"Merged '{source.Name}' into '{target.Name}'.");
    }

    /// <summary>Soft-deletes a tag that no account or job still carries.</summary>
    public async Task<TagWriteResult> DeleteUnusedAsync(
        int orgId, int tagId, CancellationToken ct = default)
    {
        var tag = await _context.Tags.FirstOrDefaultAsync(
            t => t.Id == tagId && t.OrganizationId == orgId && !t.IsDeleted, ct);
        if (tag is null)
            return TagWriteResult.Fail(TagWriteOutcome.NotFound, "Tag not found.");

        // Any link row counts as use, and the job check runs only when no customer link was found.
        var used = await _context.CustomerTags.AnyAsync(x => x.TagId == tagId, ct)
                   || await _context.JobTags.AnyAsync(x => x.TagId == tagId, ct);
        if (used)
            return TagWriteResult.Fail(TagWriteOutcome.InUse,
                $"'{tag.Name}' is still in use. Deactivate it or merge it into another tag instead.");

        // Deletion is soft: the row stays with IsDeleted set, and it is also deactivated.
        tag.IsDeleted = true;
        tag.IsActive = false;
        tag.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return TagWriteResult.Ok(tag, $"Tag '{tag.Name}' deleted.");
    }

    // ------------------------------------------------------------------
    // Overlay writes
    // ------------------------------------------------------------------

    public async Task<TagSetResult> SetCustomerTagsAsync(
        int orgId, int customerId, IEnumerable<string> names, bool allowCreate,
        string? actorUserId, CancellationToken ct = default)
    {
        var customer = await _context.Customers.FirstOrDefaultAsync(
            c => c.Id == customerId && c.OrganizationId == orgId && !c.IsDeleted, ct);
        if (customer is null)
            return new TagSetResult { Outcome = TagSetOutcome.NotFound };

        // ApplyCustomerTagsAsync only stages changes in the context, and this save commits the
        // staged links together with any tags it created.
        var result = await ApplyCustomerTagsAsync(_context, customer, names, allowCreate,
            await ActorEmailAsync(actorUserId, ct), ct);
        await _context.SaveChangesAsync(ct);
        return result;
    }

    public async Task<TagSetResult> SetJobTagsAsync(
        int orgId, int jobId, IEnumerable<string> names, bool allowCreate,
        string? actorUserId, CancellationToken ct = default)
    {
        var job = await _context.Jobs.FirstOrDefaultAsync(
            j => j.Id == jobId && j.OrganizationId == orgId, ct);
        if (job is null)
            return new TagSetResult { Outcome = TagSetOutcome.NotFound };

        // The job's current links are loaded first so that their tag ids can be passed to
        // ResolveAsync, which lets inactive tags already on the job survive.
        var links = await _context.JobTags.Where(x => x.JobId == job.Id).ToListAsync(ct);
        var resolved = await ResolveAsync(_context, orgId, names, allowCreate,
            await ActorEmailAsync(actorUserId, ct), links.Select(l => l.TagId).ToHashSet(), ct);

        // A link is removed if its tag was not resolved, or if it is not the first link for that
        // tag id, which cleans up duplicate rows.
        foreach (var link in links)
            if (!resolved.Tags.Any(t => t.Id == link.TagId) ||
                links.First(l => l.TagId == link.TagId) != link)
                _context.JobTags.Remove(link);
        // New tags still have Id 0 and always need a link; existing tags get one only when the job
        // does not already carry them.
        foreach (var tag in resolved.Tags.Where(t => t.Id == 0 ||
                     !links.Any(l => l.TagId == t.Id)))
            _context.JobTags.Add(new JobTag
            {
                OrganizationId = orgId,
                JobId = job.Id,
                JobSyncId = job.SyncId == Guid.Empty ? null : job.SyncId,
                Tag = tag,
                TagSyncId = tag.SyncId
            });

        await _context.SaveChangesAsync(ct);
        return resolved.ToResult();
    }

    // ------------------------------------------------------------------
    // Shared resolution
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolves typed names to tags and reconciles the customer's links. Adds
    /// new links/tags to the context but does NOT save; tags previously on the
    /// customer that are kept are left untouched.
    /// </summary>
    internal static async Task<TagSetResult> ApplyCustomerTagsAsync(
        ApplicationDbContext context, Customer customer, IEnumerable<string> names,
        bool allowCreate, string? actorEmail, CancellationToken ct)
    {
        // An unsaved customer (Id 0) cannot have stored links, so the query is skipped and every
        // resolved tag becomes a new link.
        var links = customer.Id == 0
            ? []
            : await context.CustomerTags.Where(x => x.CustomerId == customer.Id).ToListAsync(ct);

        var resolved = await ResolveAsync(context, customer.OrganizationId, names, allowCreate,
            actorEmail, links.Select(l => l.TagId).ToHashSet(), ct);

        // Same reconciliation as for jobs: links whose tag was dropped are removed, as are extra
        // duplicates for the same tag.
        foreach (var link in links)
            if (!resolved.Tags.Any(t => t.Id == link.TagId) ||
                links.First(l => l.TagId == link.TagId) != link)
                context.CustomerTags.Remove(link);

        foreach (var tag in resolved.Tags.Where(t => t.Id == 0 ||
                     !links.Any(l => l.TagId == t.Id)))
        {
            // The customer gets a SyncId before its first link is built, so CustomerSyncId never
            // holds an empty Guid for links created here.
            if (customer.SyncId == Guid.Empty) customer.SyncId = Guid.NewGuid();
            context.CustomerTags.Add(new CustomerTag
            {
                OrganizationId = customer.OrganizationId,
                Customer = customer,
                CustomerSyncId = customer.SyncId,
                Tag = tag,
                TagSyncId = tag.SyncId
            });
        }

        return resolved.ToResult();
    }

    private static async Task<Resolution> ResolveAsync(
        ApplicationDbContext context, int orgId, IEnumerable<string> names, bool allowCreate,
        string? actorEmail, IReadOnlySet<int> currentTagIds, CancellationToken ct)
    {
        var res = new Resolution();

        // Names are cleaned and blanks are dropped, then names that normalize to the same key are
        // collapsed, keeping the first spelling given.
        var cleaned = (names ?? Array.Empty<string>())
            .Select(Tag.CleanName)
            .Where(n => n.Length > 0)
            .GroupBy(Tag.Normalize)              // "VIP" and " vip" resolve to one tag
            .Select(g => g.First())
            .ToList();
        if (cleaned.Count == 0)
            return res;

        var normalized = cleaned.Select(Tag.Normalize).ToList();
        var existing = await context.Tags
            .Where(t => t.OrganizationId == orgId && !t.IsDeleted && normalized.Contains(t.NormalizedName))
            .ToListAsync(ct);
        // Tags added earlier to this context but not yet saved are matched as well. When several
        // customers are staged before one save, a new name typed for each of them then produces
        // only one tag.
        var pending = context.ChangeTracker.Entries<Tag>()
            .Where(e => e.State == EntityState.Added && e.Entity.OrganizationId == orgId)
            .Select(e => e.Entity)
            .ToList();

        foreach (var raw in cleaned)
        {
            var key = Tag.Normalize(raw);
            // Saved tags are preferred over pending ones, and among saved duplicates the lowest id
            // wins.
            var tag = existing.Where(t => t.NormalizedName == key).OrderBy(t => t.Id).FirstOrDefault()
                      ?? pending.FirstOrDefault(t => t.NormalizedName == key);
            if (tag is not null)
            {
                // An inactive tag can stay on a record that already carries it but cannot be newly
                // added to one.
                if (!tag.IsActive && !currentTagIds.Contains(tag.Id))
                    res.Rejected.Add((raw, "inactive"));
                else
                    res.Tags.Add(tag);
                continue;
            }

            // The length limit applies only to names that would become new tags; an existing tag
            // matched above is accepted whatever its length.
            if (raw.Length > 50)
            {
                res.Rejected.Add((raw, "longer than 50 characters"));
                continue;
            }
            if (!allowCreate)
            {
                res.Rejected.Add((raw, "unknown tag"));
                continue;
            }

            // The new tag is added to the context unsaved and has Id 0 until the caller saves,
            // which is how the overlay writers recognize it.
            var created = NewTag(orgId, raw, actorEmail);
            context.Tags.Add(created);
            pending.Add(created);
            res.Tags.Add(created);
            res.Created.Add(raw);
        }

        return res;
    }

    /// <summary>The resolved tag set plus what happened to unknown names.</summary>
    private sealed class Resolution
    {
        public List<Tag> Tags { get; } = new();
        public List<string> Created { get; } = new();
        public List<(string Name, string Reason)> Rejected { get; } = new();

        /// <summary>
        /// Outcome is always Success here; the NotFound outcomes come only from the public callers.
        /// Chips are sorted by name ignoring case, and Created lists names in their cleaned
        /// spelling.
        /// </summary>
        public TagSetResult ToResult() => new()
        {
            Outcome = TagSetOutcome.Success,
            Tags = Tags.Select(t => new TagChip(t.Id, t.Name, t.ColorHex))
                       .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            Created = Created,
            Rejected = Rejected
        };
    }

    /// <summary>
    /// Every new tag gets a fresh SyncId and starts active with no color; NormalizedName is derived
    /// here so that lookups by normalized name find it.
    /// </summary>
    private static Tag NewTag(int orgId, string cleanName, string? actorEmail) => new()
    {
        OrganizationId = orgId,
        Name = cleanName,
        NormalizedName = Tag.Normalize(cleanName),
        IsActive = true,
        CreatedBy = actorEmail,
        SyncId = Guid.NewGuid()
    };

    /// <summary>
    /// Expects a name already passed through Tag.CleanName, and returns null when the name is
    /// acceptable.
    /// </summary>
    private static TagWriteResult? ValidateName(string clean)
    {
        if (clean.Length == 0)
            return TagWriteResult.Fail(TagWriteOutcome.ValidationFailed, "Enter a tag name.");
        if (clean.Length > 50)
            return TagWriteResult.Fail(TagWriteOutcome.ValidationFailed,
                "Tag names can be at most 50 characters.");
        return null;
    }

    private static TagWriteResult? ValidateColor(string? colorHex)
    {
        // Null or whitespace means "no color" and is valid.
        if (string.IsNullOrWhiteSpace(colorHex))
            return null;
        if (!ColorPattern.IsMatch(colorHex.Trim()))
            return TagWriteResult.Fail(TagWriteOutcome.ValidationFailed,
                "Color must look like #1a73e8.");
        return null;
    }

    /// <summary>
    /// A null or empty user id yields null without a query. An unknown user also yields null, and a
    /// user with no email falls back to the user name.
    /// </summary>
    private async Task<string?> ActorEmailAsync(string? actorUserId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(actorUserId))
            return null;
        var user = await _context.Users.FindAsync([actorUserId], ct);
        return user?.Email ?? user?.UserName;
    }
}
