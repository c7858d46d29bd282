/*
 * Validates reminder write requests, checks any named assignee against the active users of the
 * caller's organisation, and then reads or changes ReminderTask rows through the shared
 * ApplicationDbContext. Update, reschedule, complete and delete first load their target by id and
 * organisation and return a NotFound result when nothing matches. Create and update pass through
 * ValidateFields and then ResolveAssigneeAsync before touching the database row, while reschedule
 * checks only its duration. Validation and lookup failures come back as ReminderTaskWriteResult
 * values carrying an outcome, a message and usually the field name, rather than as exceptions.
 */
using System.Text.RegularExpressions;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels.Schedule;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Create / update / reschedule / complete / delete per-organisation reminders, with range listing for
/// the schedule grid. Every method filters to the caller's org; the assignee must be an ACTIVE user of
/// that same org (checked at write time). Deletion is soft.
/// </summary>
public sealed class ReminderTaskService : IReminderTaskService
{
    public const string TitleMessage = "Title is required (max 200 characters).";
    public const string NotesMessage = "Notes must be at most 2000 characters.";
    public const string ColorMessage = "Color must be a 6-digit hex value such as #2e7d32.";
    public const string StartMessage = "A scheduled start is required.";
    public const string DurationMessage = "Duration must be between 1 minute and 14 days.";
    public const string AssigneeMessage = "No active user with this id exists in your organization.";
    public const string NotFoundMessage = "Reminder not found.";
    /// <summary>
    /// Fourteen days of 1440 minutes each, so 20160 is the largest accepted duration and 20161 is
    /// rejected.
    /// </summary>
    private const int MaxDurationMinutes = 20160;

    private readonly ApplicationDbContext _context;
    private readonly ILogger<ReminderTaskService> _logger;

