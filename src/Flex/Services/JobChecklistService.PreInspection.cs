/*
 * Edits a job's pre-inspection checklist within the caller's organization. Each save loads the job
 * with its inspection and items, refuses when the job status or a lock date forbids edits, copies
 * the title, PDF flag, item statuses and notes from the request, then recomputes completion and
 * persists. The regular save stamps modification and completion times and can set status to
 * NotStarted, InProgress or Completed. The walkthrough save only ever promotes to Completed, and
 * when finishing it returns an InspectionInProgress job to Draft. Static helpers build status
 * choices, parse custom options and count answered items.
 */
using System.Text.Json;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

public class JobChecklistService : IJobChecklistService
{
    private readonly ApplicationDbContext _context;

    /// <summary>
    /// Both save methods return these texts in their results; LockedMessage is returned when
    /// IsEditable refuses the edit.
    /// </summary>
    public const string LockedMessage = "This checklist is locked and cannot be edited.";
    public const string SavedMessage = "Checklist saved successfully.";
    public const string WalkthroughFinishedMessage = "Checklist saved. You can now add materials, labor, and charges to your estimate.";
    public const string WalkthroughProgressMessage = "Checklist progress saved.";

    public JobChecklistService(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Both conditions must hold, so a Scheduled job whose inspection has a LockedDate is still not
    /// editable.
    /// </summary>
    public static bool IsEditable(Job job, JobEstimatePreInspection inspection)
    {
        var jobEditable = job.Status == JobStatus.Draft
            || job.Status == JobStatus.Estimated
            || job.Status == JobStatus.Scheduled
            || job.Status == JobStatus.InspectionInProgress
            || job.Status == JobStatus.InProgress;
        return jobEditable && !inspection.LockedDate.HasValue;
    }

    /// <summary>
    /// The first element is stored in StatusValue and the second is shown. Checkbox "Not Complete"
    /// stores an empty string, which Progress counts as unanswered. Custom uses each option as both
    /// value and label, a null list gives no options, and unknown types fall back to the checkbox
    /// pair.
    /// </summary>
    public static (string Value, string Label)[] GetStatusOptions(
        InspectionStatusFieldType type,
        IReadOnlyList<string> customOptions)
    {
        return type switch
        {
            InspectionStatusFieldType.CheckboxOnly => new[]
            {
                ("true", "Complete"),
                ("", "Not Complete")
            },
            InspectionStatusFieldType.PassFail => new[]
            {
                ("Pass", "Pass"),
                ("Fail", "Fail")
            },
            InspectionStatusFieldType.PassNeedsAttentionFail => new[]
            {
                ("Pass", "Pass"),
                ("Needs Attention", "Needs Attention"),
                ("Fail", "Fail")
            },
            InspectionStatusFieldType.PassNeedsAttentionFailNA => new[]
            {
                ("Pass", "Pass"),
                ("Needs Attention", "Needs Attention"),
                ("Fail", "Fail"),
                ("N/A", "N/A")
            },
            InspectionStatusFieldType.Custom => (customOptions ?? Array.Empty<string>())
                .Select(o => (o, o))
                .ToArray(),
            _ => new[]
            {
                ("true", "Complete"),
                ("", "Not Complete")
            }
        };
    }

    /// <summary>
    /// Null or empty input, malformed JSON and a JSON null all yield an empty list, so callers
    /// never receive null.
    /// </summary>
    public static List<string> ParseCustomOptions(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new List<string>();
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    public static (int Answered, int Total) Progress(IEnumerable<JobEstimatePreInspectionItem> items)
    {
        // An existing collection is reused so the sequence is not enumerated twice; otherwise it
        // is materialized once.
        var list = items as ICollection<JobEstimatePreInspectionItem> ?? items.ToList();
        // Example: statuses "Pass", "" and null give (1, 3).
        var answered = list.Count(i => !string.IsNullOrEmpty(i.StatusValue));
        return (answered, list.Count);
    }

    public async Task<JobWorkflowResult> SaveAsync(
        int jobId,
        ApplicationUser actor,
        ChecklistSaveRequest request)
    {
        var job = await LoadAsync(jobId, actor.OrganizationId);
        if (job?.PreInspection == null)
        {
            return JobWorkflowResult.NotFoundResult();
        }

        var pre = job.PreInspection;
        if (!IsEditable(job, pre))
        {
            return JobWorkflowResult.Fail(jobId, LockedMessage);
        }

        pre.CustomTitle = request.CustomTitle;
        pre.IncludeInPdf = request.IncludeInPdf;
        pre.ModifiedDate = DateTime.UtcNow;
        pre.ModifiedBy = actor.Id;

        // Completion is stamped only the first time an item gets a non-empty status; clearing it
        // later leaves CompletedDate and CompletedById unchanged.
        ApplyEdits(pre, request, (item, status) =>
        {
            item.StatusValue = status;
            if (!string.IsNullOrEmpty(status) && item.CompletedDate == null)
            {
                item.CompletedDate = DateTime.UtcNow;
                item.CompletedById = actor.Id;
            }
        });

        // Example: 2 of 5 answered gives InProgress. An inspection with no items has answered
        // equal to 0 and becomes NotStarted.
        var (answered, total) = Progress(pre.Items);
        if (answered == 0)
        {
            pre.Status = InspectionCompletionStatus.NotStarted;
        }
        else if (answered < total)
        {
            pre.Status = InspectionCompletionStatus.InProgress;
        }
        else
        {
            pre.Status = InspectionCompletionStatus.Completed;
            // The inspection's CompletedDate is re-stamped on every save that finds all items
            // answered.
            pre.CompletedDate = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync();
        return JobWorkflowResult.Ok(jobId, SavedMessage);
    }

    public async Task<JobWorkflowResult> SaveWalkthroughAsync(
        int jobId,
        ApplicationUser actor,
        ChecklistSaveRequest request,
        bool finishToEdit)
    {
        var job = await LoadAsync(jobId, actor.OrganizationId);
        if (job?.PreInspection == null)
        {
            return JobWorkflowResult.NotFoundResult();
        }

        var pre = job.PreInspection;
        if (!IsEditable(job, pre))
        {
            return JobWorkflowResult.Fail(jobId, LockedMessage);
        }

        pre.CustomTitle = request.CustomTitle;
        pre.IncludeInPdf = request.IncludeInPdf;

        // Unlike SaveAsync, no completion stamps are written and ModifiedDate and ModifiedBy stay
        // unchanged.
        ApplyEdits(pre, request, (item, status) => item.StatusValue = status);

        // All is true for an empty item list, so an inspection without items is marked Completed
        // here; status is never lowered on this path.
        if (pre.Items.All(i => !string.IsNullOrEmpty(i.StatusValue)))
        {
            pre.Status = InspectionCompletionStatus.Completed;
        }

        await _context.SaveChangesAsync();

        if (!finishToEdit)
        {
            return JobWorkflowResult.Ok(jobId, WalkthroughProgressMessage);
        }

        // The job status changes only when finishing from InspectionInProgress; every other status
        // is left as it is.
        if (job.Status == JobStatus.InspectionInProgress)
        {
            job.Status = JobStatus.Draft;
            await _context.SaveChangesAsync();
        }

        return JobWorkflowResult.Ok(jobId, WalkthroughFinishedMessage);
    }

    private Task<Job?> LoadAsync(int jobId, int organizationId)
    {
        // The organization filter makes a job from another organization load as null, which the
        // callers report as not found.
        return _context.Jobs
            .Include(j => j.PreInspection!)
                .ThenInclude(p => p.Items)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == organizationId);
    }

    private static void ApplyEdits(
        JobEstimatePreInspection pre,
        ChecklistSaveRequest request,
        Action<JobEstimatePreInspectionItem, string?> setStatus)
    {
        foreach (var item in pre.Items)
        {
            // Items missing from a dictionary keep their current values; a present key mapped to
            // null does clear the field.
            if (request.ItemStatus != null && request.ItemStatus.TryGetValue(item.Id, out var status))
            {
                setStatus(item, status);
            }

            if (request.ItemNotes != null && request.ItemNotes.TryGetValue(item.Id, out var notes))
            {
                item.Notes = notes;
            }

            // Section notes are kept only on the section's first item by DisplayOrder. Example:
            // items with orders 2 and 1 in one section put the note on the order 1 item, and the
            // other item keeps its value.
            if (request.SectionNotes != null && item.TemplateSectionId != null
                && request.SectionNotes.TryGetValue(item.TemplateSectionId.Value, out var sectionNotes))
            {
                var first = pre.Items.Where(i => i.TemplateSectionId == item.TemplateSectionId)
                    .OrderBy(i => i.DisplayOrder)
                    .FirstOrDefault();
                if (first?.Id == item.Id)
                {
                    item.SectionNotes = sectionNotes;
                }
            }
        }
    }
}
