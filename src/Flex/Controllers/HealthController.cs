/*
 * Serves anonymous health endpoints under api/Health: ping for a bare liveness answer, check for a
 * full probe, and version. HealthCheck starts its response as "healthy" and fills the Database,
 * Storage and Logging sections in that order. It then derives the overall status: "unhealthy" if
 * the database cannot connect, "degraded" if storage or logging warns. An exception at any point
 * is logged and answered with 503 and the partly filled response. GetApplicationVersion is shared
 * by check and version.
 */
using System.Reflection;
using Flex.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers;

/// <summary>
/// Anonymous access lets external probes call these endpoints without signing in.
/// </summary>
[AllowAnonymous]
[ApiController]
[Route("api/[controller]")]
public class HealthController : ControllerBase
{
    private readonly ApplicationDbContext _context;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<HealthController> _logger;

    public HealthController(
        ApplicationDbContext context,
        IWebHostEnvironment environment,
        ILogger<HealthController> logger)
    {
        _context = context;
        _environment = environment;
        _logger = logger;
    }

    [HttpGet("ping")]
    public IActionResult Ping()
    {
        // Touches neither the database nor the disk, so it only shows that the process answers
        // requests.
        return Ok(new { status = "healthy", timestamp = DateTime.UtcNow });
    }

    [HttpGet("check")]
    public async Task<IActionResult> HealthCheck()
    {
        var healthStatus = new HealthCheckResponse
        {
            Status = "healthy",
            Timestamp = DateTime.UtcNow,
            Version = GetApplicationVersion(),
            Environment = _environment.EnvironmentName
        };

        try
        {
            // Check database connection
            var startTime = DateTime.UtcNow;
            var canConnect = await _context.Database.CanConnectAsync();
            // Wall-clock milliseconds spent around CanConnectAsync.
            var dbResponseTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

            healthStatus.Database = new ComponentHealth
            {
                Status = canConnect ? "healthy" : "unhealthy",
                ResponseTime = dbResponseTime,
            };

            if (canConnect)
            {
                // Try to get some basic stats
                var providerName = _context.Database.ProviderName ?? "Unknown";
                // The provider name is matched by substring in order.
                // "Microsoft.EntityFrameworkCore.SqlServer" becomes "SQL Server", and anything
                // unmatched becomes "Unknown". These details are only set when the connection
                // succeeds.
                var friendlyProviderName = providerName.Contains("SqlServer") ? "SQL Server" : 
                                         providerName.Contains("Sqlite") ? "SQLite" :
                                         providerName.Contains("Npgsql") ? "PostgreSQL" : "Unknown";

                healthStatus.Database.Details = new Dictionary<string, object>
                {
                    ["provider"] = friendlyProviderName
                };
            }

            // Check storage (basic disk space check)
            var driveInfo = new DriveInfo(Path.GetPathRoot(_environment.ContentRootPath) ?? "C:\\");
            // Converts bytes to GiB. For example, 5,368,709,120 / 1,073,741,824 = 5.0. The status
            // compares the unrounded value and is "healthy" only when it is strictly greater than
            // 1.
            var freeSpaceGB = driveInfo.AvailableFreeSpace / (1024.0 * 1024 * 1024);
            
            healthStatus.Storage = new ComponentHealth
            {
                Status = freeSpaceGB > 1 ? "healthy" : "warning",
                Details = new Dictionary<string, object>
                {
                    ["freeSpaceGB"] = Math.Round(freeSpaceGB, 2),
                    ["totalSpaceGB"] = Math.Round(driveInfo.TotalSize / (1024.0 * 1024 * 1024), 2)
                }
            };

            // Check logging directory exists
            var logDir = Path.Combine(_environment.ContentRootPath, "Logs");
            // A missing Logs directory gives "warning", which later makes the overall status
            // "degraded".
            healthStatus.Logging = new ComponentHealth
            {
                Status = Directory.Exists(logDir) ? "healthy" : "warning",
                Details = new Dictionary<string, object>
                {
                    ["logsDirectoryExists"] = Directory.Exists(logDir)
                }
            };

            if (Directory.Exists(logDir))
            {
                // GetFiles with a pattern searches only the top directory, so log files in
                // subfolders are not counted.
                var logFiles = Directory.GetFiles(logDir, "flex-*.log");
                healthStatus.Logging.Details["logFileCount"] = logFiles.Length;
            }

            // Set overall status based on component health
            if (healthStatus.Database?.Status == "unhealthy")
            {
                // "unhealthy" takes precedence over "degraded". It is still returned with 200
                // through Ok, because only an exception produces 503.
                healthStatus.Status = "unhealthy";
            }
            else if (healthStatus.Storage?.Status == "warning" || healthStatus.Logging?.Status == "warning")
            {
                healthStatus.Status = "degraded";
            }

            return Ok(healthStatus);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Health check failed");
            
            healthStatus.Status = "unhealthy";
            healthStatus.Error = ex.Message;
            
            // The 503 body includes whichever components were filled before the throw, plus the
            // exception message.
            return StatusCode(503, healthStatus);
        }
    }

    [HttpGet("version")]
    public IActionResult GetVersion()
    {
        // framework reports the runtime version from Environment.Version, not the application's
        // version.
        return Ok(new
        {
            version = GetApplicationVersion(),
            environment = _environment.EnvironmentName,
            framework = Environment.Version.ToString(),
            timestamp = DateTime.UtcNow
        });
    }

    private string GetApplicationVersion()
    {
        // Reads the informational version attribute of the executing assembly and falls back to a
        // fixed string when it is absent.
        var version = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        
        return version ?? "1.0.0-beta";
    }
}

public class HealthCheckResponse
{
    /// <summary>
    /// HealthCheck always overwrites this default.
    /// </summary>
    public string Status { get; set; } = "unknown";
    public DateTime Timestamp { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    /// <summary>
    /// These three sections stay null when an exception stops the probe before they are assigned.
    /// </summary>
    public ComponentHealth? Database { get; set; }
    public ComponentHealth? Storage { get; set; }
    public ComponentHealth? Logging { get; set; }
    public string? Error { get; set; }
}

public class ComponentHealth
{
    public string Status { get; set; } = "unknown";
    /// <summary>
    /// Only the database section measures this, so it stays 0 for storage and logging.
    /// </summary>
    public double ResponseTime { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so entries such as logFileCount can be added without a null
    /// check.
    /// </summary>
    public Dictionary<string, object> Details { get; set; } = new();
}
