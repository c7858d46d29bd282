/*
 * Answers get_org_capabilities by pairing every module in ModuleCatalog.Modules with whether its
 * key is among the organization's active module keys, and returns the key's permissions exactly as
 * the caller context holds them.
 */
using System.ComponentModel;
using System.Linq;

using Flex.Modules;
using Flex.Services;

using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Capability discovery. Any valid key may call this tool, so an agent can
/// learn what else it may use before trying it.
/// </summary>
[McpServerToolType]
public sealed class CapabilityTools
{
    private readonly IMcpCallerContext _caller;
    private readonly IModuleService _modules;

    public CapabilityTools(IMcpCallerContext caller, IModuleService modules)
    {
        _caller = caller;
        _modules = modules;
    }

    [McpServerTool(Name = "get_org_capabilities", ReadOnly = true, OpenWorld = false)]
    [Description(
        "List the modules active for the caller's organization and the permissions granted to the " +
        "presented API key. Any valid key may call this; use it to discover which other tools will be " +
        "allowed before calling them.")]
    public async Task<McpOrgCapabilities> GetOrgCapabilities(CancellationToken ct)
    {
        // No permission is checked before this call; the only input is the organization id taken
        // from the caller context.
        var active = await _modules.GetActiveModuleKeysAsync(_caller.OrganizationId, ct);

        // Modules holds the whole catalog, inactive entries included, so a client sees what it
        // lacks as well as what it has.
        return new McpOrgCapabilities(
            Modules: ModuleCatalog.Modules
                .Select(m => new McpModuleInfo(m.Key, m.Name, active.Contains(m.Key)))
                .ToList(),
            Permissions: _caller.Permissions);
    }
}
