using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flex.Data;
using Flex.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

/// <summary>
/// Interface for update safety operations.
/// </summary>
public interface IUpdateSafetyService
{
    /// <summary>
    /// Gets the expected production database path.
    /// </summary>
    string GetExpectedProductionDbPath();

    /// <summary>
    /// Gets the current database path from configuration.
    /// </summary>
    string GetCurrentDbPath();

    /// <summary>
    /// Validates that the current database path is the expected production path.
    /// Returns false if there's a problem (would create an orphan database).
    /// </summary>
    bool IsDbPathValid();

    /// <summary>
    /// Creates a backup of the current database before an update.
    /// </summary>
    /// <param name="version">The version being updated to</param>
    /// <returns>Path to the backup file, or null if backup failed</returns>
    Task<string> CreatePreUpdateBackupAsync(string version);

    /// <summary>
    /// Performs a health check on the database and reports whether it is
    /// healthy and ready for use.
    /// </summary>
    Task<DatabaseHealthCheckResult> CheckDatabaseHealthAsync();

    /// <summary>
    /// Cleans up old backup files, keeping only the most recent N backups.
    /// </summary>
    void CleanupOldBackups(int keepCount = 5);
}

/// <summary>
/// Service for ensuring updates are safe and won't corrupt the database.
/// Handles backups, path validation, and health checks.
/// </summary>
public class UpdateSafetyService : IUpdateSafetyService
{
    private readonly ILogger<UpdateSafetyService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly string _currentDbPath;
    private readonly string _expectedProductionDbPath;
    private readonly string _backupDirectory;

    public UpdateSafetyService(
        ILogger<UpdateSafetyService> logger,
        IConfiguration configuration,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _configuration = configuration;
        _scopeFactory = scopeFactory;

        // Get the current connection string
        var connectionString = _configuration.GetConnectionString("DefaultConnection")
            ?? "Data Source=flex.db";
        // Expanding environment variables lets the configured connection string use tokens such as
        // %LOCALAPPDATA%. They are resolved once, when the service is constructed.
        connectionString = Environment.ExpandEnvironmentVariables(connectionString);
        // Only the literal "Data Source=" text is removed. A relative result such as "flex.db" is
        // resolved against the process's current directory, so the same setting can point at
        // different files depending on where the app is launched.
        _currentDbPath = Path.GetFullPath(connectionString.Replace("Data Source=", ""));

        // Determine the expected production database path
        _expectedProductionDbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Flex",
            "FlexDB.db"
        );

