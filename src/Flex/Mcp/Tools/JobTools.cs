/*
 * Exposes an organization's jobs to MCP clients as tools that list and read jobs and that create,
 * edit, reschedule, assign, cancel and publish them. Every tool first checks a permission on the
 * caller context, and the write tools then resolve the acting user. The tools check ids against
 * the database, scoped to the caller's organization, before they hand the work to the workflow,
 * edit or line services. Workflow results pass through FromResult and line results through
 * FromLineResult, which turn failures into McpException messages. Unexpected exceptions from the
 * wrapped workflow calls are logged and replaced by GuardServiceAsync. Incoming times are
 * normalized by ToUtc for change polling and by ToLocalWallClock for scheduling.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.Services.Scheduling;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

/// <summary>
/// Job tools for the MCP endpoint. These deliberately reuse the same
/// services as the UI, so state transitions, revenue rules and
/// per-tenant isolation behave identically whichever client triggered them.
/// </summary>
[McpServerToolType]
public sealed class JobTools
{
    /// <summary>
    /// Queried directly for reads and pre-checks. Each query here filters by the caller's
    /// organization id, either directly or through a job or customer that has already been checked
    /// against it.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the organization id, permission and module checks, the acting user and audit-note
    /// decoration, so every tool gets its tenant from here rather than from its arguments.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    /// <summary>
    /// Handles creation, status moves, rescheduling, assignment, cancellation and estimate
    /// publishing; its results are read by FromResult.
    /// </summary>
    private readonly IJobWorkflowService _jobWorkflow;
    /// <summary>
    /// Used only by UpdateJob for core-field edits.
    /// </summary>
    private readonly IJobEditService _jobEdit;
    /// <summary>
    /// Handles adding, editing and removing material, labor and custom-charge lines; its results
    /// are read by FromLineResult.
    /// </summary>
    private readonly IJobLineService _jobLine;
    /// <summary>
    /// Receives the full exception detail from GuardServiceAsync, while the client only sees a
    /// generic message.
    /// </summary>
    private readonly ILogger<JobTools> _logger;

    /// <summary>
    /// All dependencies come from dependency injection; the tools share the same context and caller
    /// for the instance's lifetime.
    /// </summary>
    public JobTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        IJobWorkflowService jobWorkflow,
        IJobEditService jobEdit,
        IJobLineService jobLine,
        ILogger<JobTools> logger)
    {
        _db = db;
        _caller = caller;
        _jobWorkflow = jobWorkflow;
        _jobEdit = jobEdit;
        _jobLine = jobLine;
        _logger = logger;
    }

    /// <summary>
    /// Builds one query starting from the organization's jobs and narrows it with each filter that
    /// was supplied, so filters combine with AND. The result is handed to cursor paging.
    /// </summary>
    [McpServerTool(Name = "list_jobs", ReadOnly = true, OpenWorld = false)]
    [Description("List the organization's jobs, oldest first, one page at a time. Filters combine with AND. Requires the ViewJobs permission.")]
    public async Task<McpPage<McpJobSummary>> ListJobs(
        [Description("Optional workflow status to match exactly (case-insensitive), e.g. Draft, Estimated, Scheduled, InProgress, Completed, Cancelled.")] string? status = null,
        [Description("Optional: only jobs for this customer id.")] int? customerId = null,
        [Description("Optional: only jobs created or modified at/after this ISO-8601 UTC instant (e.g. 2026-09-01T00:00:00Z). Use to poll for changes.")] DateTime? updatedSince = null,
        [Description("Optional: only jobs whose scheduled start is at/after this organization-local wall-clock time (yyyy-MM-ddTHH:mm:ss, no zone).")] DateTime? scheduledFrom = null,
        [Description("Optional: only jobs whose scheduled start is at/before this organization-local wall-clock time.")] DateTime? scheduledTo = null,
        [Description("Optional: only jobs carrying one of these progress tag ids (from list_job_progress_tags); 0 means \"no tag\".")] int[]? progressTagIds = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        [Description("Optional: only jobs carrying this tag (exact name, case-insensitive), e.g. Warranty.")] string? tag = null,
        CancellationToken ct = default)
    {
        // The permission is checked before any query is built.
        _caller.RequirePermission("ViewJobs");
        var organizationId = _caller.OrganizationId;

        // Loaded without tracking because nothing is saved. The related customer, status
        // definition, progress tag and tags come with each job, and the organization filter keeps
        // every later filter inside the tenant's own jobs.
        IQueryable<Job> query = _db.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.JobStatusDefinition)
            .Include(j => j.ProgressTag)
            .Include(j => j.JobTags).ThenInclude(t => t.Tag)
            .Where(j => j.OrganizationId == organizationId);

        // Negative ids are dropped before filtering, while 0 is kept because it stands for "no
        // tag"; for example [-1, 3, 0] becomes [3, 0].
        if (progressTagIds is { Length: > 0 })
            query = JobProgressTagFilter.Apply(query, progressTagIds.Where(i => i >= 0).ToList());

        // Exact tag name. A soft-deleted tag is an archived name: it no
        // longer matches anything.
        if (!string.IsNullOrWhiteSpace(tag))
        {
            // The input goes through the same normalization as the stored NormalizedName, so the
            // comparison happens on normalized forms and not on the raw text.
            var normalizedTag = Tag.Normalize(tag);
            query = query.Where(j => j.JobTags.Any(t =>
                t.Tag.NormalizedName == normalizedTag && !t.Tag.IsDeleted));
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            // The input is trimmed before parsing. An unrecognized value is an error that lists
            // every JobStatus name, rather than silently matching nothing.
            if (!McpEnum.TryParseName<JobStatus>(status.Trim(), out var parsedStatus))
                throw new McpException(
                    $"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames(typeof(JobStatus)))}.");
            // This compares the job's JobStatus enum column, not its organization-specific status
            // definition.
            query = query.Where(j => j.Status == parsedStatus);
        }

        // The customer id is not checked for existence, so an unknown id simply yields an empty
        // page.
        if (customerId.HasValue)
            query = query.Where(j => j.CustomerId == customerId.Value);

        if (updatedSince.HasValue)
        {
            // A value with no zone is taken as UTC, so 2026-09-01T00:00:00 means midnight UTC, and
            // a Local value is converted.
            var since = ToUtc(updatedSince.Value);
            // A job that has never been modified falls back to its CreatedDate, so new jobs are
            // still picked up when polling.
            query = query.Where(j => (j.ModifiedDate ?? j.CreatedDate) >= since);
        }

        // scheduledFrom/To are organization-local wall-clock times, so they
        // are compared against the naive (unspecified) local column as given.
        if (scheduledFrom.HasValue)
        {
            // ToLocalWallClock strips the zone, so the value compares directly with the zone-less
            // ScheduledDate column.
            var from = ToLocalWallClock(scheduledFrom.Value);
            // The explicit HasValue check keeps unscheduled jobs out of any date-bounded result.
            query = query.Where(j => j.ScheduledDate.HasValue && j.ScheduledDate >= from);
        }
        if (scheduledTo.HasValue)
        {
            var to = ToLocalWallClock(scheduledTo.Value);
            query = query.Where(j => j.ScheduledDate.HasValue && j.ScheduledDate <= to);
        }

        // Keyset paging keyed on SyncId: after is the nextCursor from the previous page, and the
        // limit default and bounds are applied inside PageAsync.
        return await McpPaging.PageAsync(query, after, limit, j => j.SyncId, McpMappers.JobSummary, ct);
    }

    /// <summary>
    /// Returns the full detail of one job, with soft-deleted assignments and lines left out by
    /// LoadDetailAsync.
    /// </summary>
    [McpServerTool(Name = "get_job", ReadOnly = true, OpenWorld = false)]
    [Description("Get one job with its site address, pricing, assignees, material and labor lines. Requires ViewJobs. Removed lines are excluded.")]
    public async Task<McpJobDetail> GetJob(
        [Description("Job id from list_jobs.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewJobs");
        // LoadDetailAsync filters by organization, so another tenant's job id produces the same
        // "does not exist" message as a missing id.
        var job = await LoadDetailAsync(id, ct);
        if (job is null)
            throw new McpException("The requested job does not exist.");

        return McpMappers.JobDetail(job);
    }

    // ------------------------------------------------------------------
    // Writes. These reuse the same services as the UI (revenue rules,
    // state transitions, per-tenant isolation), attribute the change to
    // the API key's creator, and record an audit entry from this client.
    // ------------------------------------------------------------------

    /// <summary>
    /// Create a job (estimate or draft) for a customer, with optional material,
    /// labor and custom-charge lines. Attributed to the API key's creator; line
    /// totals are computed server-side from the lines.
    /// </summary>
    [McpServerTool(Name = "create_job", ReadOnly = false, OpenWorld = false)]
    [Description("Create a job (estimate or draft) for a customer, optionally with material, labor and custom-charge lines; set publishImmediately=true to create and publish in one call (falls back to a Draft with a warning when unpublishable). Requires ManageJobs. Line totals are computed on the server. Returns the created job. Attributed to the API key's creator.")]
    public async Task<McpJobDetail> CreateJob(
        [Description("Customer id the job is for (must be an active customer in your organization).")] int customerId,
        [Description("Optional job type; defaults to Installation.")] string? jobType = null,
        [Description("Optional job description.")] string? description = null,
        [Description("Optional internal notes.")] string? notes = null,
        [Description("Optional site address id (a location belonging to the customer).")] int? customerAddressId = null,
        [Description("Optional status definition id to start the job in (mutually exclusive with statusKey).")] int? statusId = null,
        [Description("Optional status name or system key (e.g. Estimated, Draft) to start the job in (mutually exclusive with statusId).")] string? statusKey = null,
        [Description("When true and no status is given, create the job as a Draft instead of an Estimate.")] bool isDraft = false,
        [Description("When true, publish the new estimate in the same call — exactly as the Create & Publish button: it lands on Estimated (or Scheduled when scheduledDate is given). If it cannot be published yet (no charges, an unpriced material line) the job is still created as a Draft and the result's warning says why. Takes precedence over isDraft; rejected when statusId/statusKey names a non-Draft status.")] bool publishImmediately = false,
        [Description("Optional scheduled start (organization-local wall clock yyyy-MM-ddTHH:mm:ss; a trailing Z is converted to local).")] DateTime? scheduledDate = null,
        [Description("Optional material lines.")] IReadOnlyList<McpNewJobItem>? items = null,
        [Description("Optional labor lines.")] IReadOnlyList<McpNewJobLabor>? laborItems = null,
        [Description("Optional custom charges.")] IReadOnlyList<McpNewJobCharge>? customCharges = null,
        [Description("How the work is being started: 'estimate' (default, the estimate flow) or 'job' (created directly as a job, like the New Job button). Only recorded for the Estimate Conversion report; does not change status or publishing.")] string? createdAs = null,
        CancellationToken ct = default)
    {
        // Access is checked and the actor is resolved before any input is validated, so an
        // unauthorized key learns nothing about the data.
        _caller.RequirePermission("ManageJobs");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);

        // Enum.TryParse with ignoreCase also accepts numeric strings such as "7". The IsDefined
        // check rejects any number that is not a declared member, and an empty value defaults to
        // Estimate.
        Flex.Models.JobCreationOrigin creationOrigin;
        if (string.IsNullOrWhiteSpace(createdAs))
            creationOrigin = Flex.Models.JobCreationOrigin.Estimate;
        else if (!Enum.TryParse(createdAs.Trim(), true, out creationOrigin) || !Enum.IsDefined(creationOrigin))
            throw new McpException("createdAs must be 'estimate' or 'job'.");

        // Null line lists become empty arrays, so the sums, projections and reference validation
        // below need no null checks.
        items ??= Array.Empty<McpNewJobItem>();
        laborItems ??= Array.Empty<McpNewJobLabor>();
        customCharges ??= Array.Empty<McpNewJobCharge>();

        // The customer must belong to the organization and be active and not deleted; any other
        // case is reported as not existing.
        if (!await _db.Customers.AnyAsync(c => c.Id == customerId
                && c.OrganizationId == organizationId && c.IsActive && !c.IsDeleted, ct))
            throw new McpException("No customer with this id exists in your organization.");

        // The address is checked only against customerId. That is enough to tie it to the tenant
        // because the customer was verified just above.
        if (customerAddressId.HasValue && !await _db.CustomerAddresses
                .AnyAsync(a => a.Id == customerAddressId.Value && a.CustomerId == customerId, ct))
            throw new McpException("No site address with this id exists for the customer.");

        // Status is optional here, so the result is null when neither statusId nor statusKey is
        // given. Conflicting or unknown values throw.
        var statusDefinition = await ResolveStatusAsync(organizationId, statusId, statusKey, required: false, ct);
        // Every template, labor-rate and task-template id is checked against the organization
        // before anything is written.
        await ValidateLineReferencesAsync(organizationId, items, laborItems, ct);
        // An explicit status definition wins. Otherwise isDraft or publishImmediately gives Draft,
        // and the default is Estimated; for example publishImmediately=true with no status starts
        // as Draft.
        var status = statusDefinition is not null
            ? JobWorkflowService.StatusFor(statusDefinition)
            : isDraft || publishImmediately ? JobStatus.Draft : JobStatus.Estimated;

        // Publishing only starts from a Draft, so for example statusKey "Estimated" combined with
        // publishImmediately=true is refused.
        if (publishImmediately && status != JobStatus.Draft)
            throw new McpException("publishImmediately only applies to drafts: omit statusId / statusKey or name the Draft status.");

        // With no explicit definition, the organization's non-deleted system definition for the
        // derived status is used. This can stay null when the organization has none.
        var statusDefinitionId = statusDefinition?.Id
            ?? await _db.JobStatusDefinitions
                .Where(s => s.OrganizationId == organizationId && !s.IsDeleted
                    && s.IsSystemStatus && s.SystemStatusType == status)
                .Select(s => (int?)s.Id)
                .FirstOrDefaultAsync(ct);

        // IsDraft is false when publishing, so the service tries to publish, and ScheduledDate is
        // reduced to a zone-less wall clock. Totals are computed here from the lines: material
        // price is quantity × price × (1 − discount/100), so 2 × 50 with 10% gives 90. Labor cost
        // is hours × cost × overhead, with an overhead of 0 treated as 1, so 4 h at 25 gives 100,
        // and labor price is hours × customer rate.
        var createRequest = new CreateJobRequest
        {
            IsDraft = status == JobStatus.Draft && !publishImmediately,
            PublishImmediately = publishImmediately,
            CreatedAs = creationOrigin,
            JobNumber = null,
            JobType = string.IsNullOrWhiteSpace(jobType) ? "Installation" : jobType.Trim(),
            Status = status,
            JobStatusDefinitionId = statusDefinitionId,
            CustomerId = customerId,
            CustomerAddressId = customerAddressId,
            Description = description,
            Notes = notes,
            ScheduledDate = scheduledDate.HasValue ? ToLocalWallClock(scheduledDate.Value) : null,
            TotalMaterialCost = items.Sum(i => i.Quantity * i.UnitCost),
            TotalMaterialPrice = items.Sum(i => i.Quantity * i.UnitPrice * (1 - (i.DiscountPercent / 100m))),
            TotalLaborCost = laborItems.Sum(l => l.EstimatedHours * l.EmployeeCost *
                                                 (l.OverheadFactor == 0 ? 1 : l.OverheadFactor)),
            TotalLaborPrice = laborItems.Sum(l => l.EstimatedHours * l.CustomerRate),
            TotalCustomCharges = customCharges.Sum(c => c.Price),
            Items = items.Select(i => new CreateJobItemRequest
            {
                ItemTemplateId = i.ItemTemplateId,
                Quantity = i.Quantity,
                UnitCost = i.UnitCost,
                UnitPrice = i.UnitPrice,
                DiscountPercent = i.DiscountPercent,
                Notes = i.Notes
            }).ToList(),
            LaborItems = laborItems.Select(l => new CreateJobLaborRequest
            {
                Description = l.Description,
                TaskTemplateId = l.TaskTemplateId,
                LaborRateId = l.LaborRateId,
                EstimatedHours = l.EstimatedHours,
                CustomerRate = l.CustomerRate,
                EmployeeCost = l.EmployeeCost,
                OverheadFactor = l.OverheadFactor == 0 ? 1 : l.OverheadFactor,
                Notes = l.Notes
            }).ToList(),
            CustomCharges = customCharges.Select(c => new CreateJobCustomChargeRequest
            {
                Name = c.Name,
                Description = c.Description,
                Price = c.Price,
                Cost = c.Cost
            }).ToList()
        };

        // Only the service call and reload are guarded. Validation errors thrown above already
        // carry their own client-facing messages.
        return await GuardServiceAsync("create_job", async () =>
        {
            var created = await _jobWorkflow.CreateAsync(createRequest, actor);
            // Creation failures come back in the result, not as exceptions, so they are turned
            // into McpException here.
            if (created.NotFound || created.ErrorMessage is not null)
                throw new McpException(created.ErrorMessage ?? "The job could not be created.");

            // The job is reloaded with all its detail rather than built from the request, so the
            // returned data reflects what the service actually stored.
            var job = await LoadDetailAsync(created.JobId, ct)
                ?? throw new McpException("The job was created but could not be reloaded.");
            // The record copy adds the service's warning, for example why a publish attempt left
            // the job as a Draft.
            return McpMappers.JobDetail(job) with { Warning = created.WarningMessage };
        });
    }

    /// <summary>Move a job to another status.</summary>
    [McpServerTool(Name = "update_job_status", ReadOnly = false, OpenWorld = false)]
    [Description("Move a job to another status. Provide statusId or statusKey (a status name or a system key such as InProgress/Completed), not both. No transition rules are enforced. When the move completes the job and the organization requires completion notes, note is the completion note and must describe the work done (blank is refused). Requires ManageJobs.")]
    public async Task<McpJobOperationResult> UpdateJobStatus(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Target status definition id (mutually exclusive with statusKey).")] int? statusId = null,
        [Description("Target status name or system key (mutually exclusive with statusId).")] string? statusKey = null,
        [Description("Optional note appended to the status-change history entry; the completion note when moving the job to Completed (required if the organization requires completion notes).")] string? note = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // The job's existence is checked before the status, so a wrong job id is reported even
        // when the status is also wrong.
        if (!await JobExistsAsync(jobId, organizationId, ct))
            throw new McpException("The requested job does not exist.");

        // Required is true, so a missing status throws here and the statusDefinition! below is
        // never null.
        var statusDefinition = await ResolveStatusAsync(organizationId, statusId, statusKey, required: true, ct);
        // The note and the audit note go to the service separately; the audit note comes from the
        // caller context with no extra text.
        return FromResult(await GuardServiceAsync("update_job_status",
            () => _jobWorkflow.SetStatusAsync(
                jobId, actor, statusDefinition!.Id, note, _caller.AuditNote(null), false)));
    }

    [McpServerTool(Name = "update_job", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a draft/estimate job's core fields: jobType, description, notes, scheduledDate, customerId, customerAddressId. Only the fields you pass change; the rest are left as they are. Only jobs in an editable status (Draft, Estimated, Inspection in progress, Awaiting option selection) can be edited; the customer and address must belong to the organization; the job is repriced afterward so a new customer's tax applies. Status changes use update_job_status, not this tool. Line items and labor are edited with their own tools. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> UpdateJob(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("New job type, e.g. Installation or Service. Omit to leave unchanged.")] string? jobType = null,
        [Description("New description. Omit to leave unchanged.")] string? description = null,
        [Description("New internal notes. Omit to leave unchanged.")] string? notes = null,
        [Description("New scheduled start (ISO-8601 UTC, e.g. 2026-10-01T09:00:00Z). Omit to leave unchanged.")] DateTime? scheduledDate = null,
        [Description("Reassign to another customer of the organization (id from list_customers). Omit to leave unchanged.")] int? customerId = null,
        [Description("Set the service address; must be one of that customer's addresses. Omit to leave unchanged.")] int? customerAddressId = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // There is no pre-check here: job existence, editable status and customer/address
        // ownership are left to the edit service, which reports them through its result. A null
        // field means unchanged, and a UTC scheduledDate becomes local wall clock.
        var result = await _jobEdit.UpdateCoreFieldsAsync(jobId, new UpdateJobCoreFieldsRequest
        {
            JobType = jobType,
            Description = description,
            Notes = notes,
            ScheduledDate = scheduledDate.HasValue ? ToLocalWallClock(scheduledDate.Value) : null,
            CustomerId = customerId,
            CustomerAddressId = customerAddressId
        }, actor, false, ct);

        // Any status other than Ok becomes an error, with the service's message when it gives one.
        if (result.Status != JobEditStatus.Ok)
            throw new McpException(result.Message ?? "The job could not be updated.");

        // The reply only confirms the edit; clients need get_job to see the repriced job.
        return new McpJobOperationResult(jobId, "Job updated.", null);
    }

    [McpServerTool(Name = "add_job_item", ReadOnly = false, OpenWorld = false)]
    [Description("Add a material line to a job. The line price is resolved by the pricing engine (tiers) unless you pass a unitPrice that differs from the base price, which is kept as a manual override. Parent, sell-by-unit and add-on items are added in the app, not here. A cancelled job is read-only. In counter-sales mode stock is consumed immediately. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> AddJobItem(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Item template id from list_items; must belong to the organization.")] int itemTemplateId,
        [Description("Whole units, 1-10000. Default 1.")] int quantity = 1,
        [Description("Cost per unit to the organization (>= 0). Omit to use the template's base cost.")] decimal? unitCost = null,
        [Description("Price per unit to the customer (>= 0). Omit to let pricing resolve it; a value differing from the base price is kept as a manual override.")] decimal? unitPrice = null,
        [Description("Optional line note.")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // The job id and template id are passed straight to the line service, which validates them
        // and resolves the price when unitPrice is null.
        var result = await _jobLine.AddItemAsync(jobId, new AddJobItemRequest
        {
            ItemTemplateId = itemTemplateId,
            Quantity = quantity,
            UnitCost = unitCost,
            UnitPrice = unitPrice,
            Notes = notes
        }, actor, false, ct);
        // A line result's NotFound, Forbidden and BadRequest statuses become errors; anything else
        // returns this success message with the service's warning.
        return FromLineResult(jobId, result, "Material line added.");
    }

    [McpServerTool(Name = "update_job_item", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a material line's quantity, price and/or note. Only the fields you pass change. Quantity changes apply only while the line is Planned (or a counter-sales line) and can't drop below the delivered amount. A price is kept as a manual override unless it equals the resolved price; pass clearPriceOverride to revert to the tier/base price. A configured (add-on) line's price is changed in the app. Lines on a finalized invoice change only through returns (notes may still be edited). Requires ManageJobs.")]
    public async Task<McpJobOperationResult> UpdateJobItem(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Material line id (from get_job).")] int itemId,
        [Description("New quantity (>= 1). Omit to leave unchanged.")] int? quantity = null,
        [Description("New unit price (>= 0), kept as a manual override unless it equals the resolved price. Omit to leave unchanged.")] decimal? unitPrice = null,
        [Description("Revert the line to its tier/base-resolved price (clears any manual override). Takes precedence over unitPrice. Default false.")] bool clearPriceOverride = false,
        [Description("New line note. Omit to leave unchanged; pass an empty string to clear it.")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // The line service takes only the item id, so this check is what ties the line to the
        // given job and organization; without it, jobId would go unchecked.
        await RequireItemOnJobAsync(itemId, jobId, ct);
        // A null field means unchanged. ClearPriceOverride is passed alongside unitPrice, and the
        // service decides which one applies.
        var result = await _jobLine.UpdateItemAsync(itemId, new UpdateJobItemRequest
        {
            Quantity = quantity,
            UnitPrice = unitPrice,
            ClearPriceOverride = clearPriceOverride,
            Notes = notes
        }, actor, false, ct);
        // The job id in the reply is the one the caller passed, which the check above confirmed
        // owns the line.
        return FromLineResult(jobId, result, "Material line updated.");
    }

    [McpServerTool(Name = "remove_job_item", ReadOnly = false, OpenWorld = false)]
    [Description("Remove a material line from a job (soft delete). Only Planned lines (or counter-sales lines whose stock can be restored) can go; a line on an active transfer or a finalized invoice can't — use returns for delivered goods. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> RemoveJobItem(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Material line id (from get_job).")] int itemId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // Confirms that the line is on this job and not already removed before the soft delete.
        await RequireItemOnJobAsync(itemId, jobId, ct);
        // The service enforces the Planned, transfer and invoice rules and reports a refusal
        // through the result status.
        var result = await _jobLine.RemoveItemAsync(itemId, actor, false, ct);
        return FromLineResult(jobId, result, "Material line removed.");
    }

    [McpServerTool(Name = "add_job_labor", ReadOnly = false, OpenWorld = false)]
    [Description("Add a labor line to a job. The customer rate is the labor rate's hourly figure × multiplier; pass customerPrice for $0-rate variable-price labor. A cancelled job is read-only. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> AddJobLabor(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("What the labor is (shown on the line).")] string description,
        [Description("Id of one of the organization's labor rates.")] int laborRateId,
        [Description("Estimated hours (>= 0).")] decimal estimatedHours,
        [Description("Optional task template id (must belong to the organization).")] int? taskTemplateId = null,
        [Description("Multiplier applied to the labor rate's hourly rate (default 1).")] decimal multiplier = 1.0m,
        [Description("Explicit per-job customer price for $0-rate variable-price labor (>= 0). Omit to bill rate × hours.")] decimal? customerPrice = null,
        [Description("Optional line note.")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // Multiplier defaults to 1, and customerPrice stays null unless the caller sets a per-job
        // price. Rate and template ownership are checked by the service.
        var result = await _jobLine.AddLaborAsync(jobId, new AddJobLaborRequest
        {
            Description = description,
            LaborRateId = laborRateId,
            TaskTemplateId = taskTemplateId,
            EstimatedHours = estimatedHours,
            Multiplier = multiplier,
            CustomerPrice = customerPrice,
            Notes = notes
        }, actor, false, ct);
        return FromLineResult(jobId, result, "Labor line added.");
    }

    [McpServerTool(Name = "update_job_labor", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a labor line's rate, hours and/or note. Only the fields you pass change. Changing the rate resets the customer rate and clears any per-job price; recording actual hours (> 0) marks the line completed. Lines on a finalized invoice change only through returns (notes may still be edited). Requires ManageJobs.")]
    public async Task<McpJobOperationResult> UpdateJobLabor(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Labor line id (from get_job).")] int laborId,
        [Description("New labor rate id (must belong to the organization). Omit to leave unchanged.")] int? laborRateId = null,
        [Description("New estimated hours (>= 0). Omit to leave unchanged.")] decimal? estimatedHours = null,
        [Description("New actual hours (>= 0); > 0 completes the line, 0 reverts it to planned. Omit to leave unchanged.")] decimal? actualHours = null,
        [Description("New line note. Omit to leave unchanged; pass an empty string to clear it.")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // Ties the labor line to this job and organization, because the update is addressed by
        // line id alone.
        await RequireLaborOnJobAsync(laborId, jobId, ct);
        // ActualHours is forwarded as given, and the service applies the completed/planned switch.
        var result = await _jobLine.UpdateLaborAsync(laborId, new UpdateJobLaborRequest
        {
            LaborRateId = laborRateId,
            EstimatedHours = estimatedHours,
            ActualHours = actualHours,
            Notes = notes
        }, actor, false, ct);
        return FromLineResult(jobId, result, "Labor line updated.");
    }

    [McpServerTool(Name = "remove_job_labor", ReadOnly = false, OpenWorld = false)]
    [Description("Remove a labor line from a job (soft delete). A line on a finalized invoice can't be deleted (use returns); a cancelled job is read-only. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> RemoveJobLabor(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Labor line id (from get_job).")] int laborId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // The same ownership check as the update, applied before the soft delete.
        await RequireLaborOnJobAsync(laborId, jobId, ct);
        var result = await _jobLine.RemoveLaborAsync(laborId, actor, false, ct);
        return FromLineResult(jobId, result, "Labor line removed.");
    }

    [McpServerTool(Name = "add_job_charge", ReadOnly = false, OpenWorld = false)]
    [Description("Add a custom charge (fee, disposal, permit …) to a job. A cancelled job is read-only. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> AddJobCharge(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Charge name shown on the estimate.")] string name,
        [Description("Amount charged to the customer (>= 0).")] decimal price,
        [Description("Optional longer description.")] string? description = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // No pre-check is made; the service validates the job and the price.
        var result = await _jobLine.AddChargeAsync(jobId, new AddJobChargeRequest
        {
            Name = name,
            Price = price,
            Description = description
        }, actor, false, ct);
        return FromLineResult(jobId, result, "Custom charge added.");
    }

    [McpServerTool(Name = "update_job_charge", ReadOnly = false, OpenWorld = false)]
    [Description("Edit a custom charge's name, price and/or description. Only the fields you pass change. A charge on a finalized invoice changes only through returns; a cancelled job is read-only. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> UpdateJobCharge(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Custom-charge id (from get_job).")] int chargeId,
        [Description("New charge name. Omit to leave unchanged.")] string? name = null,
        [Description("New price (>= 0). Omit to leave unchanged.")] decimal? price = null,
        [Description("New description. Omit to leave unchanged; pass an empty string to clear it.")] string? description = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // Ties the charge to this job and organization, because the service works from the charge
        // id alone.
        await RequireChargeOnJobAsync(chargeId, jobId, ct);
        var result = await _jobLine.UpdateChargeAsync(chargeId, new UpdateJobChargeRequest
        {
            Name = name,
            Price = price,
            Description = description
        }, actor, false, ct);
        return FromLineResult(jobId, result, "Custom charge updated.");
    }

    [McpServerTool(Name = "remove_job_charge", ReadOnly = false, OpenWorld = false)]
    [Description("Remove a custom charge from a job (soft delete). A charge on a finalized invoice can't be deleted (use returns); a cancelled job is read-only. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> RemoveJobCharge(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Custom-charge id (from get_job).")] int chargeId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var actor = await _caller.RequireActorAsync(ct);
        // Confirms that the charge exists on this job and is not already removed before it is
        // deleted.
        await RequireChargeOnJobAsync(chargeId, jobId, ct);
        var result = await _jobLine.RemoveChargeAsync(chargeId, actor, false, ct);
        return FromLineResult(jobId, result, "Custom charge removed.");
    }

    /// <summary>
    /// Move the job's scheduled start (and optionally its end) to a new time.
    /// The arrival window is a range that may cross days; the duration is kept
    /// when only the start is given.
    /// </summary>
    [McpServerTool(Name = "reschedule_job", ReadOnly = false, OpenWorld = false)]
    [Description("Move a scheduled job to a new start time (and optionally a new end). Requires ManageJobs and the Scheduling module. Times are organization-local wall clock (yyyy-MM-ddTHH:mm:ss); a trailing Z is converted to local.")]
    public async Task<McpJobOperationResult> RescheduleJob(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("New start date and time (organization-local wall clock).")] DateTime start,
        [Description("Optional new end of the arrival window (organization-local wall clock); must be after start, 15 minutes to 31 days later (multi-day allowed). Omit to keep the current window length.")] DateTime? end = null,
        [Description("Optional note for the reschedule history entry.")] string? note = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        // Rescheduling needs the scheduling module on top of the permission.
        await _caller.RequireModuleAsync("scheduling", ct);
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);

        // A DateTime left at its default value (0001-01-01) means no start was given.
        if (start == default)
            throw new McpException("A start date and time is required.");

        // Both ends are reduced to zone-less wall clock before the window is measured, so a UTC
        // end and a local start are compared on the same basis.
        var startLocal = ToLocalWallClock(start);
        DateTime? endLocal = end.HasValue ? ToLocalWallClock(end.Value) : null;

        // The window is validated and its length in minutes is computed before any database
        // access, so a bad range fails without a query; the error text comes from ScheduleWindow.
        if (!ScheduleWindow.TryResolveDuration(startLocal, endLocal, null, out var durationMinutes, out var error))
            throw new McpException(error!);

        if (!await JobExistsAsync(jobId, organizationId, ct))
            throw new McpException("The requested job does not exist.");

        // The caller's note is wrapped by the caller context's audit note before it is stored with
        // the reschedule.
        return FromResult(await GuardServiceAsync("reschedule_job",
            () => _jobWorkflow.RescheduleAsync(jobId, actor, startLocal, _caller.AuditNote(note), durationMinutes)));
    }

    /// <summary>Assign people to a job, additively or as the whole crew.</summary>
    [McpServerTool(Name = "assign_job", ReadOnly = false, OpenWorld = false)]
    [Description("Assign people to a job — additively by default, or as the complete new crew with replace=true (an empty list then clears the job). Requires ManageJobs and the Scheduling module. User ids are the organization's users.")]
    public async Task<McpJobOperationResult> AssignJob(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("User ids to assign (must be active members of the organization).")] IReadOnlyList<string>? userIds = null,
        [Description("When true, the listed users become the whole crew; anyone not listed is unassigned. When false (default), the users are added to the existing crew.")] bool replace = false,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        await _caller.RequireModuleAsync("scheduling", ct);
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);

        // Blank ids are dropped, and ids are trimmed and de-duplicated case-sensitively; for
        // example [" u1", "u1", "", "U1"] becomes ["u1", "U1"].
        var requested = (userIds ?? new List<string>())
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Only the current non-deleted assignees' user and schedule-group ids are read; a job
        // outside the organization throws here.
        var job = await _db.Jobs.AsNoTracking()
            .Where(j => j.Id == jobId && j.OrganizationId == organizationId)
            .Select(j => new
            {
                Assignees = j.Assignments
                    .Where(a => !a.IsDeleted)
                    .Select(a => new { a.UserId, a.ScheduleGroupId })
                    .ToList()
            })
            .FirstOrDefaultAsync(ct)
            ?? throw new McpException("The requested job does not exist.");

        // Validation is skipped for an empty list, which lets replace=true with no users clear the
        // crew.
        if (requested.Count > 0)
        {
            var activeMembers = await _db.Users
                .Where(u => u.OrganizationId == organizationId && u.IsActive && requested.Contains(u.Id))
                .Select(u => u.Id)
                .ToListAsync(ct);

            // Any requested id that is not an active member of this organization is listed by name
            // in the error.
            var outside = requested.Except(activeMembers, StringComparer.Ordinal).ToList();
            if (outside.Count > 0)
                throw new McpException(
                    $"Not active members of this organization: {string.Join(", ", outside)}.");
        }

        // Maps each current assignee to the group of its first assignment, so existing members
        // keep their group in the tokens below.
        var currentGroupByUser = job.Assignees
            .GroupBy(a => a.UserId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().ScheduleGroupId, StringComparer.Ordinal);

        // Replace sends only the requested users. Otherwise the current crew comes first and the
        // new users are appended, with no duplicates.
        var tokenUserIds = replace
            ? requested
            : currentGroupByUser.Keys
                .Concat(requested)
                .Distinct(StringComparer.Ordinal)
                .ToList();

        // Existing assignees with a group are encoded as "user|group" and everyone else as the
        // bare id; for example u1 in group 5 plus a new u2 gives ["u1|5", "u2"].
        var tokens = tokenUserIds
            .Select(userId => currentGroupByUser.TryGetValue(userId, out var groupId) && groupId.HasValue
                ? $"{userId}|{groupId.Value}"
                : userId)
            .ToList();

        // The service receives the full target crew, not a list of changes.
        return FromResult(await GuardServiceAsync("assign_job",
            () => _jobWorkflow.AssignAsync(jobId, actor, tokens)));
    }

    /// <summary>
    /// Cancel the job, returning its materials to stock. A job that has
    /// received payment or has sent/paid invoices cannot be cancelled; an
    /// uncollected down payment can be converted to store credit with
    /// issueStoreCredit.
    /// </summary>
    [McpServerTool(Name = "cancel_job", ReadOnly = false, OpenWorld = false)]
    [Description("Cancel a job and return its materials to stock. Requires ManageJobs. Same rules as the app: a job that has received payment, or has sent/paid invoices, cannot be cancelled until the money is refunded / invoices voided. A job holding an uncollected down payment can be cancelled with issueStoreCredit=true when the key also holds ManageStoreCredit. Cancelling an already-cancelled job succeeds with a warning.")]
    public async Task<McpJobOperationResult> CancelJob(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Optional reason recorded on the job (defaults to 'No reason provided').")] string? reason = null,
        [Description("Convert an uncollected down payment to customer store credit instead of blocking the cancellation (needs ManageStoreCredit).")] bool issueStoreCredit = false,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        if (!await JobExistsAsync(jobId, organizationId, ct))
            throw new McpException("The requested job does not exist.");

        // A blank reason becomes "No reason provided", and the reason is then wrapped by the audit
        // note.
        var auditedReason = _caller.AuditNote(string.IsNullOrWhiteSpace(reason) ? "No reason provided" : reason.Trim());
        // The store-credit permission is passed as a flag, and the service decides whether
        // issueStoreCredit can be honored.
        return FromResult(await GuardServiceAsync("cancel_job",
            () => _jobWorkflow.CancelAsync(jobId, actor, auditedReason,
                issueStoreCredit, _caller.HasPermission("ManageStoreCredit"))));
    }

    /// <summary>
    /// Publish a draft estimate: the same transition as the Publish Estimate
    /// button.
    /// </summary>
    [McpServerTool(Name = "finalize_estimate", ReadOnly = false, OpenWorld = false)]
    [Description("Publish a draft estimate — the same as the Publish Estimate button. Requires ManageJobs. Same rules as the app: only a Draft can be published, it needs at least one charge, every material line must have a unit price and every required question on the job's estimate checklist must be answered (the error lists the unanswered ones); it lands on Estimated, Scheduled (if a scheduled date is already set) or Awaiting Option Selection (multi-option estimates). Returns the job id, a confirmation message and any warning. To create and publish in one call use create_job with publishImmediately=true.")]
    public async Task<McpJobOperationResult> FinalizeEstimate(
        [Description("Job id from list_jobs.")] int jobId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // The existence check is limited to the caller's organization, so another tenant's draft
        // cannot be published.
        if (!await JobExistsAsync(jobId, organizationId, ct))
            throw new McpException("The requested job does not exist.");

        // The service enforces the publish rules and reports refusals in the result, which
        // FromResult turns into an error.
        return FromResult(await GuardServiceAsync("finalize_estimate",
            () => _jobWorkflow.FinalizeEstimateAsync(jobId, actor)));
    }

    /// <summary>
    /// Runs a shared-service call. McpException and cancellation pass through;
    /// anything else becomes a generic failure that keeps the detail, with the
    /// operation name, in the log — exceptions can embed SQL and internal state.
    /// </summary>
    private async Task<T> GuardServiceAsync<T>(string operation, Func<Task<T>> action)
    {
        // The action is awaited inside the try block so that faults in its asynchronous part are
        // caught here too.
        try
        {
            return await action();
        }
        catch (McpException)
        {
            // McpException already carries a message meant for the client, so it passes through
            // unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the request is reported as cancelled rather than as a
            // server error.
            throw;
        }
        catch (Exception ex)
        {
            // The full exception is logged with the operation name and organization id; that is
            // the only place its detail survives.
            _logger.LogError(ex, "MCP {Operation} failed for organization {OrganizationId}.", operation, _caller.OrganizationId);
            // The client gets a fixed message, so SQL or internal state in the exception text is
            // never returned.
            throw new McpException("The operation could not be completed due to a server error. Try again; if it persists, contact support.");
        }
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Converts a shared service's result to the tool's result. NotFound maps
    /// to the same plain message the other tools use.
    /// </summary>
    private static McpJobOperationResult FromResult(JobWorkflowResult result)
    {
        // NotFound is checked first, so it wins over any error message in the same result.
        if (result.NotFound)
            throw new McpException("The requested job does not exist.");
        if (result.ErrorMessage is not null)
            throw new McpException(result.ErrorMessage);

        // Success carries the service's own message and warning through to the client.
        return new McpJobOperationResult(result.JobId, result.SuccessMessage, result.WarningMessage);
    }

    private McpJobOperationResult FromLineResult(int jobId, JobLineResult result, string successMessage)
    {
        // Each failure status uses the service's message when there is one, with a default message
        // otherwise.
        switch (result.Status)
        {
            case JobEditStatus.NotFound:
                throw new McpException(result.Message ?? "The requested line does not exist.");
            case JobEditStatus.Forbidden:
                throw new McpException(result.Message ?? "You do not have access to this line.");
            case JobEditStatus.BadRequest:
                throw new McpException(result.Message ?? "The line could not be changed.");
            // Any status not listed above, Ok included, is treated as success.
            default:
                return new McpJobOperationResult(jobId, successMessage, result.Warning);
        }
    }

    /// <summary>
    /// Rejects a line that is soft-deleted, on another job or in another organization; the
    /// organization is reached through the line's job.
    /// </summary>
    private async Task RequireItemOnJobAsync(int itemId, int jobId, CancellationToken ct)
    {
        if (!await _db.JobItems.AnyAsync(e => e.Id == itemId && e.JobId == jobId && !e.IsDeleted
                && e.Job.OrganizationId == _caller.OrganizationId, ct))
            throw new McpException("The requested line does not exist on this job.");
    }

    /// <summary>
    /// Same rule as RequireItemOnJobAsync, applied to labor lines.
    /// </summary>
    private async Task RequireLaborOnJobAsync(int laborId, int jobId, CancellationToken ct)
    {
        if (!await _db.LaborItems.AnyAsync(e => e.Id == laborId && e.JobId == jobId && !e.IsDeleted
                && e.Job.OrganizationId == _caller.OrganizationId, ct))
            throw new McpException("The requested line does not exist on this job.");
    }

    /// <summary>
    /// Same rule, applied to custom charges, with a charge-specific message.
    /// </summary>
    private async Task RequireChargeOnJobAsync(int chargeId, int jobId, CancellationToken ct)
    {
        if (!await _db.CustomCharges.AnyAsync(e => e.Id == chargeId && e.JobId == jobId && !e.IsDeleted
                && e.Job.OrganizationId == _caller.OrganizationId, ct))
            throw new McpException("The requested charge does not exist on this job.");
    }

    /// <summary>
    /// Checks only the id and the organization.
    /// </summary>
    private Task<bool> JobExistsAsync(int id, int organizationId, CancellationToken ct) =>
        _db.Jobs.AnyAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);

    /// <summary>
    /// Resolves statusId or statusKey to one of the organization's definitions. Giving both is
    /// always an error, and giving neither returns null unless required.
    /// </summary>
    private async Task<JobStatusDefinition?> ResolveStatusAsync(
        int organizationId, int? statusId, string? statusKey, bool required, CancellationToken ct)
    {
        var hasId = statusId.HasValue;
        var hasKey = !string.IsNullOrWhiteSpace(statusKey);
        if (hasId && hasKey)
            throw new McpException("Provide either statusId or statusKey, not both.");
        if (!hasId && !hasKey)
        {
            if (required)
                throw new McpException("Provide statusId or statusKey.");
            return null;
        }

        // Loads all of the organization's non-deleted definitions in display order, with Id
        // breaking ties, so the first match is deterministic and the error text lists them in a
        // stable order.
        var statuses = await _db.JobStatusDefinitions.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder)
            .ThenBy(s => s.Id)
            .ToListAsync(ct);

        if (hasId)
        {
            // An id lookup only finds definitions in the list loaded above, so ids from another
            // organization are reported as unknown.
            return statuses.FirstOrDefault(s => s.Id == statusId!.Value)
                ?? throw new McpException("No status with this id exists in your organization.");
        }

        var key = statusKey!.Trim();
        // A name match is tried first and ignores case, so a custom status named like a system key
        // wins over the system definition.
        var byName = statuses.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
            return byName;

        // Failing that, the key is read as a JobStatus name and matched to the organization's
        // system definition of that type.
        if (McpEnum.TryParseName<JobStatus>(key, out var systemStatus))
        {
            var bySystemKey = statuses.FirstOrDefault(s => s.IsSystemStatus && s.SystemStatusType == systemStatus);
            if (bySystemKey is not null)
                return bySystemKey;
        }

        // The error lists both the organization's status names and the system key names, so the
        // client can pick a valid value.
        throw new McpException(
            $"Unknown status. Expected a status name ({string.Join(", ", statuses.Select(s => s.Name))}) " +
            $"or a system key ({string.Join(", ", Enum.GetNames(typeof(JobStatus)))}).");
    }

    /// <summary>
    /// Checks the three id kinds in turn, each with one query over its distinct ids. The first kind
    /// with unknown ids throws and lists them; for example template ids [4, 9] with only 4 found
    /// reports 9.
    /// </summary>
    private async Task ValidateLineReferencesAsync(
        int organizationId,
        IReadOnlyList<McpNewJobItem> items,
        IReadOnlyList<McpNewJobLabor> laborItems,
        CancellationToken ct)
    {
        var templateIds = items.Select(i => i.ItemTemplateId).Distinct().ToList();
        if (templateIds.Count > 0)
        {
            var known = await _db.ItemTemplates
                .Where(t => t.OrganizationId == organizationId && templateIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(ct);
            var unknown = templateIds.Except(known).ToList();
            if (unknown.Count > 0)
                throw new McpException($"Unknown item template ids for this organization: {string.Join(", ", unknown)}.");
        }

        // Labor rate ids are optional on new lines, so only those that are present are checked.
        var laborRateIds = laborItems
            .Where(l => l.LaborRateId.HasValue)
            .Select(l => l.LaborRateId!.Value)
            .Distinct()
            .ToList();
        if (laborRateIds.Count > 0)
        {
            var known = await _db.LaborRates
                .Where(r => r.OrganizationId == organizationId && laborRateIds.Contains(r.Id))
                .Select(r => r.Id)
                .ToListAsync(ct);
            var unknown = laborRateIds.Except(known).ToList();
            if (unknown.Count > 0)
                throw new McpException($"Unknown labor rate ids for this organization: {string.Join(", ", unknown)}.");
        }

        // Task template ids are optional too and are checked the same way.
        var taskTemplateIds = laborItems
            .Where(l => l.TaskTemplateId.HasValue)
            .Select(l => l.TaskTemplateId!.Value)
            .Distinct()
            .ToList();
        if (taskTemplateIds.Count > 0)
        {
            var known = await _db.TaskTemplates
                .Where(t => t.OrganizationId == organizationId && taskTemplateIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(ct);
            var unknown = taskTemplateIds.Except(known).ToList();
            if (unknown.Count > 0)
                throw new McpException($"Unknown task template ids for this organization: {string.Join(", ", unknown)}.");
        }
    }

    /// <summary>
    /// Loads the job with customer, address, status, tags, assignees and lines, scoped to the
    /// caller's organization. The filtered includes leave soft-deleted assignments and lines out of
    /// the result.
    /// </summary>
    private Task<Job?> LoadDetailAsync(int id, CancellationToken ct)
    {
        var organizationId = _caller.OrganizationId;
        return _db.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.CustomerAddress)
            .Include(j => j.JobStatusDefinition)
            .Include(j => j.ProgressTag)
            .Include(j => j.JobTags).ThenInclude(t => t.Tag)
            .Include(j => j.Assignments.Where(a => !a.IsDeleted)).ThenInclude(a => a.User)
            .Include(j => j.Assignments.Where(a => !a.IsDeleted)).ThenInclude(a => a.ScheduleGroup)
            .Include(j => j.Items.Where(i => !i.IsDeleted)).ThenInclude(i => i.ItemTemplate)
            .Include(j => j.LaborItems.Where(l => !l.IsDeleted))
            .Include(j => j.CustomCharges.Where(c => !c.IsDeleted))
            .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);
    }

    /// <summary>
    /// Utc is kept and Local is converted, while Unspecified is relabeled as UTC without shifting;
    /// for example 09:00 with no zone stays 09:00 UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// A UTC value is shifted by the process's local time zone and then loses its zone, while Local
    /// or Unspecified values keep their clock reading. For example, 09:00Z on a server at UTC+2
    /// becomes 11:00 with no zone.
    /// </summary>
    private static DateTime ToLocalWallClock(DateTime value) =>
        value.Kind == DateTimeKind.Utc
            ? DateTime.SpecifyKind(value.ToLocalTime(), DateTimeKind.Unspecified)
            : DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
}
