using System.Net.Mime;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Flex.Api;
using Flex.Models;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Customers;
using Flex.ViewModels.Invoices;
using Flex.ViewModels.Jobs;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Common ground for the v1 surface: the external API. Every action here
/// resolves its organization from the authenticated principal (never from the
/// route or body), authenticates by API key, and answers errors in
/// ProblemDetails, which is why every action declares those shapes.
/// </summary>
[ApiController]
[Authorize(AuthenticationSchemes = "ApiKey")]
[Produces(MediaTypeNames.Application.Json)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status401Unauthorized)]
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
// Declared on the base so every action documents the rate-limit answer, as
// with 401 and 403.
[ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status429TooManyRequests)]
public abstract class ApiV1ControllerBase : ControllerBase
{
    /// <summary>
    /// The key's organization, read from the principal's claims.
    /// </summary>
    protected int OrganizationId
    {
        get
        {
            // The claim is trusted only when it parses to a positive int; a missing, empty,
            // non-numeric, zero or negative value throws rather than scoping a query to an invalid
            // organization.
            var raw = User.FindFirstValue("OrganizationId");
            if (!int.TryParse(raw, out var id) || id <= 0)
            {
                // Thrown as an exception rather than answered as a problem, because an
                // authenticated ApiKey principal is expected to carry this claim.
                throw new InvalidOperationException("API key principal has no OrganizationId claim.");
            }

            return id;
        }
    }

    /// <summary>
    /// This key's row id, read from the principal's claims.
    /// </summary>
    protected int ApiKeyId
    {
        get
        {
            // Same rule as OrganizationId: only a positive int counts as a key id.
            var raw = User.FindFirstValue("ApiKeyId");
            if (!int.TryParse(raw, out var id) || id <= 0)
            {
                throw new InvalidOperationException("API key principal has no ApiKeyId claim.");
            }

            return id;
        }
    }

    /// <summary>
    /// The user id on the principal, or null when the name identifier is
    /// missing or is the key's own principal id.
    /// </summary>
    protected string? ActorUserId =>
        User.FindFirstValue(ClaimTypes.NameIdentifier) is { Length: > 0 } id &&
        !id.StartsWith("apikey:", StringComparison.Ordinal)
            ? id
            : null;

    /// <summary>
    /// The permission codes this key carries, for the journeys whose phrasing
    /// depends on the grants themselves rather than on any one permission.
    /// </summary>
    protected IReadOnlyList<string> KeyPermissions => User.FindAll("Permission").Select(c => c.Value).ToList();

    /// <summary>
    /// True when the key carries the named permission.
    /// </summary>
    [NonAction]
    protected bool KeyHasPermission(string permission) => KeyPermissions.Contains(permission);

    /// <summary>
    /// The cursor-paging envelope, bounds enforced. A malformed cursor is a
    /// field error on the query string, not a 500.
    /// </summary>
    protected async Task<ActionResult<PagedResponse<TDto>>> Paged<T, TDto>(
        IQueryable<T> query,
        string? after,
        int? limit,
        Func<T, Guid> syncIdOf,
        Func<T, TDto> map,
        CancellationToken ct = default)
        where T : class, ISyncable
    {
        // CursorPaging signals a bad "after" value with InvalidCursorException; catching it here
        // turns it into a 400 keyed to "after", so a client that tampers with or truncates a
        // cursor sees a field error rather than a 500. Other exceptions still propagate.
        try
        {
            var page = await CursorPaging.PageAsync(query, after, limit, syncIdOf, map, ct);
            return WithETag(page);
        }
        catch (InvalidCursorException ex)
        {
            return FieldValidationProblem("after", ex.Message);
        }
    }

