/*
 * Exposes transfers over an API-key-authenticated HTTP API: reads query the database directly,
 * while every state change is handed to the transfer workflow service. Each mutating action first
 * resolves the acting user and returns any failure unchanged. Otherwise it calls one workflow
 * method with the route ids, the caller's organization and that actor, and turns the returned
 * outcome into an HTTP response through one shared mapper. Both create actions reload the new
 * transfer through the detail query, so their 201 body has the same shape as Get's. Both queries
 * here filter on the caller's organization id, and summary and detail DTOs are filled by one
 * shared field-copying routine.
 */
using System.Security.Claims;
using Flex.Api;
using Flex.Api.Csv;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Transfers;
using Flex.ViewModels.Jobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>
/// Every action repeats the ManageTransfers policy under the ApiKey scheme, so access is decided by
/// each action's own attribute. CreateForJob's template starts with a slash, which puts it under
/// the jobs path instead of this prefix.
/// </summary>
[Route("api/v1/transfers")]
public sealed class TransfersController : ApiV1ControllerBase
{
    /// <summary>
    /// Used here only for no-tracking reads; no entity is added or saved through it in this
    /// controller.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Every mutation goes through this service, and the controller only interprets the result it
    /// returns.
    /// </summary>
    private readonly ITransferWorkflowService _transfers;
    /// <summary>
    /// Shared by Get and by the TransferNotFound outcome, so both paths word a missing transfer the
    /// same way.
    /// </summary>
    private const string TransferNotFoundDetail = "The requested transfer does not exist.";

