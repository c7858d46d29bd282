/*
 * Logs one entry in a job's history: a typed description, an optional attachment reference, the
 * author and the time, and optionally the status before and after.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

public class JobUpdate : ISyncable
{
    public int Id { get; set; }
        
    [Required]
    public int JobId { get; set; }

    // ISyncable: parent reference by SyncId for cross-instance sync
    public Guid? JobSyncId { get; set; }

    public Job Job { get; set; } = null!;
        
    [Required]
    [Display(Name = "Update Type")]
    public JobUpdateType UpdateType { get; set; }
        
    [Required]
    [Display(Name = "Description")]
    [StringLength(2000)]
    public string Description { get; set; } = null!;
        
    [Display(Name = "Internal Note")]
    public bool IsInternal { get; set; } = false;
        
    [Display(Name = "Attachment URL")]
    [StringLength(500)]
    public string? AttachmentUrl { get; set; }
        
    [Display(Name = "Attachment Name")]
    [StringLength(200)]
    public string? AttachmentName { get; set; }
        
    [Required]
    [StringLength(100)]
    public string CreatedBy { get; set; } = null!;
        
    [StringLength(100)]
    public string? CreatedByName { get; set; }
        
    /// <summary>
    /// Defaults to UtcNow when the object is constructed, so it holds UTC unless set otherwise.
    /// </summary>
    [Required]
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        
    /// <summary>
    /// Both status fields are nullable, so an entry can carry no status change at all; nothing here
    /// requires them to be set together.
    /// </summary>
    public JobStatus? OldStatus { get; set; }
        
    public JobStatus? NewStatus { get; set; }

    // ISyncable implementation
    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; } = 0;
    public bool IsPendingSync { get; set; } = false;
}
