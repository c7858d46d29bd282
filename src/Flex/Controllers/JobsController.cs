/*
 * Serves the jobs list, the new-ticket forms, the job page and the posts and JSON calls made by
 * the job page's dialogs. The controller's own queries filter by the signed-in user's
 * organization, and each action looks that user up again through the UserManager. Form posts hand
 * the work to the workflow, line, status, option and merge services. Their results pass through
 * Back or LineBack, which turn them into a 404 or a redirect to Details, with the outcome left in
 * TempData as Success or Error. The modal endpoints answer with JSON objects carrying success and
 * message instead. Ticket creation sets the status, the origin and the matching system status
 * definition on the request before CreateAsync, and shows the Create form again with the service's
 * error if it fails.
 */
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Customers;
using Flex.ViewModels.Jobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The jobs screens the rest of the program sends users to: the list (Index), the new-ticket screens
/// (Create, StartEstimate) and the job page (Details), which is built by <see cref="JobDetailsViewModelBuilder"/>;
/// the actions the job page's dialogs post to, and the JSON endpoints its modals call (the people picker,
/// the customer edit and the single-charge discount).
/// </summary>
[Authorize(Policy = "ViewJobs")]
public class JobsController : Controller
{
    /// <summary>
    /// Used for the controller's own organization-scoped reads. SaveChangesAsync is called on it
    /// here after AddJobUpdateEntry and after the in-place discount edit in UpdateLineDiscount.
    /// </summary>
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly JobDetailsViewModelBuilder _builder;
    private readonly IOrganizationSettingsService _orgSettings;
    private readonly IJobWorkflowService _workflow;
    private readonly ICustomerService _customers;
    private readonly IJobPricingService _pricing;
    private readonly IInvoicedLineService _invoicedLines;
    private readonly IJobLineService _lines;
    private readonly IJobStatusService _statuses;
    private readonly IEmailService _email;