    public ReminderTaskService(ApplicationDbContext context, ILogger<ReminderTaskService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Requires a scheduled start and a non-blank title; unset fields take defaults here, so a
    /// request with only a title and start becomes a 60-minute, not-all-day reminder with no notes,
    /// colour or assignee.
    /// </summary>
    public async Task<ReminderTaskWriteResult> CreateAsync(
        ReminderTaskWriteRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var orgId = actor.OrganizationId;

        var fields = ValidateFields(request, creating: true);
        if (fields.Problem is not null) return fields.Problem;

        var (assigneeId, assigneeProblem) = await ResolveAssigneeAsync(request.AssignedToId, orgId, creating: true, ct);
        if (assigneeProblem is not null) return assigneeProblem;

        var task = new ReminderTask
        {
            OrganizationId = orgId,
            Title = fields.Title!,
            Notes = fields.Notes,
            ColorHex = fields.ColorHex,
            ScheduledStart = request.ScheduledStart!.Value,
            DurationMinutes = request.DurationMinutes ?? 60,
            IsAllDay = request.IsAllDay ?? false,
            AssignedToId = assigneeId,
            CreatedAt = DateTime.UtcNow
        };

        _context.ReminderTasks.Add(task);
        await _context.SaveChangesAsync(ct);
        return ReminderTaskWriteResult.Ok(task, $"Reminder '{task.Title}' created.");
    }

    /// <summary>
    /// Patch semantics: only properties that are non-null in the request overwrite the row. Both
    /// checks run before the lookup, so a malformed request against a missing id reports the
    /// validation failure, not NotFound.
    /// </summary>
    public async Task<ReminderTaskWriteResult> UpdateAsync(
        int taskId,
        ReminderTaskWriteRequest request,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var orgId = actor.OrganizationId;

        var fields = ValidateFields(request, creating: false);
        if (fields.Problem is not null) return fields.Problem;

        var (assigneeId, assigneeProblem) = await ResolveAssigneeAsync(request.AssignedToId, orgId, creating: false, ct);
        if (assigneeProblem is not null) return assigneeProblem;

        var task = await _context.ReminderTasks.FirstOrDefaultAsync(
            t => t.Id == taskId && t.OrganizationId == orgId, ct);
        if (task is null) return ReminderTaskWriteResult.Fail(ReminderTaskWriteOutcome.NotFound, NotFoundMessage);

        // A null Title leaves the stored one; a non-null Title was already trimmed and checked for
        // a length of 1 to 200 in ValidateFields.
        if (request.Title is not null) task.Title = fields.Title!;
        // Notes or ColorHex sent as an empty or whitespace string pass validation as null, so
        // sending "" clears the stored value rather than leaving it.
        if (request.Notes is not null) task.Notes = fields.Notes;
        if (request.ColorHex is not null) task.ColorHex = fields.ColorHex;
        if (request.ScheduledStart.HasValue) task.ScheduledStart = request.ScheduledStart.Value;
        if (request.DurationMinutes.HasValue) task.DurationMinutes = request.DurationMinutes.Value;
        if (request.IsAllDay.HasValue) task.IsAllDay = request.IsAllDay.Value;
        // Likewise an empty or whitespace assignee id resolves to null and unassigns the reminder,
        // while an omitted id keeps the current assignee.
        if (request.AssignedToId is not null) task.AssignedToId = assigneeId;

        task.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return ReminderTaskWriteResult.Ok(task, $"Reminder '{task.Title}' updated.");
    }

    /// <summary>
    /// Moves a reminder without going through ValidateFields: newStart is stored as given, and
    /// title, notes, colour and assignee are never touched.
    /// </summary>
    public async Task<ReminderTaskWriteResult> RescheduleAsync(
        int taskId,
        DateTime newStart,
        int? durationMinutes,
        bool? isAllDay,
        ApplicationUser actor,
        CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;

        // Same 1 to 20160 rule as ValidateFields, checked before the lookup so a bad duration
        // fails without a database read.
        if (durationMinutes.HasValue && (durationMinutes.Value < 1 || durationMinutes.Value > MaxDurationMinutes))
            return ReminderTaskWriteResult.Fail(
                ReminderTaskWriteOutcome.ValidationFailed, DurationMessage, "durationMinutes");

        var task = await _context.ReminderTasks.FirstOrDefaultAsync(
            t => t.Id == taskId && t.OrganizationId == orgId, ct);
        if (task is null) return ReminderTaskWriteResult.Fail(ReminderTaskWriteOutcome.NotFound, NotFoundMessage);

        // New start, and — only when carried — duration and all-day flag.
        task.ScheduledStart = newStart;
        if (durationMinutes.HasValue) task.DurationMinutes = durationMinutes.Value;
        if (isAllDay.HasValue) task.IsAllDay = isAllDay.Value;

        task.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return ReminderTaskWriteResult.Ok(task, $"Reminder '{task.Title}' rescheduled.");
    }

    public async Task<ReminderTaskWriteResult> CompleteAsync(
        int taskId, bool completed, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        var task = await _context.ReminderTasks.FirstOrDefaultAsync(
            t => t.Id == taskId && t.OrganizationId == orgId, ct);
        if (task is null) return ReminderTaskWriteResult.Fail(ReminderTaskWriteOutcome.NotFound, NotFoundMessage);

        // Setting the state it already has saves nothing and leaves UpdatedAt and CompletedAt as
        // they were.
        if (task.IsCompleted != completed)
        {
            task.IsCompleted = completed;
            // Reopening a task clears CompletedAt, so it only reflects the most recent completion.
            task.CompletedAt = completed ? DateTime.UtcNow : null;
            task.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(ct);
        }

        return ReminderTaskWriteResult.Ok(task);
    }

    public async Task<ReminderTaskWriteResult> DeleteAsync(int taskId, ApplicationUser actor, CancellationToken ct = default)
    {
        var orgId = actor.OrganizationId;
        var task = await _context.ReminderTasks.FirstOrDefaultAsync(
            t => t.Id == taskId && t.OrganizationId == orgId, ct);
        if (task is null) return ReminderTaskWriteResult.Fail(ReminderTaskWriteOutcome.NotFound, NotFoundMessage);

        task.IsDeleted = true; // soft delete
        task.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        // Logged only after the save succeeds; if SaveChangesAsync throws, no log entry is
        // written.
        _logger.LogInformation(
            "Reminder {TaskId} '{Title}' deleted by {User}", taskId, task.Title, actor.Email);
        return ReminderTaskWriteResult.Ok(task, $"Reminder '{task.Title}' deleted.");
    }

    /// <summary>
    /// AsNoTracking means the returned entity is not tracked, so changes made to it are not saved
    /// by a later SaveChangesAsync on this context. An id from another organisation yields null,
    /// the same as a missing id.
    /// </summary>
    public Task<ReminderTask?> GetAsync(int taskId, ApplicationUser actor, CancellationToken ct = default)
    {
        return _context.ReminderTasks
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == taskId && t.OrganizationId == actor.OrganizationId, ct);
    }

