/*
 * Holds the outcome of one database health check: whether the file exists, whether a connection
 * opened, two row counts and an error message when a step fails.
 */
using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Flex.Services;

public class DatabaseHealthCheckResult
{
    public bool IsHealthy { get; set; }
    public string? DatabasePath { get; set; }
    public bool DatabaseExists { get; set; }
    public bool CanConnect { get; set; }
    public int OrganizationCount { get; set; }
    public int UserCount { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Stamped in UTC when the object is constructed, not when the check finishes.
    /// </summary>
    public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
}