    /// <summary>
    /// Wraps a representation with its ETag, and answers 304 to a matching
    /// If-None-Match so a polling client transfers no body. A 304 still sets
    /// the ETag, so the next conditional request matches.
    /// </summary>
    [NonAction]
    protected ActionResult WithETag(object dto)
    {
        // The ETag is computed from the page or DTO as returned, so any change to what the mapping
        // emits changes the tag even when the underlying rows did not move.
        var etag = ETagHelper.Compute(dto);
        // Set before the branch so the 304 carries the same ETag as a 200 would; without it a
        // client could lose its validator after a 304.
        Response.Headers.ETag = etag;

        // Only If-None-Match is consulted here; If-Match preconditions are answered separately
        // through PreconditionFailedProblem.
        return ETagHelper.Matches(Request.Headers.IfNoneMatch, etag)
            ? StatusCode(StatusCodes.Status304NotModified)
            : Ok(dto);
    }

    /// <summary>
    /// 404 as ProblemDetails.
    /// </summary>
    [NonAction]
    protected ActionResult NotFoundProblem(string detail = "The requested resource does not exist.")
        => Problem(detail: detail, title: "Not Found", statusCode: StatusCodes.Status404NotFound);

    /// <summary>
    /// A single-field validation problem, carrying the validation shape so the
    /// "errors" object holds the field.
    /// </summary>
    [NonAction]
    protected ActionResult FieldValidationProblem(
        string field,
        string message,
        int statusCode = StatusCodes.Status400BadRequest)
    {
        var errors = new ModelStateDictionary();
        errors.AddModelError(field, message);
        return ValidationProblem(statusCode: statusCode, modelStateDictionary: errors);
    }

    /// <summary>
    /// The request's actor resolver.
    /// </summary>
    protected ApiActor Actor => HttpContext.RequestServices.GetRequiredService<ApiActor>();

    /// <summary>
    /// 409 as ProblemDetails.
    /// </summary>
    [NonAction]
    protected ActionResult ConflictProblem(string detail)
        => Problem(detail: detail, title: "Conflict", statusCode: StatusCodes.Status409Conflict);