    /// <summary>
    /// The constructor takes the shared dependencies. The line search, merge and estimate option
    /// services are not taken here; only the actions that use them receive them, through
    /// [FromServices].
    /// </summary>
    public JobsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager,
        JobDetailsViewModelBuilder builder, IOrganizationSettingsService orgSettings,
        IJobWorkflowService workflow, ICustomerService customers, IJobPricingService pricing, IInvoicedLineService invoicedLines,
        IJobLineService lines, IJobStatusService statuses, IEmailService email)
    {
        _lines = lines;
        _statuses = statuses;
        _email = email;
        _context = context;
        _userManager = userManager;
        _builder = builder;
        _orgSettings = orgSettings;
        _workflow = workflow;
        _customers = customers;
        _pricing = pricing;
        _invoicedLines = invoicedLines;
    }

    public async Task<IActionResult> Index()
    {
        // GetUserAsync gives null when the principal has no matching user. Challenge then hands
        // the request to the authentication scheme instead of showing any jobs.
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // A read-only list of the organization's 200 newest jobs by CreatedDate, with the customer
        // and status definition loaded for the view. Older jobs are not listed.
        var jobs = await _context.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.JobStatusDefinition)
            .Where(j => j.OrganizationId == user.OrganizationId)
            .OrderByDescending(j => j.CreatedDate)
            .Take(200)
            .ToListAsync();
        return View(jobs);
    }

    public async Task<IActionResult> Details(int id, string? lineSearch, [FromServices] IJobLineSearchService search)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // AsSplitQuery sends each collection include as its own query, so rows are not multiplied
        // by one large join. Matching on both Id and OrganizationId makes another organization's
        // job id come back as NotFound.
        var job = await _context.Jobs.AsNoTracking().AsSplitQuery()
            .Include(j => j.Customer)
            .Include(j => j.CustomerAddress)
            .Include(j => j.JobStatusDefinition)
            .Include(j => j.Items).ThenInclude(i => i.ItemTemplate)
            .Include(j => j.LaborItems).ThenInclude(l => l.LaborRate)
            .Include(j => j.CustomCharges)
            .Include(j => j.Updates)
            .Include(j => j.Invoices)
            .Include(j => j.Transfers).ThenInclude(t => t.TransferItems)
            .Include(j => j.Assignments).ThenInclude(a => a.User)
            .Include(j => j.Assignments).ThenInclude(a => a.ScheduleGroup)
            .Include(j => j.EstimateOptions).ThenInclude(o => o.Materials)
            .Include(j => j.EstimateOptions).ThenInclude(o => o.LaborItems)
            .Include(j => j.EstimateOptions).ThenInclude(o => o.CustomCharges)
            .Include(j => j.SelectedOption)
            .Include(j => j.PreInspection).ThenInclude(p => p!.Template)
            .Include(j => j.PreInspection).ThenInclude(p => p!.Items)
            .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == user.OrganizationId);
        if (job == null) return NotFound();
        var settings = await _orgSettings.GetAsync(user.OrganizationId);
        // The builder turns the loaded job, the user's claims and the organization settings into
        // the page model. The labor rates and the status list are added after it runs.
        var model = _builder.Build(job, User, settings);
        // The labor dialogs' rates and the Change Status dialog's statuses.
        model.Labor.AvailableLaborRates = await _context.LaborRates.AsNoTracking()
            .Where(r => r.OrganizationId == user.OrganizationId && r.IsActive).OrderBy(r => r.Name).ToListAsync();
        ViewData["JobStatuses"] = await _statuses.GetStatusDefinitionsAsync(user.OrganizationId);
        // The page's "Find items" search: catalog items to add as materials (AddMaterial).
        if (!string.IsNullOrWhiteSpace(lineSearch))
            ViewData["LineSearch"] = await search.SearchAsync(id, user.OrganizationId, lineSearch);
        // ViewData["LineSearch"] is set only when a search term was given, so a blank search shows
        // no results section data.
        return View(model);
    }

    // The REST API's JobsController has actions named Create, Reschedule and Assign too; these carry
    // routes of their own, ordered first, so links and forms naming them resolve here and not to /api/v1/jobs.

    /// <summary>The new-ticket screen: a customer and the work; the job starts as an estimate.</summary>
    [HttpGet("Jobs/Create", Order = -1)]
    [Authorize(Policy = "ManageJobs")]
    public Task<IActionResult> Create() => TicketFormAsync(new CreateJobRequest(), false);

    /// <summary>
    /// The posted ticket starts as Estimated with origin Job. The false flag makes a failure show
    /// the plain form again, without checklists.
    /// </summary>
    [HttpPost("Jobs/Create", Order = -1)]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public Task<IActionResult> Create(CreateJobRequest request) =>
        CreateTicketAsync(request, JobStatus.Estimated, JobCreationOrigin.Job, false);

    /// <summary>
    /// The guided estimate (the setup checklist's link once active pre-inspection checklists exist): the
    /// same form with a checklist, which CreateAsync copies into the job; the job starts its inspection.
    /// </summary>
    [HttpGet]
    [Authorize(Policy = "ManageJobs")]
    public Task<IActionResult> StartEstimate() => TicketFormAsync(new CreateJobRequest(), true);

    /// <summary>
    /// Starts the job at InspectionInProgress with origin Estimate. On failure the form is shown
    /// again with the active checklists loaded.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public Task<IActionResult> StartEstimate(CreateJobRequest request) =>
        CreateTicketAsync(request, JobStatus.InspectionInProgress, JobCreationOrigin.Estimate, true);

    /// <summary>
    /// Shared by both creation posts. The status and origin chosen by the action overwrite whatever
    /// the form posted for those fields, so the posted values for them are never used.
    /// </summary>
    private async Task<IActionResult> CreateTicketAsync(CreateJobRequest request, JobStatus status, JobCreationOrigin origin, bool estimate)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        request.Status = status;
        request.CreatedAs = origin;
        // The organization's system definition for the chosen status. When none exists the id is
        // null and the request goes on without one.
        request.JobStatusDefinitionId = (await _statuses.GetSystemStatusDefinitionAsync(user.OrganizationId, status))?.Id;
        var result = await _workflow.CreateAsync(request, user);
        if (!result.Succeeded)
        {
            // The service's message stands for the form's (an empty customer is "Invalid customer selected.").
            ModelState.Clear();
            // ModelState is cleared first, so the form shows only this one message and not the
            // binding errors of the posted fields. The request keeps its values for the form shown
            // again.
            ModelState.AddModelError(string.Empty, result.ErrorMessage ?? "The job could not be created.");
            return await TicketFormAsync(request, estimate);
        }
        // On success the browser goes to the new job's Details page, with the workflow result's
        // success and warning text.
        return Back(result.JobId, result);
    }

    /// <summary>The ticket form (Views/Jobs/Create) with the organization's customers, job types and, for an estimate, its active checklists.</summary>
    private async Task<IActionResult> TicketFormAsync(CreateJobRequest request, bool estimate)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        var org = user.OrganizationId;
        // Only active customers, as select items with the name as text and the id as value,
        // ordered by name.
        ViewBag.Customers = await _context.Customers.AsNoTracking().Where(c => c.OrganizationId == org && c.IsActive)
            .OrderBy(c => c.Name).Select(c => new SelectListItem(c.Name, c.Id.ToString())).ToListAsync();
        // Job types are passed as plain names, ordered by DisplayOrder and then Name.
        ViewBag.JobTypes = await _context.OrganizationJobTypes.AsNoTracking().Where(t => t.OrganizationId == org && t.IsActive)
            .OrderBy(t => t.DisplayOrder).ThenBy(t => t.Name).Select(t => t.Name).ToListAsync();
        // Checklists are loaded only for the estimate form. The plain form leaves
        // ViewBag.Checklists unset.
        if (estimate)
            ViewBag.Checklists = await _context.EstimatePreInspectionTemplates.AsNoTracking().Where(t => t.OrganizationId == org && t.IsActive)
                .OrderBy(t => t.Name).Select(t => new SelectListItem(t.Name, t.Id.ToString())).ToListAsync();
        // The view is named explicitly, so StartEstimate renders the same Create view as Create.
        return View("Create", request);
    }

    // ---- The job page's dialogs (Views/Jobs/Details/_JobModals): each posts a form and comes back to the job page.

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> Schedule(int id, DateTime scheduledDate, int? durationMinutes, List<string> assignees)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // assignees are the tokens the people picker posts: a user id, or "userId|groupId" for an
        // assignment within a group.
        return Back(id, await _workflow.ScheduleAsync(id, user, scheduledDate, durationMinutes, assignees));
    }

    [HttpPost("Jobs/Reschedule/{id}", Order = -1)]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> Reschedule(int id, DateTime scheduledDate, int? durationMinutes, string? reason)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // RescheduleAsync takes the reason before the duration, which is the reverse of this
        // action's parameter order.
        return Back(id, await _workflow.RescheduleAsync(id, user, scheduledDate, reason, durationMinutes));
    }

    [HttpPost("Jobs/Assign/{id}", Order = -1)]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> Assign(int id, List<string> assignees)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        return Back(id, await _workflow.AssignAsync(id, user, assignees));
    }

    /// <summary>Moves the job to the organization's Completed status; the completion notes are the change's note.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> Complete(int id, string? completionNotes)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // Looks up the system definition for JobStatus.Completed. The change itself goes through
        // the same SetStatusAsync that ChangeStatus uses.
        var completed = await _statuses.GetSystemStatusDefinitionAsync(user.OrganizationId, JobStatus.Completed);
        // Without that definition nothing changes, and the job page shows the error.
        if (completed == null) return Back(id, null, "This organization has no Completed status.");
        return Back(id, await _workflow.SetStatusAsync(id, user, completed.Id, completionNotes));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> ChangeStatus(int id, int statusDefinitionId, string? note)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // statusDefinitionId is one of the definitions Details puts into ViewData["JobStatuses"]
        // for the dialog.
        return Back(id, await _workflow.SetStatusAsync(id, user, statusDefinitionId, note));
    }

    /// <summary>A note on the job's timeline.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> AddUpdate(int jobId, string? description)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // The job's organization is checked here before writing, because AddJobUpdateEntry is
        // given only the job id.
        if (!await _context.Jobs.AnyAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId)) return NotFound();
        // Blank or whitespace-only text leaves the timeline unchanged and returns to the page with
        // an error.
        if (string.IsNullOrWhiteSpace(description)) return Back(jobId, null, "Write the update first.");
        // The text is trimmed. The author is recorded both by email and by display name.
        _workflow.AddJobUpdateEntry(jobId, JobUpdateType.GeneralNote, description.Trim(), user.Email!, JobWorkflowService.UserDisplayName(user));
        await _context.SaveChangesAsync();
        return Back(jobId, "Update added.", null);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> AddLabor(int jobId, AddJobLaborRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // LineBack turns the line service's result into a 404, or into a redirect carrying "Labor
        // added." plus any warning the service returned.
        return LineBack(jobId, await _lines.AddLaborAsync(jobId, request, user, false), "Labor added.");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> EditLabor(int laborItemId, UpdateJobLaborRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // The job id comes from the labor line itself, limited to this organization's jobs. The
        // int? projection makes a missing line give null instead of 0.
        var jobId = await _context.LaborItems.Where(l => l.Id == laborItemId && l.Job!.OrganizationId == user.OrganizationId)
            .Select(l => (int?)l.JobId).FirstOrDefaultAsync();
        if (jobId == null) return NotFound();
        // The redirect goes to the job that owns the line, found above, so the form does not need
        // to post a job id.
        return LineBack(jobId.Value, await _lines.UpdateLaborAsync(laborItemId, request, user, false), "Labor updated.");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> EditMaterial(int jobItemId, UpdateJobItemRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // Same lookup as in EditLabor: the owning job's id, or null when the item is missing or
        // belongs to another organization.
        var jobId = await _context.JobItems.Where(i => i.Id == jobItemId && i.Job!.OrganizationId == user.OrganizationId)
            .Select(i => (int?)i.JobId).FirstOrDefaultAsync();
        if (jobId == null) return NotFound();
        return LineBack(jobId.Value, await _lines.UpdateItemAsync(jobItemId, request, user, false), "Item updated.");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> AddCustomCharge(int jobId, AddJobChargeRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        return LineBack(jobId, await _lines.AddChargeAsync(jobId, request, user, false), "Charge added.");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> EditCustomCharge(int chargeId, UpdateJobChargeRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // The charge's job id is found the same way. A charge outside the organization gives
        // NotFound before the service is called.
        var jobId = await _context.CustomCharges.Where(c => c.Id == chargeId && c.Job!.OrganizationId == user.OrganizationId)
            .Select(c => (int?)c.JobId).FirstOrDefaultAsync();
        if (jobId == null) return NotFound();
        return LineBack(jobId.Value, await _lines.UpdateChargeAsync(chargeId, request, user, false), "Charge updated.");
    }

    /// <summary>A catalog item found by the page's search, added as a material with its quantity.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> AddMaterial(int jobId, AddJobItemRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        return LineBack(jobId, await _lines.AddItemAsync(jobId, request, user, false), "Item added.");
    }

    /// <summary>The Remove Line dialog (lineType "material", "labor" or "charge"), posted by wwwroot/js/Jobs/Details/lineModals.js.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> RemoveLine(int jobId, string? lineType, int lineId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // A null or unknown lineType makes no service call and gives a BadRequest result. LineBack
        // shows that result's message as the page's error.
        return LineBack(jobId, lineType switch
        {
            "material" => await _lines.RemoveItemAsync(lineId, user, false),
            "labor" => await _lines.RemoveLaborAsync(lineId, user, false),
            "charge" => await _lines.RemoveChargeAsync(lineId, user, false),
            _ => JobLineResult.BadRequest("Unknown line type.")
        }, "Line removed.");
    }

    /// <summary>
    /// The Line Note dialog: the note goes through the line's own update (a charge's note is its description);
    /// an empty note clears it.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> SaveLineNote(int jobId, string? lineType, int lineId, string? note)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // A null note is turned into an empty string, so each update request below always carries
        // a note value. The summary's clearing depends on that.
        note ??= "";
        return LineBack(jobId, lineType switch
        {
            "material" => await _lines.UpdateItemAsync(lineId, new UpdateJobItemRequest { Notes = note }, user, false),
            "labor" => await _lines.UpdateLaborAsync(lineId, new UpdateJobLaborRequest { Notes = note }, user, false),
            "charge" => await _lines.UpdateChargeAsync(lineId, new UpdateJobChargeRequest { Description = note }, user, false),
            _ => JobLineResult.BadRequest("Unknown line type.")
        }, "Note saved.");
    }

    /// <summary>
    /// Emails the estimate (its lines and total, with the sender's message) to the address given, through the
    /// email service, and notes it on the timeline. The job page's dialog and the dashboard's job rows post here;
    /// updateCustomerEmail also makes the address the customer's.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> EmailEstimate(int id, string? email, string? message, bool updateCustomerEmail = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // Loaded tracked, with no AsNoTracking. This lets the customer email change below be saved
        // by the SaveChangesAsync at the end.
        var job = await _context.Jobs.AsSplitQuery().Include(j => j.Customer).Include(j => j.Organization)
            .Include(j => j.Items).ThenInclude(i => i.ItemTemplate).Include(j => j.LaborItems).Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == user.OrganizationId);
        if (job == null) return NotFound();
        // A blank address stops the action before anything is changed or sent.
        if (string.IsNullOrWhiteSpace(email)) return Back(id, null, "Email address is required.");
        email = email.Trim();
        // The customer's address is changed only when asked for and when the job has a customer.
        // It is saved only if the send succeeds, because a failed send returns before
        // SaveChangesAsync.
        if (updateCustomerEmail && job.Customer != null)
        {
            job.Customer.Email = email;
            job.Customer.ModifiedDate = DateTime.UtcNow;
            job.Customer.ModifiedBy = user.Email;
            job.Customer.IsPendingSync = true;
        }

        // Text values are HTML-encoded before they go into the markup. Null is encoded as an empty
        // string.
        static string H(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
        var org = job.Organization?.Name ?? "Our Company";
        // Lines that are not deleted, in order: materials, labor, then charges. A material reads
        // as quantity × template name; quantity 2 of a template named Hinge gives "2 × Hinge".
        // Each line's amount is its own stored total.
        var lines = job.Items.Where(i => !i.IsDeleted).Select(i => (Name: i.Quantity + " × " + i.ItemTemplate?.Name, Amount: i.TotalPrice))
            .Concat(job.LaborItems.Where(l => !l.IsDeleted).Select(l => (Name: l.Description, Amount: l.CustomerTotal)))
            .Concat(job.CustomCharges.Where(c => !c.IsDeleted).Select(c => (Name: c.Name, Amount: c.EffectivePrice)));
        // Amounts use the current culture's currency format. The total is the job's stored
        // TotalPrice, not a sum of the lines listed.
        var html = $"<p>Hello {H(job.Customer?.Name ?? "Customer")},</p>"
            + (string.IsNullOrWhiteSpace(message) ? "" : $"<p>{H(message)}</p>")
            + $"<p>Estimate {H(job.JobNumber)}: {H(job.Description)}</p><table>"
            + string.Concat(lines.Select(l => $"<tr><td>{H(l.Name)}</td><td>{l.Amount:C}</td></tr>"))
            + $"</table><p>Total: {job.TotalPrice:C}</p><p>{H(org)}</p>";
        // A false result from the email service returns with an error. No timeline note is added
        // and nothing is saved.
        if (!await _email.SendOrgEmailAsync(job.OrganizationId, email, $"Estimate {job.JobNumber} from {org}", html))
            return Back(id, null, $"Email to {email} could not be sent.");
        // The timeline note records the address used. The save then writes the note and any
        // customer email change together.
        _workflow.AddJobUpdateEntry(id, JobUpdateType.GeneralNote, $"Estimate emailed to {email}", user.Email!, JobWorkflowService.UserDisplayName(user));
        await _context.SaveChangesAsync();
        return Back(id, $"Estimate emailed to {email}.", null);
    }

    /// <summary>Back to the job page, with the outcome as its message.</summary>
    private IActionResult Back(int jobId, string? success, string? error)
    {
        // The error takes precedence: a non-null error sets only TempData["Error"], even when a
        // success text is also given.
        if (error != null) TempData["Error"] = error;
        else TempData["Success"] = success;
        // Every outcome of the page's form posts comes back through this redirect to Details,
        // which reads the TempData message.
        return RedirectToAction(nameof(Details), new { id = jobId });
    }

    /// <summary>
    /// A not-found result gives a 404 instead of a redirect. Otherwise the success and warning
    /// texts are joined with a space and trimmed: "Job assigned." with warning "No email sent."
    /// becomes "Job assigned. No email sent.", and with no warning it stays "Job assigned.".
    /// </summary>
    private IActionResult Back(int jobId, JobWorkflowResult result) => result.NotFound ? NotFound()
        : Back(jobId, (result.SuccessMessage + " " + result.WarningMessage).Trim(), result.ErrorMessage);

    /// <summary>
    /// The error is result.Message whenever the status is not Ok. Back then shows it in place of
    /// the done text, which is done plus any warning, trimmed.
    /// </summary>
    private IActionResult LineBack(int jobId, JobLineResult result, string done) => result.Status == JobEditStatus.NotFound ? NotFound()
        : Back(jobId, (done + " " + result.Warning).Trim(), result.Status == JobEditStatus.Ok ? null : result.Message);

    // ---- Merging tickets and estimate options: the merge, new-option and move dialogs of _JobModals (their script
    // is wwwroot/js/Jobs/Details/mergeAndOptions.js) and each option card's Select button.

    private async Task<ApplicationUser?> JobOwnerAsync(int jobId)
    {
        // Returns the user only when the job belongs to that user's organization. Null covers both
        // a missing user and a missing or foreign job, so callers answer both cases the same way.
        var user = await _userManager.GetUserAsync(User);
        return user != null && await _context.Jobs.AnyAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId) ? user : null;
    }

    /// <summary>This customer's other open tickets, each with why it can't be merged (null when it can).</summary>
    [HttpGet]
    public async Task<IActionResult> GetMergeCandidates(int jobId, [FromServices] IJobMergeService merge)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // The candidates, with their reasons, are returned as JSON exactly as the merge service
        // gives them.
        return Json(await merge.GetMergeCandidatesAsync(jobId, user.OrganizationId));
    }

    /// <summary>Moves the source ticket's lines into this one and cancels the source; the page shows the outcome.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> MergeTicket(int jobId, int sourceJobId, [FromServices] IJobMergeService merge)
    {
        var user = await _userManager.GetUserAsync(User);
        // This is a JSON endpoint, so a missing user gets a JSON failure instead of a Challenge
        // redirect.
        if (user == null) return Json(new { success = false, message = "Unauthorized" });
        var result = await merge.MergeAsync(jobId, sourceJobId, user.OrganizationId, user.Email!, JobWorkflowService.UserDisplayName(user));
        // A successful merge's message is also put into TempData, so it appears on the next page
        // the browser loads.
        if (result.Success) TempData["Success"] = result.Message;
        return Json(new { success = result.Success, message = result.Message });
    }

    /// <summary>A new estimate option (the job then has multiple options); a recommended one is the job's only recommended.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> CreateOption(int jobId, string? name, string? description, bool isRecommended, [FromServices] IJobEstimateOptionService options)
    {
        // A missing user and a job from another organization both get the same "Job not found."
        // answer.
        if (await JobOwnerAsync(jobId) == null) return Json(new { success = false, message = "Job not found." });
        if (string.IsNullOrWhiteSpace(name)) return Json(new { success = false, message = "The Option Name field is required." });
        var option = await options.CreateOptionAsync(jobId, name.Trim(), description);
        // The option is created first. When isRecommended is set, it is then updated with its
        // stored name and description plus true, so recommending goes through the update path.
        if (isRecommended) await options.UpdateOptionAsync(option.Id, option.Name, option.Description, true);
        TempData["Success"] = $"Option {option.Name} created.";
        return Json(new { success = true, id = option.Id });
    }

    /// <summary>
    /// Moves the chosen lines from "base" (the job's own lines) or "option-{id}" to another of them, as the Move
    /// dialog's selects name them; then the job's totals are worked out again.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> MoveOptionLines(int jobId, string? from, string? to, List<int> materialIds, List<int> laborIds, List<int> chargeIds,
        [FromServices] IJobEstimateOptionService options)
    {
        if (await JobOwnerAsync(jobId) == null) return Json(new { success = false, message = "Job not found." });
        // from and to are matched against "option-{id}" strings. from = "option-7" finds option 7,
        // while "base" matches no option and leaves source null.
        var all = await options.GetOptionsForJobAsync(jobId);
        var source = all.FirstOrDefault(o => "option-" + o.Id == from);
        var target = all.FirstOrDefault(o => "option-" + o.Id == to);
        // Rejects a from equal to to, including both null, and any value that is neither "base"
        // nor one of this job's options. After this check, a null source means the base, and so
        // does a null target.
        if (from == to || (from != "base" && source == null) || (to != "base" && target == null))
            return Json(new { success = false, message = "Choose a source and a different destination." });
        // A line moved off the job reaches only an option of its own job (the service checks); a line moved off an
        // option must be one of the source option's.
        var moved = 0;
        // When the source is an option, ids not on that option are dropped by the Where; when it
        // is the base, every id is tried. With source null, target cannot be null, because base to
        // base was rejected above. A non-null service result counts as one moved line, and the
        // (object?) cast gives the branches a common type for that null test.
        foreach (var id in materialIds.Where(id => source == null || source.Materials.Any(m => m.Id == id)))
            moved += (source == null ? await options.MoveJobItemToOptionAsync(id, target!.Id)
                : target == null ? await options.MoveOptionMaterialToJobAsync(id) : (object?)await options.MoveOptionMaterialToOptionAsync(id, target.Id)) != null ? 1 : 0;
        // Labor follows the same three paths as materials: base to option, option to base, and
        // option to option.
        foreach (var id in laborIds.Where(id => source == null || source.LaborItems.Any(l => l.Id == id)))
            moved += (source == null ? await options.MoveLaborItemToOptionAsync(id, target!.Id)
                : target == null ? await options.MoveOptionLaborToJobAsync(id) : (object?)await options.MoveOptionLaborToOptionAsync(id, target.Id)) != null ? 1 : 0;
        // Charges follow the same three paths, checked against the source option's CustomCharges.
        foreach (var id in chargeIds.Where(id => source == null || source.CustomCharges.Any(c => c.Id == id)))
            moved += (source == null ? await options.MoveCustomChargeToOptionAsync(id, target!.Id)
                : target == null ? await options.MoveOptionChargeToJobAsync(id) : (object?)await options.MoveOptionChargeToOptionAsync(id, target.Id)) != null ? 1 : 0;
        // Totals are recalculated once, after all the moves, even when nothing moved.
        await _pricing.RepriceJobAsync(jobId);
        // A null target means the base, shown as "the job": for example, "3 line(s) moved to the
        // job."
        TempData["Success"] = $"{moved} line(s) moved to {target?.Name ?? "the job"}.";
        return Json(new { success = true, moved });
    }

    /// <summary>The customer's choice: the option's lines become the job's.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> SelectOption(int jobId, int optionId, [FromServices] IJobEstimateOptionService options)
    {
        var user = await JobOwnerAsync(jobId);
        if (user == null) return NotFound();
        // A false answer leaves the job as it was and skips the repricing.
        if (!await options.SelectOptionAsync(jobId, optionId, user.Email!))
            return Back(jobId, null, "This option can't be selected (the job's status doesn't allow it, or the option isn't this job's).");
        // Repricing follows the selection, because the job's lines have just been replaced by the
        // option's.
        await _pricing.RepriceJobAsync(jobId);
        return Back(jobId, "Option selected: its lines are now the job's.", null);
    }

    /// <summary>
    /// The people picker of the schedule and assign modals: the organization's active users, its schedule
    /// groups with their members, and the job's current assignees as "userId|groupId" tokens (the values
    /// the picker posts as "assignees").
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAssignmentPicker(int? jobId)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        // Without a jobId, the picker starts with nothing selected.
        var selected = new List<string>();
        if (jobId.HasValue)
        {
            var job = await _context.Jobs.AsNoTracking().Include(j => j.Assignments)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
            if (job == null) return NotFound(new { success = false, message = "Job not found." });
            // Deleted assignments are left out. An assignment within a group becomes
            // "userId|groupId", so user abc in group 4 gives "abc|4"; an assignment without a
            // group is just the user id.
            selected = job.Assignments.Where(a => !a.IsDeleted)
                .Select(a => a.ScheduleGroupId.HasValue ? a.UserId + "|" + a.ScheduleGroupId : a.UserId).ToList();
        }
        // Only active users in the organization, sorted by first name and then last name.
        var users = await _context.Users.AsNoTracking()
            .Where(u => u.OrganizationId == user.OrganizationId && u.IsActive)
            .OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ToListAsync();
        // The groups, and each user's primary group, come from the workflow service. A user who is
        // not in that map gets groupId null.
        var (groups, primaryGroupByUser) = await _workflow.LoadScheduleGroupContextAsync(user.OrganizationId);
        return Json(new
        {
            success = true,
            users = users.Select(u => new
            {
                id = u.Id,
                name = JobWorkflowService.UserDisplayName(u),
                groupId = primaryGroupByUser.TryGetValue(u.Id, out var g) ? g : (int?)null
            }),
            groups = groups.Select(g => new
            {
                id = g.Id,
                name = g.Name,
                color = g.ColorHex,
                parentGroupId = g.ParentGroupId,
                members = g.Members.Where(m => m.User != null && m.User.IsActive).Select(m => m.UserId)
            }),
            selected
        });
    }

    /// <summary>
    /// Saves the edit-customer modal (posted as the form's FormData) to the job's customer through the
    /// customer service.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageCustomers")]
    public async Task<IActionResult> UpdateJobCustomer(int jobId, int customerId, SaveCustomerRequest request)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, message = "Unauthorized" });
        // A read-only check that the job is this organization's and that the posted customerId is
        // that job's customer. Any other customer id gets "Job not found."
        var job = await _context.Jobs.AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
        if (job == null || job.CustomerId != customerId)
            return Json(new { success = false, message = "Job not found." });
        // The SaveCustomerRequest binding and validation errors are joined with spaces into one
        // message.
        if (!ModelState.IsValid)
            return Json(new { success = false, message = string.Join(" ", ModelState.Values.SelectMany(v => v.Errors).Select(e => e.ErrorMessage)) });
        var result = await _customers.UpdateAsync(customerId, request, user.OrganizationId, user.Id);
        if (result.Outcome != CustomerWriteOutcome.Success)
            return Json(new { success = false, message = result.Message ?? string.Join(" ", result.ValidationErrors.Select(e => e.message)) });
        return Json(new { success = true });
    }

    /// <summary>
    /// Sets or clears the discount of one line (lineType "material", "labor" or "charge"): a percent or a
    /// flat amount, never both. A non-zero line discount removes a configured job-level discount, which
    /// the caller must confirm with confirmClearJobDiscount (otherwise requiresConfirmation comes back).
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Authorize(Policy = "ManageJobs")]
    public async Task<IActionResult> UpdateLineDiscount(int jobId, string lineType, int lineId,
        decimal discountPercent, decimal discountAmount, bool confirmClearJobDiscount = false)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Json(new { success = false, message = "Unauthorized" });
        // The range checks run before any database read: percent from 0 to 100, amount 0 or more,
        // and not both above zero. Posting 0 and 0 clears the line's discount.
        if (discountPercent < 0 || discountPercent > 100)
            return Json(new { success = false, message = "Percent must be between 0 and 100." });
        if (discountAmount < 0)
            return Json(new { success = false, message = "Amount cannot be negative." });
        if (discountPercent > 0 && discountAmount > 0)
            return Json(new { success = false, message = "A line carries a percent or an amount, not both." });

        // Loaded tracked, so the line values set by apply and the cleared job discount are saved
        // by the single SaveChangesAsync.
        var job = await _context.Jobs.AsSplitQuery()
            .Include(j => j.Items).Include(j => j.LaborItems).Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
        if (job == null) return Json(new { success = false, message = "Job not found." });
        // A cancelled job is refused before any line is looked up.
        if (job.Status == JobStatus.Cancelled)
            return Json(new { success = false, message = "Cannot modify charges on a cancelled job." });

        // The billed line sets are loaded once and then checked for the one chosen line below. A
        // line already on an invoice cannot change.
        var billed = await _invoicedLines.GetBilledLineSetsAsync(job.Id);
        bool isBilled;
        // apply holds the assignment for the chosen line, so nothing changes until the billed
        // check and the confirmation check have both passed.
        Action apply;
        // lineType is matched case-insensitively, and "item" is accepted as another name for
        // material. A null value falls through to the default.
        switch (lineType?.ToLowerInvariant())
        {
            case "material":
            case "item":
                var item = job.Items.FirstOrDefault(i => i.Id == lineId && !i.IsDeleted);
                if (item == null) return Json(new { success = false, message = "Line not found." });
                isBilled = billed.IsBilled(item);
                apply = () => { item.DiscountPercent = discountPercent; item.DiscountAmount = discountAmount; };
                break;
            case "labor":
                var labor = job.LaborItems.FirstOrDefault(l => l.Id == lineId && !l.IsDeleted);
                if (labor == null) return Json(new { success = false, message = "Line not found." });
                isBilled = billed.IsBilled(labor);
                apply = () => { labor.DiscountPercent = discountPercent; labor.DiscountAmount = discountAmount; };
                break;
            case "charge":
                var charge = job.CustomCharges.FirstOrDefault(c => c.Id == lineId && !c.IsDeleted);
                if (charge == null) return Json(new { success = false, message = "Line not found." });
                isBilled = billed.IsBilled(charge);
                apply = () => { charge.DiscountPercent = discountPercent; charge.DiscountAmount = discountAmount; };
                break;
            default:
                return Json(new { success = false, message = "Unknown line type." });
        }
        if (isBilled)
            return Json(new { success = false, message = "This line is already on an invoice and can't be changed." });

        // The job discount counts as active on its configured fields, as the page's script does.
        var clearsJobDiscount = (discountPercent > 0 || discountAmount > 0)
            && (job.DiscountPercent > 0 || job.DiscountAmount > 0);
        if (clearsJobDiscount && !confirmClearJobDiscount)
        {
            // A 409 with requiresConfirmation lets the page ask the user and post again with
            // confirmClearJobDiscount true. Nothing has been written at this point.
            Response.StatusCode = StatusCodes.Status409Conflict;
            return Json(new { success = false, requiresConfirmation = true, message = "This job has a job-level discount." });
        }

        apply();
        if (clearsJobDiscount)
        {
            // Both job-level fields are set to null, so neither the percent nor the amount stays
            // active.
            job.DiscountPercent = null;
            job.DiscountAmount = null;
        }
        // The stored totals are recalculated in memory on the tracked job, before the one save
        // that writes the line, the job discount and the totals together.
        _pricing.RecalculateStoredTotals(job);
        job.ModifiedDate = DateTime.UtcNow;
        job.ModifiedBy = user.Email;
        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }
}
