/*
 * Finds an organization's active progress tag configured for a lifecycle trigger and hands it to
 * JobProgressTagService.Apply for the job. ApplyForStatusAsync turns a job status into a trigger
 * name and delegates to ApplyAsync. ApplyAsync returns true only when it applies a tag different
 * from the job's current one.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>Applies per-organization lifecycle tag defaults on status and fulfillment transitions.</summary>
public static class JobProgressAutoApply
{
    public static Task<bool> ApplyForStatusAsync(
        ApplicationDbContext db,
        Job job,
        JobStatus newStatus,
        string actorEmail,
        string actorName,
        CancellationToken ct = default)
    {
        // ForStatus yields null for statuses that have no trigger, and those return false without
        // querying.
        var trigger = JobProgressAutoApplyEvents.ForStatus(newStatus);
        return trigger == null
            ? Task.FromResult(false)
            : ApplyAsync(db, job, trigger, actorEmail, actorName, ct);
    }

    public static async Task<bool> ApplyAsync(
        ApplicationDbContext db,
        Job job,
        string trigger,
        string actorEmail,
        string actorName,
        CancellationToken ct = default)
    {
        if (job == null || !JobProgressAutoApplyEvents.IsKnown(trigger)) return false;

        // Ordering by DisplayOrder, then Id, picks one fixed tag when several active tags share
        // the same trigger.
        var tag = await db.JobProgressTags
            .Where(t => t.OrganizationId == job.OrganizationId && t.IsActive && t.AutoApplyOn == trigger)
            .OrderBy(t => t.DisplayOrder)
            .ThenBy(t => t.Id)
            .FirstOrDefaultAsync(ct);

        if (tag == null) return false;
        // The job already carries this tag, so nothing is applied and the result is false.
        if (job.ProgressTagId == tag.Id) return false;

        var oldName = await JobProgressTagService.TagNameAsync(db, job.ProgressTagId, ct);
        // The four known triggers become lowercase phrases; any other known trigger is passed on
        // as its raw name.
        var label = trigger switch
        {
            "JobScheduled" => "job scheduled",
            "JobStarted" => "job started",
            "JobCompleted" => "job completed",
            "JobCancelled" => "job cancelled",
            _ => trigger
        };

        // A null actorEmail is recorded as "system".
        JobProgressTagService.Apply(db, job, tag, oldName, actorEmail ?? "system", actorName, label, null);
        return true;
    }
}
