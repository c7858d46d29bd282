using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A job's filled-in pre-inspection checklist, copied from a template. Once LockedDate is set the
/// answers can no longer be edited.
/// </summary>
public class JobEstimatePreInspection : ISyncable
{
    public int Id { get; set; }

    public int JobId { get; set; }
    public virtual Job Job { get; set; } = null!;

    public int TemplateId { get; set; }
    public virtual EstimatePreInspectionTemplate? Template { get; set; }

    [StringLength(200)]
    public string? CustomTitle { get; set; }

    public InspectionCompletionStatus Status { get; set; } = InspectionCompletionStatus.NotStarted;

    public bool IncludeInPdf { get; set; } = true;

    public string? InspectedById { get; set; }
    public virtual ApplicationUser? InspectedBy { get; set; }

    public DateTime? LockedDate { get; set; }

    /// <summary>When every item was last answered (restamped on each save that completes it).</summary>
    public DateTime? CompletedDate { get; set; }

    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? ModifiedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }

    public virtual ICollection<JobEstimatePreInspectionItem> Items { get; set; } = new List<JobEstimatePreInspectionItem>();

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
