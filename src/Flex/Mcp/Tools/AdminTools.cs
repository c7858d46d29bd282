using System.ComponentModel;
using Flex.Modules;
using Flex.Services;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>A removal request as reported to an MCP caller.</summary>
public sealed record McpAdminRemovalRequest(int Id, string TargetUserId,
    string TargetEmail, string RequestedByUserId, string RequestedByEmail,
    string Action, string NewRole, string Reason, string Status,
    DateTime CreatedUtc, DateTime EffectiveUtc, int DaysRemaining,
    DateTime? ResolvedUtc, string? ResolutionNote);

/// <summary>The outcome of an MCP-initiated removal.</summary>
public sealed record McpAdminRemovalOutcome(McpAdminRemovalRequest Request,
    bool Applied, string Message);