    /// <summary>
    /// 403 as ProblemDetails.
    /// </summary>
    [NonAction]
    protected ActionResult ForbiddenProblem(string detail)
        => Problem(detail: detail, title: "Forbidden", statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// 422 as ProblemDetails.
    /// </summary>
    [NonAction]
    protected ActionResult UnprocessableProblem(string detail)
        => Problem(detail: detail, title: "Unprocessable Entity", statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>
    /// 500 as ProblemDetails, with a generic detail unless one is given.
    /// </summary>
    [NonAction]
    protected ActionResult ServerErrorProblem(string? detail = null)
        => Problem(
            detail: detail ?? "The operation could not be completed. Quote the traceId when reporting it.",
            title: "Internal Server Error",
            statusCode: StatusCodes.Status500InternalServerError);

    /// <summary>
    /// The answer when the key's creator cannot be found.
    /// </summary>
    [NonAction]
    protected ActionResult ActorUnavailableProblem()
        => ConflictProblem("The user who created this API key does not exist on this server, so the write cannot be attributed. Create a new key here.");

    /// <summary>
    /// The actor resolution every data leaf repeats. The (user, failure) pair
    /// carries either the user to attribute the write to, or the problem to
    /// answer instead.
    /// </summary>
    [NonAction]
    protected async Task<(ApplicationUser? User, ActionResult? Failure)> ResolveActorAsync()
    {
        // Actor is resolved per request from RequestServices, so the lookup follows that service's
        // scope.
        var user = await Actor.GetUserAsync();
        if (user is null)
        {
            return (null, ActorUnavailableProblem());
        }

        // A user from another organization cannot be attributed with a write
        // in this one.
        if (user.OrganizationId != OrganizationId)
        {
            return (null, ConflictProblem("The user who created this API key belongs to a different organization, so the write cannot be attributed. Create a new key here."));
        }

        return (user, null);
    }

    /// <summary>
    /// Workflow actions. With a body, a success carries that representation;
    /// otherwise it carries the job id and the success and warning messages.
    /// </summary>
    [NonAction]
    protected ActionResult FromWorkflowResult(JobWorkflowResult result, object? body = null)
    {
        // NotFound is checked first, so a not-found result answers 404 even when an error message
        // is also set.
        if (result.NotFound)
        {
            return NotFoundProblem("The requested job does not exist.");
        }

        // A 409 by default, a 500 where the result marks a server error.
        if (result.ErrorMessage is { } error)
        {
            // A server error hides the service's message behind the generic 500 detail, while a
            // conflict passes the message through to the client.
            return result.IsServerError ? ServerErrorProblem() : ConflictProblem(error);
        }

        // A caller-supplied body replaces the operation envelope entirely, including the warning
        // message.
        return Ok(body ?? new ApiOperationResponse(result.JobId, result.SuccessMessage, result.WarningMessage));
    }

    /// <summary>
    /// The invoice workflow actions. Any failure is answered as a conflict
    /// carrying the service's message.
    /// </summary>
    [NonAction]
    protected ActionResult FromInvoiceResult(InvoiceOperationResult result, Func<Invoice, object?> map)
    {
        // Success without an invoice is also treated as a conflict, so the map delegate never
        // receives null.
        if (!result.Success || result.Invoice is null)
        {
            return ConflictProblem(result.Message ?? "The operation could not be completed.");
        }

        return Ok(map(result.Invoice));
    }

    [NonAction]
    protected ActionResult FromCreateFromJobResult(
        CreateFromJobResult result,
        Func<Invoice, object?> map,
        string? location = null)
    {
        switch (result.Outcome)
        {
            // The guard matters: a Success outcome with no invoice falls through to the next case
            // and answers 500 rather than a 201 with an empty body.
            case CreateFromJobOutcome.Success when result.Invoice is not null:
                return CreatedResult(map(result.Invoice), location);

            case CreateFromJobOutcome.Success:
                return ServerErrorProblem();

            case CreateFromJobOutcome.JobNotFound:
                return NotFoundProblem("The requested job does not exist.");

            case CreateFromJobOutcome.GenerationBlocked:
                return ConflictProblem(result.Message ?? "This job cannot be invoiced in its current state.");

            // DraftExists and DuplicateNumber are both 409, but they differ in detail so a client
            // can tell a pending draft from a number clash.
            case CreateFromJobOutcome.PendingDraftExists:
                return ConflictProblem(result.Message ?? "A draft invoice for this job is already pending.");

            case CreateFromJobOutcome.InvoiceNumberExists:
                return ConflictProblem(result.Message ?? "An invoice with that number already exists.");

            // NothingToBill is a 422, not a 409: the request is well formed, but the job has no
            // billable remainder.
            case CreateFromJobOutcome.NothingToBill:
                return UnprocessableProblem(result.Message ?? "There is nothing left to bill on this job.");

            // Outcomes not listed here, including any added to the enum later, answer 500 rather
            // than a success.
            default:
                return ServerErrorProblem();
        }
    }

    [NonAction]
    protected ActionResult FromCreateStandaloneResult(
        CreateStandaloneResult result,
        Func<Invoice, object?> map,
        string? location = null)
    {
        switch (result.Outcome)
        {
            case CreateStandaloneOutcome.Success when result.Invoice is not null:
                return CreatedResult(map(result.Invoice), location);

            // Same guard as the job case: Success without an invoice is a 500.
            case CreateStandaloneOutcome.Success:
                return ServerErrorProblem();

            // The customerId leg of the UnprocessableEntity shape, singular.
            case CreateStandaloneOutcome.CustomerNotFound:
                // Answered as a field error so "errors.customerId" is present, at 422 rather than
                // 400 because the id parsed but matched no customer in this organization.
                return FieldValidationProblem("customerId", "No customer with this id exists in your organization.", StatusCodes.Status422UnprocessableEntity);

            default:
                return ServerErrorProblem();
        }
    }

    [NonAction]
    protected ActionResult FromRecordPaymentResult(
        RecordPaymentResult result,
        Func<Invoice, object?> map)
    {
        switch (result.Outcome)
        {
            case RecordPaymentOutcome.Success when result.Invoice is not null:
                return Ok(map(result.Invoice));

            // Success without an invoice falls here and answers 500.
            case RecordPaymentOutcome.Success:
                return ServerErrorProblem();

            case RecordPaymentOutcome.InvoiceNotFound:
                return NotFoundProblem("The requested invoice does not exist.");

            // Member and draft invoices are state conflicts (409); overpayment and bad fields are
            // 422.
            case RecordPaymentOutcome.Consolidated:
                return ConflictProblem(result.Message ?? "Payments are recorded on the consolidated invoice, not on its members.");

            case RecordPaymentOutcome.Draft:
                return ConflictProblem(result.Message ?? "Payments cannot be recorded on a draft invoice.");

            // The validation errors keyed by field; the message stands in when
            // there are none.
            case RecordPaymentOutcome.ValidationFailed:
                var errors = new ModelStateDictionary();
                // A field named more than once keeps every message under that key, because
                // AddModelError appends.
                foreach (var (key, message) in result.ValidationErrors)
                {
                    errors.AddModelError(key, message);
                }

                // ValidationFailed with no field errors would otherwise produce an empty "errors"
                // object; the message is added under the empty key so the body always says why.
                if (errors.ErrorCount == 0)
                {
                    errors.AddModelError(string.Empty, result.Message ?? "The payment is not valid.");
                }

                return ValidationProblem(statusCode: StatusCodes.Status422UnprocessableEntity, modelStateDictionary: errors);

            case RecordPaymentOutcome.Overpayment:
                return UnprocessableProblem(result.Message ?? "The payment exceeds the balance due.");

            default:
                return ServerErrorProblem();
        }
    }

    /// <summary>
    /// The customer write result onto the response shape: one mapping shared
    /// by Create and Update so the conflict leg and the validation leg cannot
    /// drift between them. <paramref name="locationOf"/> is Create's Location
    /// header; Update answers the representation.
    /// </summary>
    [NonAction]
    protected ActionResult FromCustomerWriteResult(
        CustomerWriteResult result,
        Func<Customer, object?> map,
        Func<Customer, string>? locationOf = null)
    {
        switch (result.Outcome)
        {
            case CustomerWriteOutcome.Success:
                // Success without a customer answers 500, so neither map nor locationOf is ever
                // handed null.
                if (result.Customer is null)
                {
                    return ServerErrorProblem();
                }

                // The presence of locationOf decides between 201 and 200; Create passes it and
                // Update does not.
                return locationOf is null
                    ? Ok(map(result.Customer))
                    : CreatedResult(map(result.Customer), locationOf(result.Customer));

            case CustomerWriteOutcome.NotFound:
                return NotFoundProblem("The requested customer does not exist.");

            // Same 422 leg Record Payment builds.
            case CustomerWriteOutcome.ValidationFailed:
                var errors = new ModelStateDictionary();
                foreach (var (key, message) in result.ValidationErrors)
                {
                    errors.AddModelError(key, message);
                }

                // Same empty-errors fallback as payments, under the empty key.
                if (errors.ErrorCount == 0)
                {
                    errors.AddModelError(string.Empty, result.Message ?? "The customer is not valid.");
                }

                return ValidationProblem(statusCode: StatusCodes.Status422UnprocessableEntity, modelStateDictionary: errors);

            case CustomerWriteOutcome.ConcurrencyConflict:
                // The 409 here means a concurrent modification, while a stale If-Match on an ETag
                // is answered with 412 through PreconditionFailedProblem.
                return ConflictProblem(result.Message ?? "The customer was modified by another user. Reload and try again.");

            default:
                return ServerErrorProblem();
        }
    }

    /// <summary>
    /// The resource moved since the caller last read it: 412 as
    /// ProblemDetails.
    /// </summary>
    [NonAction]
    protected ActionResult PreconditionFailedProblem()
        => Problem(
            detail: "The resource changed since the ETag in If-Match was issued. GET it again and retry with the new ETag.",
            title: "Precondition Failed",
            statusCode: StatusCodes.Status412PreconditionFailed);

    /// <summary>
    /// With no location the 201 carries no Location header; Created(location, dto) is used only
    /// when one is given.
    /// </summary>
    private ActionResult CreatedResult(object? dto, string? location)
        => location is null ? StatusCode(StatusCodes.Status201Created, dto) : Created(location, dto);
}
