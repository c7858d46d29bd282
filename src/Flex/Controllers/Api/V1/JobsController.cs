using Flex.Api;
using Flex.Data;
using Flex.Extensions;
using Flex.Filters;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Api.V1.Common;
using Flex.ViewModels.Api.V1.Jobs;
using Flex.ViewModels.Jobs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Flex.Controllers.Api.V1;

/// <summary>The job (work order) resource of the public API.</summary>
/// <remarks>
/// <para>Reads are no-tracking, org-filtered queries paged by the immutable <c>SyncId</c>.</para>
/// <para>Every write goes through <see cref="IJobWorkflowService"/>, which owns the transition
/// itself; the public API never writes status history directly.</para>
/// <para>Cancel routes through its dedicated method (<see cref="IJobWorkflowService.CancelAsync"/>)
/// rather than setting the cancelled status.</para>
/// <para>Not-found answers are a bare Problem Details 404 (<c>NotFoundProblem</c>).
/// Auth = the ApiKey scheme + the scope policy.</para>
/// </remarks>
[Route("api/v1/jobs")]
public sealed class JobsController : ApiV1ControllerBase
{
    private readonly ApplicationDbContext _db;
    private readonly IJobWorkflowService _jobWorkflow;

    public JobsController(ApplicationDbContext db, IJobWorkflowService jobWorkflow)
    {
        _db = db;
        _jobWorkflow = jobWorkflow;
    }

    // ---------------------------------------------------------------- GET

