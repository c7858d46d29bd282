using Flex.Models;
using Flex.ViewModels.Schedule;

namespace Flex.Services;

/// <summary>
/// Write service for <see cref="ReminderTask"/>: create / update / reschedule /
/// complete / delete, with notification rows. Models/ViewModels only;
/// organization scoping derives from the acting user
/// (<see cref="ApplicationUserOrganizationAccess.ResolveEffectiveOrganizationId"/>).
/// </summary>
public interface IReminderTaskService
{
    /// <summary>Create a reminder/to-do task (can-manage gated).</summary>
    Task<ReminderTaskWriteResult> CreateAsync(ReminderTaskWriteRequest request, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Update any field (can-manage gated), enforcing the attendee rule.</summary>
    Task<ReminderTaskWriteResult> UpdateAsync(int taskId, ReminderTaskWriteRequest request, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Move the slot only. Members may reschedule their own task; managers any.</summary>
    Task<ReminderTaskWriteResult> RescheduleAsync(int taskId, DateTime newStart, int? durationMinutes, bool? isAllDay, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Mark done/undone (a manager may change others', members only their own).</summary>
    Task<ReminderTaskWriteResult> CompleteAsync(int taskId, bool completed, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Delete a task (can-manage gated); explicit child cleanup.</summary>
    Task<ReminderTaskWriteResult> DeleteAsync(int taskId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Read one task if the actor can see it; null otherwise.</summary>
    Task<ReminderTask?> GetAsync(int taskId, ApplicationUser actor, CancellationToken ct = default);

    /// <summary>Tasks overlapping <paramref name="start"/>–<paramref name="end"/> the actor can see.</summary>
    Task<IReadOnlyList<ReminderTask>> ListInRangeAsync(DateTime start, DateTime end, ApplicationUser actor, CancellationToken ct = default);
}
