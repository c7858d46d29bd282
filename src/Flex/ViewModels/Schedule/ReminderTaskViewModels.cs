using Flex.Models;

namespace Flex.ViewModels.Schedule;

// Schedule → Reminders: the write side of the page. Outcome enum + human
// message + the offending request field so the UI can pin the error.
public sealed class ReminderTaskWriteRequest
{
    /// <summary>
    /// Every field is nullable, so an omitted value reaches the writer as null instead of a type
    /// default. It can then be named in ErrorField.
    /// </summary>
    public string? Title { get; set; }
    public string? Notes { get; set; }
    public DateTime? ScheduledStart { get; set; }
    public int? DurationMinutes { get; set; }
    public bool? IsAllDay { get; set; }
    public string? ColorHex { get; set; }
    public string? AssignedToId { get; set; }
}

public sealed class ReminderTaskWriteResult
{
    public ReminderTaskWriteOutcome Outcome { get; init; }
    public string? Message { get; init; }
    public ReminderTask? Task { get; init; }

    // The offending request field (Title/ScheduledStart/DurationMinutes/
    // ColorHex/AssignedToId) so the UI can mark it.
    public string? ErrorField { get; init; }

    public bool Succeeded => Outcome == ReminderTaskWriteOutcome.Success;

    /// <summary>
    /// The message is optional on success.
    /// </summary>
    public static ReminderTaskWriteResult Ok(ReminderTask task, string? message = null)
        => new() { Outcome = ReminderTaskWriteOutcome.Success, Task = task, Message = message };

    /// <summary>
    /// A message is required on failure. Field stays null when the error is not tied to one request
    /// field.
    /// </summary>
    public static ReminderTaskWriteResult Fail(
        ReminderTaskWriteOutcome outcome, string message, string? field = null)
        => new() { Outcome = outcome, Message = message, ErrorField = field };
}
