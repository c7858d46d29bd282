/*
 * Protects the database around application updates: it locates the live database file, copies it
 * to a versioned, timestamped backup, checks that it opens and can be queried, and prunes old
 * backups. All paths are fixed once in the constructor, the current one from the DefaultConnection
 * string and the expected file and Backups folder under LocalApplicationData\Flex. Backup, health
 * check and cleanup log their failures and return null, an unhealthy result or nothing instead of
 * throwing. The health check creates its own DI scope, so each call gets a fresh
 * ApplicationDbContext.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public interface IUpdateSafetyService
{
    string GetExpectedProductionDbPath();
    string GetCurrentDbPath();
    bool IsDbPathValid();
    Task<string?> CreatePreUpdateBackupAsync(string version);
    Task<DatabaseHealthCheckResult> CheckDatabaseHealthAsync();
    void CleanupOldBackups(int keepCount = 5);
}

public class UpdateSafetyService : IUpdateSafetyService
{
    private readonly ILogger<UpdateSafetyService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Resolved once from configuration; later configuration changes are not seen.
    /// </summary>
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

        // Falls back to a relative flex.db; %VAR% tokens are expanded, then the literal Data
        // Source= prefix is removed, and a relative result resolves against the current working
        // directory.
        var connectionString = _configuration.GetConnectionString("DefaultConnection") ?? "Data Source=flex.db";
        connectionString = Environment.ExpandEnvironmentVariables(connectionString);
        _currentDbPath = Path.GetFullPath(connectionString.Replace("Data Source=", ""));

        _expectedProductionDbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Flex", "FlexDB.db");

        _backupDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Flex", "Backups");
    }

    public string GetExpectedProductionDbPath() => _expectedProductionDbPath;

    public string GetCurrentDbPath() => _currentDbPath;

    public bool IsDbPathValid()
    {
        var envMode = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        if (envMode != "Production")
        {
            return true;
        }

        // Compares full file paths case-insensitively, whereas StartupSafetyChecks compares only
        // the directory.
        var normalizedCurrent = Path.GetFullPath(_currentDbPath).ToLowerInvariant();
        var normalizedExpected = Path.GetFullPath(_expectedProductionDbPath).ToLowerInvariant();

        return normalizedCurrent == normalizedExpected;
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed Task; null means no usable backup
    /// exists.
    /// </summary>
    public Task<string?> CreatePreUpdateBackupAsync(string version)
    {
        try
        {
            if (!File.Exists(_currentDbPath))
            {
                _logger.LogWarning("Cannot create backup - database file does not exist: {Path}", _currentDbPath);
                return Task.FromResult<string?>(null);
            }

            Directory.CreateDirectory(_backupDirectory);

            // Local time to the second; with overwrite false, a second backup of the same version
            // within the same second throws and the catch returns null.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // Version 1.2.3+abc gives a name beginning FlexDB_backup_v1-2-3_abc_ followed by the
            // timestamp.
            var safeVersion = version.Replace(".", "-").Replace("+", "_");
            var backupFileName = $"FlexDB_backup_v{safeVersion}_{timestamp}.db";
            var backupPath = Path.Combine(_backupDirectory, backupFileName);

            File.Copy(_currentDbPath, backupPath, overwrite: false);

            var backupInfo = new FileInfo(backupPath);
            // A zero-length copy counts as failure, though that empty file stays on disk.
            if (!backupInfo.Exists || backupInfo.Length == 0)
            {
                _logger.LogError("Backup verification failed - file is missing or empty: {Path}", backupPath);
                return Task.FromResult<string?>(null);
            }

            _logger.LogInformation("Pre-update backup created: {BackupPath} ({Size} bytes)",
                backupPath, backupInfo.Length);

            return Task.FromResult<string?>(backupPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create pre-update backup");
            return Task.FromResult<string?>(null);
        }
    }

    public async Task<DatabaseHealthCheckResult> CheckDatabaseHealthAsync()
    {
        var result = new DatabaseHealthCheckResult
        {
            DatabasePath = _currentDbPath,
            DatabaseExists = File.Exists(_currentDbPath)
        };

        // No context is opened for a missing file; CanConnect and both counts keep their defaults.
        if (!result.DatabaseExists)
        {
            result.IsHealthy = false;
            result.ErrorMessage = "Database file does not exist";
            return result;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            result.CanConnect = await context.Database.CanConnectAsync();

            // IsHealthy becomes true only after both counts succeed; an exception from either
            // query lands in the catch, which resets CanConnect to false.
            if (result.CanConnect)
            {
                result.OrganizationCount = await context.Organizations.CountAsync();
                result.UserCount = await context.Users.CountAsync();
                result.IsHealthy = true;
            }
            else
            {
                // IsHealthy keeps its default of false here.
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

    public void CleanupOldBackups(int keepCount = 5)
    {
        try
        {
            if (!Directory.Exists(_backupDirectory))
            {
                return;
            }

            // Only names matching the backup pattern are considered; sorted newest first by
            // creation time, the first keepCount survive and the rest are deleted, so a keepCount
            // of zero or less deletes every match.
            var backupFiles = Directory.GetFiles(_backupDirectory, "FlexDB_backup_*.db")
                .OrderByDescending(f => File.GetCreationTime(f))
                .Skip(keepCount)
                .ToList();

            foreach (var file in backupFiles)
            {
                // Each delete has its own catch so one locked file does not stop removal of the
                // rest.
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
