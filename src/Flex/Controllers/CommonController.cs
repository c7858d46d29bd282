using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers;

/// <summary>
/// Lookups the screens' scripts fetch. GetStates feeds the dashboard's quick new-customer dialog:
/// the organization's selectable states as <c>[{ code, name }]</c>, its blocked states left out.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiController]
public class CommonController : ControllerBase
{
    private readonly IStateService _stateService;
    private readonly UserManager<ApplicationUser> _userManager;

    public CommonController(IStateService stateService, UserManager<ApplicationUser> userManager)
    {
        _stateService = stateService;
        _userManager = userManager;
    }

    [HttpGet("GetStates")]
    public async Task<IActionResult> GetStates()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null) return Unauthorized();

        // The service's list starts with its "-- Select State --" placeholder (empty value); the
        // dialog writes its own, so only the states go out.
        var states = await _stateService.GetAvailableStatesAsync(user.OrganizationId);
        return Ok(states.Where(s => !string.IsNullOrEmpty(s.Value)).Select(s => new { code = s.Value, name = s.Text }));
    }
}
