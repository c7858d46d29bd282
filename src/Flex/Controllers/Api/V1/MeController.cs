using Flex.Data;
using Flex.ViewModels.Api.V1.Me;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>The current caller's organization and key permissions.</summary>
[Route("api/v1/me")]
// Aggregate permission read for clients/MCP — any key holder can see its own permissions (no ExportData gate).
public sealed class MeController : ApiV1ControllerBase
{
	private readonly ApplicationDbContext _db;
	public MeController(ApplicationDbContext db) { _db = db; }

	[HttpGet]
	[ProducesResponseType(typeof(MeDto), StatusCodes.Status200OK)]
	public async Task<ActionResult<MeDto>> Get(CancellationToken ct)
	{
		var org = OrganizationId;
		// If no organization row matches, the name is null.
		var name = await _db.Organizations.AsNoTracking().Where(o => o.Id == org).Select(o => o.Name).FirstOrDefaultAsync(ct);
		// A null name is sent as an empty string, not as a 404.
		return Ok(new MeDto(org, name ?? string.Empty, KeyPermissions));
	}
}
