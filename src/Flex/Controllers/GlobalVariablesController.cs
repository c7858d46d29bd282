/*
 * Exposes a JSON API under api/GlobalVariables for creating, reading, updating and deleting named
 * decimal values scoped to an organization. Each action loads the signed-in user through
 * UserManager and passes user.OrganizationId to the service, so every read and write is confined
 * to the caller's organization. A user that cannot be loaded gets 401. Entities are mapped to
 * GlobalVariableDto by hand in four places, so a new field must be added to each. Create and
 * Update check that the name is unique through GetByNameAsync before saving.
 */
using System.Security.Claims;
using Flex.Models;
using Flex.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Flex.Controllers;

/// <summary>
/// The attribute requires authentication. The null checks in each action still cover an
/// authenticated principal whose user record cannot be found.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiController]
public class GlobalVariablesController : ControllerBase
{
    private readonly IGlobalVariableService _globalVariableService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<GlobalVariablesController> _logger;

    public GlobalVariablesController(
        IGlobalVariableService globalVariableService,
        UserManager<ApplicationUser> userManager,
        ILogger<GlobalVariablesController> logger)
    {
        _globalVariableService = globalVariableService;
        _userManager = userManager;
        _logger = logger;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<GlobalVariableDto>>> GetAll()
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        var variables = await _globalVariableService.GetAllAsync(user.OrganizationId);
        var dtos = variables.Select(v => new GlobalVariableDto
        {
            Id = v.Id,
            Name = v.Name,
            Description = v.Description,
            Value = v.Value,
            CreatedAt = v.CreatedAt,
            UpdatedAt = v.UpdatedAt
        }).ToList();

        return Ok(dtos);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<GlobalVariableDto>> GetById(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Lookup uses both id and organization, so an id owned by another organization gives 404,
        // exactly like an id that does not exist.
        var variable = await _globalVariableService.GetByIdAsync(id, user.OrganizationId);
        if (variable == null)
        {
            return NotFound();
        }

        return Ok(new GlobalVariableDto
        {
            Id = variable.Id,
            Name = variable.Name,
            Description = variable.Description,
            Value = variable.Value,
            CreatedAt = variable.CreatedAt,
            UpdatedAt = variable.UpdatedAt
        });
    }

    [HttpGet("{id}/usage")]
    public async Task<ActionResult<int>> GetUsageCount(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // The count is returned as a bare int with no existence check, so the result for an
        // unknown id is whatever the service returns.
        var count = await _globalVariableService.GetUsageCountAsync(id, user.OrganizationId);
        return Ok(count);
    }

    [HttpPost]
    public async Task<ActionResult<GlobalVariableDto>> Create([FromBody] CreateGlobalVariableDto dto)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // Check if name already exists
        var existing = await _globalVariableService.GetByNameAsync(dto.Name, user.OrganizationId);
        if (existing != null)
        {
            // Create, Update and Delete all return errors as an object with a single error field,
            // so a client only needs to read one property.
            return BadRequest(new { error = $"A global variable named '{dto.Name}' already exists." });
        }

        // The organization comes from the user, never from the DTO, so a client cannot place a
        // variable in another organization.
        var variable = new GlobalVariable
        {
            OrganizationId = user.OrganizationId,
            Name = dto.Name,
            Description = dto.Description,
            Value = dto.Value
        };

        var created = await _globalVariableService.CreateAsync(variable);
        _logger.LogInformation("User {UserId} created global variable '{Name}' with value {Value}",
            user.Id, created.Name, created.Value);

        // Returns 201 with a Location header pointing at GetById for the new id. The body is built
        // from the entity the service returned, so Id and timestamps reflect the saved values.
        return CreatedAtAction(nameof(GetById), new { id = created.Id }, new GlobalVariableDto
        {
            Id = created.Id,
            Name = created.Name,
            Description = created.Description,
            Value = created.Value,
            CreatedAt = created.CreatedAt,
            UpdatedAt = created.UpdatedAt
        });
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<GlobalVariableDto>> Update(int id, [FromBody] UpdateGlobalVariableDto dto)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        var existing = await _globalVariableService.GetByIdAsync(id, user.OrganizationId);
        if (existing == null)
        {
            return NotFound();
        }

        // Check if name is being changed and conflicts with another variable
        if (!string.Equals(existing.Name, dto.Name, StringComparison.OrdinalIgnoreCase))
        {
            // The name comparison is case-insensitive. Renaming "rate" to "Rate" skips this lookup
            // and saves the new casing, while a genuinely different name is checked for a clash.
            var nameConflict = await _globalVariableService.GetByNameAsync(dto.Name, user.OrganizationId);
            if (nameConflict != null)
            {
                return BadRequest(new { error = $"A global variable named '{dto.Name}' already exists." });
            }
        }

        // Fields are overwritten on the loaded entity. CreatedAt is not touched, so it is
        // preserved.
        existing.Name = dto.Name;
        existing.Description = dto.Description;
        existing.Value = dto.Value;

        var updated = await _globalVariableService.UpdateAsync(existing);
        _logger.LogInformation("User {UserId} updated global variable '{Name}' to value {Value}",
            user.Id, updated.Name, updated.Value);

        return Ok(new GlobalVariableDto
        {
            Id = updated.Id,
            Name = updated.Name,
            Description = updated.Description,
            Value = updated.Value,
            CreatedAt = updated.CreatedAt,
            UpdatedAt = updated.UpdatedAt
        });
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        // On failure, the service's error text goes back to the client as a 400.
        var (success, error) = await _globalVariableService.DeleteAsync(id, user.OrganizationId);
        if (!success)
        {
            return BadRequest(new { error });
        }

        _logger.LogInformation("User {UserId} deleted global variable with ID {Id}", user.Id, id);
        return NoContent();
    }
}

// DTOs
public class GlobalVariableDto
{
    public int Id { get; set; }
    /// <summary>
    /// Name defaults to empty rather than null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Value { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class CreateGlobalVariableDto
{
    /// <summary>
    /// There are no validation attributes here, so an omitted name reaches the uniqueness check and
    /// the create step as "".
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Value { get; set; }
}

public class UpdateGlobalVariableDto
{
    /// <summary>
    /// Update replaces fields rather than merging them. A null Description clears the stored one,
    /// and an omitted Value binds to 0, because the assignments are unconditional.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Value { get; set; }
}
