using Flex.Modules;
using Flex.Services;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1;

/// <summary>Teeny response row for a module key + name + active state.</summary>
public sealed record ModuleSummary(string Key, string Name, bool Active);

/// <summary>Response envelope for <c>GET /api/v1/modules</c>.</summary>
public sealed record ModulesResponse(
    IReadOnlyList<ModuleSummary> Modules,
    IReadOnlyList<string> Permissions);

/// <summary>
/// Module discovery for the current tenant — reports every module in the catalog
/// with its active state, plus the flat permission-key list.
/// </summary>
[Route("api/v1/[controller]")]
public sealed class ModulesController(IModuleService modules) : ApiV1ControllerBase
{
    [HttpGet]
    [ProducesResponseType(typeof(ModulesResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<ModulesResponse>> Get(CancellationToken ct)
    {
        // The catalog, not the active set, drives the rows, so a module that is switched off still
        // appears with Active false and an active key missing from the catalog is dropped.
        var active = await modules.GetActiveModuleKeysAsync(OrganizationId, ct);
        var rows = ModuleCatalog.Modules
            .Select(m => new ModuleSummary(m.Key, m.Name, active.Contains(m.Key)))
            .ToList();
        // Permissions come from the base class and are sent even when no module is active.
        return Ok(new ModulesResponse(rows, KeyPermissions));
    }
}
