/*
 * Exposes the roles an organization's members can hold, plus create, update and delete for custom
 * roles. Both reads fetch every role from IRoleAdministrationService; a single-role read picks its
 * role out of that list. The writes resolve the acting user, convert the API body with
 * ToServiceRequest, and pass KeyPermissions to the service. FromFailure turns every failed write
 * into a response: not found gives 404, a duplicate name gives 409, and any other failure gives a
 * validation problem with 403 or 422. Delete has its own outcome switch, including a 409 that
 * explains how to retry.
 */
using System.Linq;

using Flex.Api;
using Flex.Api.Csv;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Roles;
using Flex.ViewModels.Users;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Roles & permissions — the roles a member of this organization can be assigned: the built-in roles
/// plus the organization's custom roles. Creating and editing roles goes through
/// <see cref="IRoleAdministrationService"/>.
/// </summary>
/// <remarks>
/// Listing requires <c>ManageUsers</c>; the mutations are gated on <c>ManageRoles</c>.
/// </remarks>
[Route("api/v1/roles")]
public sealed class RolesController : ApiV1ControllerBase
{
    /// <summary>
    /// Shared by Get, Delete and FromFailure so every not-found response for a role reads the same.
    /// </summary>
    private const string RoleNotFoundDetail = "The requested role does not exist.";

    private readonly IRoleAdministrationService _roles;

    public RolesController(IRoleAdministrationService roles) => _roles = roles;

