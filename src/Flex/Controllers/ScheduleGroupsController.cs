/*
 * Serves the schedule-group tree for the signed-in user's organization as JSON and lets a manager
 * create, rename, move, reorder, soft-delete and restaff groups. Every action first resolves the
 * current user and scopes every query by that user's OrganizationId. Save uses
 * NextDisplayOrderAsync to place a group last among its new siblings, and IsDescendantAsync to
 * refuse a parent that would form a cycle. Deletions only set IsDeleted flags, and each action
 * commits its tracked changes with one SaveChangesAsync at the end.
 */
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Filters;

namespace Flex.Controllers;

[Authorize(Policy = "ManageJobs")]
[RequiresModule("scheduling")]
public class ScheduleGroupsController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<ScheduleGroupsController> _logger;

    public ScheduleGroupsController(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ILogger<ScheduleGroupsController> logger)
    {
        _context = context;
        _userManager = userManager;
        _logger = logger;
    }

    // ─────────────── Page ───────────────

    public IActionResult Index() => View();

    // ─────────────── Tree (group list + org users) ───────────────

    [HttpGet]
    public async Task<IActionResult> GetTree()
    {
        // GetUserAsync yields null when the principal maps to no stored user, and the action then
        // answers 401 instead of running an unscoped query.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();
        var orgId = user.OrganizationId;

        // Groups come back as a flat list, with parentId carrying the hierarchy. Members are
        // sorted leads first, then by DisplayOrder, then by first name.
        var groups = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId)
            .OrderBy(g => g.DisplayOrder).ThenBy(g => g.Name)
            .Select(g => new
            {
                id = g.Id,
                name = g.Name,
                description = g.Description,
                color = g.ColorHex,
                parentId = g.ParentGroupId,
                displayOrder = g.DisplayOrder,
                members = g.Members
                    .OrderByDescending(m => m.IsLead)
                    .ThenBy(m => m.DisplayOrder)
                    .ThenBy(m => m.User.FirstName)
                    .Select(m => new
                    {
                        userId = m.UserId,
                        isLead = m.IsLead,
                        isActive = m.User.IsActive   // false = member was deactivated in User Management
                    }).ToList()
            })
            .ToListAsync();

        // Only first name, last name and email are fetched in SQL, and the display name is built
        // in memory. A user with empty first and last names trims to "" and falls back to the
        // email, or to "?" when there is no email. Inactive users are left out here but can still
        // appear in group member lists, flagged isActive false.
        var orgUsers = (await _context.Users
            .Where(u => u.OrganizationId == orgId && u.IsActive)
            .OrderBy(u => u.FirstName).ThenBy(u => u.LastName)
            .Select(u => new { u.Id, u.FirstName, u.LastName, u.Email })
            .ToListAsync())
            .Select(u => new { id = u.Id, name = ((u.FirstName + " " + u.LastName).Trim().Length > 0
                    ? (u.FirstName + " " + u.LastName).Trim()
                    : (u.Email ?? "?")), email = u.Email })
            .ToList();

        // Active upcoming workload per group (jobs whose schedule date is today or later). Today is
        // taken here so it goes to the query as a parameter through the model's UTC converter.
        var today = DateTime.Today;
        // Assignments with no group are excluded. A group with no upcoming assignments is absent
        // from this list rather than listed with zero.
        var upcoming = await _context.JobAssignments
            .Where(a => a.OrganizationId == orgId
                     && a.ScheduleGroupId != null
                     && a.Job.ScheduledDate >= today)
            .GroupBy(a => a.ScheduleGroupId!.Value)
            .Select(x => new { groupId = x.Key, upcoming = x.Count() })
            .ToListAsync();

        return Json(new { groups, orgUsers, upcoming });
    }

    // ─────────────── Create / Update ───────────────

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save(int id, string name, string? description, string? colorHex, int? parentGroupId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();
        int orgId = user.OrganizationId;

        // A null name becomes empty. Length is checked after trimming, so an all-space name is
        // rejected and exactly 100 characters is accepted.
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 100)
            return BadRequest(new { success = false, error = "Name is required (max 100 characters)." });

        // An unparseable colour becomes null, so it clears the stored colour instead of failing
        // the request.
        colorHex = NormalizeColor(colorHex);
        description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

        ScheduleGroup? parent = null;
        // A parentGroupId of 0 or less means a top-level group.
        if (parentGroupId.HasValue && parentGroupId.Value > 0)
        {
            parent = await _context.ScheduleGroups
                .FirstOrDefaultAsync(g => g.Id == parentGroupId.Value && g.OrganizationId == orgId);
            if (parent == null)
                return BadRequest(new { success = false, error = "Parent group not found." });
        }

        ScheduleGroup group;
        if (id > 0)
        {
            var existing = await _context.ScheduleGroups
                .FirstOrDefaultAsync(g => g.Id == id && g.OrganizationId == orgId);
            if (existing == null) return NotFound(new { success = false, error = "Group not found." });

            // This rejects both self-parenting and moving a group beneath its own subtree. With C
            // under B under A, moving A under C calls IsDescendantAsync(C, A), which walks C→B→A
            // and returns true.
            if (parent != null && (parent.Id == existing.Id || await IsDescendantAsync(parent.Id, existing.Id, orgId)))
                return BadRequest(new { success = false, error = "A group cannot be moved under itself or one of its own crews." });

            existing.Name = name;
            existing.Description = description;
            existing.ColorHex = colorHex;
            // DisplayOrder is recomputed only when the parent changes, so a plain rename keeps its
            // position. The order query reads saved rows, so the moved group is not counted among
            // its new siblings and lands last.
            if (existing.ParentGroupId != parent?.Id)
            {
                existing.ParentGroupId = parent?.Id;
                // The parent's SyncId is stored alongside its Id. Both must change together, and
                // both become null for a top-level group.
                existing.ParentGroupSyncId = parent?.SyncId;
                existing.DisplayOrder = await NextDisplayOrderAsync(orgId, parent?.Id);
            }
            existing.UpdatedAt = DateTime.UtcNow;
            group = existing;
        }
        else
        {
            group = new ScheduleGroup
            {
                OrganizationId = orgId,
                Name = name,
                Description = description,
                ColorHex = colorHex,
                ParentGroupId = parent?.Id,
                ParentGroupSyncId = parent?.SyncId,
                DisplayOrder = await NextDisplayOrderAsync(orgId, parent?.Id),
                CreatedAt = DateTime.UtcNow
            };
            // The new group is appended after its existing siblings via NextDisplayOrderAsync.
            _context.ScheduleGroups.Add(group);
        }

        // For a new group, Id is filled in by SaveChangesAsync, so it is read only after the save.
        await _context.SaveChangesAsync();
        return Json(new { success = true, id = group.Id });
    }

    // ─────────────── Reorder ───────────────

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Reorder(int? parentGroupId, int[] ids)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();
        int orgId = user.OrganizationId;

        // The parent is normalised the same way as in Save, so 0 and null both select top-level
        // groups.
        int? pid = parentGroupId.HasValue && parentGroupId.Value > 0 ? parentGroupId : null;
        // Only ids that are current siblings under pid in this organization load. Any other ids
        // are ignored in the loop below.
        var siblings = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId && g.ParentGroupId == pid && ids.Contains(g.Id))
            .ToListAsync();

        // order advances only for matched ids, so the new orders stay contiguous. For ids [5, 99,
        // 7] with 99 not a sibling, 5 gets 0 and 7 gets 1. Siblings left out of ids keep their old
        // values.
        int order = 0;
        foreach (var gid in ids)
        {
            var s = siblings.FirstOrDefault(x => x.Id == gid);
            if (s != null)
            {
                // UpdatedAt is touched only for rows whose position actually changes.
                if (s.DisplayOrder != order)
                {
                    s.DisplayOrder = order;
                    s.UpdatedAt = DateTime.UtcNow;
                }
                order++;
            }
        }

        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }

    // ─────────────── Delete ───────────────

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();
        int orgId = user.OrganizationId;

        var group = await _context.ScheduleGroups
            .Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.Id == id && g.OrganizationId == orgId);
        if (group == null) return NotFound(new { success = false, error = "Group not found." });

        // Deletion is refused while child groups exist, so no group is left with a deleted parent.
        if (await _context.ScheduleGroups.AnyAsync(g => g.ParentGroupId == id && g.OrganizationId == orgId))
            return BadRequest(new { success = false, error = "Delete or move this group's crews first." });

        // Memberships are soft-deleted together with the group.
        foreach (var m in group.Members) m.IsDeleted = true;

        // Orphan assignments referencing this group (they keep their crew snapshot/name)
        var assignments = await _context.JobAssignments
            .Where(a => a.ScheduleGroupId == id && a.OrganizationId == orgId)
            .ToListAsync();
        // Assignments are detached rather than deleted, and all these changes commit in the single
        // save below.
        foreach (var a in assignments) a.ScheduleGroupId = null;

        group.IsDeleted = true;
        group.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        _logger.LogInformation("Schedule group {GroupId} '{Name}' deleted by {User}", id, group.Name, user.Email);
        return Json(new { success = true });
    }

    // ─────────────── Members ───────────────

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetMembers(int groupId, string[] userIds, string[] leadIds)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();
        int orgId = user.OrganizationId;

        var group = await _context.ScheduleGroups
            .FirstOrDefaultAsync(g => g.Id == groupId && g.OrganizationId == orgId);
        if (group == null) return NotFound(new { success = false, error = "Group not found." });

        // The members collection has a soft-delete query filter, so it never contains the rows flagged
        // IsDeleted — including any on the wire. Read the raw rows instead, so those get revived in the
        // loop below rather than inserted as a second, duplicate row.
        var members = await _context.ScheduleGroupMembers
            .IgnoreQueryFilters()
            .Where(m => m.ScheduleGroupId == group.Id)
            .ToListAsync();

        // Blank and duplicate ids are dropped, and the given order is kept; it sets DisplayOrder
        // for newly added members. leadIds is not filtered, but it only affects users who are also
        // wanted.
        var wanted = (userIds ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var leads = (leadIds ?? Array.Empty<string>()).ToHashSet();

        // Ensure all target users belong to the org
        var validIds = wanted.Count == 0
            ? new HashSet<string>()
            : (await _context.Users
                .Where(u => u.OrganizationId == orgId && wanted.Contains(u.Id))
                .Select(u => u.Id)
                .ToListAsync()).ToHashSet();

        // Soft-(un)delete to match
        foreach (var m in members.Where(m => !m.IsDeleted))
        {
            if (!validIds.Contains(m.UserId))
            {
                m.IsDeleted = true;
            }
            else
            {
                bool isLead = leads.Contains(m.UserId);
                if (m.IsLead != isLead) m.IsLead = isLead;
            }
        }

        // Added or revived members get orders after the count of remaining members. With 3 active
        // and 1 just removed, the next one gets 2. Existing members keep their own DisplayOrder
        // values.
        int order = members.Count(m => !m.IsDeleted);
        foreach (var uid in wanted)
        {
            if (!validIds.Contains(uid)) continue;
            if (members.Any(m => m.UserId == uid && !m.IsDeleted)) continue;   // already a member

            // A previously removed row for this user is revived in place, keeping one row per user
            // and group.
            var existing = members.FirstOrDefault(m => m.UserId == uid && m.IsDeleted);
            if (existing != null)
            {
                existing.IsDeleted = false;
                existing.IsLead = leads.Contains(uid);
                existing.DisplayOrder = order++;
            }
            else
            {
                _context.ScheduleGroupMembers.Add(new ScheduleGroupMember
                {
                    OrganizationId = orgId,
                    ScheduleGroupId = group.Id,
                    UserId = uid,
                    IsLead = leads.Contains(uid),
                    DisplayOrder = order++,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }

        // The group's UpdatedAt changes on every call, even when membership is unchanged.
        group.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }

    // ─────────────── Helpers ───────────────

    private async Task<int> NextDisplayOrderAsync(int orgId, int? parentId)
    {
        // The cast to int? makes an empty sibling set give null instead of throwing. EF Core's
        // null semantics make a null parentId match top-level groups.
        int? max = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId && g.ParentGroupId == parentId)
            .MaxAsync(g => (int?)g.DisplayOrder);
        // With no siblings the result is -1 + 1 = 0. When the highest order is 4, it returns 5.
        return (max ?? -1) + 1;
    }

    /// <summary>
    /// The organization's whole parent map is loaded in one query, and the chain is then walked in
    /// memory.
    /// </summary>
    private async Task<bool> IsDescendantAsync(int candidateId, int ancestorId, int orgId)
    {
        // Walk up from candidate; true if ancestorId appears in its chain
        var map = await _context.ScheduleGroups
            .Where(g => g.OrganizationId == orgId)
            .Select(g => new { g.Id, g.ParentGroupId })
            .ToDictionaryAsync(g => g.Id, g => g.ParentGroupId);

        // The walk starts at the candidate's parent, so the candidate itself is never compared;
        // Save checks that case separately.
        int? cur = map.TryGetValue(candidateId, out var p) ? p : null;
        int guard = 0;
        // The guard caps the walk at 100 steps, so a cyclic chain ends. An ancestor more than 100
        // levels up is reported as false.
        while (cur.HasValue && guard++ < 100)
        {
            if (cur.Value == ancestorId) return true;
            cur = map.TryGetValue(cur.Value, out var next) ? next : null;
        }
        return false;
    }

    /// <summary>
    /// A missing "#" is added and the result is lowercased. "FFAA00" becomes "#ffaa00", while
    /// "#abc", blank or non-hex input gives null.
    /// </summary>
    private static string? NormalizeColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color)) return null;
        color = color.Trim();
        if (!color.StartsWith('#')) color = "#" + color;
        return System.Text.RegularExpressions.Regex.IsMatch(color, @"^#[0-9a-fA-F]{6}$")
            ? color.ToLowerInvariant()
            : null;
    }
}
