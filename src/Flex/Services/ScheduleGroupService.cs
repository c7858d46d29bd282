using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static Flex.ViewModels.Jobs.ScheduleGroupWriteOutcome;

namespace Flex.Services;

/// <summary>
/// The Schedule-view grouping hierarchy: create / rename / recolor / reparent a schedule
/// group, reorder groups and their member lists, delete one, and set or replace a group's member roster
/// (leads flagged). Org-scoped, and it refuses a parent that is the group itself or one of its own
/// descendants — the model has no depth limit, so this is what keeps the tree acyclic. Every operation
/// resolves its row within the actor's organisation, so a cross-organisation id is simply not found.
/// </summary>
public sealed class ScheduleGroupService : IScheduleGroupService
{
    /// <summary>Messages surfaced to the client.</summary>
    public const string NameMessage = "Name is required (max 100 characters).";
    public const string ColorMessage = "Color must be a 6-digit hex value such as #2e7d32.";
    public const string DescriptionMessage = "Description must be at most 500 characters.";
    public const string ParentNotFoundMessage = "Parent group not found.";
    public const string GroupNotFoundMessage = "Group not found.";
    public const string CycleMessage = "A group cannot be moved under itself or one of its own crews.";
    public const string HasChildrenMessage = "Delete or move this group's crews first.";
    public const string UserNotFoundMessage = "No active user with this id exists in your organization.";
    public const string NotAMemberMessage = "That user is not a member of this group.";
    public const string ReorderIdsMessage = "List every group under this parent exactly once, in the new order.";
    public const string LeadNotMemberMessage = "Every lead must also be listed in userIds.";

    /// <summary>
    /// Exactly six hex digits after '#'; three-digit shorthand does not match.
    /// </summary>
    private static readonly Regex HexColor = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    private readonly ApplicationDbContext _context;
    private readonly ILogger<ScheduleGroupService> _logger;