        // Determine the backup directory
        _backupDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Flex",
            "Backups"
        );
    }

    public string GetExpectedProductionDbPath() => _expectedProductionDbPath;

    public string GetCurrentDbPath() => _currentDbPath;

    public bool IsDbPathValid()
    {
        // If we're in production environment, the database should be in %LOCALAPPDATA%\Flex
        var environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        // The check applies only when the variable is exactly "Production", compared
        // case-sensitively. An unset or empty value, or any other value, passes.
        if (environment != "Production")
        {
            // Not in production mode, any path is fine
            return true;
        }

        // Lower-casing both full paths makes the match case-insensitive. The whole file path must
        // match, name included, not just the folder.
        var normalizedCurrentPath = Path.GetFullPath(_currentDbPath).ToLowerInvariant();
        var normalizedExpectedPath = Path.GetFullPath(_expectedProductionDbPath).ToLowerInvariant();

        return normalizedCurrentPath == normalizedExpectedPath;
    }

    /// <summary>
    /// The work is synchronous and the method returns an already-completed task. It never throws: a
    /// missing database, a failed check, or any exception (including a null version) all come back
    /// as null.
    /// </summary>
    public Task<string> CreatePreUpdateBackupAsync(string version)
    {
        try
        {
            if (!File.Exists(_currentDbPath))
            {
                _logger.LogWarning("Cannot create backup - database file does not exist: {Path}", _currentDbPath);
                return Task.FromResult<string>(null);
            }

            // Ensure backup directory exists
            Directory.CreateDirectory(_backupDirectory);

            // Create backup filename with timestamp and version
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // For example, version "1.2.3+abc" becomes "1-2-3_abc", giving
            // FlexDB_backup_v1-2-3_abc_<timestamp>.db.
            var safeVersion = version.Replace(".", "-").Replace("+", "_");
            // CleanupOldBackups finds backups by the pattern "FlexDB_backup_*.db", so renamed
            // files would never be pruned. The timestamp uses local time to the second. A second
            // backup of the same version within the same second makes File.Copy throw, because
            // overwrite is false, so the result is null.
            var backupFileName = $"FlexDB_backup_v{safeVersion}_{timestamp}.db";
            var backupPath = Path.Combine(_backupDirectory, backupFileName);

            // Copy the database file
            File.Copy(_currentDbPath, backupPath, overwrite: false);

            // Verify the backup
            var backupInfo = new FileInfo(backupPath);
            // Only existence and non-zero length are checked. The copied contents are not compared
            // with the source.
            if (!backupInfo.Exists || backupInfo.Length == 0)
            {
                _logger.LogError("Backup verification failed - file is missing or empty: {Path}", backupPath);
                return Task.FromResult<string>(null);
            }

            _logger.LogInformation("Pre-update backup created: {BackupPath} ({Size} bytes)",
                backupPath, backupInfo.Length);

            return Task.FromResult(backupPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create pre-update backup");
            return Task.FromResult<string>(null);
        }
    }

    /// <summary>
    /// IsHealthy becomes true only after connecting and both counts succeed. The count values
    /// themselves do not affect it, so zero organizations still reports healthy.
    /// </summary>
    public async Task<DatabaseHealthCheckResult> CheckDatabaseHealthAsync()
    {
        var result = new DatabaseHealthCheckResult
        {
            DatabasePath = _currentDbPath,
            DatabaseExists = File.Exists(_currentDbPath)
        };

        // Returning here skips opening a context, so CanConnect stays false.
        if (!result.DatabaseExists)
        {
            result.IsHealthy = false;
            result.ErrorMessage = "Database file does not exist";
            return result;
        }

        try
        {
            // Create a scoped context for health check
            using var scope = _scopeFactory.CreateScope();
            // The fresh scope gives a context of its own, which is disposed when the try block
            // ends.
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Check if we can connect
            result.CanConnect = await context.Database.CanConnectAsync();

            if (result.CanConnect)
            {
                // Try to read critical data
                result.OrganizationCount = await context.Organizations.CountAsync();
                result.UserCount = await context.Users.CountAsync();
                result.IsHealthy = true;
            }
            else
            {
                // IsHealthy is left at its default of false.
                result.ErrorMessage = "Cannot connect to database";
            }
        }
        catch (Exception ex)
        {
            result.IsHealthy = false;
            result.CanConnect = false;
            result.ErrorMessage = $"Database error: {ex.Message}";
            _logger.LogError(ex, "Database health check failed");
        }

        return result;
    }

    /// <summary>
    /// A keepCount of zero or less deletes every matching backup, because Skip treats a negative
    /// count as zero.
    /// </summary>
    public void CleanupOldBackups(int keepCount = 5)
    {
        try
        {
            if (!Directory.Exists(_backupDirectory))
                return;

            // Files are ordered by creation time on disk, not by the timestamp in their names.
            var backupFiles = Directory.GetFiles(_backupDirectory, "FlexDB_backup_*.db")
                .OrderByDescending(f => File.GetCreationTime(f))
                .ToList();

            // Keep only the most recent backups
            var filesToDelete = backupFiles.Skip(keepCount).ToList();

            foreach (var file in filesToDelete)
            {
                // Each file gets its own try, so one file that cannot be deleted does not stop the
                // rest. The outer catch means cleanup never throws to the caller.
                try
                {
                    File.Delete(file);
                    _logger.LogInformation("Deleted old backup: {BackupFile}", file);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete old backup: {BackupFile}", file);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup old backups");
        }
    }
}
