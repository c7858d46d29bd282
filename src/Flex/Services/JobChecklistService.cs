/*
 * Saves the answers, notes and completion status of a job's pre-inspection checklist, and offers
 * static helpers that build checklist items from a template and find required questions still
 * unanswered. Both save methods load the job with its checklist, items and template, limited to
 * the actor's organization. They refuse when the checklist is locked or the job status is outside
 * the editable set, copy the title and PDF flag, then apply per-item edits through ApplyEdits with
 * their own status setter. The regular save stamps completion data and recomputes status every
 * time. The walkthrough save never moves status backward and, when finishing, can return the job
 * from InspectionInProgress to Draft.
 */
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Jobs;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Flex.Services;

public class JobChecklistService(ApplicationDbContext context) : IJobChecklistService
{
    public const string LockedMessage = "This checklist is locked and cannot be edited.";
    public const string SavedMessage = "Checklist saved successfully.";
    public const string WalkthroughFinishedMessage = "Checklist saved. You can now add materials, labor, and charges to your estimate.";
    public const string WalkthroughProgressMessage = "Checklist progress saved.";
    public const string MissingRequiredPrefix = "Answer the required checklist questions first:";

    private readonly ApplicationDbContext _context = context;

    /// <summary>
    /// A set LockedDate blocks edits whatever the job status is. Unlike the core-field edit rule,
    /// this set also allows InProgress jobs.
    /// </summary>
    public static bool IsEditable(Job job, JobEstimatePreInspection inspection) =>
        !inspection.LockedDate.HasValue && (job.Status == JobStatus.Draft || job.Status == JobStatus.Estimated || job.Status == JobStatus.Scheduled || job.Status == JobStatus.InspectionInProgress || job.Status == JobStatus.InProgress);

    /// <summary>
    /// For CheckboxOnly and any unlisted type, "Not Complete" has an empty value, which every
    /// answered check here treats as unanswered. Custom options use each string as both value and
    /// label, and a null list yields no options.
    /// </summary>
    public static (string Value, string Label)[] GetStatusOptions(InspectionStatusFieldType type, IReadOnlyList<string>? customOptions) => type switch
    {
        InspectionStatusFieldType.CheckboxOnly => new[] { ("true", "Complete"), ("", "Not Complete") },
        InspectionStatusFieldType.PassFail => new[] { ("Pass", "Pass"), ("Fail", "Fail") },
        InspectionStatusFieldType.PassNeedsAttentionFail => new[] { ("Pass", "Pass"), ("Needs Attention", "Needs Attention"), ("Fail", "Fail") },
        InspectionStatusFieldType.PassNeedsAttentionFailNA => new[] { ("Pass", "Pass"), ("Needs Attention", "Needs Attention"), ("Fail", "Fail"), ("N/A", "N/A") },
        InspectionStatusFieldType.Custom => (customOptions ?? Array.Empty<string>()).Select(o => (o, o)).ToArray(),
        _ => new[] { ("true", "Complete"), ("", "Not Complete") }
    };

