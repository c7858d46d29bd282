/*
 * Immutable data record of one API request: calling key, route, MCP method and tool, status,
 * duration and time.
 */
namespace Flex.Mcp;

public sealed record McpApiActivity(
    long Id,
    int? ApiKeyId,
    string? KeyName,
    string KeyPrefix,
    string Method,
    string Path,
    string? McpMethod,
    string? McpTool,
    int StatusCode,
    long DurationMs,
    string? RemoteIp,
    DateTime CreatedAt,
    string? AuthFailure = null);
