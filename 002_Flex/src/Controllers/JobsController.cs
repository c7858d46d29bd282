using Flex.Data;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// The jobs screens the rest of the program sends users to: the list (Index) and the job page
/// (Details), which is built by <see cref="JobDetailsViewModelBuilder"/>.
/// </summary>
[Authorize(Policy = "ViewJobs")]
public class JobsController : Controller
{
    private readonly ApplicationDbContext _context;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly JobDetailsViewModelBuilder _builder;
    private readonly IOrganizationSettingsService _orgSettings;

    public JobsController(ApplicationDbContext context, UserManager<ApplicationUser> userManager,
        JobDetailsViewModelBuilder builder, IOrganizationSettingsService orgSettings)
    {
        _context = context;
        _userManager = userManager;
        _builder = builder;
        _orgSettings = orgSettings;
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
}
