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

[McpServerToolType]
public sealed class CapabilityTools(IMcpCallerContext caller, IModuleService modules)
{
    private readonly IMcpCallerContext _caller = caller;
    private readonly IModuleService _modules = modules;

    [McpServerTool(Name = "get_org_capabilities", ReadOnly = true, OpenWorld = false)]
    [Description("List the modules active for the caller's organization and the permissions granted to the presented API key. Any valid key may call this; use it to discover which other tools will be allowed before calling them.")]
    public async Task<McpOrgCapabilities> GetOrgCapabilities(CancellationToken ct)
    {
        var active = await _modules.GetActiveModuleKeysAsync(_caller.OrganizationId, ct);
        // Every catalog module is listed, inactive ones included; a module is flagged active only
        // when its key is in this organization's active set.
        var modules = ModuleCatalog.Modules
            .Select(m => new McpModuleInfo(m.Key, m.Name, active.Contains(m.Key))).ToList();
        // Permissions come from the caller context, so they describe the presented key, not
        // everything the organization could grant.
        return new McpOrgCapabilities(modules, _caller.Permissions);
    }
}
