namespace Flex.ViewModels.Api.V1.Activity;

/// <summary>One row of <c>GET /api/v1/activity</c>: a logged <c>/api/v1</c> or <c>/mcp</c> request.</summary>
public sealed class ApiActivityDto
{
    public long Id { get; init; }
    public int? ApiKeyId { get; init; }
    public string? KeyName { get; init; }
    public string? KeyPrefix { get; init; }
    public string Method { get; init; } = "";
    public string Path { get; init; } = "";
    /// <summary>The MCP method on a <c>/mcp</c> row; null on an ordinary API row.</summary>
    public string? McpMethod { get; init; }
    /// <summary>The tool of an MCP <c>tools/call</c>; null otherwise.</summary>
    public string? McpTool { get; init; }
    public int StatusCode { get; init; }
    public string? AuthFailure { get; init; }
    public long DurationMs { get; init; }
    public string? RemoteIp { get; init; }
    public DateTime CreatedAt { get; init; }
}
