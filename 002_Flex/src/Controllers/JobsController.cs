using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Customers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The jobs screens the rest of the program sends users to: the list (Index) and the job page
/// (Details), which is built by <see cref="JobDetailsViewModelBuilder"/>, and the JSON endpoints the job
/// page's modals call (the people picker, the customer edit and the single-charge discount).
/// </summary>
[Authorize(Policy = "ViewJobs")]
public class JobsController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly JobDetailsViewModelBuilder _builder;
    private readonly IOrganizationSettingsService _orgSettings;
    private readonly IJobWorkflowService _workflow;
    private readonly ICustomerService _customers;
    private readonly IJobPricingService _pricing;
    private readonly IInvoicedLineService _invoicedLines;

    public JobsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager,
        JobDetailsViewModelBuilder builder, IOrganizationSettingsService orgSettings,
        IJobWorkflowService workflow, ICustomerService customers, IJobPricingService pricing, IInvoicedLineService invoicedLines)
    {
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
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
        var jobs = await _context.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.JobStatusDefinition)
            .Where(j => j.OrganizationId == user.OrganizationId)
            .OrderByDescending(j => j.CreatedDate)
            .Take(200)
            .ToListAsync();
        return View(jobs);
    }

    public async Task<IActionResult> Details(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Challenge();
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
        return View(_builder.Build(job, User, settings));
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
        var selected = new List<string>();
        if (jobId.HasValue)
        {
            var job = await _context.Jobs.AsNoTracking().Include(j => j.Assignments)
                .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
            if (job == null) return NotFound(new { success = false, message = "Job not found." });
            selected = job.Assignments.Where(a => !a.IsDeleted)
                .Select(a => a.ScheduleGroupId.HasValue ? a.UserId + "|" + a.ScheduleGroupId : a.UserId).ToList();
        }
        var users = await _context.Users.AsNoTracking()
            .Where(u => u.OrganizationId == user.OrganizationId && u.IsActive)
            .OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ToListAsync();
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
        var job = await _context.Jobs.AsNoTracking()
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
        if (job == null || job.CustomerId != customerId)
            return Json(new { success = false, message = "Job not found." });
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
        if (discountPercent < 0 || discountPercent > 100)
            return Json(new { success = false, message = "Percent must be between 0 and 100." });
        if (discountAmount < 0)
            return Json(new { success = false, message = "Amount cannot be negative." });
        if (discountPercent > 0 && discountAmount > 0)
            return Json(new { success = false, message = "A line carries a percent or an amount, not both." });

        var job = await _context.Jobs.AsSplitQuery()
            .Include(j => j.Items).Include(j => j.LaborItems).Include(j => j.CustomCharges)
            .FirstOrDefaultAsync(j => j.Id == jobId && j.OrganizationId == user.OrganizationId);
        if (job == null) return Json(new { success = false, message = "Job not found." });
        if (job.Status == JobStatus.Cancelled)
            return Json(new { success = false, message = "Cannot modify charges on a cancelled job." });

        var billed = await _invoicedLines.GetBilledLineSetsAsync(job.Id);
        bool isBilled;
        Action apply;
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
            Response.StatusCode = StatusCodes.Status409Conflict;
            return Json(new { success = false, requiresConfirmation = true, message = "This job has a job-level discount." });
        }

        apply();
        if (clearsJobDiscount)
        {
            job.DiscountPercent = null;
            job.DiscountAmount = null;
        }
        _pricing.RecalculateStoredTotals(job);
        job.ModifiedDate = DateTime.UtcNow;
        job.ModifiedBy = user.Email;
        await _context.SaveChangesAsync();
        return Json(new { success = true });
    }
}