    /// <summary>Every role this organization's members can be assigned — the built-in roles plus any custom roles it has defined.</summary>
    [HttpGet]
    [CsvList]
    [Authorize(Policy = "ManageUsers")]
    [ProducesResponseType(typeof(PagedResponse<RoleDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    public async Task<ActionResult<PagedResponse<RoleDto>>> List(CancellationToken ct)
    {
        // Built-in and custom roles come back from one call and are returned as a single page, so
        // NextCursor is always null.
        var roles = await _roles.ListRolesAsync(OrganizationId, ct);
        return WithETag(new PagedResponse<RoleDto>
        {
            Items = roles.Select(ToDto).ToList(),
            NextCursor = null,
        });
    }

    /// <summary>One role by id — a built-in role or one of this organization's custom roles.</summary>
    [HttpGet("{id:int}")]
    [Authorize(Policy = "ManageUsers")]
    [ProducesResponseType(typeof(RoleDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<RoleDto>> Get(int id, CancellationToken ct)
    {
        // Get reuses the full list and searches it, so any id absent from this organization's list
        // gives a 404.
        var roles = await _roles.ListRolesAsync(OrganizationId, ct);
        var role = roles.FirstOrDefault(r => r.Id == id);
        return role is null ? NotFoundProblem(RoleNotFoundDetail) : WithETag(ToDto(role));
    }

    /// <summary>
    /// Creates a custom role and answers 201 with a Location header of /api/v1/roles/{new id}.
    /// </summary>
    [HttpPost]
    [Idempotent]
    [Authorize(Policy = "ManageRoles")]
    [ProducesResponseType(typeof(RoleDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<RoleDto>> Create(
        [FromBody] CustomRoleWriteApiRequest request, CancellationToken ct)
    {
        // A failed actor resolution returns early, before the service is asked to create anything.
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // KeyPermissions is passed to the service together with the actor and the converted body.
        var result = await _roles.CreateCustomRoleAsync(actor!, ToServiceRequest(request), KeyPermissions, ct);
        // On success the role is turned into a summary and then a DTO, the same shape List and Get
        // return. Every other outcome goes through FromFailure.
        return result.Outcome == CustomRoleWriteOutcome.Success
            ? Created($"/api/v1/roles/{result.Role!.Id}",
                ToDto(RoleAdministrationService.ToSummary(result.Role)))
            : FromFailure(result);
    }

    /// <summary>
    /// Updates a custom role using the same body type as Create; the fields reach the service as
    /// sent.
    /// </summary>
    [HttpPatch("{id:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageRoles")]
    [ProducesResponseType(typeof(RoleDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<RoleDto>> Update(
        int id, [FromBody] CustomRoleWriteApiRequest request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Takes the same arguments as create plus the role id, and its result is mapped the same
        // way.
        var result = await _roles.UpdateCustomRoleAsync(
            actor!, id, ToServiceRequest(request), KeyPermissions, ct);
        return result.Outcome == CustomRoleWriteOutcome.Success
            ? Ok(ToDto(RoleAdministrationService.ToSummary(result.Role!)))
            : FromFailure(result);
    }

    /// <summary>
    /// Deletes a custom role. unassignUsers is a non-nullable bool, so when it is omitted it binds
    /// as false.
    /// </summary>
    [HttpDelete("{id:int}")]
    [Idempotent]
    [Authorize(Policy = "ManageRoles")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Delete(
        int id, [FromQuery] bool unassignUsers, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // unassignUsers tells the service whether it may remove the role from users who still have
        // it.
        var result = await _roles.DeleteCustomRoleAsync(actor!, id, unassignUsers, ct);
        // InUse appends retry guidance to the service message, since a replayed Idempotency-Key
        // would return the same 409. Any outcome not listed here becomes a 500 with no detail.
        return result.Outcome switch
        {
            CustomRoleDeleteOutcome.Success => Ok(new ApiOperationResponse(id, result.Message!, null)),
            CustomRoleDeleteOutcome.NotFound => NotFoundProblem(RoleNotFoundDetail),
            CustomRoleDeleteOutcome.InUse => ConflictProblem(
                result.Message + " Remove it from them first, or repeat the request with "
                + "?unassignUsers=true to remove it from them and delete it; either way, retry with a new "
                + "Idempotency-Key (this 409 is replayed for the old one)."),
            _ => ServerErrorProblem(null),
        };
    }

    /// <summary>
    /// Called only for outcomes other than Success, from both Create and Update.
    /// </summary>
    private ActionResult FromFailure(CustomRoleWriteResult result)
    {
        switch (result.Outcome)
        {
            case CustomRoleWriteOutcome.NotFound:
                return NotFoundProblem(RoleNotFoundDetail);

            case CustomRoleWriteOutcome.DuplicateName:
                // Falls back to a fixed message when the service supplies none.
                return ConflictProblem(result.Message ?? "A role with this name already exists.");

            default:
                // Each field error from the service is added to model state under its field name.
                // Duplicate field names collect several messages under one key.
                var modelState = new ModelStateDictionary();
                foreach (var (field, error) in result.Errors)
                {
                    modelState.AddModelError(field, error);
                }
                // When the service reports no field errors, one general error is added under the
                // empty key, so the response always lists at least one error.
                if (modelState.ErrorCount == 0)
                {
                    modelState.AddModelError(string.Empty, result.Message ?? "The role is not valid.");
                }
                // Forbidden maps to 403. Every other remaining outcome maps to 422.
                var status = result.Outcome == CustomRoleWriteOutcome.Forbidden
                    ? StatusCodes.Status403Forbidden
                    : StatusCodes.Status422UnprocessableEntity;
                return ValidationProblem(modelStateDictionary: modelState, statusCode: status);
        }
    }

    /// <summary>
    /// A null body is tolerated: the null-conditional reads give null Name, Description and
    /// Permissions, which leaves validation to the service.
    /// </summary>
    private static CustomRoleWriteRequest ToServiceRequest(CustomRoleWriteApiRequest r) => new()
    {
        Name = r?.Name,
        Description = r?.Description,
        Permissions = r?.Permissions,
    };

    /// <summary>
    /// Copies a role summary field by field into the API shape used by every role response.
    /// </summary>
    private static RoleDto ToDto(RoleSummary r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Description = r.Description,
        IsBuiltIn = r.IsBuiltIn,
        Rank = r.Rank,
        Permissions = r.Permissions,
        CreatedAt = r.CreatedAt,
        UpdatedAt = r.UpdatedAt
    };
}
