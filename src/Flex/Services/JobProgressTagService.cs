using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// The org's job progress-tag dictionary — catalogue plus maintenance.
/// </summary>
public sealed class JobProgressTagService : IJobProgressTagService
{
    // Input bounds.
    public const int MaxNameLength = 50;
    public const int MaxGroupLength = 50;
    /// <summary>
    /// This equals the Slate palette entry and is already lowercase, so it matches the normalized
    /// form of a picked colour.
    /// </summary>
    public const string DefaultColor = "#475569";

    // One shared message for every colour failure.
    public const string ColorMessage = "Color must be a 6-digit hex value such as #1d4ed8.";

    // 6-digit CSS hex.
    private static readonly Regex HexColor = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// The 10 palette swatches, in display order.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Palette = new[]
    {
        ("Slate",  "#475569"),
        ("Red",    "#b91c1c"),
        ("Orange", "#c2410c"),
        ("Amber",  "#b45309"),
        ("Green",  "#15803d"),
        ("Teal",   "#0f766e"),
        ("Blue",   "#1d4ed8"),
        ("Indigo", "#4338ca"),
        ("Purple", "#7e22ce"),
        ("Pink",   "#be185d"),
    };

    private readonly ApplicationDbContext _context;

    public JobProgressTagService(ApplicationDbContext context) => _context = context;

