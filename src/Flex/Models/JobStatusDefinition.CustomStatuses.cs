using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace Flex.Models;

/// <summary>
/// Defines custom job statuses for an organization.
/// Controls which statuses are available and their properties/behaviors.
/// </summary>
public class JobStatusDefinition : ISyncable
{
    public int Id { get; set; }

    [Required]
    [StringLength(50)]
    [Display(Name = "Status Name")]
    public string Name { get; set; }

    [StringLength(200)]
    [Display(Name = "Description")]
    public string Description { get; set; }

    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; } = 0;

    /// <summary>
    /// Seven characters fits a "#RRGGBB" value exactly. Shorthand or alpha forms must fit this
    /// limit.
    /// </summary>
    [Display(Name = "Color")]
    [StringLength(7)]
    public string ColorHex { get; set; } = "#6c757d"; // Default gray

    [Display(Name = "Is System Status")]
    public bool IsSystemStatus { get; set; } = false;

    /// <summary>
    /// Ties a custom status to a built-in JobStatus value. It is null for purely custom statuses.
    /// </summary>
    [Display(Name = "System Status Type")]
    public JobStatus? SystemStatusType { get; set; } // Maps to core JobStatus enum for backward compatibility

    /// <summary>
    /// These hold two parallel JSON lists: local int ids and SyncIds. SetAllowedTransitions writes
    /// only the int list, so callers must keep the SyncId list in step themselves.
    /// </summary>
    [Display(Name = "Can Transition To")]
    public string AllowedTransitionsJson { get; set; } // JSON array of status IDs that this status can transition to
    public string AllowedTransitionSyncIds { get; set; } // JSON array of SyncIds that this status can transition to

    [Display(Name = "Counts as Active")]
    public bool CountsAsActive { get; set; } = true;

    [Display(Name = "Requires Completion Fields")]
    public bool RequiresCompletionFields { get; set; } = false;

    [Display(Name = "Requires Schedule Date")]
    public bool RequiresScheduleDate { get; set; } = false;

    [Display(Name = "Allows Invoicing")]
    public bool AllowsInvoicing { get; set; } = false;

    [Display(Name = "Counts as Completed")]
    public bool CountsAsCompleted { get; set; } = false;

    [Display(Name = "Is Deleted")]
    public bool IsDeleted { get; set; } = false;

    // Organization scoping
    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; }

    // Audit fields
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string ModifiedBy { get; set; }

    // Sync fields
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }

    // Helper methods
    public List<int> GetAllowedTransitions()
    {
        // Null, empty or malformed JSON, and the literal "null", all return an empty list. That
        // means no transitions are allowed, and no error is raised.
        if (string.IsNullOrEmpty(AllowedTransitionsJson))
            return new List<int>();

        try
        {
            return JsonSerializer.Deserialize<List<int>>(AllowedTransitionsJson) ?? new List<int>();
        }
        catch
        {
            return new List<int>();
        }
    }

    /// <summary>
    /// Passing null stores the string "null", which reads back as an empty list.
    /// </summary>
    public void SetAllowedTransitions(List<int> transitions)
    {
        AllowedTransitionsJson = JsonSerializer.Serialize(transitions);
    }
}
