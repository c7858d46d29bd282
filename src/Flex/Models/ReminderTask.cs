/*
 * Holds one organization's calendar to-do: a start, a length in minutes, an all-day flag, an
 * optional colour and assignee, completion state, a soft-delete flag and the ISyncable fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// A to-do placed on the schedule calendar, optionally assigned to a user.
/// </summary>
public class ReminderTask : ISyncable
{
    public int Id { get; set; }
    public int OrganizationId { get; set; }

    [Required]
    [StringLength(200)]
    public string Title { get; set; } = string.Empty;

    public string? Notes { get; set; }

    public DateTime ScheduledStart { get; set; }
    public int DurationMinutes { get; set; }
    public bool IsAllDay { get; set; }

    /// <summary>
    /// Seven characters fits a '#' followed by six hex digits.
    /// </summary>
    [StringLength(7)]
    public string? ColorHex { get; set; }

    /// <summary>
    /// A user id as text, with no navigation property.
    /// </summary>
    public string? AssignedToId { get; set; }

    public bool IsCompleted { get; set; }
    public DateTime? CompletedAt { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public Guid SyncId { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public int SyncVersion { get; set; }
    public bool IsPendingSync { get; set; }
}