    public ScheduleGroupService(ApplicationDbContext context, ILogger<ScheduleGroupService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> CreateAsync(ScheduleGroupWriteRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var orgId = actor.OrganizationId;

        var fields = ValidateFields(request, creating: true);
        if (fields.Problem is not null)
        {
            return fields.Problem;
        }

        // Resolved before the row is built, so an unknown or foreign parent fails without
        // inserting anything.
        var (parent, parentProblem) = await ResolveParentAsync(request.ParentGroupId, orgId, ct);
        if (parentProblem is not null)
        {
            return parentProblem;
        }

        var group = new ScheduleGroup
        {
            OrganizationId = orgId,
            Name = fields.Name!,
            Description = fields.Description,
            ColorHex = fields.ColorHex,
            ParentGroupId = parent?.Id,
            ParentGroupSyncId = parent?.SyncId,
            // Land at the end of its siblings; an explicit ordering is what Reorder is for.
            DisplayOrder = await NextDisplayOrderAsync(orgId, parent?.Id, ct),
            CreatedAt = DateTime.UtcNow,
        };

        _context.ScheduleGroups.Add(group);
        await _context.SaveChangesAsync(ct);

        return ScheduleGroupWriteResult.Ok(group, $"Schedule group '{group.Name}' created.");
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> UpdateAsync(int groupId, ScheduleGroupWriteRequest request, ApplicationUser actor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var orgId = actor.OrganizationId;

        var fields = ValidateFields(request, creating: false);
        if (fields.Problem is not null)
        {
            return fields.Problem;
        }

        // Resolved before the group is loaded; a bad parent id fails with a validation error even
        // when the group id is also unknown.
        var (parent, parentProblem) = await ResolveParentAsync(request.ParentGroupId, orgId, ct);
        if (parentProblem is not null)
        {
            return parentProblem;
        }

        var group = await _context.ScheduleGroups.FirstOrDefaultAsync(g => g.Id == groupId && g.OrganizationId == orgId, ct);
        if (group is null)
        {
            return ScheduleGroupWriteResult.Fail(NotFound, GroupNotFoundMessage);
        }

        // A group may not be made a child of itself or of any of its descendants.
        if (parent is not null && (parent.Id == group.Id || await IsDescendantAsync(parent.Id, group.Id, orgId, ct)))
        {
            return ScheduleGroupWriteResult.Fail(ValidationFailed, CycleMessage, "parentGroupId");
        }

        if (request.Name is not null)
        {
            group.Name = fields.Name!;
        }

        if (request.Description is not null)
        {
            group.Description = fields.Description;
        }

        if (request.ColorHex is not null)
        {
            group.ColorHex = fields.ColorHex;
        }

        // A null ParentGroupId leaves the parent untouched, while zero or a negative id resolves
        // to no parent and moves the group to the top level.
        if (request.ParentGroupId is not null && group.ParentGroupId != parent?.Id)
        {
            group.ParentGroupId = parent?.Id;
            group.ParentGroupSyncId = parent?.SyncId;
            // A cross-parent move joins the end of the new sibling list rather than keeping its old rank.
            group.DisplayOrder = await NextDisplayOrderAsync(orgId, parent?.Id, ct);
        }

        group.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);

        return ScheduleGroupWriteResult.Ok(group, $"Schedule group '{group.Name}' updated.");
    }

    /// <inheritdoc />
    public async Task ReorderAsync(int? parentGroupId, IReadOnlyList<int> ids, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        ids ??= Array.Empty<int>();
        // Zero or a negative parent id means top level, matching ResolveParentAsync.
        var pid = parentGroupId is > 0 ? parentGroupId : null;

        // Touch only the listed siblings that really live under this parent — a foreign id, or one under a
        // different parent, neither matches the filter nor the row, so it cannot be moved here.
        var rows = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId && g.ParentGroupId == pid && ids.Contains(g.Id))
            .ToListAsync(ct);

        var position = 0;
        // Positions follow the caller's list. For ids [7, 9, 3] where 9 is not a sibling here, 7
        // becomes 0 and 3 becomes 1.
        foreach (var gid in ids)
        {
            var row = rows.FirstOrDefault(s => s.Id == gid);
            if (row is null)
            {
                // An id that is not a sibling here is skipped and takes no slot.
                continue;
            }

            // Only write rows whose rank really changed — stray sync echoes stay quiet.
            if (row.DisplayOrder != position)
            {
                row.DisplayOrder = position;
                row.UpdatedAt = DateTime.UtcNow;
            }

            position++;
        }

        await _context.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> DeleteAsync(int groupId, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;

        // Members (crews and roster) go with the parent; a job keeps its rows and simply stops pointing at it.
        var group = await _context.ScheduleGroups.Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.Id == groupId && g.OrganizationId == orgId, ct);
        if (group is null)
        {
            return ScheduleGroupWriteResult.Fail(NotFound, GroupNotFoundMessage);
        }

        // Refuse while a crew still sits under this group: deleting it would orphan that child, and
        // for a crew the group is the roster it is *made* of — the client moves or removes the crews first.
        if (await _context.ScheduleGroups.AnyAsync(g => g.ParentGroupId == groupId && g.OrganizationId == orgId, ct))
        {
            return ScheduleGroupWriteResult.Fail(Conflict, HasChildrenMessage);
        }

        foreach (var member in group.Members)
        {
            member.IsDeleted = true;
        }

        // Job assignments keep their rows; only their link to this group is cleared.
        var jobAssignments = await _context.JobAssignments
            .Where(a => a.ScheduleGroupId == groupId && a.OrganizationId == orgId)
            .ToListAsync(ct);
        foreach (var assignment in jobAssignments)
        {
            assignment.ScheduleGroupId = null;
        }

        group.IsDeleted = true;
        group.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("Schedule group {GroupId} '{Name}' deleted by {User}", groupId, group.Name, actor.Email);
        return ScheduleGroupWriteResult.Ok(group, $"Schedule group '{group.Name}' deleted.");
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> SetMembersAsync(int groupId, IEnumerable<string> userIds, IEnumerable<string> leadIds, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        var group = await _context.ScheduleGroups.FirstOrDefaultAsync(g => g.Id == groupId && g.OrganizationId == orgId, ct);
        if (group is null)
        {
            // The group lookup carries the org filter, and everything after it is scoped through
            // group.Id.
            return ScheduleGroupWriteResult.Fail(ScheduleGroupWriteOutcome.NotFound, GroupNotFoundMessage);
        }

        // Every membership row for the group, deleted ones included — a removed crew keeps its row with
        // IsDeleted set, so re-adding the same user must revive that row rather than insert a twin.
        var members = await AllMembershipRowsAsync(group.Id, ct);
        // Blank ids are dropped and duplicates collapse; ids are not trimmed here, and ids outside
        // the org are skipped without an error.
        var wanted = (userIds ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        // A lead id that is not in userIds never gets a row, so it has no effect here.
        var leads = (leadIds ?? Array.Empty<string>()).ToHashSet();
        var knownUsers = wanted.Count == 0
            ? new HashSet<string>()
            : (await _context.Users.Where(u => u.OrganizationId == orgId && wanted.Contains(u.Id)).Select(u => u.Id).ToListAsync(ct)).ToHashSet();

        // 1 — retire members who are no longer on the list, and bring the lead flag of those who stay in line.
        foreach (var row in members.Where(m => !m.IsDeleted))
        {
            if (!knownUsers.Contains(row.UserId))
            {
                row.IsDeleted = true;
                continue;
            }

            var lead = leads.Contains(row.UserId);
            if (row.IsLead != lead)
            {
                row.IsLead = lead;
            }
        }

        // 2 — add or revive the listed users, at the end of the current order, in the list's order.
        var nextOrder = members.Count(m => !m.IsDeleted);
        foreach (var uid in wanted)
        {
            if (!knownUsers.Contains(uid))
            {
                continue;
            }

            if (members.Any(m => m.UserId == uid && !m.IsDeleted))
            {
                continue;
            }

            // Revive is tried before AddMember so a user with a retired row gets that row back
            // instead of a second row for the same group and user.
            if (!Revive(members, uid, leads.Contains(uid), nextOrder))
            {
                AddMember(group, uid, leads.Contains(uid), nextOrder);
            }

            nextOrder++;
        }

        // UpdatedAt is stamped even when the roster did not change.
        group.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);

        return ScheduleGroupWriteResult.Ok(group, null);
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> SetMemberAsync(int groupId, string userId, bool? isLead, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        var group = await _context.ScheduleGroups.FirstOrDefaultAsync(g => g.Id == groupId && g.OrganizationId == orgId, ct);
        if (group is null)
        {
            return ScheduleGroupWriteResult.Fail(NotFound, GroupNotFoundMessage);
        }

        var uid = (userId ?? string.Empty).Trim();
        var knownUser = uid.Length > 0
            && await _context.Users.AnyAsync(u => u.Id == uid && u.OrganizationId == orgId && u.IsActive, ct);
        if (!knownUser)
        {
            return ScheduleGroupWriteResult.Fail(ValidationFailed, UserNotFoundMessage, "userId");
        }

        var members = await AllMembershipRowsAsync(group.Id, ct);
        // Only a live row counts as existing here; a retired row falls through to Revive below.
        var existing = members.FirstOrDefault(m => m.UserId == uid && !m.IsDeleted);
        if (existing is not null)
        {
            // A null isLead keeps the current flag on an existing member; a new or revived member
            // defaults to not being a lead.
            if (isLead is not null && existing.IsLead != isLead.Value)
            {
                existing.IsLead = isLead.Value;
                group.UpdatedAt = DateTime.UtcNow;
            }
        }
        else
        {
            // A new or revived member is placed after the live members, at their count.
            var order = members.Count(m => !m.IsDeleted);
            if (!Revive(members, uid, isLead ?? false, order))
            {
                AddMember(group, uid, isLead ?? false, order);
            }

            group.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(ct);
        return ScheduleGroupWriteResult.Ok(group, null);
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> RemoveMemberAsync(int groupId, string userId, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        var group = await _context.ScheduleGroups.FirstOrDefaultAsync(g => g.Id == groupId && g.OrganizationId == orgId, ct);
        if (group is null)
        {
            return ScheduleGroupWriteResult.Fail(NotFound, GroupNotFoundMessage);
        }

        var uid = (userId ?? string.Empty).Trim();
        // Matches on group and trimmed user id only; a blank id finds no row and reports
        // not-a-member.
        var member = await _context.ScheduleGroupMembers.FirstOrDefaultAsync(m => m.ScheduleGroupId == group.Id && m.UserId == uid, ct);
        if (member is null)
        {
            return ScheduleGroupWriteResult.Fail(NotFound, NotAMemberMessage, "userId");
        }

        member.IsDeleted = true;
        group.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);

        return ScheduleGroupWriteResult.Ok(group, null);
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> ReorderSiblingsAsync(int? parentGroupId, IReadOnlyList<int> ids, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        ids ??= Array.Empty<int>();
        var pid = parentGroupId is > 0 ? parentGroupId : null;

        ScheduleGroup? parent = null;
        if (pid is not null)
        {
            parent = await _context.ScheduleGroups.FirstOrDefaultAsync(g => g.Id == pid.Value && g.OrganizationId == orgId, ct);
            if (parent is null)
            {
                return ScheduleGroupWriteResult.Fail(NotFound, ParentNotFoundMessage, "parentGroupId");
            }
        }

        // The listed ids must be exactly the sibling set under this parent — every sibling once, no
        // strays, nothing missing — so a client cannot move another org's group, or another parent's.
        var siblings = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId && g.ParentGroupId == pid)
            .Select(g => g.Id)
            .ToListAsync(ct);
        // The count check catches missing ids, the Distinct check catches repeats, and the All
        // check catches strays. For siblings {3, 5}, [5, 5] fails the Distinct check and [3] fails
        // the count check.
        if (ids.Count != siblings.Count || ids.Distinct().Count() != ids.Count || !ids.All(siblings.Contains))
        {
            return ScheduleGroupWriteResult.Fail(ValidationFailed, ReorderIdsMessage, "ids");
        }

        await ReorderAsync(pid, ids, actor, ct);
        // Group carries the parent, which is null when top-level siblings were reordered.
        return new ScheduleGroupWriteResult { Outcome = Success, Group = parent };
    }

    /// <inheritdoc />
    public async Task<ScheduleGroupWriteResult> ReplaceMembersAsync(int groupId, IReadOnlyList<string> userIds, IReadOnlyList<string> leadIds, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        if (!await _context.ScheduleGroups.AnyAsync(g => g.Id == groupId && g.OrganizationId == orgId, ct))
        {
            return ScheduleGroupWriteResult.Fail(NotFound, GroupNotFoundMessage);
        }

        // Trimmed and de-duplicated before validation, so the count comparison below holds: every
        // distinct id must match one active user in this org.
        var wanted = (userIds ?? Array.Empty<string>()).Select(u => (u ?? string.Empty).Trim()).Distinct().ToList();
        var leads = (leadIds ?? Array.Empty<string>()).Select(u => (u ?? string.Empty).Trim()).Distinct().ToList();

        // The contract is "who is in the group" — a crew, or the few people on a roster — so every listed
        // user must exist and be live in this org. A member row is a real reference the filters trust.
        if (wanted.Any(u => u.Length == 0))
        {
            return ScheduleGroupWriteResult.Fail(ValidationFailed, UserNotFoundMessage, "userIds");
        }

        if (wanted.Count > 0)
        {
            var known = await _context.Users.Where(u => u.OrganizationId == orgId && u.IsActive && wanted.Contains(u.Id)).Select(u => u.Id).ToListAsync(ct);
            if (known.Count != wanted.Count)
            {
                return ScheduleGroupWriteResult.Fail(ValidationFailed, UserNotFoundMessage, "userIds");
            }
        }

        // A lead must be one of the members, or the lead flag would say something the list denies.
        if (leads.Any(l => !wanted.Contains(l)))
        {
            return ScheduleGroupWriteResult.Fail(ValidationFailed, LeadNotMemberMessage, "leadIds");
        }

        // Validation is done here; SetMembersAsync then applies the cleaned lists and the lead
        // flags.
        return await SetMembersAsync(groupId, wanted, leads, actor, ct);
    }

    // --- helpers -------------------------------------------------------------------------------

    /// <summary>Every membership row in the group — deleted ones included — looked up past the tenant
    /// query filter, so a user whose earlier membership was retired is found to be re-added rather than
    /// inserted a second time.</summary>
    private Task<List<ScheduleGroupMember>> AllMembershipRowsAsync(int groupId, CancellationToken ct) =>
        _context.ScheduleGroupMembers.IgnoreQueryFilters()
            .Where(m => m.ScheduleGroupId == groupId)
            .ToListAsync(ct);

    /// <summary>Brings a retired roster row back and writes its lead flag and order; returns whether such a
    /// row existed.</summary>
    private static bool Revive(List<ScheduleGroupMember> members, string userId, bool isLead, int order)
    {
        var row = members.FirstOrDefault(m => m.UserId == userId && m.IsDeleted);
        if (row is null)
        {
            return false;
        }

        row.IsDeleted = false;
        row.IsLead = isLead;
        row.DisplayOrder = order;
        return true;
    }

    private void AddMember(ScheduleGroup group, string userId, bool isLead, int order) =>
        _context.ScheduleGroupMembers.Add(new ScheduleGroupMember
        {
            OrganizationId = group.OrganizationId,
            ScheduleGroupId = group.Id,
            UserId = userId,
            IsLead = isLead,
            DisplayOrder = order,
            CreatedAt = DateTime.UtcNow,
        });

    private static Fields ValidateFields(ScheduleGroupWriteRequest request, bool creating)
    {
        string? name = null;
        // On update a null Name skips validation and leaves name null; UpdateAsync reads
        // fields.Name only when request.Name was supplied.
        if (creating || request.Name is not null)
        {
            name = (request.Name ?? string.Empty).Trim();
            if (name.Length == 0 || name.Length > 100)
            {
                return new Fields(null, null, null, ScheduleGroupWriteResult.Fail(ValidationFailed, NameMessage, "name"));
            }
        }

        string? color = null;
        // A blank or whitespace colour yields null, so on update a whitespace ColorHex clears the
        // stored colour. The same applies to description below.
        if (!string.IsNullOrWhiteSpace(request.ColorHex))
        {
            color = request.ColorHex.Trim();
            if (!color.StartsWith('#'))
            {
                // A missing '#' is added and the value is lower-cased after matching, so "2E7D32"
                // is stored as "#2e7d32".
                color = "#" + color;
            }

            if (!HexColor.IsMatch(color))
            {
                return new Fields(null, null, null, ScheduleGroupWriteResult.Fail(ValidationFailed, ColorMessage, "colorHex"));
            }

            color = color.ToLowerInvariant();
        }

        string? description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        if (description is not null && description.Length > 500)
        {
            return new Fields(null, null, null, ScheduleGroupWriteResult.Fail(ValidationFailed, DescriptionMessage, "description"));
        }

        return new Fields(name, description, color);
    }

    /// <summary>Resolves the requested parent inside the org; null/zero means "top level".</summary>
    private async Task<(ScheduleGroup? Parent, ScheduleGroupWriteResult? Problem)> ResolveParentAsync(int? parentGroupId, int orgId, CancellationToken ct)
    {
        // Both null and any id at or below zero mean top level.
        if (parentGroupId is null || parentGroupId.Value <= 0)
        {
            return (null, null);
        }

        var parent = await _context.ScheduleGroups.FirstOrDefaultAsync(g => g.Id == parentGroupId.Value && g.OrganizationId == orgId, ct);
        return parent is null ? (null, ScheduleGroupWriteResult.Fail(ValidationFailed, ParentNotFoundMessage, "parentGroupId")) : (parent, null);
    }

    /// <summary>One past the largest <c>DisplayOrder</c> among the parent's children, so a new
    /// child joins at the end of the list.</summary>
    private async Task<int> NextDisplayOrderAsync(int orgId, int? parentId, CancellationToken ct)
    {
        var max = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId && g.ParentGroupId == parentId)
            .MaxAsync(g => (int?)g.DisplayOrder, ct);
        // With no children the max is null, so the first child gets 0; children at 0, 1 and 4 give
        // 5.
        return (max ?? -1) + 1;
    }

    /// <summary>Whether <paramref name="candidateId"/> sits underneath <paramref name="ancestorId"/>: walks
    /// the candidate's ancestor chain, bounded so a cycle already in the data cannot loop forever.</summary>
    private async Task<bool> IsDescendantAsync(int candidateId, int ancestorId, int orgId, CancellationToken ct)
    {
        // Loads the whole org's parent map in one query and walks it in memory, rather than
        // querying once per level.
        var parents = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId)
            .Select(g => new { g.Id, g.ParentGroupId })
            .ToDictionaryAsync(g => g.Id, g => g.ParentGroupId, ct);

        int? current = parents.TryGetValue(candidateId, out var start) ? start : null;
        var hops = 0;
        // The walk stops after 100 hops and answers false, so the check assumes ancestor chains
        // are shallower than that.
        while (current is not null && hops++ < 100)
        {
            if (current.Value == ancestorId)
            {
                return true;
            }

            current = parents.TryGetValue(current.Value, out var up) ? up : null;
        }

        return false;
    }

    /// <summary>
    /// When Problem is set, the other three fields are null and the caller returns Problem
    /// unchanged.
    /// </summary>
    private sealed record Fields(string? Name, string? Description, string? ColorHex, ScheduleGroupWriteResult? Problem = null);
}
