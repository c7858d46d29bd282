/*
 * Records one entry on a job's timeline. It holds the entry type, a description of up to 2000
 * characters, an optional attachment link and name, who created it and when, and whether it is
 * internal. Status-change entries can also carry the previous and the new job status.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Flex.Models;

/// <summary>
/// Represents a timeline entry for a job - tracks all events, notes, and status changes
/// </summary>
public class JobUpdate : ISyncable
{
    public int Id { get; set; }

    [Required]
    public int JobId { get; set; }
    public Guid? JobSyncId { get; set; }
    public Job Job { get; set; }

    [Required]
    [Display(Name = "Update Type")]
    public JobUpdateType UpdateType { get; set; }

    [Required]
    [Display(Name = "Description")]
    [StringLength(2000)]
    public string Description { get; set; }

    [Display(Name = "Internal Note")]
    public bool IsInternal { get; set; } = false;

    [Display(Name = "Attachment URL")]
    [StringLength(500)]
    public string AttachmentUrl { get; set; }

    [Display(Name = "Attachment Name")]
    [StringLength(200)]
    public string AttachmentName { get; set; }

    /// <summary>
    /// CreatedDate defaults to the UTC time the object is constructed, not the time it is saved.
    /// </summary>
    [Required]
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    [Required]
    [StringLength(100)]
    public string CreatedBy { get; set; }

    [StringLength(100)]
    public string CreatedByName { get; set; }

    // For status changes, store old and new values
    public JobStatus? OldStatus { get; set; }
    /// <summary>
    /// Both status fields are nullable, so entries that are not status changes leave them empty.
    /// </summary>
    public JobStatus? NewStatus { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