    /// <summary>
    /// The catalogue, in <see cref="Order"/>: <c>true</c> (the default) returns every row, <c>false</c>
    /// returns active tags only.
    ///
    /// Returned flat and NOT grouped: <c>JobProgressTag.GroupName</c> is free text with no case or
    /// whitespace rules, so two different strings can still BE the same group.
    /// <see cref="ListGroupedAsync"/> goes through <see cref="Group"/>, which normalizes the key.
    /// </summary>
    public async Task<List<JobProgressTag>> ListAsync(int organizationId, bool includeInactive = true, CancellationToken ct = default) =>
        Order(await _context.JobProgressTags.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && (includeInactive || t.IsActive))
            .ToListAsync(ct)).ToList();

    /// <summary>
    /// Active tags grouped by <c>GroupName</c>, pre-sorted.
    /// Ungrouped tags come back as one <c>null</c>-keyed group.
    /// </summary>
    public async Task<List<JobProgressTagGroup>> ListGroupedAsync(int organizationId, CancellationToken ct = default) =>
        Group(await ListAsync(organizationId, includeInactive: false, ct));

    /// <summary>
    /// Group + sort, case-insensitively, with the result materialized so an enumerable handed in
    /// can't be enumerated twice.
    /// </summary>
    public static List<JobProgressTagGroup> Group(IEnumerable<JobProgressTag> tags) =>
        Order(tags)
            .GroupBy(t => string.IsNullOrWhiteSpace(t.GroupName) ? null : t.GroupName.Trim(),
                     StringComparer.OrdinalIgnoreCase)
            .Select(g => new JobProgressTagGroup(g.Key, g.ToList()))
            .ToList();

    /// <summary>DisplayOrder, then name, then id.</summary>
    public static IEnumerable<JobProgressTag> Order(IEnumerable<JobProgressTag> tags) =>
        tags.OrderBy(t => t.DisplayOrder).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Id);

    /// <summary>Single tag, tenancy-filtered.</summary>
    public Task<JobProgressTag?> GetAsync(int id, int organizationId, CancellationToken ct = default) =>
        _context.JobProgressTags.FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == organizationId, ct);

    // ------------------------------------------------------------------
    // Writes.
    // ------------------------------------------------------------------

    /// <summary>Create a tag. Lands at the end of the ladder; one active auto-apply binding per event.</summary>
    public async Task<JobProgressTagWriteResult> CreateAsync(
        JobProgressTagWriteRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        // The org always comes from the actor, never from the request.
        int orgId = actor.OrganizationId;

        (Fields fields, JobProgressTagWriteResult? invalid) =
            await ValidateAsync(request, orgId, selfId: null, isActive: true, ct);
        if (invalid is not null) return invalid;

        // After the last rung.
        int last = await _context.JobProgressTags.Where(t => t.OrganizationId == orgId)
            .MaxAsync(t => (int?)t.DisplayOrder, ct) ?? 0;

        // SyncId is set here once. Apply copies it onto Job.ProgressTagSyncId.
        var tag = new JobProgressTag
        {
            OrganizationId = orgId,
            Name = fields.Name,
            GroupName = fields.Group,
            ColorHex = fields.Color,
            AutoApplyOn = fields.AutoApplyOn,
            DisplayOrder = last + 10,
            IsActive = true,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = actor.Email,
            SyncId = Guid.NewGuid()
        };
        _context.JobProgressTags.Add(tag);

        await _context.SaveChangesAsync(ct);
        return JobProgressTagWriteResult.Ok(tag, $"Tag \"{tag.Name}\" added.");
    }

    /// <summary>
    /// Edit name / group / colour / auto-apply. <c>IsActive</c> and ladder
    /// position have their own commands, so an edit can't accidentally reorder or retire a tag.
    /// </summary>
    public async Task<JobProgressTagWriteResult> UpdateAsync(
        int id, JobProgressTagWriteRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        // This lookup is org-filtered, so another org's id returns NotFound, the same as a missing
        // id.
        JobProgressTag? tag = await GetAsync(id, actor.OrganizationId, ct);
        if (tag is null) return JobProgressTagWriteResult.Fail(JobProgressTagWriteOutcome.NotFound, "Progress tag not found.");

        (Fields fields, JobProgressTagWriteResult? invalid) =
            await ValidateAsync(request, actor.OrganizationId, selfId: tag.Id, isActive: tag.IsActive, ct);
        // Validation uses the tag's current IsActive, so editing an inactive tag skips the
        // auto-apply conflict check.
        if (invalid is not null) return invalid;

        tag.Name = fields.Name;
        tag.GroupName = fields.Group;
        tag.ColorHex = fields.Color;
        tag.AutoApplyOn = fields.AutoApplyOn;
        Touch(tag, actor);

        await _context.SaveChangesAsync(ct);
        return JobProgressTagWriteResult.Ok(tag, $"Tag \"{tag.Name}\" saved.");
    }

    /// <summary>
    /// Deactivate or reactivate a tag. Jobs already carrying it keep it.
    ///
    /// Reactivation re-checks the auto-apply uniqueness: only active tags count, so a second active
    /// tag for the same event is only known to conflict once <em>this</em> one is active again.
    /// </summary>
    public async Task<JobProgressTagWriteResult> SetActiveAsync(
        int id, bool isActive, ApplicationUser actor, CancellationToken ct = default)
    {
        JobProgressTag? tag = await GetAsync(id, actor.OrganizationId, ct);
        if (tag is null) return JobProgressTagWriteResult.Fail(JobProgressTagWriteOutcome.NotFound, "Progress tag not found.");
        // Asking for the current state is a no-op success. No Touch, no save, and no message.
        if (tag.IsActive == isActive) return JobProgressTagWriteResult.Ok(tag);

        string? holder = null;
        // Only reactivation can create an auto-apply clash, because the check counts active tags
        // only. Deactivation is never blocked.
        if (isActive && tag.AutoApplyOn is not null)
            holder = await AutoApplyTakenAsync(tag.OrganizationId, tag.AutoApplyOn, tag.Id, ct);
        if (holder is not null)
            return JobProgressTagWriteResult.Fail(JobProgressTagWriteOutcome.ValidationFailed,
                $"\"{holder}\" is already applied automatically when the {AutoApplyNoun(tag.AutoApplyOn)}. Change one of them first.",
                field: "autoApplyOn");

        tag.IsActive = isActive;
        Touch(tag, actor);
        await _context.SaveChangesAsync(ct);

        return JobProgressTagWriteResult.Ok(tag, isActive
            ? $"Tag \"{tag.Name}\" reactivated."
            : $"Tag \"{tag.Name}\" deactivated. Jobs that carry it keep it.");
    }

    /// <summary>
    /// Nudge one tag one rung: <c>-1</c> is up (earlier in the ladder), <c>1</c> is down. Moving it
    /// swaps it with its neighbour and then <see cref="Renumber"/>s the whole ladder to 10-spaced
    /// values, so no odd gaps from older data or from <see cref="ReorderAsync"/> remain.
    ///
    /// Asking for <c>-1</c> on the top tag, or <c>1</c> on the bottom one, moves nothing.
    /// </summary>
    public async Task<JobProgressTagWriteResult> MoveAsync(
        int id, int direction, ApplicationUser actor, CancellationToken ct = default)
    {
        // Inactive tags are loaded too. They keep their rungs, and a move can swap past them.
        List<JobProgressTag> tags = await _context.JobProgressTags
            .Where(t => t.OrganizationId == actor.OrganizationId).ToListAsync(ct);
        var ordered = Order(tags).ToList();

        int index = ordered.FindIndex(t => t.Id == id);
        if (index < 0) return JobProgressTagWriteResult.Fail(JobProgressTagWriteOutcome.NotFound, "Progress tag not found.");

        // Math.Sign clamps any magnitude to one rung, so 5 acts like 1. Zero, or a step past
        // either end, saves nothing and still returns Ok.
        int neighbour = index + Math.Sign(direction);
        if (direction != 0 && neighbour >= 0 && neighbour < ordered.Count)
        {
            (ordered[index], ordered[neighbour]) = (ordered[neighbour], ordered[index]);
            // The whole list is renumbered, not just the pair that swapped, so any older uneven
            // spacing is flattened in the same save.
            Renumber(ordered, actor);
            await _context.SaveChangesAsync(ct);
        }

        // The tag is looked up by id because after a swap its index is the neighbour's.
        return JobProgressTagWriteResult.Ok(ordered.First(t => t.Id == id));
    }

    /// <summary>
    /// Drag-to-reorder. <paramref name="orderedIds"/> is the new ladder, top rung first. Tags the
    /// list doesn't mention keep their relative order and follow it.
    /// </summary>
    public async Task ReorderAsync(
        IReadOnlyList<int> orderedIds, ApplicationUser actor, CancellationToken ct = default)
    {
        List<JobProgressTag> tags = await _context.JobProgressTags
            .Where(t => t.OrganizationId == actor.OrganizationId).ToListAsync(ct);

        // Position by the id's first occurrence: a duplicated id keeps its first slot rather than
        // throwing, and can't shift anything after it.
        Dictionary<int, int> position = orderedIds
            .Select((tagId, i) => (tagId, i))
            .GroupBy(x => x.tagId)
            .ToDictionary(g => g.Key, g => g.First().i);

        // Unmentioned tags get slot orderedIds.Count + i, which puts them after every listed id in
        // their current order. Ids from other orgs never match a loaded tag and are ignored.
        // Example: orderedIds [7, 3] with current order [3, 5, 7] gives slots 7→0, 3→1, 5→3, so
        // the result is [7, 3, 5].
        var ordered = Order(tags)
            .Select((t, i) => (t, slot: position.TryGetValue(t.Id, out int p) ? p : orderedIds.Count + i))
            .OrderBy(x => x.slot)
            .Select(x => x.t)
            .ToList();

        // This runs even when orderedIds is empty or matches nothing. In that case the current
        // order is just respaced to 10/20/30.
        Renumber(ordered, actor);
        await _context.SaveChangesAsync(ct);
    }

    // ------------------------------------------------------------------
    // Set / clear a job's tag — the unified write path.
    // ------------------------------------------------------------------

    /// <summary>
    /// Sets <c>Job.ProgressTagId</c> (<c>null</c> clears it) and writes the internal
    /// <c>ProgressUpdate</c> audit row, atomically — the write goes through <see cref="Apply"/>.
    /// </summary>
    public async Task<JobProgressTagSetResult> SetJobTagAsync(
        int jobId, int? tagId, ApplicationUser actor, string? note = null,
        CancellationToken ct = default)
    {
        // Filtering by org here means another tenant's job id returns "Job not found."
        Job? job = await _context.Jobs.FirstOrDefaultAsync(
            j => j.Id == jobId && j.OrganizationId == actor.OrganizationId, ct);
        if (job is null)
            return new JobProgressTagSetResult
            {
                Outcome = JobProgressTagWriteOutcome.NotFound,
                Message = "Job not found.",
                JobId = jobId
            };

        JobProgressTag? tag = null;
        if (tagId.HasValue)
        {
            // Must be one of THIS org's tags — a guessed id from another tenant is not found.
            tag = await _context.JobProgressTags.FirstOrDefaultAsync(
                t => t.Id == tagId.Value && t.OrganizationId == job.OrganizationId, ct);
            if (tag is null)
                return new JobProgressTagSetResult
                {
                    Outcome = JobProgressTagWriteOutcome.NotFound,
                    Message = "Progress tag not found.",
                    ErrorField = "progressTagId",
                    JobId = jobId
                };

            // Deactivated means switched off — no new pick, but a job that already carries it keeps it.
            if (!tag.IsActive && job.ProgressTagId != tag.Id)
                return new JobProgressTagSetResult
                {
                    Outcome = JobProgressTagWriteOutcome.ValidationFailed,
                    Message = $"\"{tag.Name}\" has been deactivated and can no longer be picked.",
                    ErrorField = "progressTagId",
                    JobId = jobId
                };
        }

        // The previous name is read before the no-change check so both result shapes can report
        // it. The lookup skips the tenancy filter, so a name still resolves where no request
        // context is set.
        string? previousName = await TagNameAsync(_context, job.ProgressTagId, ct);
        // Covers setting the same tag again and clearing an already empty job (null == null).
        // Neither writes a JobUpdate. A deactivated tag the job already carries also ends here.
        if (job.ProgressTagId == tag?.Id)
            return new JobProgressTagSetResult
            {
                Outcome = JobProgressTagWriteOutcome.Success,
                JobId = job.Id,
                Tag = tag,
                PreviousTagName = previousName,
                Changed = false,
                Message = "No change."
            };

        // A null automaticReason marks this as a manual change in the audit text.
        Apply(_context, job, tag, previousName, actor.Email,
            ActorName(actor), automaticReason: null, note: note);
        await _context.SaveChangesAsync(ct);

        return new JobProgressTagSetResult
        {
            Outcome = JobProgressTagWriteOutcome.Success,
            JobId = job.Id,
            Tag = tag,
            PreviousTagName = previousName,
            Changed = true,
            Message = tag is null ? "Progress tag cleared." : $"Progress set to \"{tag.Name}\"."
        };
    }

    /// <summary>
    /// The one place progress changes, so the Job columns and their internal audit row
    /// can't drift. Adds the <c>JobUpdate</c>; the caller saves (so it's atomic with the write).
    /// </summary>
    internal static void Apply(
        ApplicationDbContext db, Job job,
        JobProgressTag? tag, string? previousName,
        string actorEmail, string actorName,
        string? automaticReason, string? note = null)
    {
        job.ProgressTagId = tag?.Id;
        job.ProgressTagSyncId = tag?.SyncId;
        job.ProgressTagChangedUtc = DateTime.UtcNow;
        job.ModifiedBy = actorEmail;

        // What the timeline shows.
        string verb = tag is null ? $"Progress tag cleared (was \"{previousName}\")"
                     : previousName is null ? $"Progress tag set to \"{tag.Name}\""
                     : $"Progress tag changed from \"{previousName}\" to \"{tag.Name}\"";
        // Example: Progress tag changed from "Booked" to "On site" automatically (JobStarted). A
        // trimmed note follows after ". ".
        string text = automaticReason is null ? verb : $"{verb} automatically ({automaticReason})";
        if (!string.IsNullOrWhiteSpace(note)) text += $". {note.Trim()}";

        // Description is cut to its first 2000 characters. An empty job SyncId is stored as null,
        // and a blank actor email is recorded as "system".
        db.JobUpdates.Add(new JobUpdate
        {
            JobId = job.Id,
            JobSyncId = job.SyncId == Guid.Empty ? null : job.SyncId,
            UpdateType = JobUpdateType.ProgressUpdate,
            Description = text.Length > 2000 ? text[..2000] : text,
            IsInternal = true,
            CreatedDate = DateTime.UtcNow,
            CreatedBy = string.IsNullOrWhiteSpace(actorEmail) ? "system" : actorEmail,
            CreatedByName = actorName
        });
    }

    /// <summary>
    /// The tag's current name, read WITHOUT the tenancy filter, so it also resolves where no
    /// request context sets the filter.
    /// </summary>
    internal static async Task<string?> TagNameAsync(
        ApplicationDbContext db, int? tagId, CancellationToken ct) =>
        tagId is null
            ? null
            : await db.JobProgressTags.IgnoreQueryFilters().AsNoTracking()
                .Where(t => t.Id == tagId.Value).Select(t => t.Name).FirstOrDefaultAsync(ct);

    /// <summary>Best human name for <c>JobUpdate.CreatedByName</c>, falling back to the email.</summary>
    internal static string ActorName(ApplicationUser actor) =>
        $"{actor.FirstName} {actor.LastName}".Trim() is { Length: > 0 } n ? n : (actor.Email ?? "");

    // ------------------------------------------------------------------
    // Validation and renumbering.
    // ------------------------------------------------------------------

    /// <summary>
    /// The shared request validator. Runs Name's length rule, Group's length rule, the
    /// colour check, the auto-apply allowlist check, the org-name uniqueness check, and — only when
    /// <paramref name="isActive"/> is true — the one-tag-per-auto-apply-event check, in that order,
    /// and returns the normalized <see cref="Fields"/> or the validation failure.
    /// </summary>
    private async Task<(Fields? Fields, JobProgressTagWriteResult? Invalid)> ValidateAsync(
        JobProgressTagWriteRequest request, int orgId, int? selfId, bool isActive, CancellationToken ct)
    {
        // A null name becomes "" and fails as required. Length is checked after trimming, so
        // surrounding spaces don't count toward the 50 characters.
        string name = (request.Name ?? "").Trim();
        if (name.Length == 0) return (null, Invalid("Name is required.", "name"));
        if (name.Length > MaxNameLength) return (null, Invalid($"Name must be {MaxNameLength} characters or fewer.", "name"));

        // A whitespace-only group is stored as null, which is the ungrouped bucket in Group.
        string? group = string.IsNullOrWhiteSpace(request.GroupName) ? null : request.GroupName.Trim();
        if (group?.Length > MaxGroupLength)
            return (null, Invalid($"Group must be {MaxGroupLength} characters or fewer.", "groupName"));

        string color = DefaultColor;
        if (!string.IsNullOrWhiteSpace(request.ColorHex))
        {
            color = request.ColorHex.Trim();
            // A missing '#' is added before the regex check, then the value is lowercased.
            // Example: "  1D4ED8 " is stored as "#1d4ed8". A blank value keeps DefaultColor.
            if (!color.StartsWith('#')) color = "#" + color;
            if (!HexColor.IsMatch(color)) return (null, Invalid(ColorMessage, "colorHex"));
            color = color.ToLowerInvariant();
        }

        string? autoApply = string.IsNullOrWhiteSpace(request.AutoApplyOn) ? null : request.AutoApplyOn.Trim();
        if (autoApply is not null)
        {
            // The stored value takes the allowlist's casing, not the caller's. AutoApplyTakenAsync
            // compares with exact equality and AutoApplyNoun switches on exact strings, so both
            // depend on this.
            autoApply = JobProgressAutoApplyEvents.All
                .FirstOrDefault(e => string.Equals(e, autoApply, StringComparison.OrdinalIgnoreCase));
            if (autoApply is null)
                return (null, Invalid("Apply automatically must be one of: " +
                    $"{string.Join(", ", JobProgressAutoApplyEvents.All)}.", "autoApplyOn"));
        }

        // The comparison is case-insensitive and has no IsActive filter, so a retired tag's name
        // still blocks a new one. Excluding selfId lets a rename change only the casing of the
        // tag's own name.
        string lowered = name.ToLower();
        bool taken = await _context.JobProgressTags.AnyAsync(
            t => t.OrganizationId == orgId && t.Id != (selfId ?? 0) && t.Name.ToLower() == lowered, ct);
        if (taken) return (null, Invalid($"A tag named \"{name}\" already exists.", "name"));

        // The conflict check is skipped while the tag is inactive. An inactive tag can therefore
        // take an event that another tag already holds, and SetActiveAsync catches that clash on
        // reactivation.
        if (autoApply is not null && isActive)
        {
            string? holder = await AutoApplyTakenAsync(orgId, autoApply, selfId, ct);
            if (holder is not null)
                return (null, Invalid(
                    $"\"{holder}\" is already applied automatically when the {AutoApplyNoun(autoApply)}. Only one tag per event.",
                    "autoApplyOn"));
        }

        return (new Fields(name, group, color, autoApply), null);
    }

    /// <summary>Another <b>active</b> tag already bound to this auto-apply event, or null.</summary>
    private Task<string?> AutoApplyTakenAsync(int orgId, string autoApplyOn, int? selfId, CancellationToken ct) =>
        _context.JobProgressTags
            .Where(t => t.OrganizationId == orgId && t.IsActive
                     && t.AutoApplyOn == autoApplyOn && t.Id != (selfId ?? 0))
            .Select(t => t.Name).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Any value outside these four reads as "event happens". The messages still make sense for
    /// events added to the allowlist later.
    /// </summary>
    private static string AutoApplyNoun(string? autoApplyOn) => autoApplyOn switch
    {
        "JobScheduled" => "job is scheduled",
        "JobStarted" => "job is started",
        "JobCompleted" => "job is completed",
        "JobCancelled" => "job is cancelled",
        _ => "event happens",
    };

    /// <summary>
    /// Rewrite <c>DisplayOrder</c> so the ladder is clean 10/20/30 again. Touches only the rungs
    /// that actually moved, to keep the audit columns honest.
    /// </summary>
    private static void Renumber(List<JobProgressTag> ordered, ApplicationUser actor)
    {
        for (int i = 0; i < ordered.Count; i++)
        {
            // Index 0 maps to 10 and index 2 to 30. The gaps of 10 let CreateAsync append at last
            // + 10.
            int target = (i + 1) * 10;
            // Rungs already at their target are not touched, so their ModifiedDate/ModifiedBy stay
            // as they were.
            if (ordered[i].DisplayOrder == target) continue;
            ordered[i].DisplayOrder = target;
            Touch(ordered[i], actor);
        }
    }

    private static void Touch(JobProgressTag tag, ApplicationUser actor)
    {
        tag.ModifiedDate = DateTime.UtcNow;
        tag.ModifiedBy = actor.Email;
    }

    internal static JobProgressTagWriteResult Invalid(string message, string field) =>
        JobProgressTagWriteResult.Fail(JobProgressTagWriteOutcome.ValidationFailed, message, field);

    /// <summary>The normalized, validated input of a create or update.</summary>
    private sealed record Fields(string Name, string? Group, string Color, string? AutoApplyOn);
}