    /// <summary>Lists this organization's jobs, one page per request (cursor / load-more).
    /// Options: status, customerId, updatedSince, scheduledFrom, scheduledTo; limit; after.</summary>
    [HttpGet]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewJobs")]
    [ProducesResponseType(typeof(PagedResponse<JobSummaryDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<PagedResponse<JobSummaryDto>>> List(
        [FromQuery] string? status,
        [FromQuery] int? customerId,
        [FromQuery] DateTime? updatedSince,
        [FromQuery] DateTime? scheduledFrom,
        [FromQuery] DateTime? scheduledTo,
        [FromQuery] string? after,
        [FromQuery] int? limit,
        CancellationToken ct)
    {
        var organizationId = OrganizationId;

        IQueryable<Job> query = _db.Jobs
            .AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.JobStatusDefinition)
            .Where(j => j.OrganizationId == organizationId);

        // Filters on the system status enum only.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // IsDefined rejects numeric strings that TryParse would accept as an undeclared value,
            // so only declared names (and the numbers of declared members) filter.
            if (!Enum.TryParse<JobStatus>(status.Trim(), ignoreCase: true, out var parsedStatus)
                || !Enum.IsDefined(typeof(JobStatus), parsedStatus))
            {
                return FieldValidationProblem("status",
                    $"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames<JobStatus>())}.");
            }

            query = query.Where(j => j.Status == parsedStatus);
        }

        if (customerId.HasValue)
            query = query.Where(j => j.CustomerId == customerId.Value);

        if (updatedSince.HasValue)
        {
            // ModifiedDate and CreatedDate are compared as UTC, so an Unspecified query value is
            // taken as UTC, not local time.
            var since = ToUtc(updatedSince.Value);
            // CreatedDate fallback, so a never-modified row is found.
            query = query.Where(j => (j.ModifiedDate ?? j.CreatedDate) >= since);
        }

        if (scheduledFrom.HasValue)
        {
            // ScheduledDate is stored as local wall-clock time, so the bound is converted to local
            // before comparing; jobs with no scheduled date are excluded once either bound is
            // given.
            var from = ToLocalWallClock(scheduledFrom.Value);
            query = query.Where(j => j.ScheduledDate.HasValue && j.ScheduledDate.Value >= from);
        }

        if (scheduledTo.HasValue)
        {
            var to = ToLocalWallClock(scheduledTo.Value);
            query = query.Where(j => j.ScheduledDate.HasValue && j.ScheduledDate.Value <= to);
        }

        try
        {
            // Paging orders by SyncId; an unreadable or foreign cursor surfaces as
            // InvalidCursorException and is answered as a 400 on the "after" field.
            var page = await CursorPaging.PageAsync(query,
                after, limit, j => j.SyncId, ToSummary, ct);
            return WithETag(page);
        }
        catch (InvalidCursorException ex)
        {
            return FieldValidationProblem("after", ex.Message);
        }
    }

    /// <summary>One job with its site address, assignees, materials, labour and activity notes.</summary>
    [HttpGet("{id:int}")]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ViewJobs")]
    [ProducesResponseType(typeof(JobDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status304NotModified)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<ActionResult<JobDetailDto>> Get(int id, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        var job = await LoadDetailAsync(id, organizationId, ct);

        if (job is null)
        {
            return NotFoundProblem("The requested resource does not exist.");
        }

        return WithETag(ToDetail(job));
    }

    // ---------------------------------------------------------------- writes

    /// <summary>Creates a job with its material lines, labour lines and custom charges. Totals are
    /// computed from the lines; the job itself is created by IJobWorkflowService.CreateAsync.</summary>
    [HttpPost]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageJobs")]
    [ProducesResponseType(typeof(JobDetailDto), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<JobDetailDto>> Create(
        [FromBody] CreateJobApiRequest request, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        // 1. The API actor — the acting user is the key's owner.
        var (actor, actorProblem) = await ResolveActorAsync();
        if (actorProblem is not null)
        {
            return actorProblem;
        }

        // 2. Customer must exist in THIS organization.
        var customerExists = await _db.Customers.AnyAsync(
            c => c.Id == request.CustomerId && c.OrganizationId == organizationId && c.IsActive && !c.IsDeleted, ct);

        if (!customerExists)
        {
            return FieldValidationProblem("customerId",
                "No customer with this id exists in your organization.", StatusCodes.Status422UnprocessableEntity);
        }

        // 3. When a site address is supplied it must belong to that customer.
        if (request.CustomerAddressId.HasValue)
        {
            // The address is checked only against the customer id; the customer check above is
            // what ties it to this organization.
            var addressExists = await _db.CustomerAddresses.AnyAsync(
                a => a.Id == request.CustomerAddressId.Value && a.CustomerId == request.CustomerId, ct);

            if (!addressExists)
            {
                return FieldValidationProblem("customerAddressId",
                    "No site address with this id exists for the customer.", StatusCodes.Status422UnprocessableEntity);
            }
        }

        // 4. The initial status. No statusId/statusKey → Draft or Estimated by IsDraft.
        var (resolved, statusError) = await ResolveStatusAsync(
            organizationId, request.StatusId, request.StatusKey, required: false, ct);

        if (statusError is not null)
        {
            return statusError;
        }

        // 5. Line references must exist in THIS organization.
        var lineProblem = await ValidateLineReferencesAsync(organizationId, request, ct);
        if (lineProblem is not null)
        {
            return lineProblem;
        }

        // A resolved definition decides the system status; without one, IsDraft picks Draft or
        // Estimated. IsDraft sent to the workflow is then recomputed from that status, so an
        // explicit non-draft status overrides IsDraft true.
        var status = resolved is not null
            ? JobWorkflowService.StatusFor(resolved)
            : request.IsDraft ? JobStatus.Draft : JobStatus.Estimated;

        // Without an explicit status, link the organization's system definition for the default.
        var statusDefinitionId = resolved is not null
            ? resolved.Id
            : await _db.JobStatusDefinitions
                .Where(s => s.OrganizationId == organizationId && !s.IsDeleted && s.IsSystemStatus
                            && s.SystemStatusType == status)
                .Select(s => (int?)s.Id)
                .FirstOrDefaultAsync(ct);

        // 6. The Job, created by the workflow service.
        var result = await _jobWorkflow.CreateAsync(new CreateJobRequest
        {
            IsDraft = status == JobStatus.Draft,
            JobNumber = string.IsNullOrWhiteSpace(request.JobNumber) ? null : request.JobNumber.Trim(),
            JobType = string.IsNullOrWhiteSpace(request.JobType) ? "Installation" : request.JobType.Trim(),
            Status = status,
            JobStatusDefinitionId = statusDefinitionId,
            CustomerId = request.CustomerId,
            CustomerAddressId = request.CustomerAddressId,
            Description = request.Description,
            Notes = request.Notes,
            EstimateChecklistTemplateId = request.EstimateChecklistTemplateId,
            ScheduledDate = request.ScheduledDate.HasValue
                ? ToLocalWallClock(request.ScheduledDate.Value) : null,
            TotalMaterialCost = request.Items.Sum(i => (decimal)i.Quantity * i.UnitCost),
            TotalMaterialPrice = request.Items.Sum(i => (decimal)i.Quantity * i.UnitPrice * (1m - i.DiscountPercent / 100m)),
            TotalLaborCost = request.LaborItems.Sum(l => l.EstimatedHours * l.EmployeeCost * l.OverheadFactor),
            TotalLaborPrice = request.LaborItems.Sum(l => l.EstimatedHours * l.CustomerRate),
            TotalCustomCharges = request.CustomCharges.Sum(c => c.Price),
            Items = request.Items.Select(i => new CreateJobItemRequest
            {
                ItemTemplateId = i.ItemTemplateId,
                Quantity = i.Quantity,
                UnitCost = i.UnitCost,
                UnitPrice = i.UnitPrice,
                DiscountPercent = i.DiscountPercent,
                Notes = i.Notes,
            }).ToList(),
            LaborItems = request.LaborItems.Select(l => new CreateJobLaborRequest
            {
                Description = l.Description,
                TaskTemplateId = l.TaskTemplateId,
                LaborRateId = l.LaborRateId,
                EstimatedHours = l.EstimatedHours,
                CustomerRate = l.CustomerRate,
                EmployeeCost = l.EmployeeCost,
                OverheadFactor = l.OverheadFactor,
                Notes = l.Notes,
            }).ToList(),
            CustomCharges = request.CustomCharges.Select(c => new CreateJobCustomChargeRequest
            {
                Name = c.Name,
                Description = c.Description,
                Price = c.Price,
                Cost = c.Cost,
            }).ToList(),
        }, actor);

        // Only a not-found or an error message short-circuits; any other result goes on to reload
        // the created job.
        if (result.NotFound || result.ErrorMessage is not null)
        {
            return FromWorkflowResult(result);
        }

        var job = await LoadDetailAsync(result.JobId, organizationId, ct);
        // The job is reloaded with the full detail shape so the 201 body matches a GET. If the
        // just-created job cannot be read back, the caller gets a server error instead of a 201
        // with no body.
        return job is null ? ServerErrorProblem() : Created($"/api/v1/jobs/{job.Id}", ToDetail(job));
    }

    /// <summary>Changes a job's status — custom or system — through
    /// <see cref="IJobWorkflowService.SetStatusAsync"/>.</summary>
    [HttpPost("{id:int}/status")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageJobs")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ApiOperationResponse>> SetStatus(
        int id, [FromBody] SetJobStatusRequest request, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        // The API actor (the acting key's owner).
        var (actor, actorProblem) = await ResolveActorAsync();
        if (actorProblem is not null)
        {
            return actorProblem;
        }

        // The job must belong to this organization.
        var exists = await JobExistsAsync(id, organizationId, ct);
        if (!exists)
        {
            return NotFoundProblem("The requested job does not exist.");
        }

        // Resolve the target status by id (preferred) or key.
        var (resolved, statusError) = await ResolveStatusAsync(
            organizationId, request.StatusId, request.StatusKey, required: true, ct);

        if (statusError is not null)
        {
            return statusError;
        }

        var result = await _jobWorkflow.SetStatusAsync(
            id, actor, resolved!.Id, AuditNote(request.Note));

        return FromWorkflowResult(result);
    }

    /// <summary>Reschedules a job. <c>end</c> optionally sets the duration.</summary>
    [HttpPost("{id:int}/reschedule")]
    [Idempotent]
    [RequiresModule("scheduling")]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageJobs")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ApiOperationResponse>> Reschedule(
        int id, [FromBody] RescheduleJobRequest request, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        var (actor, actorProblem) = await ResolveActorAsync();
        if (actorProblem is not null)
        {
            return actorProblem;
        }

        // `start` is required and must be a real instant (a missing/default value is a
        // validation error, not "start at year 1").
        if (!request.Start.HasValue || request.Start.Value == default)
        {
            return FieldValidationProblem("start", "A start date and time is required.");
        }

        var start = ToLocalWallClock(request.Start.Value);
        int? durationMinutes = null;
        if (request.End.HasValue)
        {
            var end = ToLocalWallClock(request.End.Value);
            // Both ends are converted to local wall-clock before comparing, so a UTC start and a
            // local end are compared on the same footing rather than by raw ticks.
            if (end <= start)
            {
                return FieldValidationProblem("end", "end must be after start.");
            }

            // The duration is rounded to whole minutes, so a 90.4-minute span becomes 90 and 90.5
            // becomes 90 as well (banker's rounding in Math.Round), while 90.6 becomes 91. A span
            // under half a minute rounds to 0 even though end is after start.
            durationMinutes = (int)Math.Round((end - start).TotalMinutes);
        }

        // Request validation runs before the existence check, so a bad start or end gets a 400
        // even when the job does not exist.
        var exists = await JobExistsAsync(id, organizationId, ct);
        if (!exists)
        {
            return NotFoundProblem("The requested job does not exist.");
        }

        var result = await _jobWorkflow.RescheduleAsync(
            id, actor, start, AuditNote(request.Note), durationMinutes);

        return FromWorkflowResult(result);
    }

    /// <summary>Assigns users to a job. With <c>replace</c> the requested set becomes the
    /// assignee set; otherwise the requested users are added to the current assignees, who keep
    /// their schedule group.</summary>
    [HttpPost("{id:int}/assignees")]
    [Idempotent]
    [RequiresModule("scheduling")]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageJobs")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status422UnprocessableEntity)]
    public async Task<ActionResult<ApiOperationResponse>> Assign(
        int id, [FromBody] AssignJobRequest request, CancellationToken ct)
    {
        var organizationId = OrganizationId;

        var (actor, actorProblem) = await ResolveActorAsync();
        if (actorProblem is not null)
        {
            return actorProblem;
        }

        // Null, blank and whitespace ids are dropped and the rest trimmed and de-duplicated with
        // ordinal (case-sensitive) comparison, so "abc" and "ABC" stay distinct.
        var requested = (request.UserIds ?? new List<string>())
            .Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct(StringComparer.Ordinal).ToList();

        // Job + current assignees in one projected read; the not-found gate runs before the
        // membership check.
        var row = await _db.Jobs.AsNoTracking()
            .Where(j => j.Id == id && j.OrganizationId == organizationId)
            .Select(j => new { Assignees = j.Assignments.Where(a => !a.IsDeleted).Select(a => new { a.UserId, a.ScheduleGroupId }).ToList() })
            .FirstOrDefaultAsync(ct);
        if (row is null) return NotFoundProblem("The requested job does not exist.");
        // The membership check is skipped for an empty request, which lets Replace with no users
        // go through without a database round trip.
        if (requested.Count > 0)
        {
            var valid = await _db.Users
                .Where(u => u.OrganizationId == organizationId && u.IsActive && requested.Contains(u.Id))
                .Select(u => u.Id).ToListAsync(ct);
            var invalid = requested.Except(valid, StringComparer.Ordinal).ToList();
            if (invalid.Count > 0) return FieldValidationProblem("userIds", $"Not active members of this organization: {string.Join(", ", invalid)}.", StatusCodes.Status422UnprocessableEntity);
        }
        // An existing assignee keeps its schedule group ("userId|groupId").
        var currentGroupByUser = row.Assignees.GroupBy(a => a.UserId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().ScheduleGroupId, StringComparer.Ordinal);
        // With Replace the requested list is the whole new set, so an empty request clears every
        // assignee. Without it, current assignees come first and new users are appended, and
        // duplicates collapse by ordinal comparison.
        var targetUserIds = request.Replace
            ? requested
            : currentGroupByUser.Keys.Concat(requested).Distinct(StringComparer.Ordinal).ToList();
        // Each target becomes "userId" or "userId|groupId". Only a user already assigned with a
        // non-null group gets the suffix; newly requested users and current assignees without a
        // group are passed as bare ids.
        var initialAssignments = targetUserIds
            .Select(userId => currentGroupByUser.TryGetValue(userId, out var existingGroupId) && existingGroupId.HasValue ? $"{userId}|{existingGroupId.Value}" : userId)
            .ToList();

        var result = await _jobWorkflow.AssignAsync(id, actor, initialAssignments);

        return FromWorkflowResult(result);
    }

    /// <summary>Cancels a job via the dedicated cancel method — NOT SetStatus on the cancelled
    /// status. Store credit is issued only when requested and the caller holds the
    /// ManageStoreCredit permission.</summary>
    [HttpPost("{id:int}/cancel")]
    [Idempotent]
    [Authorize(AuthenticationSchemes = "ApiKey", Policy = "ManageJobs")]
    [ProducesResponseType(typeof(ApiOperationResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<ActionResult<ApiOperationResponse>> Cancel(
        int id, [FromBody] CancelJobRequest request)
    {
        // No controller org re-check: the service's org-scoped load rejects other organizations' jobs.
        var (actor, actorProblem) = await ResolveActorAsync();
        if (actorProblem is not null)
        {
            return actorProblem;
        }

        // The cancel audit always carries text: a blank reason becomes "No reason provided".
        var cancelAudit = Actor.Audit(string.IsNullOrWhiteSpace(request.Reason)
            ? "No reason provided" : request.Reason.Trim());

        // The store-credit permission is passed alongside the request flag; issuing credit needs
        // both, as the summary states.
        var result = await _jobWorkflow.CancelAsync(
            id, actor, cancelAudit, request.IssueStoreCredit, User.HasPermission("ManageStoreCredit"));

        return FromWorkflowResult(result);
    }

    // ---------------------------------------------------------------- private

    /// <summary>Appends the server-side audit marker to the client's note, or returns the
    /// marker alone when no note is given.</summary>
    private string AuditNote(string? note) =>
        string.IsNullOrWhiteSpace(note) ? Actor.AuditSuffix : Actor.Audit(note.Trim());

    private Task<bool> JobExistsAsync(int id, int organizationId, CancellationToken ct) =>
        _db.Jobs.AnyAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);

    /// <summary>
    /// Resolves a status by definition id (preferred) or by key — a custom status NAME or a
    /// system JobStatus NAME, matched case-insensitively.
    /// Returns (definition, null) on success; (null, null) when neither is supplied and
    /// <paramref name="required"/> is false; (null, ActionResult) when neither is supplied and it
    /// is required, both are supplied, the id does not exist, or the key is unknown.
    /// </summary>
    private async Task<(JobStatusDefinition? Definition, ActionResult? Error)> ResolveStatusAsync(
        int organizationId, int? statusId, string? statusKey, bool required, CancellationToken ct)
    {
        var hasId = statusId.HasValue;
        var hasKey = !string.IsNullOrWhiteSpace(statusKey);

        // Supplying both is rejected before any lookup so the caller never has one silently
        // override the other.
        if (hasId && hasKey)
        {
            return (null, FieldValidationProblem("statusKey", "Provide either statusId or statusKey, not both."));
        }

        if (!hasId && !hasKey)
        {
            // Only Create passes required false; there a (null, null) result means "use the
            // default from IsDraft".
            return required
                ? (null, FieldValidationProblem("statusId", "Provide statusId or statusKey."))
                : (null, null);
        }

        // All of the organization's live definitions are loaded once and matched in memory, so the
        // same list also feeds the names in the unknown-key error message.
        var statuses = await _db.JobStatusDefinitions.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id)
            .ToListAsync(ct);

        if (hasId)
        {
            var byId = statuses.FirstOrDefault(s => s.Id == statusId!.Value);
            return byId is not null
                ? (byId, null)
                : (null, FieldValidationProblem("statusId",
                    "No status with this id exists in your organization.", StatusCodes.Status422UnprocessableEntity));
        }

        var key = statusKey!.Trim();

        // When several definitions share a name ignoring case, the one with the lowest
        // DisplayOrder (then Id) is taken, because the list was ordered that way.
        var byName = statuses.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
        {
            return (byName, null);
        }

        // Enum.IsDefined rejects numeric strings such as "42" that TryParse would otherwise accept
        // as an undeclared enum value. A custom status whose name matches the key wins over the
        // system status, because the name lookup runs first.
        if (Enum.TryParse<JobStatus>(key, ignoreCase: true, out var systemStatus) && Enum.IsDefined(systemStatus))
        {
            var bySystem = statuses.FirstOrDefault(s => s.IsSystemStatus && s.SystemStatusType == systemStatus);
            if (bySystem is not null)
            {
                return (bySystem, null);
            }
        }

        return (null, FieldValidationProblem("statusKey",
            $"Unknown status. Expected a status name ({string.Join(", ", statuses.Select(s => s.Name))}) " +
            $"or a system key ({string.Join(", ", Enum.GetNames<JobStatus>())}).", StatusCodes.Status422UnprocessableEntity));
    }

    /// <summary>Checks that the estimate checklist, item templates, labour rates and task
    /// templates referenced by the request exist in the organization.</summary>
    private async Task<ActionResult?> ValidateLineReferencesAsync(
        int organizationId, CreateJobApiRequest request, CancellationToken ct)
    {
        if (request.EstimateChecklistTemplateId.HasValue)
        {
            var checklistId = request.EstimateChecklistTemplateId.Value;
            var checklistExists = await _db.EstimatePreInspectionTemplates.AnyAsync(
                t => t.Id == checklistId && t.OrganizationId == organizationId, ct);

            if (!checklistExists)
            {
                return FieldValidationProblem("estimateChecklistTemplateId",
                    "No estimate checklist template with this id exists in your organization.", StatusCodes.Status422UnprocessableEntity);
            }
        }

        var templateIds = request.Items.Select(i => i.ItemTemplateId).Distinct().ToList();
        if (templateIds.Count > 0)
        {
            var known = await _db.ItemTemplates.AsNoTracking()
                .Where(t => t.OrganizationId == organizationId && templateIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(ct);

            var unknown = templateIds.Except(known).ToList();
            if (unknown.Count > 0)
            {
                return FieldValidationProblem("items",
                    $"Unknown item template ids for this organization: {string.Join(", ", unknown)}.", StatusCodes.Status422UnprocessableEntity);
            }
        }

        var laborRateIds = request.LaborItems.Where(l => l.LaborRateId.HasValue).Select(l => l.LaborRateId!.Value).Distinct().ToList();
        if (laborRateIds.Count > 0)
        {
            var known = await _db.LaborRates.AsNoTracking()
                .Where(r => r.OrganizationId == organizationId && laborRateIds.Contains(r.Id))
                .Select(r => r.Id)
                .ToListAsync(ct);

            var unknown = laborRateIds.Except(known).ToList();
            if (unknown.Count > 0)
            {
                return FieldValidationProblem("laborItems",
                    $"Unknown labor rate ids for this organization: {string.Join(", ", unknown)}.", StatusCodes.Status422UnprocessableEntity);
            }
        }

        var taskTemplateIds = request.LaborItems.Where(l => l.TaskTemplateId.HasValue).Select(l => l.TaskTemplateId!.Value).Distinct().ToList();
        if (taskTemplateIds.Count > 0)
        {
            var known = await _db.TaskTemplates.AsNoTracking()
                .Where(t => t.OrganizationId == organizationId && taskTemplateIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(ct);

            var unknown = taskTemplateIds.Except(known).ToList();
            if (unknown.Count > 0)
            {
                return FieldValidationProblem("laborItems",
                    $"Unknown task template ids for this organization: {string.Join(", ", unknown)}.", StatusCodes.Status422UnprocessableEntity);
            }
        }

        return null;
    }

    /// <summary>The full dependent shape — customer, site address, status definition, live
    /// assignments (user + schedule group), live materials (item template), live labour and the
    /// activity log.</summary>
    private Task<Job?> LoadDetailAsync(int id, int organizationId, CancellationToken ct) =>
        _db.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.CustomerAddress)
            .Include(j => j.JobStatusDefinition)
            .Include(j => j.Assignments.Where(a => !a.IsDeleted)).ThenInclude(a => a.User)
            .Include(j => j.Assignments.Where(a => !a.IsDeleted)).ThenInclude(a => a.ScheduleGroup)
            .Include(j => j.Items.Where(i => !i.IsDeleted)).ThenInclude(i => i.ItemTemplate)
            .Include(j => j.LaborItems.Where(l => !l.IsDeleted))
            .Include(j => j.Updates)
            .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);

    /// <summary>Coerces a value to a UTC instant: a <c>Utc</c>-tagged value is used as-is, a
    /// <c>Local</c> one is converted, an <c>Unspecified</c> one is assumed to already be UTC.
    /// Used wherever a caller's instant is compared against a UTC column (ModifiedDate).</summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>Coerces a caller instant to server-local wall-clock time: <c>Utc</c> is converted
    /// to local time; any other value is taken as already local. The result is
    /// <c>Unspecified</c>.</summary>
    private static DateTime ToLocalWallClock(DateTime value) => value.Kind == DateTimeKind.Utc
        ? DateTime.SpecifyKind(value.ToLocalTime(), DateTimeKind.Unspecified)
        : DateTime.SpecifyKind(value, DateTimeKind.Unspecified);

    /// <summary>Fills the list summary fields from the Job entity; shared by the list and the
    /// detail mappings.</summary>
    private static void FillSummary(Job job, JobSummaryDto dto)
    {
        dto.Id = job.Id;
        dto.SyncId = job.SyncId;
        dto.JobNumber = job.JobNumber;
        dto.JobType = job.JobType;
        dto.Status = job.Status.ToString();
        // Falls back to the system status name when no definition is linked.
        dto.StatusName = job.JobStatusDefinition?.Name ?? job.Status.ToString();
        dto.PaymentStatus = job.PaymentStatus;
        dto.CustomerId = job.CustomerId;
        dto.CustomerName = job.Customer?.Name ?? "";
        dto.Description = job.Description;
        dto.CreatedAt = job.CreatedDate;
        // A never-modified row reports its creation time, matching the updatedSince filter.
        dto.UpdatedAt = job.ModifiedDate ?? job.CreatedDate;
        dto.ScheduledDate = job.ScheduledDate;
        // A duration only when the job is scheduled (default 120 minutes).
        dto.ScheduledDurationMinutes = job.ScheduledDate.HasValue ? (job.ScheduledDurationMinutes ?? Job.DefaultScheduledDurationMinutes) : null;
        dto.StartDate = job.StartDate;
        dto.CompletedDate = job.CompletedDate;
        dto.TotalPrice = job.TotalPrice;
    }

    internal static JobSummaryDto ToSummary(Job job)
    {
        var dto = new JobSummaryDto();
        FillSummary(job, dto);
        return dto;
    }

    /// <summary>The summary plus notes, site address, price breakdown, assignees, material and
    /// labour lines, and the activity log oldest-first.</summary>
    internal static JobDetailDto ToDetail(Job job)
    {
        var dto = new JobDetailDto();
        FillSummary(job, dto);

        dto.Notes = job.Notes;
        dto.SiteAddress = job.CustomerAddress is { } a
            ? new JobSiteAddressDto
            {
                Id = a.Id,
                Name = a.Name,
                Address = a.Address,
                Address2 = a.Address2,
                City = a.City,
                State = a.State,
                PostalCode = a.PostalCode,
                Country = a.Country,
            }
            : null;
        dto.MaterialPrice = job.MaterialPrice;
        dto.LaborPrice = job.LaborPrice;
        dto.CustomChargesTotal = job.CustomChargesTotal;
        dto.DiscountPercent = job.DiscountPercent;
        dto.DiscountAmount = job.DiscountAmount;
        dto.TaxRate = job.TaxRate;
        dto.DownPaymentAmount = job.DownPaymentAmount;

        dto.Assignees = job.Assignments
            .Where(a => !a.IsDeleted)
            .OrderBy(a => a.Id)
            .Select(a => new JobAssigneeDto
            {
                UserId = a.UserId,
                Name = JobWorkflowService.UserDisplayName(a.User),
                ScheduleGroupId = a.ScheduleGroupId,
                ScheduleGroupName = a.ScheduleGroup?.Name,
                Notes = a.Notes,
            })
            .ToList();

        dto.Items = job.Items
            .Where(i => !i.IsDeleted)
            .OrderBy(i => i.Id)
            .Select(i => new JobMaterialLineDto
            {
                Id = i.Id,
                SyncId = i.SyncId,
                ItemTemplateId = i.ItemTemplateId,
                ItemTemplateName = i.ItemTemplate?.Name ?? "",
                Quantity = i.Quantity,
                DeliveredQuantity = i.DeliveredQuantity,
                UnitPrice = i.UnitPrice,
                DiscountPercent = i.DiscountPercent,
                DiscountAmount = i.DiscountAmount,
                TotalPrice = i.TotalPrice,
                Status = i.Status.ToString(),
            })
            .ToList();

        dto.LaborItems = job.LaborItems
            .Where(l => !l.IsDeleted)
            .OrderBy(l => l.Id)
            .Select(l => new JobLaborLineDto
            {
                Id = l.Id,
                SyncId = l.SyncId,
                Description = l.Description,
                EstimatedHours = l.EstimatedHours,
                ActualHours = l.ActualHours,
                CustomerRate = l.CustomerRate,
                CustomerTotal = l.CustomerTotal,
                TechnicianId = l.TechnicianId,
                Status = l.Status.ToString(),
            })
            .ToList();

        // Activity entries are ordered oldest-first, with Id breaking ties between entries created
        // at the same instant.
        dto.Updates = job.Updates
            .OrderBy(u => u.CreatedDate).ThenBy(u => u.Id)
            .Select(u => new JobNoteDto
            {
                Id = u.Id,
                SyncId = u.SyncId,
                Type = u.UpdateType.ToString(),
                Description = u.Description,
                IsInternal = u.IsInternal,
                CreatedAt = u.CreatedDate,
                CreatedByName = u.CreatedByName,
                OldStatus = u.OldStatus?.ToString(),
                NewStatus = u.NewStatus?.ToString(),
            })
            .ToList();

        return dto;
    }
}
