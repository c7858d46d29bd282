using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.ViewModels.Schedule;

/// <summary>Create/edit form for a reminder or task (the same object).</summary>
public sealed class ReminderTaskFormViewModel
{
    public int? Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Notes { get; set; }

    /// <summary>
    /// Local-clock start of the block; midnight for a date-only task.
    /// </summary>
    public DateTime? ScheduledStart { get; set; }

    /// <summary>
    /// One hour by default. An all-day task has no planned hours, so this doesn't size its block.
    /// </summary>
    public int DurationMinutes { get; set; } = 60;

    /// <summary>True for a date-only task (no planned hours); the time is held at midnight.</summary>
    public bool IsAllDay { get; set; }

    public bool IsCompleted { get; set; }

    /// <summary>
    /// No default, so a new form starts with no color.
    /// </summary>
    public string ColorHex { get; set; }

    /// <summary>User id — empty means the task sits in the unassigned queue.</summary>
    public string AssignedToId { get; set; }

    /// <summary>Dropdown options for the assignee — users that can work a job.</summary>
    public List<SelectListItem> Assignees { get; set; } = new();
}
