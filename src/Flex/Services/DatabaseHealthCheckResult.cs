using System;

namespace Flex.Services;

/// <summary>
/// Result of a database health check.
/// </summary>
public class DatabaseHealthCheckResult
{
    /// <summary>
    /// True if the database check passed.
    /// </summary>
    public bool IsHealthy { get; set; }

    /// <summary>
    /// When the check was performed.
    /// </summary>
    public DateTime CheckedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Full path to the database file being used.
    /// </summary>
    public string DatabasePath { get; set; }

    /// <summary>
    /// True if the database file exists.
    /// </summary>
    public bool DatabaseExists { get; set; }

    /// <summary>
    /// True if EF Core can connect to the database.
    /// </summary>
    public bool CanConnect { get; set; }

    /// <summary>
    /// Number of organizations in the database (should be >= 1 for a properly initialized DB).
    /// </summary>
    public int OrganizationCount { get; set; }

    /// <summary>
    /// Number of users in the database (should be >= 1 for a properly initialized DB).
    /// </summary>
    public int UserCount { get; set; }

    /// <summary>
    /// Error message if the health check failed.
    /// </summary>
    public string ErrorMessage { get; set; }
}
