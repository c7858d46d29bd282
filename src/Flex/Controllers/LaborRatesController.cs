/*
 * An MVC controller that lets staff of one organization manage its labor rates and the task
 * templates built from them. Each action that reads or writes data first maps the request's
 * principal to an ApplicationUser, returning Challenge when none is found. It then filters every
 * lookup by that user's OrganizationId, so a record of another organization gives NotFound just
 * like a missing one. Labor rates are only ever deactivated and can be reactivated, while task
 * templates are deleted outright. Index is the combined listing page, and each successful POST
 * redirects to it with a TempData message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Flex.Data;
using Flex.Models;
using Flex.ViewModels;

namespace Flex.Controllers
{
    /// <summary>
    /// The policy on the class covers every action below, including the GET pages that never touch
    /// the database.
    /// </summary>
    [Authorize(Policy = "ManageLaborRates")]
    public class LaborRatesController : Controller
    {
        /// <summary>
        /// A single context serves the whole request: entities loaded by an action stay tracked,
        /// and its one SaveChangesAsync call writes the changes made to them.
        /// </summary>
        private readonly ApplicationDbContext _context;
        /// <summary>
        /// Used only to turn the request principal into an ApplicationUser, whose OrganizationId
        /// scopes queries and whose Email fills the audit fields.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;

        public LaborRatesController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            _context = context;
            _userManager = userManager;
        }

        // GET: LaborRates
        public async Task<IActionResult> Index(string filter)
        {
            // GetUserAsync yields null when the principal matches no stored user, and each action
            // then stops with Challenge before running any query.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // The organization filter forms the base query, and the later Where calls compose onto
            // it, so every filter branch stays within the user's organization.
            var query = _context.LaborRates
                .Where(lr => lr.OrganizationId == user.OrganizationId);

            if (filter == "Inactive")
            {
                // The literal "Inactive" takes priority and lists every deactivated rate, whatever
                // its type.
                query = query.Where(lr => !lr.IsActive);
            }
            else if (!string.IsNullOrEmpty(filter) && Enum.TryParse<LaborRateType>(filter, out var rateType))
            {
                // Any other non-empty value that Enum.TryParse accepts as a LaborRateType narrows
                // the list to active rates of that type. The default TryParse overload is
                // case-sensitive, so a value differing only in case falls through to the default
                // branch.
                query = query.Where(lr => lr.IsActive && lr.RateType == rateType);
            }
            else
            {
                // An unrecognized filter is cleared, so the view receives the same null it gets
                // when no filter is sent.
                filter = null; // Reset filter to null for ViewBag
                query = query.Where(lr => lr.IsActive); // Show only active rates by default
            }

            var laborRates = await query.OrderBy(lr => lr.Name).ToListAsync();

            ViewBag.LaborRates = laborRates;
            ViewBag.CurrentFilter = filter;
            // Task templates are listed without any active or filter condition, so the page always
            // shows all of the organization's templates next to the filtered rates.
            ViewBag.TaskTemplates = await _context.TaskTemplates
                .Where(tt => tt.OrganizationId == user.OrganizationId).OrderBy(tt => tt.Name).ToListAsync();
            // No model is passed, because the view reads both lists from ViewBag.
            return View();
        }

        // GET: LaborRates/Create
        public IActionResult Create()
        {
            // A new LaborRate is passed so the form starts from the entity's own default values.
            return View(new LaborRate());
        }

        // POST: LaborRates/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(LaborRate model)
        {
            // First get the current user properly with await
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }
            
            // Ensure OrganizationId is explicitly set from the current user
            if (user.OrganizationId == 0)
            {
                // An OrganizationId of 0 is treated as having no organization; the form comes back
                // with a model-level error and nothing is saved.
                ModelState.AddModelError("", "User is not associated with an organization. Please contact your administrator.");
                return View(model);
            }
            
            // OrganizationId and CreatedBy are overwritten from the signed-in user, so posted
            // values for these fields have no effect.
            model.OrganizationId = user.OrganizationId;
            model.CreatedBy = user.Email; // Set the CreatedBy field
            
            // Remove validation errors for navigation properties
            ModelState.Remove("Organization");
    
            // The Organization entry is removed before this check, so only the posted scalar
            // fields decide validity.
            if (ModelState.IsValid)
            {
                try
                {
                    // Add marks the rate for insert, and the save that follows writes it.
                    // Redirecting afterwards means a browser refresh reloads Index instead of
                    // posting the form again.
                    _context.Add(model);
                    await _context.SaveChangesAsync();
                    TempData["Success"] = "Labor rate created successfully!";
                    return RedirectToAction(nameof(Index));
                }
                catch (Exception ex)
                {
                    // The form shows only the exception message, while the full exception,
                    // including inner exceptions, goes to the console.
                    ModelState.AddModelError("", $"Error saving labor rate: {ex.Message}");
                    Console.WriteLine($"Full error: {ex}");
                }
            }
            else
            {
                // Each validation error is written to the console before the form is redisplayed.
                foreach (var error in ModelState.Values.SelectMany(v => v.Errors))
                {
                    Console.WriteLine($"Validation error: {error.ErrorMessage}");
                }
            }
            // Both failure paths end here and return the posted model, so the user's input is
            // kept.
            return View(model);
        }

        // GET: LaborRates/Edit/5
        public async Task<IActionResult> Edit(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Both id and organization must match; an id from another organization gives NotFound
            // exactly as a nonexistent id does.
            var laborRate = await _context.LaborRates
                .FirstOrDefaultAsync(lr => lr.Id == id && lr.OrganizationId == user.OrganizationId);

            if (laborRate == null)
            {
                return NotFound();
            }
            return View(laborRate);
        }

        // POST: LaborRates/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, LaborRate model)
        {
            // The route id must match the posted Id, so a tampered hidden field is rejected before
            // any database access.
            if (id != model.Id)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // The stored entity is reloaded and tracked, rather than the posted model being
            // attached, so only the fields copied below can change.
            var laborRate = await _context.LaborRates
                .FirstOrDefaultAsync(lr => lr.Id == id && lr.OrganizationId == user.OrganizationId);

            if (laborRate == null)
            {
                return NotFound();
            }

            ModelState.Remove("Organization");
            if (ModelState.IsValid)
            {
                // Only these fields are taken from the form, so Id, OrganizationId and CreatedBy
                // keep their stored values.
                laborRate.Name = model.Name;
                laborRate.Description = model.Description;
                laborRate.HourlyRate = model.HourlyRate;
                laborRate.MemberRate = model.MemberRate;
                laborRate.EmployeeCost = model.EmployeeCost;
                laborRate.OverheadFactor = model.OverheadFactor;
                laborRate.RateType = model.RateType;
                laborRate.IsActive = model.IsActive;
                laborRate.ModifiedBy = user.Email;

                try
                {
                    await _context.SaveChangesAsync();
                    TempData["Success"] = "Labor rate updated successfully!";
                    return RedirectToAction(nameof(Index));
                }
                catch (DbUpdateConcurrencyException)
                {
                    // On a concurrency conflict, a row that no longer exists gives NotFound, and
                    // any other conflict is rethrown to the caller.
                    if (!LaborRateExists(laborRate.Id))
                    {
                        return NotFound();
                    }
                    throw;
                }
            }
            // The posted model, not the stored entity, goes back to the view so the rejected input
            // can be corrected.
            return View(model);
        }

        // GET: LaborRates/Delete/5
        public async Task<IActionResult> Delete(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var laborRate = await _context.LaborRates
                .FirstOrDefaultAsync(lr => lr.Id == id && lr.OrganizationId == user.OrganizationId);

            if (laborRate == null)
            {
                return NotFound();
            }

            // The GET page only shows the rate for confirmation; the change happens in the POST
            // below.
            return View(laborRate);
        }

        // POST: LaborRates/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            // ActionName("Delete") maps this POST to the same URL as the GET confirmation page,
            // which a shared C# signature would otherwise prevent.
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var laborRate = await _context.LaborRates
                .FirstOrDefaultAsync(lr => lr.Id == id && lr.OrganizationId == user.OrganizationId);

            if (laborRate == null)
            {
                return NotFound();
            }

            // Soft delete - just mark as inactive
            laborRate.IsActive = false;
            // The row stays in the database, so task templates that link to the rate keep their
            // reference after it is deactivated.
            await _context.SaveChangesAsync();

            TempData["Success"] = "Labor rate deactivated successfully!";
            return RedirectToAction(nameof(Index));
        }

        // POST: LaborRates/Reactivate/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Reactivate(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var laborRate = await _context.LaborRates
                .FirstOrDefaultAsync(lr => lr.Id == id && lr.OrganizationId == user.OrganizationId);

            if (laborRate == null)
            {
                return NotFound();
            }

            // Reactivation also records the user in ModifiedBy.
            laborRate.IsActive = true;
            laborRate.ModifiedBy = user.Email;
            await _context.SaveChangesAsync();

            TempData["Success"] = $"Labor rate \"{laborRate.Name}\" reactivated successfully!";
            // The redirect keeps the Inactive filter, so the user returns to the inactive list,
            // where the reactivated rate no longer appears.
            return RedirectToAction(nameof(Index), new { filter = "Inactive" });
        }

        // GET: LaborRates/TaskTemplates
        // Redirects to the combined page
        public IActionResult TaskTemplates()
        {
            // Task templates are listed on Index through ViewBag.TaskTemplates, so this route only
            // forwards there.
            return RedirectToAction(nameof(Index));
        }

        // GET: LaborRates/CreateTaskTemplate
        public async Task<IActionResult> CreateTaskTemplate()
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Only active rates are offered for selection, and only non-draft item templates; both
            // lists are scoped to the organization.
            ViewBag.LaborRates = await _context.LaborRates
                .Where(lr => lr.OrganizationId == user.OrganizationId && lr.IsActive)
                .OrderBy(lr => lr.Name)
                .ToListAsync();

            ViewBag.ItemTemplates = await _context.ItemTemplates
                .Where(it => it.OrganizationId == user.OrganizationId && !it.IsDraft)
                .OrderBy(it => it.Name)
                .ToListAsync();

            return View();
        }

        // POST: LaborRates/CreateTaskTemplate
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateTaskTemplate(TaskTemplateViewModel model)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // Remove validation errors for navigation properties
            ModelState.Remove("LaborRates");

            // Every linked rate id must belong to the organization. Duplicates are counted once:
            // posted ids [3, 3, 7] become [3, 7], an expected count of 2. If rate 7 belongs to
            // another organization, the query counts 1, and the mismatch adds an error. The check
            // does not look at IsActive, so the organization's inactive rates pass.
            if (model.LaborRates != null && model.LaborRates.Any())
            {
                var requestedRateIds = model.LaborRates.Select(lr => lr.LaborRateId).Distinct().ToList();
                var organizationRateCount = await _context.LaborRates
                    .CountAsync(lr => requestedRateIds.Contains(lr.Id) && lr.OrganizationId == user.OrganizationId);
                if (organizationRateCount != requestedRateIds.Count)
                {
                    ModelState.AddModelError("", "One or more selected labor rates could not be found.");
                }
            }

            if (ModelState.IsValid)
            {
                // Organization and creator come from the user, never from the form.
                var taskTemplate = new TaskTemplate
                {
                    Name = model.Name,
                    Description = model.Description,
                    Category = model.Category,
                    EstimatedHoursMin = model.EstimatedHoursMin,
                    EstimatedHoursMax = model.EstimatedHoursMax,
                    Instructions = model.Instructions,
                    SafetyNotes = model.SafetyNotes,
                    IsActive = model.IsActive,
                    OrganizationId = user.OrganizationId,
                    CreatedBy = user.Email
                };

                // Add labor rates
                if (model.LaborRates != null && model.LaborRates.Any())
                {
                    // Each posted link becomes its own row. The Distinct above applies only to the
                    // check, so a repeated rate id here adds repeated rows.
                    foreach (var lr in model.LaborRates)
                    {
                        taskTemplate.LaborRates.Add(new TaskTemplateLaborRate
                        {
                            LaborRateId = lr.LaborRateId,
                            WorkerCount = lr.WorkerCount,
                            IsLead = lr.IsLead,
                            Notes = lr.Notes
                        });
                    }
                }

                // Adding the template also adds the links in its collection, so one
                // SaveChangesAsync inserts them all, and EF fills each link's TaskTemplateId from
                // the template's generated key.
                _context.Add(taskTemplate);
                await _context.SaveChangesAsync();

                TempData["Success"] = "Task template created successfully!";
                return RedirectToAction(nameof(Index));
            }

            // If validation fails, reload the ViewBag data
            ViewBag.LaborRates = await _context.LaborRates
                .Where(lr => lr.OrganizationId == user.OrganizationId && lr.IsActive)
                .OrderBy(lr => lr.Name)
                .ToListAsync();

            ViewBag.ItemTemplates = await _context.ItemTemplates
                .Where(it => it.OrganizationId == user.OrganizationId && !it.IsDraft)
                .OrderBy(it => it.Name)
                .ToListAsync();

            // ViewBag does not survive between requests, so both selection lists are reloaded
            // before the posted model is redisplayed.
            return View(model);
        }

        // GET: LaborRates/EditTaskTemplate/5
        public async Task<IActionResult> EditTaskTemplate(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // ThenInclude also loads each link's LaborRate, so the page can show rate details
            // along with the link ids.
            var taskTemplate = await _context.TaskTemplates
                .Include(tt => tt.LaborRates)
                    .ThenInclude(tlr => tlr.LaborRate)
                .FirstOrDefaultAsync(tt => tt.Id == id && tt.OrganizationId == user.OrganizationId);

            if (taskTemplate == null)
            {
                return NotFound();
            }

            // The selectable list holds only active rates, although the template's existing links
            // may still point at a rate that has since been deactivated.
            ViewBag.LaborRates = await _context.LaborRates
                .Where(lr => lr.OrganizationId == user.OrganizationId && lr.IsActive)
                .OrderBy(lr => lr.Name)
                .ToListAsync();

            ViewBag.ItemTemplates = await _context.ItemTemplates
                .Where(it => it.OrganizationId == user.OrganizationId && !it.IsDraft)
                .OrderBy(it => it.Name)
                .ToListAsync();

            // The entity is copied into the view model together with its audit fields and
            // DefaultLaborRateId, and each link keeps its own Id.
            var model = new TaskTemplateViewModel
            {
                Id = taskTemplate.Id,
                Name = taskTemplate.Name,
                Description = taskTemplate.Description,
                Category = taskTemplate.Category,
                EstimatedHoursMin = taskTemplate.EstimatedHoursMin,
                EstimatedHoursMax = taskTemplate.EstimatedHoursMax,
                Instructions = taskTemplate.Instructions,
                SafetyNotes = taskTemplate.SafetyNotes,
                IsActive = taskTemplate.IsActive,
                CreatedDate = taskTemplate.CreatedDate,
                CreatedBy = taskTemplate.CreatedBy,
                ModifiedDate = taskTemplate.ModifiedDate,
                ModifiedBy = taskTemplate.ModifiedBy,
                DefaultLaborRateId = taskTemplate.DefaultLaborRateId,
                LaborRates = taskTemplate.LaborRates.Select(lr => new TaskTemplateLaborRateViewModel
                {
                    Id = lr.Id,
                    LaborRateId = lr.LaborRateId,
                    WorkerCount = lr.WorkerCount,
                    IsLead = lr.IsLead,
                    Notes = lr.Notes
                }).ToList()
            };

            return View(model);
        }

        // POST: LaborRates/EditTaskTemplate/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditTaskTemplate(int id, TaskTemplateViewModel model)
        {
            // A mismatch between the route id and the posted Id is rejected before any lookup.
            if (id != model.Id)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // The links must be loaded here so that the RemoveRange below can find and delete the
            // existing rows.
            var taskTemplate = await _context.TaskTemplates
                .Include(tt => tt.LaborRates)
                .FirstOrDefaultAsync(tt => tt.Id == id && tt.OrganizationId == user.OrganizationId);

            if (taskTemplate == null)
            {
                return NotFound();
            }

            // Remove validation errors for navigation properties
            ModelState.Remove("LaborRates");

            // The same organization check as on create: the count of distinct posted rate ids must
            // equal the count of those ids found in the user's organization.
            if (model.LaborRates != null && model.LaborRates.Any())
            {
                var requestedRateIds = model.LaborRates.Select(lr => lr.LaborRateId).Distinct().ToList();
                var organizationRateCount = await _context.LaborRates
                    .CountAsync(lr => requestedRateIds.Contains(lr.Id) && lr.OrganizationId == user.OrganizationId);
                if (organizationRateCount != requestedRateIds.Count)
                {
                    ModelState.AddModelError("", "One or more selected labor rates could not be found.");
                }
            }

            if (ModelState.IsValid)
            {
                // Update basic properties
                taskTemplate.Name = model.Name;
                // DefaultLaborRateId, CreatedBy and OrganizationId are not copied from the form
                // and keep their stored values.
                taskTemplate.Description = model.Description;
                taskTemplate.Category = model.Category;
                taskTemplate.EstimatedHoursMin = model.EstimatedHoursMin;
                taskTemplate.EstimatedHoursMax = model.EstimatedHoursMax;
                taskTemplate.Instructions = model.Instructions;
                taskTemplate.SafetyNotes = model.SafetyNotes;
                taskTemplate.IsActive = model.IsActive;
                taskTemplate.ModifiedBy = user.Email;

                // Handle labor rates - remove existing and add new ones
                _context.TaskTemplateLaborRates.RemoveRange(taskTemplate.LaborRates);

                // The links are replaced wholesale: every existing row is marked for deletion, and
                // each posted link is added as a new row, ignoring posted link Ids. For example,
                // stored links to rates 3 and 5 with a post of 5 and 8 delete both old rows and
                // insert new rows for 5 and 8 in a single save.
                if (model.LaborRates != null && model.LaborRates.Any())
                {
                    foreach (var lr in model.LaborRates)
                    {
                        // TaskTemplateId is set directly from the loaded template, in addition to
                        // the link being added to its collection.
                        taskTemplate.LaborRates.Add(new TaskTemplateLaborRate
                        {
                            TaskTemplateId = taskTemplate.Id,
                            LaborRateId = lr.LaborRateId,
                            WorkerCount = lr.WorkerCount,
                            IsLead = lr.IsLead,
                            Notes = lr.Notes
                        });
                    }
                }

                try
                {
                    await _context.SaveChangesAsync();
                    TempData["Success"] = "Task template updated successfully!";
                    return RedirectToAction(nameof(Index));
                }
                catch (DbUpdateConcurrencyException)
                {
                    // A missing template gives NotFound, and any other concurrency conflict
                    // propagates.
                    if (!TaskTemplateExists(taskTemplate.Id))
                    {
                        return NotFound();
                    }
                    throw;
                }
            }

            // If we got this far, something failed, redisplay form
            ViewBag.LaborRates = await _context.LaborRates
                .Where(lr => lr.OrganizationId == user.OrganizationId && lr.IsActive)
                .OrderBy(lr => lr.Name)
                .ToListAsync();

            ViewBag.ItemTemplates = await _context.ItemTemplates
                .Where(it => it.OrganizationId == user.OrganizationId && !it.IsDraft)
                .OrderBy(it => it.Name)
                .ToListAsync();

            // Both lists are refilled, as on create, so the redisplayed form can render its
            // selections.
            return View(model);
        }

        // GET: LaborRates/DeleteTaskTemplate/5
        public async Task<IActionResult> DeleteTaskTemplate(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            // The default labor rate is loaded so the confirmation page can show it.
            var taskTemplate = await _context.TaskTemplates
                .Include(tt => tt.DefaultLaborRate)
                .FirstOrDefaultAsync(tt => tt.Id == id && tt.OrganizationId == user.OrganizationId);

            if (taskTemplate == null)
            {
                return NotFound();
            }

            return View(taskTemplate);
        }

        // POST: LaborRates/DeleteTaskTemplate/5
        [HttpPost, ActionName("DeleteTaskTemplate")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteTaskTemplateConfirmed(int id)
        {
            var user = await _userManager.GetUserAsync(User);
            if (user == null)
            {
                return Challenge();
            }

            var taskTemplate = await _context.TaskTemplates
                .FirstOrDefaultAsync(tt => tt.Id == id && tt.OrganizationId == user.OrganizationId);

            if (taskTemplate == null)
            {
                return NotFound();
            }

            // Unlike labor rates, the template row is deleted outright rather than deactivated.
            _context.TaskTemplates.Remove(taskTemplate);
            await _context.SaveChangesAsync();

            TempData["Success"] = "Task template deleted successfully!";
            return RedirectToAction(nameof(Index)); // Redirect to combined view
        }

        /// <summary>
        /// This check is synchronous and ignores the organization; it is used only after a
        /// concurrency failure, to choose between NotFound and rethrowing.
        /// </summary>
        private bool LaborRateExists(int id)
        {
            return _context.LaborRates.Any(e => e.Id == id);
        }

        /// <summary>
        /// Like LaborRateExists, this runs only in the concurrency handler of EditTaskTemplate, and
        /// only the id is checked.
        /// </summary>
        private bool TaskTemplateExists(int id)
        {
            return _context.TaskTemplates.Any(e => e.Id == id);
        }
    }
}
