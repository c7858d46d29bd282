/*
 * Defines an organization-specific job status with display settings, behaviour flags and an
 * optional mapping to a built-in JobStatus. Permitted next statuses are kept as a JSON integer
 * array in AllowedTransitionsJson, which GetAllowedTransitions and SetAllowedTransitions read and
 * write.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace Flex.Models;

public class JobStatusDefinition : ISyncable
{
    public int Id { get; set; }
    
    [Required]
    [StringLength(50)]
    [Display(Name = "Status Name")]
    public string Name { get; set; } = null!;
    
    [StringLength(200)]
    [Display(Name = "Description")]
    public string? Description { get; set; }
    
    [Display(Name = "Display Order")]
    public int DisplayOrder { get; set; } = 0;
    
    [Display(Name = "Is System Status")]
    public bool IsSystemStatus { get; set; } = false;
    
    /// <summary>
    /// Nullable, so a definition need not map to any JobStatus value.
    /// </summary>
    [Display(Name = "System Status Type")]
    public JobStatus? SystemStatusType { get; set; }
    
    [Display(Name = "Can Transition To")]
    public string? AllowedTransitionsJson { get; set; }
    
    /// <summary>
    /// A separate string from AllowedTransitionsJson; SetAllowedTransitions does not update it.
    /// </summary>
    public string? AllowedTransitionSyncIds { get; set; } // Resolved SyncIds for sync
    
    [Display(Name = "Requires Completion Fields")]
    public bool RequiresCompletionFields { get; set; } = false;
    
    [Display(Name = "Requires Schedule Date")]
    public bool RequiresScheduleDate { get; set; } = false;
    
    [Display(Name = "Allows Invoicing")]
    public bool AllowsInvoicing { get; set; } = false;
    
    [Display(Name = "Counts as Active")]
    public bool CountsAsActive { get; set; } = true;

    [Display(Name = "Counts as Completed")]
    public bool CountsAsCompleted { get; set; } = false;
    
    [Display(Name = "Color")]
    [StringLength(7)]
    public string ColorHex { get; set; } = "#6c757d";
    
    [Display(Name = "Is Deleted")]
    public bool IsDeleted { get; set; } = false;
    
    [Required]
    public int OrganizationId { get; set; }
    public Organization Organization { get; set; } = null!;
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }
    
    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
    
    /// <summary>
    /// Never throws on bad data: null or empty text, a JSON null, or text that fails to parse as an
    /// int array all yield an empty list. Example: "[2,5]" gives [2, 5], and "abc" gives [].
    /// </summary>
    public List<int> GetAllowedTransitions()
    {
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
    /// Overwrites the whole JSON value; an empty list is stored as "[]", and reading that back
    /// gives an empty list.
    /// </summary>
    public void SetAllowedTransitions(List<int> transitions)
    {
        AllowedTransitionsJson = JsonSerializer.Serialize(transitions);
    }
}
