using System.Threading;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Flex.Controllers;

/// <summary>
/// Settings > Scheduled Export: turn on the recurring full-workspace archive, set the
/// schedule / retention / upload destination, trigger a one-off run now and see recent runs.
/// The backing schedule belongs to the caller's own organization.
/// </summary>
[Authorize(Policy = "ManageOrganizations")]
public class ScheduledExportController : Controller
{
    private readonly IExportScheduleService _schedules;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ScheduledExportController> _logger;

    public ScheduledExportController(
        IExportScheduleService schedules,
        UserManager<ApplicationUser> userManager,
        IConfiguration configuration,
        ILogger<ScheduledExportController> logger)
    {
        _schedules = schedules;
        _userManager = userManager;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// True when Flex runs on the hosted server (<c>Hosting:WebHosted</c>). Saving the
    /// schedule and running exports are only allowed there.
    /// </summary>
    private bool IsWebHosted => _configuration.GetValue<bool>("Hosting:WebHosted");

    /// <summary>
    /// True when Flex is running as the demo sandbox (<c>Hosting:Sandbox</c>). Scheduled
    /// Export is disabled there.
    /// </summary>
    private bool IsSandbox => _configuration.GetValue<bool>("Hosting:Sandbox");

    // GET: /ScheduledExport
    [HttpGet]
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        // GetUserAsync returns null when the signed-in principal no longer maps to a stored user.
        // Challenge then sends the caller back to sign in instead of failing on a null
        // organization.
        if (user is null) return Challenge();

        // Sandbox (the demo): the Index view renders the disabled notice on an otherwise
        // empty model.
        if (IsSandbox)
            return View(new ScheduledExportViewModel { IsWebHosted = IsWebHosted, IsSandbox = true });

        // The sandbox branch above returns before this call, so the schedule service is never
        // queried in the demo.
        var current = await _schedules.GetAsync(user.OrganizationId, DateTime.UtcNow, user.Email, ct);
        var model = ScheduledExportViewModel.From(current);
        model.IsWebHosted = IsWebHosted;
        model.IsSandbox = IsSandbox;
        return View(model);
    }

    // POST: /ScheduledExport
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Save(ScheduledExportViewModel model, CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();
        // The hosting check runs before the sandbox check. A sandbox that is also not web hosted
        // therefore gets the not-hosted message.
        if (!IsWebHosted) return NotWebHostedRedirect();
        if (IsSandbox) return SandboxDisabledRedirect();

        // An invalid model never reaches SaveAsync. The generic failure carries no field errors,
        // so the field errors already in ModelState are the ones shown.
        var result = ModelState.IsValid
            ? await _schedules.SaveAsync(user.OrganizationId, model.ToInput(), user.Email, DateTime.UtcNow, ct)
            : ExportScheduleResult.Fail("Please fix the highlighted fields.", null);

        if (result.Succeeded)
        {
            _logger.LogInformation(
                "{Email} saved the scheduled export for organization {OrgId} (enabled: {Enabled}, destination: {Destination})",
                user.Email, user.OrganizationId, model.IsEnabled, model.Destination);
            TempData["Success"] = result.Message;
            return RedirectToAction(nameof(Index));
        }

        foreach (var (key, message) in result.Errors)
            ModelState.AddModelError(key, message);
        // The summary message is added when the result has no field-level errors, as on the
        // invalid-model path. The re-rendered page then always states why the save failed.
        if (result.Errors.Count == 0 || ModelState.ErrorCount == 0)
            ModelState.AddModelError(string.Empty, result.Message);

        // Re-render without echoing secrets back into the page, and reload the stored run
        // history so the status panel isn't blank after a validation failure.
        model.WithoutSecrets();
        // The posted form does not carry the stored status, so it is fetched again here.
        model.Current = await _schedules.GetAsync(user.OrganizationId, DateTime.UtcNow, user.Email, ct);
        model.IsWebHosted = IsWebHosted;
        model.IsSandbox = IsSandbox;
        return View("Index", model);
    }

    // POST: /ScheduledExport/RunNow
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RunNow(CancellationToken ct)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user is null) return Challenge();
        if (!IsWebHosted) return NotWebHostedRedirect();
        if (IsSandbox) return SandboxDisabledRedirect();

        // The outcome goes through TempData and a redirect, so refreshing the page does not post a
        // second run request.
        var result = await _schedules.RequestRunAsync(user.OrganizationId, DateTime.UtcNow, ct);
        TempData[result.Succeeded ? "Success" : "Error"] = result.Message;
        return RedirectToAction(nameof(Index));
    }

    // GET: /export-download/{token}
    // Short download URL for a scheduled-export ZIP, resolved from the token in the URL.
    // Anonymous: holding a valid token is the authentication. An invalid / expired token
    // returns 404 with the LinkExpired view.
    [AllowAnonymous]
    [HttpGet("/export-download/{token}")]
    public async Task<IActionResult> Download(
        string token, [FromServices] IExportDownloadLinkService links, CancellationToken ct)
    {
        // no-store keeps browsers and proxies from caching either the ZIP or the expired-link page
        // for a token URL.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["Referrer-Policy"] = "no-referrer";       // the token is in the URL — keep it off Referer headers
        Response.Headers["X-Robots-Tag"] = "noindex, nofollow";

        // A null result covers both unknown and expired tokens. Expiry is judged against the
        // current UTC time.
        var file = await links.ResolveAsync(token, DateTime.UtcNow, ct);
        if (file is null)
        {
            // The status is set before returning the view, so the link page is served as a 404 and
            // not a 200.
            Response.StatusCode = StatusCodes.Status404NotFound;
            return View("LinkExpired");
        }

        _logger.LogInformation("Scheduled export download link used ({FileName}, {Size} bytes)",
            file.FileName, file.SizeBytes);
        // Range processing lets an interrupted download of a large archive resume.
        return PhysicalFile(file.FullPath, "application/zip", file.FileName, enableRangeProcessing: true);
    }

    /// <summary>
    /// The message is put in TempData because it has to survive the redirect to Index.
    /// </summary>
    private IActionResult NotWebHostedRedirect()
    {
        TempData["Error"] = "Scheduled exports are set up on the hosted server.";
        return RedirectToAction(nameof(Index));
    }

    private IActionResult SandboxDisabledRedirect()
    {
        TempData["Error"] = "Scheduled export isn't available in the demo sandbox.";
        return RedirectToAction(nameof(Index));
    }
}
