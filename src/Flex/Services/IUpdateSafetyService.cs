using System.Threading.Tasks;

namespace Flex.Services;

    /// <summary>
    /// Interface for update safety and database protection services
    /// </summary>
    public interface IUpdateSafetyService
    {
        /// <summary>
        /// Creates a backup of the database before applying updates
        /// </summary>
        /// <param name="version">The version/tag being updated to</param>
        /// <returns>Path to the backup file</returns>
        Task<string> CreatePreUpdateBackupAsync(string version);

        /// <summary>
        /// Checks database integrity and identifies potential issues
        /// </summary>
        /// <returns>Database health check results</returns>
        Task<DatabaseHealthCheckResult> CheckDatabaseHealthAsync();

        /// <summary>
        /// Gets the expected production database path
        /// </summary>
        /// <returns>The full path to the production database</returns>
        string GetExpectedProductionDbPath();

        /// <summary>
        /// Gets the current database path being used
        /// </summary>
        /// <returns>The current database path</returns>
        string GetCurrentDbPath();

        /// <summary>
        /// Verifies that the production database path is being used
        /// </summary>
        /// <returns>True if using the correct production database path</returns>
        bool IsDbPathValid();

        /// <summary>
        /// Cleans up old backup files, keeping only the most recent ones
        /// </summary>
        /// <param name="keepCount">Number of recent backups to keep</param>
        void CleanupOldBackups(int keepCount = 5);
    }
