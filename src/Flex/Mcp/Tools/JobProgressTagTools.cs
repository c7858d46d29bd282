/*
 * Lists an organization's job progress tags and sets or clears one on a job, delegating both to
 * `IJobProgressTagService`. `ListJobProgressTags` maps the service's definitions through
 * `McpMappers`. `SetJobProgressTag` accepts either a tag id or a tag name. It resolves a name to
 * an id itself with a case-insensitive query on the organization's tags, then passes the id, or
 * null to clear, to `SetJobTagAsync`. That service's message is returned on success and thrown on
 * failure.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Job progress tags (the labels that say where a job is: "On The Way", "Awaiting Parts") in the same service the app's
/// Progress dialog uses, so a tag set here is recorded on the job's timeline exactly as if someone had picked it in the app and
/// neither notifies the customer nor changes the job's status.
/// </summary>
[McpServerToolType]
public sealed class JobProgressTagTools(ApplicationDbContext db, IMcpCallerContext caller, IJobProgressTagService tags)
{
    [McpServerTool(Name = "list_job_progress_tags", ReadOnly = true, OpenWorld = false)]
    [Description(
        "List the organization's job progress tags (labels such as \"On The Way\" or \"Awaiting Parts\" that say where a job is, " +
        "separate from its status), in display order with their group headers. An empty list means the organization does not use " +
        "them. Requires ViewJobs.")]
    public async Task<IReadOnlyList<McpJobProgressTagDefinition>> ListJobProgressTags(
        [Description("Optional: true to include retired (inactive) tags, which can no longer be set. Default false.")] bool includeInactive = false,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ViewJobs");
        // `includeInactive` is passed straight to the service, which decides which tags count as
        // inactive.
        var definitions = await tags.ListAsync(caller.OrganizationId, includeInactive, ct);
        return definitions.Select(McpMappers.JobProgressTagDefinition).ToList();
    }

    [McpServerTool(Name = "set_job_progress_tag", ReadOnly = false, OpenWorld = false)]
    [Description(
        "Set or clear a job's progress tag. Pass progressTagId or progressTagName (from list_job_progress_tags); pass neither to " +
        "clear the tag. Never changes the job's status and never notifies the customer; the change is logged on the job's " +
        "timeline. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> SetJobProgressTag(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Id of an active progress tag; omit (with no name) to clear the tag.")] int? progressTagId = null,
        [Description("Alternatively the tag's name, case-insensitive, e.g. \"Awaiting Parts\". Ignored when progressTagId is given.")] string? progressTagName = null,
        CancellationToken ct = default)
    {
        caller.RequirePermission("ManageJobs");
        var organizationId = caller.OrganizationId;
        var actor = await caller.RequireActorAsync(ct);

        // The name is used only when no id was given. A whitespace-only name counts as absent, so
        // passing just "  " clears the tag.
        if (progressTagId is null && !string.IsNullOrWhiteSpace(progressTagName))
        {
            // Both sides are lower-cased before comparing, so "awaiting parts" matches "Awaiting
            // Parts" whatever the database's collation.
            var name = progressTagName.Trim().ToLower();
            // The lookup is not filtered by active state, so a retired tag's name still resolves
            // to an id. Whether that tag is accepted is up to `SetJobTagAsync`. If two tags share
            // a name, whichever row the query returns first is used.
            progressTagId = await db.JobProgressTags.Where(t => t.OrganizationId == organizationId && t.Name.ToLower() == name)
                .Select(t => (int?)t.Id).FirstOrDefaultAsync(ct);
            // The nullable cast in the projection makes "no match" come back as null rather than
            // 0, which is what this check relies on.
            if (progressTagId is null)
            {
                throw new McpException("Unknown progress tag for this organization. Call list_job_progress_tags for the names.");
            }
        }

        // A null `progressTagId` at this point means neither an id nor a usable name was given,
        // and the service clears the job's tag.
        var result = await tags.SetJobTagAsync(jobId, progressTagId, actor, null, ct);
        if (!result.Succeeded) throw new McpException(result.Message ?? "The progress tag could not be set.");
        // The service's message is passed through on success as well, so the caller sees the same
        // wording the service produced.
        return new McpJobOperationResult(jobId, result.Message, null);
    }
}
