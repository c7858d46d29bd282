/*
 * Exposes an organization's schedule groups as MCP tools: one paged read and seven writes. The
 * read checks ViewJobs and the Scheduling module itself, while every write first calls
 * RequireWriterAsync (ManageJobs, the module, then the acting user) and hands the actual change to
 * IScheduleGroupService. Writes that return a group pass the service result through ResultAsync,
 * which turns a refusal into an McpException and otherwise re-reads the group through Scoped.
 * Scoped is the one place that limits every query here to the caller's organization and to groups
 * not marked deleted.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Schedule groups, the divisions / crews / teams of the Schedule Group Management page, plus their
/// members and the dispatch-board order. Permissions and the Scheduling module gate the tools as
/// they do on the web; the writes themselves are carried out by the schedule group service.
/// </summary>
[McpServerToolType]
public sealed class ScheduleGroupTools(
    ApplicationDbContext db,
    IMcpCallerContext caller,
    IScheduleGroupService groups)
{
    [McpServerTool(Name = "list_schedule_groups", ReadOnly = true, OpenWorld = false)]
    [Description("List the organization's schedule groups (divisions / crews / teams) with their active members, leads first, one page at a time. Groups are flat with parentGroupId; nest them yourself. Requires ViewJobs and the Scheduling module.")]
    public async Task<McpPage<McpScheduleGroup>> ListScheduleGroups(
        [Description("Optional: only direct children of this group id; 0 for top-level groups only.")]
        int? parentGroupId = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")]
        string after = null,
        [Description("Optional page size, 1-200 (default 50).")]
        int? limit = null,
        CancellationToken ct = default)
    {
        // Both gates run before any query is built, in the same order as the write tools:
        // permission first, then module.
        caller.RequirePermission("ViewJobs");
        await caller.RequireModuleAsync("scheduling", ct);

        IQueryable<ScheduleGroup> query = Scoped();
        // Three cases. Null applies no parent filter. A value of 0 means top-level groups, whose
        // ParentGroupId is null. Any other value keeps only the direct children of that id; for
        // example, 5 returns groups whose ParentGroupId is 5, but not their children.
        if (parentGroupId is not null)
        {
            query = parentGroupId.Value == 0
                ? query.Where(g => g.ParentGroupId == null)
                : query.Where(g => g.ParentGroupId == parentGroupId.Value);
        }

        // Paging is keyed on SyncId rather than Id, so the cursor in after is read against that
        // key. Each row on the page is mapped with McpMappers.ScheduleGroup.
        return await McpPaging.PageAsync(
            query, after, limit, g => g.SyncId, McpMappers.ScheduleGroup, ct);
    }

    [McpServerTool(Name = "create_schedule_group", ReadOnly = false, OpenWorld = false)]
    [Description("Create a schedule group (division, crew or team), placed last among its siblings. Requires ManageJobs and the Scheduling module. Add people afterwards with set_schedule_group_member.")]
    public async Task<McpScheduleGroup> CreateScheduleGroup(
        [Description("Group name, 1-100 characters (required), e.g. \"Install Crew A\".")]
        string name,
        [Description("Optional description shown on the dispatch board (max 500 characters).")]
        string description = null,
        [Description("Optional colour as 6-digit hex, e.g. \"#2e7d32\".")]
        string colorHex = null,
        [Description("Optional parent group id (e.g. the division a crew belongs to); omit or 0 for a top-level group.")]
        int? parentGroupId = null,
        CancellationToken ct = default)
    {
        // The caller is checked before the request is built, so a refused caller never reaches the
        // service. The returned actor is passed along with the request.
        var actor = await RequireWriterAsync(ct);
        // A missing name is sent as an empty string, not null. This method checks no length or
        // format, so the 1-100 character and hex-colour rules rest with the service.
        var result = await groups.CreateAsync(new ScheduleGroupWriteRequest
        {
            Name = name ?? string.Empty,
            Description = description,
            ColorHex = colorHex,
            ParentGroupId = parentGroupId,
        }, actor, ct);

        return await ResultAsync(result, ct);
    }

    [McpServerTool(Name = "update_schedule_group", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a schedule group; only the arguments given change. An empty string clears description or colorHex; parentGroupId 0 moves the group to the top level (a group cannot be moved under itself or one of its own crews). Requires ManageJobs and the Scheduling module.")]
    public async Task<McpScheduleGroup> UpdateScheduleGroup(
        [Description("Schedule group id from list_schedule_groups.")]
        int id,
        [Description("Optional new name (1-100 characters).")]
        string name = null,
        [Description("Optional new description; \"\" clears it.")]
        string description = null,
        [Description("Optional new colour as 6-digit hex; \"\" clears it.")]
        string colorHex = null,
        [Description("Optional new parent group id; 0 = top level.")]
        int? parentGroupId = null,
        CancellationToken ct = default)
    {
        var actor = await RequireWriterAsync(ct);
        // Unlike create, null arguments are passed through unchanged. That keeps null ("leave as
        // is") apart from an empty string ("clear") for description and colorHex, and a
        // parentGroupId of 0 reaches the service as 0.
        var result = await groups.UpdateAsync(id, new ScheduleGroupWriteRequest
        {
            Name = name,
            Description = description,
            ColorHex = colorHex,
            ParentGroupId = parentGroupId,
        }, actor, ct);

        return await ResultAsync(result, ct);
    }

    [McpServerTool(Name = "delete_schedule_group", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Delete a schedule group (soft delete, as on the Schedule Groups page). Its memberships are removed; jobs assigned under it keep their assignees, only the group context is cleared. Refused while the group still has child groups. Requires ManageJobs and the Scheduling module.")]
    public async Task<string> DeleteScheduleGroup(
        [Description("Schedule group id from list_schedule_groups.")]
        int id,
        CancellationToken ct = default)
    {
        // Delete does not use ResultAsync. Once the group is marked deleted, a read-back through
        // Scoped, which drops deleted rows, would find nothing, so a message string is returned
        // instead of a group.
        var actor = await RequireWriterAsync(ct);
        var result = await groups.DeleteAsync(id, actor, ct);
        if (!result.Succeeded)
        {
            throw new McpException(result.Message ?? "The schedule group could not be deleted.");
        }

        // The service's own message is preferred on success too. The fixed text is used only when
        // it gives none.
        return result.Message ?? "Schedule group deleted.";
    }

    [McpServerTool(Name = "set_schedule_group_member", ReadOnly = false, OpenWorld = false)]
    [Description("Add an active user of the organization to a schedule group, or set their crew-lead flag when they are already a member. A user may belong to several groups. Requires ManageJobs and the Scheduling module.")]
    public async Task<McpScheduleGroup> SetScheduleGroupMember(
        [Description("Schedule group id from list_schedule_groups.")]
        int groupId,
        [Description("User id (string GUID), e.g. from list_users (needs ManageUsers), list_schedule_groups members or a job's assignees.")]
        string userId,
        [Description("Optional: true = crew lead / foreman, false = regular member. Omit to keep the current flag (new members are not leads).")]
        bool? isLead = null,
        CancellationToken ct = default)
    {
        var actor = await RequireWriterAsync(ct);
        // isLead stays nullable all the way to the service, so omitting it can keep an existing
        // member's flag instead of forcing false.
        var result = await groups.SetMemberAsync(groupId, userId, isLead, actor, ct);

        return await ResultAsync(result, ct);
    }

    [McpServerTool(Name = "remove_schedule_group_member", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Remove a user from a schedule group. Jobs they are already assigned to are not changed. Requires ManageJobs and the Scheduling module.")]
    public async Task<McpScheduleGroup> RemoveScheduleGroupMember(
        [Description("Schedule group id from list_schedule_groups.")]
        int groupId,
        [Description("User id (string GUID) of the member to remove.")]
        string userId,
        CancellationToken ct = default)
    {
        var actor = await RequireWriterAsync(ct);
        // The reply is the group as re-read after the removal, so its member list no longer
        // contains the user.
        var result = await groups.RemoveMemberAsync(groupId, userId, actor, ct);

        return await ResultAsync(result, ct);
    }

    [McpServerTool(Name = "reorder_schedule_groups", ReadOnly = false, OpenWorld = false)]
    [Description("Set the display order of the groups under one parent (as dragging them on the Schedule Groups page). Pass every group id under that parent exactly once, first to last; a partial list is refused. Requires ManageJobs and the Scheduling module. Returns the siblings in their new order.")]
    public async Task<IReadOnlyList<McpScheduleGroup>> ReorderScheduleGroups(
        [Description("Every group id under the parent, in the new order, e.g. [9, 7, 8] (from list_schedule_groups with parentGroupId).")]
        List<int> ids,
        [Description("Optional parent group id whose children are reordered; omit or 0 for the top-level groups.")]
        int? parentGroupId = null,
        CancellationToken ct = default)
    {
        var actor = await RequireWriterAsync(ct);
        // The cap applies only to a supplied list. A null ids gives a null Count, the comparison
        // is false, and the list is then sent as empty: 501 ids are refused, while null behaves
        // like [].
        if (ids?.Count > 500)
        {
            throw new McpException("At most 500 ids.");
        }

        var result = await groups.ReorderSiblingsAsync(
            parentGroupId, ids ?? [], actor, ct);
        if (!result.Succeeded)
        {
            throw new McpException(result.Message ?? "The schedule groups could not be reordered.");
        }

        // Parent ids of null, 0 or below all become null, meaning top level. For example,
        // parentGroupId 0 reads back the groups whose ParentGroupId is null, the same siblings the
        // service was asked to reorder.
        var pid = parentGroupId is null or <= 0 ? null : parentGroupId;
        // The siblings are re-read, not taken from the service result. Id breaks ties between
        // equal DisplayOrder values so the returned order is stable.
        var siblings = await Scoped()
            .Where(g => g.ParentGroupId == pid)
            .OrderBy(g => g.DisplayOrder)
            .ThenBy(g => g.Id)
            .ToListAsync(ct);

        return siblings.Select(McpMappers.ScheduleGroup).ToList();
    }

    [McpServerTool(Name = "set_schedule_group_members", ReadOnly = false, Destructive = true, OpenWorld = false)]
    [Description("Replace a schedule group's complete membership (the page's member picker): listed users become or stay members, everyone else is removed, and exactly the leadIds are crew leads. All or nothing: an id that is not an active user of the organization, or a lead not in userIds, changes nothing. Jobs already assigned are not changed. Requires ManageJobs and the Scheduling module. For single changes use set_schedule_group_member / remove_schedule_group_member.")]
    public async Task<McpScheduleGroup> SetScheduleGroupMembers(
        [Description("Schedule group id from list_schedule_groups.")]
        int groupId,
        [Description("User ids (string GUIDs) of every member; [] removes everyone. At most 500.")]
        List<string> userIds,
        [Description("Optional: the crew leads among userIds.")]
        List<string> leadIds = null,
        CancellationToken ct = default)
    {
        var actor = await RequireWriterAsync(ct);
        // Both lists share the 500 cap. A missing userIds is sent as an empty list, the same as
        // [], which removes every member. A missing leadIds is passed on as null.
        if (userIds?.Count > 500 || leadIds?.Count > 500)
        {
            throw new McpException("At most 500 user ids.");
        }

        var result = await groups.ReplaceMembersAsync(
            groupId, userIds ?? [], leadIds, actor, ct);

        return await ResultAsync(result, ct);
    }

    /// <summary>Checks the write permission and module, and returns the acting user.</summary>
    private async Task<ApplicationUser> RequireWriterAsync(CancellationToken ct)
    {
        // Every write tool goes through here. Permission comes first, then the module, and only
        // then is the acting user resolved, so unauthorized callers are refused before any user
        // lookup.
        caller.RequirePermission("ManageJobs");
        await caller.RequireModuleAsync("scheduling", ct);

        return await caller.RequireActorAsync(ct);
    }

    /// <summary>The updated group, or the service's refusal rendered as a tool error.</summary>
    private async Task<McpScheduleGroup> ResultAsync(ScheduleGroupWriteResult result, CancellationToken ct)
    {
        // Any refusal ends the tool call with the service's message, or a generic one when it
        // gives none.
        if (!result.Succeeded)
        {
            throw new McpException(result.Message ?? "The schedule group could not be saved.");
        }

        // Only the id is taken from the result. The group is then reloaded through Scoped so the
        // reply carries the parent and member users its includes load, and reflects what was
        // actually saved.
        var id = result.Group.Id;
        var group = await Scoped().FirstOrDefaultAsync(g => g.Id == id, ct);

        // The write succeeded, but the group can't be read back within the caller's organization
        // among non-deleted groups; that is reported as an error rather than as an empty group.
        return McpMappers.ScheduleGroup(group
            ?? throw new McpException("The schedule group could not be read back after the write."));
    }

    /// <summary>Non-deleted groups of the caller's organization with their members and users.</summary>
    private IQueryable<ScheduleGroup> Scoped()
    {
        // Every read in this class goes through this query, so organization scoping and the
        // soft-delete filter are applied in one place.
        var organizationId = caller.OrganizationId;

        // Rows are loaded untracked, since they are only mapped, never saved here. The parent and
        // the members with their users are included because the mapper reads them.
        return db.ScheduleGroups
            .AsNoTracking()
            .Include(g => g.ParentGroup)
            .Include(g => g.Members)
                .ThenInclude(m => m.User)
            .Where(g => g.OrganizationId == organizationId && !g.IsDeleted);
    }
}
