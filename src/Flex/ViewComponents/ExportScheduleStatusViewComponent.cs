using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Settings;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Flex.ViewComponents;

/// <summary>
/// Renders the export-schedule pill for the given organization.
///
/// <para>The organization id is passed explicitly and the schedule is read from the
/// service for that organization, together with the current viewer's email.</para>
///
/// <para>In a sandbox build no schedule is read; an empty schedule marked as sandbox is
/// rendered instead.</para>
/// </summary>
public class ExportScheduleStatusViewComponent : ViewComponent
{
    private readonly IExportScheduleService _schedules;
    private readonly IConfiguration _configuration;
    private readonly UserManager<ApplicationUser> _userManager;

    public ExportScheduleStatusViewComponent(
        IExportScheduleService schedules,
        IConfiguration configuration,
        UserManager<ApplicationUser> userManager)
    {
        _schedules = schedules;
        _configuration = configuration;
        _userManager = userManager;
    }

    public async Task<IViewComponentResult> InvokeAsync(int organizationId)
    {
        // In a sandbox build neither the user manager nor the schedule service is called, and
        // webHosted is always true whatever Hosting:WebHosted says.
        if (_configuration.GetValue<bool>("Hosting:Sandbox"))
        {
            return View(new ExportScheduleStatusModel(new ExportScheduleView(), IsWebHosted: true, IsSandbox: true));
        }

        // With no user record the schedule is still read, with a null email. A missing
        // Hosting:WebHosted key reads as false.
        var user = await _userManager.GetUserAsync(UserClaimsPrincipal);
        var view = await _schedules.GetAsync(organizationId, DateTime.UtcNow, user?.Email, HttpContext.RequestAborted);

        return View(new ExportScheduleStatusModel(
            view,
            IsWebHosted: _configuration.GetValue<bool>("Hosting:WebHosted"),
            IsSandbox: false));
    }
}
