using Flex.Models;

namespace Flex.ViewModels.Settings;

/// <summary>Maps a POST's fields onto the export-schedule write model.</summary>
public sealed class ExportScheduleInput
{
    public bool IsEnabled { get; set; }
    public ExportScheduleFrequency Frequency { get; set; }
    /// <summary>
    /// Unposted fields keep these initializers, so a bare form binds to 02:00 UTC, Monday and
    /// email-link delivery.
    /// </summary>
    public int HourUtc { get; set; } = 2;
    public DayOfWeek WeeklyDay { get; set; } = DayOfWeek.Monday;
    public ExportDestinationKind Destination { get; set; } = ExportDestinationKind.EmailLink;

    // SFTP.
    public string? SftpHost { get; set; }
    /// <summary>
    /// Defaults to the standard SSH port.
    /// </summary>
    public int SftpPort { get; set; } = 22;
    public string? SftpUsername { get; set; }
    /// <summary>
    /// Left unposted, this binds to the enum's zero member.
    /// </summary>
    public SftpAuthMethod SftpAuth { get; set; }
    public string? SftpPassword { get; set; }
    public string? SftpPrivateKey { get; set; }
    public string? SftpPrivateKeyPassphrase { get; set; }
    public string? SftpRemoteDirectory { get; set; }
    public bool ResetSftpHostKey { get; set; }

    // S3.
    public string? S3EndpointUrl { get; set; }
    public string? S3Region { get; set; }
    public string? S3Bucket { get; set; }
    public string? S3Prefix { get; set; }
    public string? S3AccessKeyId { get; set; }
    public string? S3SecretAccessKey { get; set; }

    public string? EmailTo { get; set; }
}

/// <summary>Query filters for the API activity listing.</summary>
public sealed class ApiActivityQuery
{
    public int? ApiKeyId { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }

    /// <summary>HTTP status class filter; null = every status.</summary>
    public int? StatusClass { get; set; }

    /// <summary>Substring of method or path.</summary>
    public string? Search { get; set; }

    /// <summary>
    /// Takes the previous page's NextAfterId; the cursor is an entry Id, so rows logged meanwhile
    /// do not shift later pages.
    /// </summary>
    public long? AfterId { get; set; }
    /// <summary>
    /// False by default, so pages run oldest first; keep it fixed while following one cursor.
    /// </summary>
    public bool NewestFirst { get; set; }
    public int Limit { get; set; } = 50;
}

/// <summary>One row of the API activity log, for display and drill-down.</summary>
public sealed class ApiActivityEntry
{
    // The keyset-paging key.
    public long Id { get; init; }
    /// <summary>
    /// Nullable, so a row need not belong to any key.
    /// </summary>
    public int? ApiKeyId { get; init; }
    public string? KeyName { get; init; }
    public string? KeyPrefix { get; init; }
    public string Method { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>The MCP method (initialize, tools/call, ...) on a <c>/mcp</c> row.
    /// Null on every ordinary API row.</summary>
    public string? McpMethod { get; init; }
    /// <summary>The MCP tool an MCP <c>tools/call</c> row ran; null otherwise.</summary>
    public string? McpTool { get; init; }
    public int StatusCode { get; init; }
    public string? AuthFailure { get; init; }
    public long DurationMs { get; init; }
    public string? RemoteIp { get; init; }
    public DateTime TimestampUtc { get; init; }
}

/// <summary>A keyset page of activity.</summary>
public sealed class ApiActivityPage
{
    /// <summary>
    /// Empty rather than null when no row matches.
    /// </summary>
    public IReadOnlyList<ApiActivityEntry> Items { get; init; } = Array.Empty<ApiActivityEntry>();

    /// <summary>Pass as AfterId for the next page; null once exhausted.</summary>
    public long? NextAfterId { get; init; }
}

/// <summary>An API key as the filter dropdown offers it.</summary>
public sealed record ApiActivityKeyOption(int Id, string Name, string Prefix, bool IsRevoked);