    /// <summary>
    /// The range is half-open on ScheduledStart only: a reminder starting at 09:00 is listed for
    /// 09:00 to 10:00 but not for 08:00 to 09:00, and one starting before start but running into
    /// the range is not listed.
    /// </summary>
    public async Task<IReadOnlyList<ReminderTask>> ListInRangeAsync(
        DateTime start, DateTime end, ApplicationUser actor, CancellationToken ct = default)
    {
        return await _context.ReminderTasks
            .AsNoTracking()
            .Where(t => t.OrganizationId == actor.OrganizationId
                        && t.ScheduledStart >= start
                        && t.ScheduledStart < end)
            .OrderBy(t => t.ScheduledStart)
            .ToListAsync(ct);
    }

    // -- Validation ----------------------------------------------------

    private static readonly Regex HexColor = new("^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// Carries either the cleaned field values or a Problem; when Problem is set, the other three
    /// are null and the caller returns it directly.
    /// </summary>
    private sealed record Fields(string? Title, string? Notes, string? ColorHex, ReminderTaskWriteResult? Problem);

    /// <summary>
    /// Checks run in a fixed order (title, start, duration, colour, notes) and the first failure
    /// wins, so a request with both a blank title and a bad colour reports only the title.
    /// </summary>
    private static Fields ValidateFields(ReminderTaskWriteRequest request, bool creating)
    {
        string? title = null;
        // On update an omitted title is skipped; on create a null title becomes "" and fails the
        // length check, as does one made only of spaces.
        if (creating || request.Title is not null)
        {
            title = (request.Title ?? string.Empty).Trim();
            if (title.Length == 0 || title.Length > 200)
                return new Fields(null, null, null, ReminderTaskWriteResult.Fail(
                    ReminderTaskWriteOutcome.ValidationFailed, TitleMessage, "title"));
        }

        // Only creation needs a start; an update without one keeps the stored start.
        if (creating && !request.ScheduledStart.HasValue)
            return new Fields(null, null, null, ReminderTaskWriteResult.Fail(
                ReminderTaskWriteOutcome.ValidationFailed, StartMessage, "scheduledStart"));

        if (request.DurationMinutes.HasValue
            && (request.DurationMinutes.Value < 1 || request.DurationMinutes.Value > MaxDurationMinutes))
            return new Fields(null, null, null, ReminderTaskWriteResult.Fail(
                ReminderTaskWriteOutcome.ValidationFailed, DurationMessage, "durationMinutes"));

        string? color = null;
        if (!string.IsNullOrWhiteSpace(request.ColorHex))
        {
            color = request.ColorHex.Trim();
            // The leading '#' is optional in input: "2E7D32" becomes "#2E7D32", matches the
            // pattern, and is stored as "#2e7d32". A three-digit shorthand such as "#abc" does not
            // match and is rejected.
            if (!color.StartsWith('#')) color = "#" + color;
            if (!HexColor.IsMatch(color))
                return new Fields(null, null, null, ReminderTaskWriteResult.Fail(
                    ReminderTaskWriteOutcome.ValidationFailed, ColorMessage, "colorHex"));
            color = color.ToLowerInvariant();
        }

        // The 2000-character limit applies after trimming, so surrounding whitespace does not
        // count toward it.
        var notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
        if (notes is not null && notes.Length > 2000)
            return new Fields(null, null, null, ReminderTaskWriteResult.Fail(
                ReminderTaskWriteOutcome.ValidationFailed, NotesMessage, "notes"));

        return new Fields(title, notes, color, null);
    }

    /// <summary>
    /// Returns the trimmed id with no problem when that user exists, is active and belongs to
    /// orgId; returns null with no problem when no id or a blank id was given, which callers treat
    /// as no assignee or as a clear depending on the operation.
    /// </summary>
    private async Task<(string? AssigneeId, ReminderTaskWriteResult? Problem)> ResolveAssigneeAsync(
        string? assignedToId, int orgId, bool creating, CancellationToken ct)
    {
        if (assignedToId is null) return (null, null);                 // not supplied → leave / none
        var uid = assignedToId.Trim();
        if (uid.Length == 0) return (null, null);                       // explicit clear

        // A user who exists but is inactive or in another organisation gets the same
        // AssigneeMessage failure as an unknown id.
        var active = await _context.Users.AnyAsync(
            u => u.Id == uid && u.OrganizationId == orgId && u.IsActive, ct);
        return active
            ? (uid, null)
            : (null, ReminderTaskWriteResult.Fail(
                ReminderTaskWriteOutcome.ValidationFailed, AssigneeMessage, "assignedToId"));
    }
}
