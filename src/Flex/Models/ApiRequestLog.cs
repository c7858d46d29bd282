/*
 * Holds one logged API request: the organization, key and prefix when known, the method and path,
 * optional MCP method and tool names, any auth failure reason, and the resulting status, duration
 * and client address.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models;

public class ApiRequestLog
{
    
    /// <summary>
    /// Both McpMethod and McpTool take their StringLength limit from this, so both columns cap at
    /// 128 characters.
    /// </summary>
    public const int MaxMcpNameLength = 128;

    public long Id { get; set; }

    public int? OrganizationId { get; set; }

    public int? ApiKeyId { get; set; }

    [StringLength(32)]
    public string? KeyPrefix { get; set; }

    [Required]
    [StringLength(16)]
    public string Method { get; set; } = string.Empty;

    [Required]
    [StringLength(2048)]
    public string Path { get; set; } = string.Empty;

    [StringLength(MaxMcpNameLength)]
    public string? McpMethod { get; set; }

    [StringLength(MaxMcpNameLength)]
    public string? McpTool { get; set; }

    [StringLength(32)]
    public string? AuthFailure { get; set; }

    public int StatusCode { get; set; }

    public long DurationMs { get; set; }

    [StringLength(64)]
    public string? RemoteIp { get; set; }

    public DateTime TimestampUtc { get; set; }
}