    public static List<string> ParseCustomOptions(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new List<string>();
        // Malformed JSON and a JSON null both give an empty list instead of an exception.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    public static (int Answered, int Total) Progress(IEnumerable<JobEstimatePreInspectionItem> items)
    {
        // Reuses the sequence when it is already a collection, so it is not enumerated twice. Any
        // non-empty value counts as answered here, without the checkbox rule that IsAnswered
        // applies.
        var list = items as ICollection<JobEstimatePreInspectionItem> ?? items.ToList();
        return (list.Count(i => !string.IsNullOrEmpty(i.StatusValue)), list.Count);
    }

    public static bool IsAnswered(string? statusValue, InspectionStatusFieldType? type)
    {
        if (string.IsNullOrWhiteSpace(statusValue)) return false;
        // For CheckboxOnly only "true" counts, trimmed and case-insensitive, so " TRUE " is
        // answered. For any other type, or no type, any non-blank value counts, so "false" answers
        // a PassFail item.
        return type != InspectionStatusFieldType.CheckboxOnly || string.Equals(statusValue.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the item's loaded template item, or else searches the template's sections by
    /// TemplateItemId. The item override wins over the template-wide type, and the result is null
    /// when neither is set.
    /// </summary>
    public static InspectionStatusFieldType? EffectiveType(JobEstimatePreInspectionItem item, EstimatePreInspectionTemplate? template) =>
        (item.TemplateItem ?? template?.Sections.SelectMany(s => s.Items).FirstOrDefault(ti => ti.Id == item.TemplateItemId))?.StatusFieldTypeOverride
        ?? template?.StatusFieldType;

    /// <summary>
    /// Orders missing items by section display order (from the navigation, then the template, else
    /// 0), then item order, then Id so that ties are stable. An item with a section name is
    /// labelled "Section: Item".
    /// </summary>
    public static IReadOnlyList<string> GetMissingRequired(JobEstimatePreInspection? pre)
    {
        if (pre == null) return Array.Empty<string>();
        return pre.Items
            .Where(i => i.IsRequired && !IsAnswered(i.StatusValue, EffectiveType(i, pre.Template)))
            .OrderBy(i => i.TemplateSection?.DisplayOrder
                          ?? pre.Template?.Sections.FirstOrDefault(s => s.Id == i.TemplateSectionId)?.DisplayOrder ?? 0)
            .ThenBy(i => i.DisplayOrder)
            .ThenBy(i => i.Id)
            .Select(i => string.IsNullOrWhiteSpace(i.SectionName) ? i.ItemText : $"{i.SectionName}: {i.ItemText}")
            .ToList();
    }

    /// <summary>
    /// Example: ["Roof: Age", "Gutters"] becomes "Answer the required checklist questions first:
    /// Roof: Age; Gutters."
    /// </summary>
    public static string FormatMissingRequired(IReadOnlyList<string> missing) => $"{MissingRequiredPrefix} {string.Join("; ", missing)}.";

    /// <summary>
    /// Flattens items in section order and then item order. It copies section name, text, order and
    /// required flag onto each item, and keeps the ids as the link back to the template. The new
    /// items are not added to the context here.
    /// </summary>
    public static List<JobEstimatePreInspectionItem> CreateItemsFromTemplate(EstimatePreInspectionTemplate template)
    {
        var items = new List<JobEstimatePreInspectionItem>();
        foreach (var section in template.Sections.OrderBy(s => s.DisplayOrder))
            foreach (var item in section.Items.OrderBy(i => i.DisplayOrder))
                items.Add(new JobEstimatePreInspectionItem
                {
                    TemplateItemId = item.Id,
                    TemplateSectionId = section.Id,
                    SectionName = section.Name,
                    ItemText = item.ItemText,
                    DisplayOrder = item.DisplayOrder,
                    IsRequired = item.IsRequired
                });
        return items;
    }

    public async Task<JobWorkflowResult> SaveAsync(int jobId, ApplicationUser actor, ChecklistSaveRequest request)
    {
        var job = await LoadAsync(jobId, actor.OrganizationId);
        // A job in another organization looks the same as a missing job or a job with no
        // checklist.
        if (job?.PreInspection == null) return JobWorkflowResult.NotFoundResult();
        var pre = job.PreInspection;
        if (!IsEditable(job, pre)) return JobWorkflowResult.Fail(jobId, LockedMessage);

        pre.CustomTitle = request.CustomTitle;
        pre.IncludeInPdf = request.IncludeInPdf;
        pre.ModifiedDate = DateTime.UtcNow;
        pre.ModifiedBy = actor.Id;

        ApplyEdits(pre, request, (item, status) =>
        {
            item.StatusValue = status;
            // CompletedDate is stamped only the first time an item gets a value, and it is kept
            // when the value later changes or is cleared.
            if (!string.IsNullOrEmpty(status) && !item.CompletedDate.HasValue)
            {
                item.CompletedDate = DateTime.UtcNow;
                item.CompletedById = actor.Id;
            }
        });

        var (answered, total) = Progress(pre.Items);
        var missing = GetMissingRequired(pre);
        // Status is recomputed from scratch. With 0 of 5 answered it is NotStarted. With 5 of 5
        // but a required checkbox holding "false" it is InProgress. When all are answered and none
        // are missing it is Completed, and CompletedDate is reset on each such save.
        if (answered == 0) pre.Status = InspectionCompletionStatus.NotStarted;
        else if (answered < total || missing.Count > 0) pre.Status = InspectionCompletionStatus.InProgress;
        else { pre.Status = InspectionCompletionStatus.Completed; pre.CompletedDate = DateTime.UtcNow; }

        await _context.SaveChangesAsync();
        // The save succeeds even with required questions unanswered; the formatted list comes back
        // as the second message.
        return JobWorkflowResult.Ok(jobId, SavedMessage, missing.Count > 0 ? FormatMissingRequired(missing) : null);
    }

    public async Task<JobWorkflowResult> SaveWalkthroughAsync(int jobId, ApplicationUser actor, ChecklistSaveRequest request, bool finishToEdit)
    {
        var job = await LoadAsync(jobId, actor.OrganizationId);
        if (job?.PreInspection == null) return JobWorkflowResult.NotFoundResult();
        var pre = job.PreInspection;
        if (!IsEditable(job, pre)) return JobWorkflowResult.Fail(jobId, LockedMessage);
        pre.CustomTitle = request.CustomTitle;
        pre.IncludeInPdf = request.IncludeInPdf;

        // The walkthrough only stores values, without stamping completion date or user.
        ApplyEdits(pre, request, (item, status) => item.StatusValue = status);

        var missing = GetMissingRequired(pre);
        // Completed needs no missing required items and a value on every item, and it sets no
        // CompletedDate. Otherwise status moves only from NotStarted to InProgress.
        if (missing.Count == 0 && pre.Items.All(i => !string.IsNullOrEmpty(i.StatusValue))) pre.Status = InspectionCompletionStatus.Completed;
        else if (pre.Status == InspectionCompletionStatus.NotStarted && pre.Items.Any(i => !string.IsNullOrEmpty(i.StatusValue))) pre.Status = InspectionCompletionStatus.InProgress;

        // Progress is saved before the finish check, so a refused finish still keeps the answers.
        await _context.SaveChangesAsync();

        if (!finishToEdit)
            return JobWorkflowResult.Ok(jobId, WalkthroughProgressMessage);
        // The missing list goes back to the caller, and the job status stays unchanged.
        if (missing.Count > 0)
            return new JobWorkflowResult
            {
                JobId = jobId,
                ErrorMessage = $"Checklist progress saved, but it can't be finished yet. {FormatMissingRequired(missing)}",
                MissingRequiredChecklistQuestions = missing
            };
        // Only InspectionInProgress jobs return to Draft; a second save is needed because the
        // first has already run.
        if (job.Status == JobStatus.InspectionInProgress)
        {
            job.Status = JobStatus.Draft;
            await _context.SaveChangesAsync();
        }
        return JobWorkflowResult.Ok(jobId, WalkthroughFinishedMessage);
    }

    /// <summary>
    /// Loads template items with the checklist items because EffectiveType reads their status type
    /// overrides.
    /// </summary>
    private Task<Job?> LoadAsync(int jobId, int organizationId) => _context.Jobs
        .Include(j => j.PreInspection).ThenInclude(p => p.Items).ThenInclude(i => i.TemplateItem)
        .Include(j => j.PreInspection).ThenInclude(p => p.Template)
        .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == organizationId);

    private static void ApplyEdits(JobEstimatePreInspection pre, ChecklistSaveRequest request, Action<JobEstimatePreInspectionItem, string?> setStatus)
    {
        foreach (var item in pre.Items)
        {
            // Items absent from the dictionaries stay unchanged, and an entry mapped to null
            // clears the status.
            if (request.ItemStatus != null && request.ItemStatus.TryGetValue(item.Id, out var status))
                setStatus(item, status);
            if (request.ItemNotes != null && request.ItemNotes.TryGetValue(item.Id, out var notes))
                item.Notes = notes;
            // Section notes go only onto the section's first item by DisplayOrder, so each section
            // holds one copy. Example: items 40 (order 2) and 41 (order 1) in section 7 put the
            // notes on 41. Items without a section are skipped.
            if (request.SectionNotes != null
                && item.TemplateSectionId != null
                && request.SectionNotes.TryGetValue(item.TemplateSectionId.Value, out var sectionNotes)
                && pre.Items.OrderBy(i => i.DisplayOrder).FirstOrDefault(i => i.TemplateSectionId == item.TemplateSectionId)?.Id == item.Id)
                item.SectionNotes = sectionNotes;
        }
    }
}
