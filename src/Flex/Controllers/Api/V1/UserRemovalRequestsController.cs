/*
 * Exposes the organization's administrator removal workflow over HTTP: listing its removal
 * requests, filing a demotion or deactivation against one of its users, and approving, contesting
 * or cancelling a filed request. Every action first resolves the calling user through
 * ResolveActorAsync and stops early with the result that call supplies. The work is then delegated
 * to IAdminRemovalService, and any failed service result is turned into a problem response by
 * FromFailure. The approve, contest and cancel endpoints share ResolveAsync, which checks that the
 * request belongs to the user in the path before acting. Successful results are shaped into API
 * DTOs by ToOutcome and ToDto.
 */
using Flex.Api;
using Flex.Api.Csv;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Users;
using Flex.ViewModels.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Flex.Controllers.Api.V1
{
    /// <summary>The administrator removal workflow: filing the request, reading the queue,
    /// and approval/contest/cancel responses.</summary>
    [Route("api/v1/users")]
    public sealed class UserRemovalRequestsController : ApiV1ControllerBase
    {
        /// <summary>
        /// Returned when Create cannot find a usable target, and used by FromFailure as the
        /// fallback text for any NotFound outcome without its own message.
        /// </summary>
        private const string UserNotFoundDetail = "The requested user does not exist.";
        /// <summary>
        /// Used only by ResolveAsync, when no request in the organization's list matches both the
        /// request id and the target id from the path.
        /// </summary>
        private const string RequestNotFoundDetail = "The requested removal request does not exist for this user.";

        /// <summary>
        /// Carries the whole removal workflow: listing, filing and each resolution.
        /// </summary>
        private readonly IAdminRemovalService _removals;
        /// <summary>
        /// Used only by Create, to look up the target user within the caller's organization.
        /// </summary>
        private readonly IUserAdministrationService _users;

        public UserRemovalRequestsController(IAdminRemovalService removals, IUserAdministrationService users)
        {
            _removals = removals;
            _users = users;
        }

        /// <summary>This organization's removal requests. <c>csv</c> shape supported.</summary>
        [HttpGet("removal-requests")]
        [Authorize(Policy = "ManageUsers")]
        [CsvList]
        [ProducesResponseType(typeof(PagedResponse<AdminRemovalRequestDto>), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status304NotModified)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
        public async Task<ActionResult<PagedResponse<AdminRemovalRequestDto>>> List(
            [FromQuery] bool includeClosed = false, CancellationToken ct = default)
        {
            // Either a ready response comes back or the actor is set; the later actor! relies on a
            // null actionResult meaning the actor was found.
            var (actor, actionResult) = await ResolveActorAsync();
            if (actionResult is not null)
                return actionResult;

            // includeClosed defaults to false, so without the query flag only open requests are
            // listed.
            AdminRemovalListResult result = await _removals.ListOwnOrganizationAsync(
                actor!, includeClosed, ct);
            if (!result.Succeeded)
                return FromFailure(result.Outcome, result.Message);

            // One timestamp is taken for the whole list so every item's DaysRemaining is counted
            // from the same instant.
            DateTime now = DateTime.UtcNow;
            // The full list is returned as a single page, so NextCursor is always null.
            return WithETag(new PagedResponse<AdminRemovalRequestDto>
            {
                Items = result.Requests.Select(r => ToDto(r, now)).ToList(),
                NextCursor = null,
            });
        }

        /// <summary>Either a demotion (<c>newRole</c> required: Manager or User) or a
        /// deactivation.</summary>
        [HttpPost("{id}/removal-requests")]
        [Idempotent]
        [Authorize(Policy = "ManageUsers")]
        [ProducesResponseType(typeof(AdminRemovalOutcomeDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(AdminRemovalOutcomeDto), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
        public async Task<ActionResult<AdminRemovalOutcomeDto>> Create(
            string id, [FromBody] CreateAdminRemovalApiRequest request, CancellationToken ct)
        {
            var (actor, actionResult) = await ResolveActorAsync();
            if (actionResult is not null)
                return actionResult;

            // The lookup is scoped to the caller's organization, so a user of another organization
            // reads as absent. A user with no email also gets a 404, because the service call
            // below identifies the target by email.
            ApplicationUser? target = await _users.FindInOrganizationAsync(OrganizationId, id, ct);
            if (target is null || string.IsNullOrEmpty(target.Email))
                return NotFoundProblem(UserNotFoundDetail);

            // Only Deactivate maps to a deactivation; every other value of request.Action becomes
            // a demotion.
            AdminRemovalAction action = request.Action == ApiAdminRemovalAction.Deactivate
                ? AdminRemovalAction.Deactivate
                : AdminRemovalAction.Demote;
            string? newRole = null;
            if (action == AdminRemovalAction.Demote)
            {
                // The role is checked only for demotions; on a deactivation any NewRole sent is
                // ignored and newRole stays null.
                if (request.NewRole is null)
                    return FieldValidationProblem("newRole",
                        "newRole (Manager or User) is required for a demotion.",
                        StatusCodes.Status422UnprocessableEntity);
                // The enum member's name is passed as the role string; for example, a NewRole of
                // Manager becomes "Manager".
                newRole = request.NewRole.Value.ToString();
            }

            AdminRemovalResult result = await _removals.RequestAsync(
                actor!, target.Email, action, newRole, request.Reason, ct);
            // A success that carries no Request is also treated as a failure, because ToOutcome
            // dereferences Request.
            if (!result.Succeeded || result.Request is null)
                return FromFailure(result.Outcome, result.Message, result.Field);

            // If the change was applied at once, the response is 200. Otherwise it is 201, with
            // the location pointing at the organization's queue rather than at the single request.
            AdminRemovalOutcomeDto outcome = ToOutcome(result);
            return result.Applied
                ? Ok(outcome)
                : Created("/api/v1/users/removal-requests", outcome);
        }

        /// <summary>Approves a removal request of this organization.</summary>
        [HttpPost("{id}/removal-requests/{requestId:int}/approve")]
        [Idempotent]
        [Authorize(Policy = "ManageUsers")]
        [ProducesResponseType(typeof(AdminRemovalOutcomeDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
        public Task<ActionResult<AdminRemovalOutcomeDto>> Approve(
            string id, int requestId, CancellationToken ct)
            => ResolveAsync(id, requestId, (actor, rid) => _removals.ApproveAsync(actor, rid, ct), ct);

        /// <summary>Contests a removal request of this organization.</summary>
        [HttpPost("{id}/removal-requests/{requestId:int}/contest")]
        [Idempotent]
        [Authorize(Policy = "ManageUsers")]
        [ProducesResponseType(typeof(AdminRemovalOutcomeDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
        public Task<ActionResult<AdminRemovalOutcomeDto>> Contest(
            string id, int requestId, CancellationToken ct)
            => ResolveAsync(id, requestId, (actor, rid) => _removals.ContestAsync(actor, rid, ct), ct);

        /// <summary>Cancels a removal request of this organization.</summary>
        [HttpPost("{id}/removal-requests/{requestId:int}/cancel")]
        [Idempotent]
        [Authorize(Policy = "ManageUsers")]
        [ProducesResponseType(typeof(AdminRemovalOutcomeDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status502BadGateway)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
        public Task<ActionResult<AdminRemovalOutcomeDto>> Cancel(
            string id, int requestId, CancellationToken ct)
            => ResolveAsync(id, requestId, (actor, rid) => _removals.CancelAsync(actor, rid, ct), ct);

        /// <summary>Resolves the caller and confirms the request exists and belongs to the target
        /// in the path — a pair that is none of the caller's own still gets a 404.</summary>
        private async Task<ActionResult<AdminRemovalOutcomeDto>> ResolveAsync(
            string id, int requestId,
            Func<ApplicationUser, int, Task<AdminRemovalResult>> resolve, CancellationToken ct)
        {
            // This step is the same as in List and Create: a non-null actionResult ends the call
            // before the ownership check runs.
            var (actor, actionResult) = await ResolveActorAsync();
            if (actionResult is not null)
                return actionResult;

            // Only the caller's own organization's requests count, so another organization's
            // request id reads as absent.
            AdminRemovalListResult own = await _removals.ListOwnOrganizationAsync(actor!, true, ct);
            // If listing fails, that failure is reported through the same mapping as a failed
            // resolution.
            if (!own.Succeeded)
                return FromFailure(own.Outcome, own.Message);
            // A request passes only if its id matches and its TargetUserId equals the path id
            // exactly. The ordinal comparison is case-sensitive, so request 7 filed against "abc"
            // reached through the path "ABC" gives a 404. Closed requests were included in the
            // listing, so they pass this check and the service decides what happens to them.
            if (!own.Requests.Any(r => r.Id == requestId
                                       && string.Equals(r.TargetUserId, id, StringComparison.Ordinal)))
                return NotFoundProblem(RequestNotFoundDetail);

            // The delegate receives the actor and request id; each endpoint's lambda captures its
            // own cancellation token and picks the service call.
            AdminRemovalResult result = await resolve(actor!, requestId);
            // This uses the same guard as Create, for the same reason: ToOutcome needs a non-null
            // Request.
            if (!result.Succeeded || result.Request is null)
                return FromFailure(result.Outcome, result.Message, result.Field);

            // Resolutions always answer 200 on success; only Create can answer 201.
            return Ok(ToOutcome(result));
        }

        /// <summary>
        /// NotFound maps to 404, Forbidden to 403, Conflict to 409, ValidationFailed to 422 on the named
        /// field, and RemoteUnavailable to 503. Any other outcome maps to 502. A not-found with no message
        /// uses the user wording, even when a removal request was being resolved.
        /// </summary>
        private ActionResult FromFailure(AdminRemovalOutcome outcome, string? message, string? field = null) => outcome switch
        {
            AdminRemovalOutcome.NotFound => NotFoundProblem(message ?? UserNotFoundDetail),
            AdminRemovalOutcome.Forbidden => ForbiddenProblem(message ?? "This change is not allowed."),
            AdminRemovalOutcome.Conflict => ConflictProblem(message ?? "The removal request cannot change now."),
            AdminRemovalOutcome.ValidationFailed => FieldValidationProblem(field ?? string.Empty,
                message ?? "The request is not valid.", StatusCodes.Status422UnprocessableEntity),
            AdminRemovalOutcome.RemoteUnavailable => Problem(message,
                statusCode: StatusCodes.Status503ServiceUnavailable, title: "Service Unavailable"),
            _ => Problem(message, statusCode: StatusCodes.Status502BadGateway, title: "Bad Gateway"),
        };

        /// <summary>
        /// This takes its own UTC timestamp for DaysRemaining. A null message becomes an empty
        /// string, so Message is never null in the response. Request! holds only because both
        /// callers reject a null Request first.
        /// </summary>
        private static AdminRemovalOutcomeDto ToOutcome(AdminRemovalResult result) => new()
        {
            Request = ToDto(result.Request!, DateTime.UtcNow),
            Applied = result.Applied,
            Message = result.Message ?? string.Empty,
        };

        /// <summary>
        /// This maps the service record to the API shape and uses no instance state. Any status
        /// outside the four named ones, and any action other than Deactivate, falls back to Pending
        /// or Demote. DaysRemaining is computed only for pending requests; every other request
        /// reports 0.
        /// </summary>
        internal static AdminRemovalRequestDto ToDto(AdminRemovalRequestInfo r, DateTime nowUtc) => new()
        {
            Id = r.Id,
            TargetUserId = r.TargetUserId,
            TargetEmail = r.TargetEmail,
            TargetName = r.TargetName,
            RequestedByUserId = r.RequestedByUserId,
            RequestedByEmail = r.RequestedByEmail,
            RequestedByName = r.RequestedByName,
            Action = r.Action == AdminRemovalAction.Deactivate
                ? ApiAdminRemovalAction.Deactivate : ApiAdminRemovalAction.Demote,
            NewRole = r.NewRole,
            Reason = r.Reason,
            Status = r.Status switch
            {
                AdminRemovalStatus.Approved => ApiAdminRemovalStatus.Approved,
                AdminRemovalStatus.Contested => ApiAdminRemovalStatus.Contested,
                AdminRemovalStatus.Cancelled => ApiAdminRemovalStatus.Cancelled,
                AdminRemovalStatus.Applied => ApiAdminRemovalStatus.Applied,
                _ => ApiAdminRemovalStatus.Pending,
            },
            CreatedAt = r.CreatedUtc,
            EffectiveAt = r.EffectiveUtc,
            DaysRemaining = r.IsPending ? AdminRemovalRules.DaysRemaining(r.EffectiveUtc, nowUtc) : 0,
            ResolvedAt = r.ResolvedUtc,
            ResolvedByEmail = r.ResolvedByEmail,
            ResolutionNote = r.ResolutionNote,
        };
    }
}
