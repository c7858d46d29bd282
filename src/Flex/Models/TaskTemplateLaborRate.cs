/*
 * Links one task template to one labor rate, storing how many workers at that rate the task uses,
 * whether they are the lead, and notes; each side is referenced by an integer key and by an
 * optional sync GUID.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// Links labor rates to task templates with worker count configuration
/// </summary>
public class TaskTemplateLaborRate : ISyncable
{
    public int Id { get; set; }
    
    // Foreign keys
    [Required]
    public int TaskTemplateId { get; set; }

    public Guid? TaskTemplateSyncId { get; set; } // For sync compatibility
    /// <summary>
    /// Nullable, unlike the required integer key above it, so code reading TaskTemplate or
    /// LaborRate must check for null first.
    /// </summary>
    public TaskTemplate? TaskTemplate { get; set; }
    
    [Required]
    public int LaborRateId { get; set; }

    public Guid? LaborRateSyncId { get; set; } // For sync compatibility
    public LaborRate? LaborRate { get; set; }
    
    // Configuration
    [Display(Name = "Number of Workers")]
    [Range(1, 99, ErrorMessage = "Number of workers must be between 1 and 99")]
    public int WorkerCount { get; set; } = 1;
    
    [Display(Name = "Is Lead Worker")]
    public bool IsLead { get; set; } = false;
    
    [Display(Name = "Notes")]
    [StringLength(500)]
    public string? Notes { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; }
}
