using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Filters;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Schedule;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers
{
    /// <summary>
    /// Endpoint for the schedule grid's "Add Personal Reminder" / "Edit
    /// Personal Reminder" modal (<c>schedule.js</c>). Serves the modal's
    /// form partial (with the employee picker options), and save endpoints
    /// that create an unassigned reminder, an assigned one, or an edit to either.
    /// </summary>
    /// <remarks>
    /// "Reminder" is the user-facing term — the entity is still
    /// <c>ReminderTask</c>, only this endpoint, its view files, and their
    /// identifiers use the new name.
    /// </remarks>
    [Authorize(Policy = "ViewJobs")]
    [RequiresModule("scheduling")]
    public class ReminderTasksController : Controller
    {
        private readonly ApplicationDbContext _context;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IReminderTaskService _reminderTasks;

        public ReminderTasksController(
            ApplicationDbContext context,
            UserManager<ApplicationUser> userManager,
            IReminderTaskService reminderTasks)
        {
            _context = context;
            _userManager = userManager;
            _reminderTasks = reminderTasks;
        }

        /// <summary>Loads the "Add Personal Reminder" modal partial (no id, today's date pre-filled).</summary>
        [HttpGet]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Create()
        {
            var user = await _userManager.GetUserAsync(User);
            // GetUserAsync yields null when the cookie's user id no longer maps to a user row.
            // Each action stops here because the caller's identity and organization feed
            // everything after it.
            if (user == null) return Unauthorized();

            // ScheduledStart uses the server's local clock, so "today" follows the host's time
            // zone, not the browser's.
            var model = new ReminderTaskFormViewModel
            {
                ScheduledStart = System.DateTime.Now,
                Assignees = await BuildAssigneesAsync(user.OrganizationId),
            };
            return PartialView("_ReminderTaskForm", model);
        }

        /// <summary>
        /// Saves the modal: creates an unassigned reminder when
        /// <paramref name="model"/>.AssignedToId is empty, an assigned one
        /// otherwise.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Create(ReminderTaskFormViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // This controller does no ownership or organization check of its own; the signed-in
            // user is handed to the service alongside the request.
            var result = await _reminderTasks.CreateAsync(ToRequest(model), user);
            return WriteJson(result);
        }

        /// <summary>Loads the "Edit Personal Reminder" modal partial, prefilled from an existing reminder.</summary>
        [HttpGet]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Edit(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            // Any null from the service becomes a 404, so the modal is never rendered from an
            // empty form.
            var task = await _reminderTasks.GetAsync(id, user);
            if (task == null) return NotFound();

            var model = new ReminderTaskFormViewModel
            {
                Id = task.Id,
                Title = task.Title,
                Notes = task.Notes,
                ScheduledStart = task.ScheduledStart,
                DurationMinutes = task.DurationMinutes,
                IsAllDay = task.IsAllDay,
                IsCompleted = task.IsCompleted,
                ColorHex = task.ColorHex,
                AssignedToId = task.AssignedToId,
                Assignees = await BuildAssigneesAsync(user.OrganizationId),
            };
            return PartialView("_ReminderTaskForm", model);
        }

        /// <summary>Saves an edit to an existing reminder.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Edit(int id, ReminderTaskFormViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var request = ToRequest(model);
            // An absent AssignedToId binds to null; on an edit it is turned
            // into an explicit "remove the assignment", matching the edit
            // modal's "Unassigned" choice.
            request.AssignedToId ??= string.Empty;

            var result = await _reminderTasks.UpdateAsync(id, request, user);
            return WriteJson(result);
        }

        /// <summary>Deletes a reminder.</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Delete(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var result = await _reminderTasks.DeleteAsync(id, user);
            return WriteJson(result);
        }

        /// <summary>Checks/unchecks a reminder directly from the grid (the "Done" box).</summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Complete(int id, bool completed)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null) return Unauthorized();

            var result = await _reminderTasks.CompleteAsync(id, completed, user);
            return WriteJson(result);
        }

        /// <summary>
        /// Drag-to-reschedule a grid bar (<c>schedule.js</c>): moves a
        /// reminder to a new date/duration.
        /// </summary>
        /// <remarks>
        /// <paramref name="durationMinutes"/>/<paramref name="isAllDay"/>
        /// are nullable by design: an omitted value preserves the reminder's
        /// existing duration/all-day flag rather than overwriting it.
        /// </remarks>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Policy = "ManageJobs")]
        public async Task<IActionResult> Reschedule(int id, System.DateTime scheduledDate, int? durationMinutes, bool? isAllDay)
        {
            var user = await _userManager.GetUserAsync(User);
            // Challenge hands the response to the authentication scheme (for a cookie scheme, a
            // sign-in redirect) instead of the bare 401 the other actions return.
            if (user == null) return Challenge();

            var result = await _reminderTasks.RescheduleAsync(id, scheduledDate, durationMinutes, isAllDay, user);
            // Only this endpoint turns NotFound into HTTP 404. The modal endpoints go through
            // WriteJson, which reports every service failure as a 200 JSON body with success
            // false.
            if (result.Outcome == ReminderTaskWriteOutcome.NotFound) return NotFound();

            // On success the service's message wins and the fixed text fills in when it is null. A
            // failure passes the message through, null included.
            return Json(result.Succeeded
                ? new { success = true, message = result.Message ?? "Reminder rescheduled." }
                : new { success = false, message = result.Message });
        }

        /// <summary>
        /// Fields are copied one to one. Id and IsCompleted are left out: the route carries the id,
        /// and saving the modal never sends completion state.
        /// </summary>
        private static ReminderTaskWriteRequest ToRequest(ReminderTaskFormViewModel model) => new()
        {
            Title = model.Title,
            Notes = model.Notes,
            ScheduledStart = model.ScheduledStart,
            DurationMinutes = model.DurationMinutes,
            IsAllDay = model.IsAllDay,
            ColorHex = model.ColorHex,
            AssignedToId = model.AssignedToId,
        };

        /// <summary>The serialized shape <c>schedule.js</c> reads back off the save endpoints.</summary>
        private IActionResult WriteJson(ReminderTaskWriteResult result) => result.Succeeded
            ? Json(new { success = true, message = result.Message, taskId = result.Task?.Id })
            : Json(new { success = false, message = result.Message, errorField = result.ErrorField });

        /// <summary>
        /// Active employees in the organization, for the "Assign To" select.
        /// </summary>
        private async Task<List<SelectListItem>> BuildAssigneesAsync(int orgId)
        {
            // Filtering, ordering and projection all run in SQL, so only these four columns come
            // back.
            var employees = await _context.Users
                .Where(u => u.OrganizationId == orgId && u.IsActive)
                .OrderBy(u => u.FirstName)
                .ThenBy(u => u.LastName)
                .Select(u => new { u.Id, u.FirstName, u.LastName, u.Email })
                .ToListAsync();

            return employees.Select(u =>
            {
                // Trim drops the space a missing name part leaves: "" + " " + "Lee" gives "Lee".
                // Both parts blank give "".
                var name = $"{u.FirstName} {u.LastName}".Trim();
                // The label falls back to the email, then to the id. The option value is always
                // the user id, which is what AssignedToId posts.
                return new SelectListItem(name.Length > 0 ? name : u.Email ?? u.Id, u.Id);
            }).ToList();
        }
    }
}