    public TransfersController(ApplicationDbContext db, ITransferWorkflowService transfers)
    {
        _db = db;
        _transfers = transfers;
    }

    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [CsvList]
    [ProducesResponseType(typeof(PagedResponse<TransferSummaryDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PagedResponse<TransferSummaryDto>>> List(
        [FromQuery] int? jobId,
        [FromQuery] string? status,
        [FromQuery] string? approvalStatus,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        // Starts from the organization-scoped, no-tracking query. Each filter below adds another
        // Where, so the filters combine with AND, and an omitted parameter adds nothing.
        var query = Scoped();
        if (jobId.HasValue) query = query.Where(t => t.JobId == jobId.Value);

        // Null, empty or whitespace-only values are treated as absent, not as an error.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // TryParse on its own also accepts numeric text and yields a value even when no member
            // has it. IsDefined rejects such values. For example, "7" parses to (TransferStatus)7
            // but fails IsDefined unless some member equals 7, which gives a 400 on status. A
            // member name in any casing with surrounding spaces is trimmed and matched
            // case-insensitively.
            if (!Enum.TryParse<TransferStatus>(status.Trim(), ignoreCase: true, out var parsed) || !Enum.IsDefined(typeof(TransferStatus), parsed))
            {
                // The message lists every member name, so a client can correct the value from the
                // error alone.
                return FieldValidationProblem(nameof(status), $"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames(typeof(TransferStatus)))}.");
            }

            query = query.Where(t => t.Status == parsed);
        }

        // Same two-step parse and validation as status, applied to the approval's status.
        if (!string.IsNullOrWhiteSpace(approvalStatus))
        {
            if (!Enum.TryParse<ApprovalStatus>(approvalStatus.Trim(), ignoreCase: true, out var parsedApproval) || !Enum.IsDefined(typeof(ApprovalStatus), parsedApproval))
            {
                return FieldValidationProblem(nameof(approvalStatus), $"Unknown approvalStatus. Expected one of: {string.Join(", ", Enum.GetNames(typeof(ApprovalStatus)))}.");
            }

            // The null check comes first, so transfers with no approval row never match any
            // approval status filter.
            query = query.Where(t => t.Approval != null && t.Approval.Status == parsedApproval);
        }

        if (updatedSince.HasValue)
        {
            // The bound value goes through ApiQueryHelpers.AsUtc before it is compared with stored
            // timestamps.
            var since = ApiQueryHelpers.AsUtc(updatedSince.Value);
            // Rows never updated fall back to their creation time. A transfer created after the
            // cutoff with a null UpdatedAt is therefore still returned.
            query = query.Where(t => (t.UpdatedAt ?? t.CreatedAt) >= since);
        }

        // Paging is handed to the base helper with SyncId as the key selector and ToSummary as the
        // mapper; the after cursor and limit are passed on as received.
        return await Paged(query, after, limit, t => t.SyncId, ToSummary, ct);
    }

    [HttpGet("{id:int}")]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(TransferDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<TransferDetailDto>> Get(int id, CancellationToken ct)
    {
        // Uses the full detail load, so lines, item templates and waypoints are present. A
        // transfer of another organization comes back null here and gets the same 404 as an id
        // that does not exist.
        var transfer = await LoadDetailAsync(id, ct);
        if (transfer is null)
        {
            return NotFoundProblem(TransferNotFoundDetail);
        }

        // The detail body is wrapped by WithETag, which is where the declared 304 response comes
        // from.
        return WithETag(ToDetail(transfer));
    }

    [HttpPost("/api/v1/jobs/{id:int}/transfer")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(TransferDetailDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<TransferDetailDto>> CreateForJob(int id, CancellationToken ct)
    {
        // Actor resolution runs before any workflow call. When it yields a failure, that result is
        // returned as is and nothing is changed.
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The route id is a job id, not a transfer id. The workflow creates the transfer for that
        // job in the caller's organization and also receives the actor's audit suffix.
        var result = await _transfers.CreateForJobAsync(id, OrganizationId, actor!, Actor.AuditSuffix, ct);
        // Every non-success outcome, such as JobNotFound, goes to the mapper, and so does a
        // success that carries no transfer id.
        if (!result.Succeeded || result.TransferId is null)
        {
            return FromTransferResult(result);
        }

        // The workflow returns only an id, so the transfer is read back through the detail query
        // to build the same body Get returns.
        var transfer = await LoadDetailAsync(result.TransferId.Value, ct);
        if (transfer is null)
        {
            // The transfer was just reported created but cannot be read back for this
            // organization. This is answered as a server error, not as a 404.
            return ServerErrorProblem();
        }

        // The Location header points at the transfers route, not at the jobs route this action was
        // called on.
        return Created($"/api/v1/transfers/{transfer.Id}", ToDetail(transfer));
    }

    [HttpPost]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(TransferDetailDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<TransferDetailDto>> Create([FromBody] CreateTransferRequest request, CancellationToken ct)
    {
        // As in every mutating action, an actor failure short-circuits before the request body is
        // used.
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Copies the API request into the workflow's own request type. A null Lines list becomes
        // an empty list, so the service never receives null lines and decides for itself whether a
        // transfer with no lines is acceptable.
        var standalone = new StandaloneTransferRequest
        {
            SourceLocationId = request.SourceLocationId,
            DestinationLocationId = request.DestinationLocationId,
            Notes = request.Notes,
            Lines = (request.Lines ?? new List<CreateTransferLineRequest>())
                .Select(l => new StandaloneTransferLine { ItemId = l.ItemId, Quantity = l.Quantity })
                .ToList()
        };

        // Unlike CreateForJob and Cancel, standalone creation passes no audit suffix to the
        // workflow.
        var result = await _transfers.CreateStandaloneAsync(standalone, OrganizationId, actor!, ct);
        if (!result.Succeeded || result.TransferId is null)
        {
            return FromTransferResult(result);
        }

        // Read back through the detail query for the 201 body, with the same server-error handling
        // as CreateForJob when the row cannot be found.
        var transfer = await LoadDetailAsync(result.TransferId.Value, ct);
        if (transfer is null)
        {
            return ServerErrorProblem();
        }

        return Created($"/api/v1/transfers/{transfer.Id}", ToDetail(transfer));
    }

    [HttpPost("{id:int}/pick")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Pick(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Acts on every line of the transfer in one call. PickLine is the per-line counterpart,
        // which also accepts a quantity.
        var result = await _transfers.PickAllAsync(id, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    [HttpPost("{id:int}/start")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Start(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Takes no body; only the transfer id, organization and actor reach the workflow, which
        // decides whether the transfer can start from its current state.
        var result = await _transfers.StartAsync(id, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    [HttpPost("{id:int}/complete")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Complete(int id, [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] CompleteTransferRequest? request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // An omitted body, or one without FailedLines, yields an empty list, which reports no line
        // as failed. Each entry is carried over as a line id and reason pair, in the order sent.
        var failedLines = (request?.FailedLines ?? new List<FailedTransferLineRequest>())
            .Select(l => new TransferFailedLine(l.LineId, l.Reason))
            .ToList();

        // The mapper's 422 case applies here when the workflow reports a ValidationFailed that
        // names a field, for example a bad failed-line entry.
        var result = await _transfers.CompleteAsync(id, OrganizationId, actor!, failedLines, ct);
        return FromTransferResult(result);
    }

    [HttpPost("{id:int}/fail")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Fail(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Takes no body, so no per-line reasons reach the workflow here, unlike Complete.
        var result = await _transfers.FailAsync(id, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    [HttpPost("{id:int}/cancel")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Cancel(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Like CreateForJob, cancellation also passes the actor's audit suffix.
        var result = await _transfers.CancelAsync(id, OrganizationId, actor!, Actor.AuditSuffix, ct);
        return FromTransferResult(result);
    }

    [HttpPost("{id:int}/approve")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Approve(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The NoPendingApproval outcome, answered as 409 by the mapper, covers approving when
        // there is nothing to approve.
        var result = await _transfers.ApproveAsync(id, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    [HttpPost("{id:int}/reject")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Reject(int id, [FromBody] RejectTransferRequest request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // A missing body or a missing reason reaches the workflow as null. If the workflow then
        // reports ValidationFailed without a field, the mapper answers 400 keyed to reason.
        var result = await _transfers.RejectAsync(id, OrganizationId, actor!, request?.Reason, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Submit a transfer.
    /// </summary>
    [HttpPost("{id:int}/submit")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Submit(int id, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Submission takes no body; any state check is left to the workflow and comes back as an
        // outcome.
        var result = await _transfers.SubmitAsync(id, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Pick a single line. An optional <c>quantity</c> in the body is passed
    /// on; the body may be omitted.
    /// </summary>
    [HttpPost("{id:int}/lines/{lineId:int}/pick")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> PickLine(int id, int lineId, [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] TransferLinePickRequest? request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Quantity is null when the body is omitted or has no quantity. The workflow alone decides
        // how much a null quantity picks.
        var result = await _transfers.PickLineAsync(id, lineId, request?.Quantity, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Reverse a pick on a single line. An optional <c>quantity</c> in the
    /// body is passed on; the body may be omitted.
    /// </summary>
    [HttpPost("{id:int}/lines/{lineId:int}/unpick")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> UnpickLine(int id, int lineId, [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] TransferLinePickRequest? request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Uses the same request type as PickLine, with the same null quantity when no body is
        // sent.
        var result = await _transfers.UnpickLineAsync(id, lineId, request?.Quantity, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Set a line's quantity.
    /// </summary>
    [HttpPatch("{id:int}/lines/{lineId:int}")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> UpdateLine(int id, int lineId, [FromBody] UpdateTransferLineRequest request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // A missing body sends a quantity of 0 instead of failing here, so the workflow's own
        // validation decides the outcome for that value.
        var result = await _transfers.SetLineQuantityAsync(id, lineId, request?.Quantity ?? 0, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Resolve a barcode scan against this transfer.
    /// </summary>
    [HttpPost("{id:int}/scan")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> Scan(int id, [FromBody] ScanTransferBarcodeRequest request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Barcode and location id are both read through null propagation, so a missing body
        // reaches the workflow as two nulls and is not rejected by this action.
        var result = await _transfers.ScanAsync(id, request?.Barcode, request?.LocationId, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>Arrive at a waypoint.</summary>
    [HttpPost("{id:int}/waypoints/{waypointId:int}/arrive")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public Task<ActionResult<ApiOperationResponse>> ArriveAtWaypoint(int id, int waypointId, CancellationToken ct)
        => WaypointStep(id, waypointId, TransferWaypointStep.Arrive, ct);

    /// <summary>Deliver at a waypoint.</summary>
    [HttpPost("{id:int}/waypoints/{waypointId:int}/deliver")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public Task<ActionResult<ApiOperationResponse>> DeliverAtWaypoint(int id, int waypointId, CancellationToken ct)
        => WaypointStep(id, waypointId, TransferWaypointStep.Deliver, ct);

    /// <summary>Depart from a waypoint.</summary>
    [HttpPost("{id:int}/waypoints/{waypointId:int}/depart")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public Task<ActionResult<ApiOperationResponse>> DepartFromWaypoint(int id, int waypointId, CancellationToken ct)
        => WaypointStep(id, waypointId, TransferWaypointStep.Depart, ct);

    /// <summary>
    /// Skip a waypoint. A destination type in the body is passed on as a
    /// redirect target.
    /// </summary>
    [HttpPost("{id:int}/waypoints/{waypointId:int}/skip")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> SkipWaypoint(int id, int waypointId, [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] SkipTransferWaypointRequest? request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // The property pattern unwraps the nullable destination type, and inside that branch
        // request is known to be non-null. A redirect target is built only when a type is given,
        // and its DestinationId is passed as sent, possibly null; without a type the skip carries
        // no redirect.
        TransferRedirectTarget? redirect = request?.DestinationType is { } type
            ? new TransferRedirectTarget(type, request.DestinationId)
            : null;

        // A null redirect is passed through, so the workflow receives either a plain skip or a
        // skip with a redirect target.
        var result = await _transfers.SkipWaypointAsync(id, waypointId, redirect, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Redirect a single line to a new destination.
    /// </summary>
    [HttpPost("{id:int}/lines/{lineId:int}/redirect")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageTransfers")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<ApiOperationResponse>> RedirectLine(int id, int lineId, [FromBody] RedirectTransferLineRequest request, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // Checked only after actor resolution, so an actor failure still takes precedence. A
        // missing type is then a 422 on destinationType, and the workflow is not called.
        if (request?.DestinationType is null)
        {
            return FieldValidationProblem("destinationType", "destinationType is required: Waypoint, Destination or Location.", StatusCodes.Status422UnprocessableEntity);
        }

        // DestinationId is not checked here; whether it must be set for the chosen destination
        // type is left to the workflow.
        var target = new TransferRedirectTarget(request.DestinationType.Value, request.DestinationId);
        var result = await _transfers.RedirectLineAsync(id, lineId, target, request.Reason, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Shared body of the arrive, deliver and depart endpoints, which differ only in the step value
    /// passed on.
    /// </summary>
    private async Task<ActionResult<ApiOperationResponse>> WaypointStep(int id, int waypointId, TransferWaypointStep step, CancellationToken ct)
    {
        var (actor, failure) = await ResolveActorAsync();
        if (failure is not null)
        {
            return failure;
        }

        // A single workflow method handles all three steps, so the step's ordering rules and the
        // reply to a step out of order come from it.
        var result = await _transfers.AdvanceWaypointAsync(id, waypointId, step, OrganizationId, actor!, ct);
        return FromTransferResult(result);
    }

    /// <summary>
    /// Maps a transfer workflow outcome to an HTTP response. Success carries
    /// the transfer id; not-found outcomes are 404 and state conflicts are
    /// 409 problem details.
    /// </summary>
    private ActionResult FromTransferResult(TransferWorkflowResult result)
    {
        // Each outcome maps to one kind of response, and every case returns, so the order of the
        // cases does not affect the result.
        switch (result.Outcome)
        {
            case TransferWorkflowOutcome.Success:
                // A null TransferId becomes 0 through GetValueOrDefault, and the third argument of
                // the response is always null here.
                return Ok(new ApiOperationResponse(result.TransferId.GetValueOrDefault(), result.Message, null));
            case TransferWorkflowOutcome.JobNotFound:
                // JobNotFound is worded as a missing job, not a missing transfer. Only return
                // it where the job lookup is what failed.
                return NotFoundProblem("The requested job does not exist.");
            case TransferWorkflowOutcome.TransferNotFound:
                return NotFoundProblem(TransferNotFoundDetail);
            case TransferWorkflowOutcome.LineNotFound:
                return NotFoundProblem("The transfer has no line with that id.");
            case TransferWorkflowOutcome.WaypointNotFound:
                return NotFoundProblem("The transfer has no waypoint with that id.");
            // These four outcomes are all conflicts with the transfer's state or kind. They share
            // one 409 and use the workflow's message when it has one.
            case TransferWorkflowOutcome.Rejected:
            case TransferWorkflowOutcome.NotJobTransfer:
            case TransferWorkflowOutcome.NotStandaloneTransfer:
            case TransferWorkflowOutcome.NoPendingApproval:
                return ConflictProblem(result.Message ?? "The transfer cannot be changed in its current state.");
            case TransferWorkflowOutcome.ValidationFailed:
                // A ValidationFailed that names a field is reported as a 422 on that field. One without
                // a field is reported as a 400 keyed to "reason", because the reject endpoint is
                // where a reason is required.
                return result.Field is not null
                    ? FieldValidationProblem(result.Field, result.Message ?? "Invalid value.", StatusCodes.Status422UnprocessableEntity)
                    : FieldValidationProblem("reason", result.Message ?? "A reason is required.");
            // Any outcome value not listed above becomes a generic 500.
            default:
                return ServerErrorProblem();
        }
    }

    /// <summary>
    /// Transfers visible to the calling token: this organization's, joined to
    /// the related rows the DTOs need, no-tracking.
    /// </summary>
    private IQueryable<LocationTransferLog> Scoped()
    {
        // Read into a local once, so the query expression captures a plain value.
        var organizationId = OrganizationId;
        // TransferItems is included because Fill derives LineCount from that collection's count.
        // The other includes supply the job number, the location names and the approval status.
        return _db.LocationTransferLogs.AsNoTracking()
            .Include(t => t.Job)
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
            .Include(t => t.Approval)
            .Include(t => t.TransferItems)
            .Where(t => t.OrganizationId == organizationId);
    }

    /// <summary>
    /// Full detail load: waypoints with their locations, transfer lines with
    /// their item templates. Split query keeps each collection join from
    /// multiplying the rows of the other.
    /// </summary>
    private Task<LocationTransferLog?> LoadDetailAsync(int id, CancellationToken ct)
    {
        // Read into a local, as in Scoped.
        var organizationId = OrganizationId;
        // Loads the same navigations as Scoped, plus each line's item template and each waypoint's
        // location, which only ToDetail reads.
        return _db.LocationTransferLogs.AsNoTracking()
            .Include(t => t.Job)
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
            .Include(t => t.Approval)
            .Include(t => t.TransferItems).ThenInclude(i => i.ItemTemplate)
            .Include(t => t.Waypoints).ThenInclude(w => w.Location)
            .AsSplitQuery()
            .FirstOrDefaultAsync(t => t.Id == id && t.OrganizationId == organizationId, ct);
    }

    /// <summary>
    /// Copies the fields common to the summary and detail shapes. ToDetail passes its detail DTO
    /// here, so a field added to this routine shows up in both responses.
    /// </summary>
    private static void Fill(TransferSummaryDto dto, LocationTransferLog t)
    {
        dto.Id = t.Id;
        dto.SyncId = t.SyncId;
        // Enums are sent as their member names through ToString. A stored value with no matching
        // member would show up as its number.
        dto.Status = t.Status.ToString();
        dto.Notes = t.Notes;
        dto.JobId = t.JobId;
        // Related names are null when the navigation has no row, and the DTO then carries the id
        // without a name.
        dto.JobNumber = t.Job?.JobNumber;
        dto.SalesOrderId = t.SalesOrderId;
        dto.IsJobTransfer = t.IsJobTransfer;
        dto.IsSalesOrderTransfer = t.IsSalesOrderTransfer;
        dto.SourceLocationId = t.SourceLocationId;
        dto.SourceLocationName = t.SourceLocation?.Name;
        dto.DestinationLocationId = t.DestinationLocationId;
        dto.DestinationLocationName = t.DestinationLocation?.Name;
        dto.RequiresApproval = t.RequiresApproval;
        // Null when the transfer has no approval row, which a client can tell apart from every
        // approval status value.
        dto.ApprovalStatus = t.Approval?.Status.ToString();
        // Zero when the collection is null. Otherwise it is the number of lines loaded through the
        // Include.
        dto.LineCount = t.TransferItems?.Count ?? 0;
        dto.TransferDate = t.TransferDate;
        dto.InitiatedById = t.InitiatedById;
        dto.CompletedById = t.CompletedById;
        dto.CreatedAt = t.CreatedAt;
        dto.UpdatedAt = t.UpdatedAt;
    }

    /// <summary>
    /// The mapper handed to Paged for each row in List results.
    /// </summary>
    private static TransferSummaryDto ToSummary(LocationTransferLog t)
    {
        var dto = new TransferSummaryDto();
        Fill(dto, t);
        return dto;
    }

    /// <summary>
    /// Builds on the shared summary fields and adds the rejection reason, the ordered lines and the
    /// ordered waypoints that only the detail load provides.
    /// </summary>
    private static TransferDetailDto ToDetail(LocationTransferLog t)
    {
        // RejectionReason is null when there is no approval row or no reason stored on it.
        var dto = new TransferDetailDto
        {
            RejectionReason = t.Approval?.RejectionReason
        };
        Fill(dto, t);

        // Lines are sorted by id, so their order is stable between calls whatever order the query
        // returns. ItemName falls back to the line's notes when no item template is present.
        dto.Lines = (t.TransferItems ?? new List<LocationTransferItem>())
            .OrderBy(i => i.Id)
            .Select(i => new TransferLineDto
            {
                Id = i.Id,
                ItemId = i.ItemTemplateId,
                ItemName = i.ItemTemplate?.Name ?? i.Notes,
                Quantity = i.Quantity,
                QuantityPicked = i.QuantityPicked,
                QuantityDelivered = i.QuantityDelivered,
                QuantityReturned = i.QuantityReturned,
                Status = i.Status.ToString(),
                JobItemId = i.JobItemId,
                DestinationLocationId = i.DestinationLocationId,
                DestinationWaypointId = i.DestinationWaypointId,
                Notes = i.Notes
            })
            .ToList();

        // Copied as stored. It can be read against the waypoint list below but is not checked
        // against it here.
        dto.CurrentWaypointId = t.CurrentWaypointId;
        // Waypoints are sorted by WaypointOrder and then by Id. Two waypoints that share order 1,
        // with ids 9 and 4, therefore always come out as 4 then 9. A null collection gives an
        // empty list.
        dto.Waypoints = (t.Waypoints ?? new List<TransferWaypoint>())
            .OrderBy(w => w.WaypointOrder)
            .ThenBy(w => w.Id)
            .Select(w => new TransferWaypointDto
            {
                Id = w.Id,
                Order = w.WaypointOrder,
                LocationId = w.LocationId,
                LocationName = w.Location?.Name,
                Status = w.Status.ToString(),
                EstimatedArrivalTime = w.EstimatedArrivalTime,
                ActualArrivalTime = w.ActualArrivalTime,
                DepartureTime = w.DepartureTime,
                Notes = w.Notes
            })
            .ToList();

        return dto;
    }
}
