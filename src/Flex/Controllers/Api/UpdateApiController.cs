using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Flex.Services;

namespace Flex.Controllers.Api;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class UpdateApiController : ControllerBase
{
    private readonly IUpdateService _updateService;
    private readonly IDeviceRegistrationService _deviceRegistrationService;
    private readonly ILogger<UpdateApiController> _logger;

    public UpdateApiController(
        IUpdateService updateService,
        IDeviceRegistrationService deviceRegistrationService,
        ILogger<UpdateApiController> logger)
    {
        _updateService = updateService;
        _deviceRegistrationService = deviceRegistrationService;
        _logger = logger;
    }

    /// <summary>
    /// Get the current update status and version
    /// </summary>
    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        return Ok(new
        {
            currentVersion = _updateService.GetCurrentVersion(),
            isUpdating = _updateService.IsUpdateInProgress,
            status = _updateService.CurrentStatus
        });
    }

    /// <summary>
    /// Receive update notification from HQ and start the update process
    /// </summary>
    [HttpPost("start")]
    public async Task<IActionResult> StartUpdate([FromBody] UpdateAvailableNotification notification)
    {
        if (notification == null || string.IsNullOrEmpty(notification.Version))
        {
            return BadRequest(new { error = "Invalid update notification" });
        }

        _logger.LogInformation(
            "Received update request for version {Version}",
            notification.Version);

        var result = await _updateService.StartUpdateAsync(notification);

        if (result.Success)
        {
            return Ok(new
            {
                success = true,
                message = "Update started",
                currentVersion = _updateService.GetCurrentVersion(),
                targetVersion = notification.Version
            });
        }

        if (result.AlreadyUpdating)
        {
            return Ok(new
            {
                success = false,
                alreadyUpdating = true,
                message = "Update already in progress"
            });
        }

        if (result.AlreadyOnVersion)
        {
            return Ok(new
            {
                success = false,
                alreadyOnVersion = true,
                message = "Already on this version"
            });
        }

        if (result.InsufficientDiskSpace)
        {
            return Ok(new
            {
                success = false,
                insufficientDiskSpace = true,
                error = result.Error
            });
        }

        return Ok(new
        {
            success = false,
            error = result.Error ?? "Unknown error"
        });
    }

    /// <summary>
    /// Receive cancellation signal from HQ
    /// </summary>
    [HttpPost("cancel")]
    public IActionResult CancelUpdate()
    {
        _updateService.CancelUpdate();
        return Ok(new { success = true, message = "Update cancelled" });
    }

    /// <summary>
    /// Apply a staged update immediately (called by HQ)
    /// </summary>
    [HttpPost("apply-now")]
    public async Task<IActionResult> ApplyUpdateNow()
    {
        await _updateService.ApplyUpdateNowAsync();
        return Ok(new { success = true, message = "Update applied" });
    }

    /// <summary>
    /// Get current version (public endpoint for version checks)
    /// </summary>
    [HttpGet("version")]
    [AllowAnonymous]
    public IActionResult GetVersion()
    {
        return Ok(new { version = _updateService.GetCurrentVersion() });
    }

    /// <summary>
    /// Server-side proxy for installer downloads, so browsers that block direct cross-origin
    /// downloads can still fetch installers. The browser hits this endpoint instead (same-origin),
    /// and this endpoint downloads the file using the device API token and streams it back.
    /// </summary>
    [HttpGet("download")]
    public async Task<IActionResult> DownloadInstaller(
        [FromQuery] string url,
        [FromQuery] string filename)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(filename))
        {
            return BadRequest(new { error = "url and filename are required" });
        }

        // Installers come from the update server this install syncs with; no other host is fetched.
        if (!UpdateService.IsBackendUrl(url))
        {
            return BadRequest(new { error = "url must point to the update server" });
        }

        try
        {
            var apiToken = _deviceRegistrationService.GetRegistrationInfo()?.ApiToken;
            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(10);
            if (!string.IsNullOrEmpty(apiToken))
            {
                httpClient.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            }

            // HttpCompletionOption.ResponseHeadersRead so the body stream stays open for streaming.
            var response = await httpClient.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Remote download failed: {StatusCode} for {Url}", response.StatusCode, url);
                return StatusCode((int)response.StatusCode, new { error = $"Remote download failed" });
            }

            var stream = await response.Content.ReadAsStreamAsync();
            return File(stream, "application/octet-stream", filename);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to proxy installer download");
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Download failed" });
        }
    }
}
