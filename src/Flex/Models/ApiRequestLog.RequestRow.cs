using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

/// <summary>
/// One row per /api/v1 request - the API counterpart of this codebase's audit precedent (LoginHistory,
/// ReportDownloadHistory): a deliberately small record used for build-time/operational checks of which
/// endpoints a key actually calls, not a queryable business log. No sync metadata (matches
/// ReportDownloadHistory) - never synced or exported.
/// </summary>
public class ApiRequestLog
{
    public long Id { get; set; }
    /// <summary>
    /// Nullable so a request whose key failed to resolve can still be logged.
    /// </summary>
    public int? OrganizationId { get; set; }
    public int? ApiKeyId { get; set; }

    [Required]
    [StringLength(16)]
    public string Method { get; set; } = string.Empty;

    [Required]
    [StringLength(2048)]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Records which key was presented even when ApiKeyId is null, because the prefix is readable
    /// without the secret.
    /// </summary>
    [StringLength(32)]
    public string? KeyPrefix { get; set; }

    public int StatusCode { get; set; }
    public long DurationMs { get; set; }

    [StringLength(64)]
    public string? RemoteIp { get; set; }

    public DateTime TimestampUtc { get; set; }
}
