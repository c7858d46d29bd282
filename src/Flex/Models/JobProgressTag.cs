using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A user-defined progress tag an organization attaches to a Job —
/// e.g. "Permit Pulled", "Inspection Scheduled". Tags are shown
/// in <see cref="DisplayOrder"/>.
/// </summary>
public class JobProgressTag : ISyncable
{
    public int Id { get; set; }

    [Required, StringLength(50)]
    [Display(Name = "Tag Name")]
    public string Name { get; set; } = string.Empty;

    [Display(Name = "Group")]
    [StringLength(50)]
    public string? GroupName { get; set; }

    /// <summary>
    /// Seven characters fits a "#RRGGBB" value like the default.
    /// </summary>
    [StringLength(7)]
    [Display(Name = "Color")]
    public string ColorHex { get; set; } = "#475569";

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; } = 0;

    [Display(Name = "Active")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Holds one of the JobProgressAutoApplyEvents keys, or null for tags applied by hand; 30
    /// characters fits the longest key. This property does not check the key itself.
    /// </summary>
    [StringLength(30)]
    [Display(Name = "Apply automatically when")]
    public string? AutoApplyOn { get; set; }

    /// <summary>
    /// Tags belong to a single organization.
    /// </summary>
    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;

    /// <summary>
    /// Set to UTC when the object is built; a row loaded from the database replaces it.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    [StringLength(256)]
    public string? CreatedBy { get; set; }

    public DateTime? ModifiedDate { get; set; }

    [StringLength(256)]
    public string? ModifiedBy { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}

/// <summary>
/// Job events a progress tag can be set to apply on automatically.
/// </summary>
public static class JobProgressAutoApplyEvents
{
    /// <summary>
    /// These strings are what AutoApplyOn stores, so changing one leaves tags saved with the old
    /// text matching no event.
    /// </summary>
    public const string JobScheduled = "JobScheduled";
    public const string JobStarted = "JobStarted";
    public const string JobCompleted = "JobCompleted";
    public const string JobCancelled = "JobCancelled";

    /// <summary>Known event keys in display order, for the tag form's picker.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        JobScheduled, JobStarted, JobCompleted, JobCancelled
    };

    /// <summary>
    /// Null is never known. The match is ordinal and case-sensitive, so "jobscheduled" is rejected.
    /// </summary>
    public static bool IsKnown(string? value)
        => value != null && All.Contains(value);

    /// <summary>Human-readable label for the tag form's picker.</summary>
    public static string Label(string? value) => value switch
    {
        JobScheduled => "Job is scheduled",
        JobStarted => "Job is started (In Progress)",
        JobCompleted => "Job is completed",
        JobCancelled => "Job is cancelled",
        _ => "Never (set by hand)"
    };

    /// <summary>The event a progress tag's <see cref="JobProgressTag.AutoApplyOn"/> can
    /// be set to when a job is moved to the given status — null for statuses
    /// no event maps to.</summary>
    public static string? ForStatus(JobStatus status) => status switch
    {
        JobStatus.Scheduled => JobScheduled,
        JobStatus.InProgress => JobStarted,
        JobStatus.Completed => JobCompleted,
        JobStatus.Cancelled => JobCancelled,
        _ => null
    };
}
