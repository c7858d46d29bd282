/*
 * Exposes job operations as MCP server tools: listing with filters and paging, fetching one job's
 * detail, creating a job with priced lines, changing status, rescheduling and assigning a crew.
 * Each tool first checks a permission through the caller context and scopes its database reads to
 * the caller's organization id. The writing tools also resolve an acting user, and rescheduling
 * and assignment also require the scheduling module. Reads and pre-validation query the EF Core
 * context directly, while each write is validated here and then handed to the job workflow service
 * inside GuardServiceAsync. FromResult turns the workflow service's results into a response or an
 * MCP error. Date inputs pass through ToUtc or ToLocalWallClock, depending on whether they are
 * modification instants or scheduled wall-clock times.
 */
using System.ComponentModel;
using Flex.Data;
using Flex.Models;
using Flex.Services;
using Flex.ViewModels.Jobs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Flex.Mcp.Tools;

[McpServerToolType]
public sealed class JobTools
{
    /// <summary>
    /// Used for all reads and pre-validation in this class; no write is saved through it here,
    /// since every change goes through _jobWorkflow.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Source of the organization id, the permission and module checks, the acting user and the
    /// audit-note formatting that the tools rely on.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    private readonly IJobWorkflowService _jobWorkflow;
    private readonly ILogger<JobTools> _logger;

    public JobTools(
        ApplicationDbContext db,
        IMcpCallerContext caller,
        IJobWorkflowService jobWorkflow,
        ILogger<JobTools> logger)
    {
        _db = db;
        _caller = caller;
        _jobWorkflow = jobWorkflow;
        _logger = logger;
    }

    [McpServerTool(Name = "list_jobs", ReadOnly = true, OpenWorld = false), Description(
        "List the organization's jobs, oldest first, one page at a time. Filters combine with AND. " +
        "Requires the ViewJobs permission.")]
    public async Task<McpPage<McpJobSummary>> ListJobs(
        [Description("Optional workflow status to match exactly (case-insensitive), e.g. Draft, Estimated, Scheduled, InProgress, Completed, Cancelled.")]
        string? status = null,
        [Description("Optional: only jobs for this customer id.")]
        int? customerId = null,
        [Description("Optional: only jobs created or modified at/after this ISO-8601 UTC instant (e.g. 2026-09-01T00:00:00Z). Use to poll for changes.")]
        DateTime? updatedSince = null,
        [Description("Optional: only jobs whose scheduled start is at/after this organization-local wall-clock time (yyyy-MM-ddTHH:mm:ss, no zone).")]
        DateTime? scheduledFrom = null,
        [Description("Optional: only jobs whose scheduled start is at/before this organization-local wall-clock time.")]
        DateTime? scheduledTo = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")]
        string? after = null,
        [Description("Optional page size, 1-200 (default 50).")]
        int? limit = null,
        CancellationToken ct = default)
    {
        // The permission check runs before any query, so a caller without ViewJobs gets no data at
        // all.
        _caller.RequirePermission("ViewJobs");
        var organizationId = _caller.OrganizationId;

        // Customer and status definition are loaded alongside each job for the summary mapping,
        // and the organization filter is applied before any optional filter.
        IQueryable<Job> query = _db.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.JobStatusDefinition)
            .Where(j => j.OrganizationId == organizationId);

        if (!string.IsNullOrWhiteSpace(status))
        {
            // TryParse also accepts numeric text, so IsDefined rejects numbers outside the enum:
            // "99" parses but is not defined, which yields the error listing the valid names.
            if (!Enum.TryParse<JobStatus>(status.Trim(), ignoreCase: true, out var parsed) ||
                !Enum.IsDefined(typeof(JobStatus), parsed))
            {
                throw new McpException(
                    $"Unknown status. Expected one of: {string.Join(", ", Enum.GetNames(typeof(JobStatus)))}.");
            }

            query = query.Where(j => j.Status == parsed);
        }

        if (customerId is { } customerFilter)
        {
            query = query.Where(j => j.CustomerId == customerFilter);
        }

        // Modification instants are UTC; scheduled wall clocks are organization-local.
        // They are deliberately different instants.
        if (updatedSince is { } since)
        {
            var sinceUtc = ToUtc(since);
            // A job that was never modified falls back to its creation time, so newly created jobs
            // also match a poll.
            query = query.Where(j => (j.ModifiedDate ?? j.CreatedDate) >= sinceUtc);
        }

        if (scheduledFrom is { } from)
        {
            // The bound is converted to the same unspecified-kind wall-clock form used for
            // scheduled dates; a value with a trailing Z is shifted to local time first.
            var fromLocal = ToLocalWallClock(from);
            // Jobs with no scheduled date are excluded whenever either scheduled bound is given.
            query = query.Where(j => j.ScheduledDate != null && j.ScheduledDate >= fromLocal);
        }

        if (scheduledTo is { } to)
        {
            var toLocal = ToLocalWallClock(to);
            query = query.Where(j => j.ScheduledDate != null && j.ScheduledDate <= toLocal);
        }

        // SyncId is handed to the paging helper as the key selector for the cursor; after and
        // limit are passed through as given.
        return await McpPaging.PageAsync(query, after, limit, j => j.SyncId, McpMappers.JobSummary, ct);
    }

    [McpServerTool(Name = "get_job", ReadOnly = true, OpenWorld = false), Description(
        "Get one job with its site address, pricing, assignees, material and labor lines. " +
        "Requires ViewJobs. Removed lines are excluded.")]
    public async Task<McpJobDetail> GetJob(
        [Description("Job id from list_jobs.")] int id,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ViewJobs");

        // LoadDetailAsync applies the organization filter, so a job in another organization reads
        // as missing and gets the same message as a nonexistent id.
        var job = await LoadDetailAsync(id, ct);
        if (job is null)
        {
            throw new McpException("The requested job does not exist.");
        }

        return McpMappers.JobDetail(job);
    }

    [McpServerTool(Name = "create_job", ReadOnly = false, OpenWorld = false), Description(
        "Create a job (estimate or draft) for a customer, optionally with material, labor and custom-charge " +
        "lines. Requires ManageJobs. Line totals are computed on the server. Returns the created job. " +
        "Attributed to the API key's creator.")]
    public async Task<McpJobDetail> CreateJob(
        [Description("Customer id the job is for (must be an active customer in your organization).")]
        int customerId,
        [Description("Optional job type; defaults to Installation.")]
        string? jobType = null,
        [Description("Optional job description.")]
        string? description = null,
        [Description("Optional internal notes.")]
        string? notes = null,
        [Description("Optional site address id (a location belonging to the customer).")]
        int? customerAddressId = null,
        [Description("Optional status definition id to start the job in (mutually exclusive with statusKey).")]
        int? statusId = null,
        [Description("Optional status name or system key (e.g. Estimated, Draft) to start the job in (mutually exclusive with statusId).")]
        string? statusKey = null,
        [Description("When true and no status is given, create the job as a Draft instead of an Estimate.")]
        bool isDraft = false,
        [Description("Optional scheduled start (organization-local wall clock yyyy-MM-ddTHH:mm:ss; a trailing Z is converted to local).")]
        DateTime? scheduledDate = null,
        [Description("Optional material lines.")]
        IReadOnlyList<McpNewJobItem>? items = null,
        [Description("Optional labor lines.")]
        IReadOnlyList<McpNewJobLabor>? laborItems = null,
        [Description("Optional custom charges.")]
        IReadOnlyList<McpNewJobCharge>? customCharges = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var organizationId = _caller.OrganizationId;
        // The actor is resolved before any validation; it is the user passed to the workflow
        // service with the create request.
        var actor = await _caller.RequireActorAsync(ct);

        // Null line lists become empty, so the sums and projections below need no null checks; an
        // empty list sums to zero.
        items ??= [];
        laborItems ??= [];
        customCharges ??= [];

        // Only active, undeleted customers of the caller's organization qualify; an inactive or
        // deleted customer gets the same not-found message.
        if (!await _db.Customers.AnyAsync(c =>
                c.Id == customerId && c.OrganizationId == organizationId &&
                c.IsActive && !c.IsDeleted, ct))
        {
            throw new McpException("No customer with this id exists in your organization.");
        }

        // The address must belong to the chosen customer, and that customer was already confirmed
        // to be in the organization, which scopes the address indirectly.
        if (customerAddressId is not null &&
            !await _db.CustomerAddresses.AnyAsync(a =>
                a.Id == customerAddressId.Value && a.CustomerId == customerId, ct))
        {
            throw new McpException("No site address with this id exists for the customer.");
        }

        // Not required here: with neither statusId nor statusKey given, this returns null and the
        // default status below applies.
        var statusFromKey = await ResolveStatusAsync(organizationId, statusId, statusKey, required: false, ct);

        // All referenced templates and rates are checked before anything is built or written, so a
        // bad id fails the call without creating a partial job.
        await ValidateLineReferencesAsync(organizationId, items, laborItems, ct);

        // Precedence is explicit status, then isDraft, then Estimated; isDraft is ignored whenever
        // a status is given.
        var status = statusFromKey is not null
            ? JobWorkflowService.StatusFor(statusFromKey)
            : (isDraft ? JobStatus.Draft : JobStatus.Estimated);

        // Without an explicit status, the organization's non-deleted system status definition of
        // the matching type is looked up. If none exists, the id stays null rather than failing.
        var statusDefinitionId = statusFromKey?.Id ??
            await _db.JobStatusDefinitions
                .Where(s => s.OrganizationId == organizationId && !s.IsDeleted
                         && s.IsSystemStatus && s.SystemStatusType == status)
                .Select(s => (int?)s.Id)
                .FirstOrDefaultAsync(ct);

        // Totals are computed here from the lines. Material price applies the discount: quantity 2
        // at 50 with 10 percent gives 2 × 50 × 0.9 = 90. Labor cost multiplies hours by cost and
        // overhead, where an overhead of 0 counts as 1: 3 hours at 40 gives 120 with overhead 0
        // and 144 with overhead 1.2. Custom charges add only their price to the total. IsDraft
        // follows the resolved status, so a statusKey of Draft sets it too.
        var createRequest = new CreateJobRequest
        {
            JobNumber = null,
            JobType = string.IsNullOrWhiteSpace(jobType) ? "Installation" : jobType.Trim(),
            Status = status,
            JobStatusDefinitionId = statusDefinitionId,
            IsDraft = status == JobStatus.Draft,
            CustomerId = customerId,
            CustomerAddressId = customerAddressId,
            Description = description,
            Notes = notes,
            ScheduledDate = scheduledDate is null ? null : ToLocalWallClock(scheduledDate.Value),
            TotalMaterialCost = items.Sum(i => i.Quantity * i.UnitCost),
            TotalMaterialPrice = items.Sum(i => i.Quantity * i.UnitPrice * (1 - i.DiscountPercent / 100m)),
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

        // McpExceptions thrown inside, including the two below, pass through the guard unchanged;
        // only other exceptions become the generic server error.
        return await GuardServiceAsync("create_job", async () =>
        {
            var result = await _jobWorkflow.CreateAsync(createRequest, actor);
            if (result.NotFound || result.ErrorMessage is not null)
            {
                throw new McpException(result.ErrorMessage ?? "The job could not be created.");
            }

            // The job is read back through the detail query, so the response has the same shape
            // and the same filtered lines as get_job.
            var created = await LoadDetailAsync(result.JobId, ct)
                ?? throw new McpException("The job was created but could not be reloaded.");
            return McpMappers.JobDetail(created);
        });
    }

    [McpServerTool(Name = "update_job_status", ReadOnly = false, OpenWorld = false), Description(
        "Move a job to another status. Provide statusId or statusKey (a status name or a system key such as " +
        "InProgress/Completed), not both. No transition rules are enforced. Requires ManageJobs.")]
    public async Task<McpJobOperationResult> UpdateJobStatus(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("Target status definition id (mutually exclusive with statusKey).")]
        int? statusId = null,
        [Description("Target status name or system key (mutually exclusive with statusId).")]
        string? statusKey = null,
        [Description("Optional note appended to the status-change history entry.")]
        string? note = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);

        // Existence is checked before the status is resolved, so an unknown job reports not-found
        // even when the status is also invalid.
        if (!await JobExistsAsync(jobId, organizationId, ct))
        {
            throw new McpException("The requested job does not exist.");
        }

        // With required set, a missing status throws, so the result is non-null and the
        // null-forgiving access below holds.
        var statusDefinition = await ResolveStatusAsync(organizationId, statusId, statusKey, required: true, ct);
        // The optional note is passed through the caller context's AuditNote before it reaches the
        // workflow service.
        var result = await GuardServiceAsync("update_job_status", () =>
            _jobWorkflow.SetStatusAsync(jobId, actor, statusDefinition!.Id, _caller.AuditNote(note)));

        return FromResult(result);
    }

    [McpServerTool(Name = "reschedule_job", ReadOnly = false, OpenWorld = false), Description(
        "Move a scheduled job to a new start time (and optionally a new end). Requires ManageJobs and the " +
        "Scheduling module. Times are organization-local wall clock (yyyy-MM-ddTHH:mm:ss); a trailing Z is " +
        "converted to local.")]
    public async Task<McpJobOperationResult> RescheduleJob(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("New start date and time (organization-local wall clock).")] DateTime start,
        [Description("Optional new end; must be after start.")] DateTime? end = null,
        [Description("Optional note for the reschedule history entry.")] string? note = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        // The module check runs after the permission check, so a caller lacking ManageJobs is
        // refused on the permission first.
        await _caller.RequireModuleAsync("scheduling", ct);
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);

        // default(DateTime) is DateTime.MinValue, which is treated as a missing start.
        if (start == default)
        {
            throw new McpException("A start date and time is required.");
        }

        // ToLocalWallClock converts a Z value with ToLocalTime, which uses the time zone of the
        // machine running the process, and then drops the kind.
        var startLocal = ToLocalWallClock(start);

        int? durationMinutes = null;
        if (end is { } endValue)
        {
            var endLocal = ToLocalWallClock(endValue);
            // Both ends are converted the same way before comparing, so a Z start and a wall-clock
            // end are compared in one frame.
            if (endLocal <= startLocal)
            {
                throw new McpException("end must be after start.");
            }

            // The duration is rounded to whole minutes: 09:00 to 10:30 gives 90, while 09:00 to
            // 09:00:30 is 0.5 and rounds to 0 under the default half-to-even rounding. With no
            // end, null is passed.
            durationMinutes = (int)Math.Round((endLocal - startLocal).TotalMinutes);
        }

        // Input validation comes before the existence check here, so a bad end is reported even
        // for an unknown job.
        if (!await JobExistsAsync(jobId, organizationId, ct))
        {
            throw new McpException("The requested job does not exist.");
        }

        var result = await GuardServiceAsync("reschedule_job", () =>
            _jobWorkflow.RescheduleAsync(jobId, actor, startLocal, _caller.AuditNote(note), durationMinutes));

        return FromResult(result);
    }

    [McpServerTool(Name = "assign_job", ReadOnly = false, OpenWorld = false), Description(
        "Assign people to a job — additively by default, or as the complete new crew with replace=true " +
        "(an empty list then clears the job). Requires ManageJobs and the Scheduling module. User ids are " +
        "the organization's users.")]
    public async Task<McpJobOperationResult> AssignJob(
        [Description("Job id from list_jobs.")] int jobId,
        [Description("User ids to assign (must be active members of the organization).")]
        IReadOnlyList<string>? userIds = null,
        [Description("When true, the listed users become the whole crew; anyone not listed is unassigned. " +
                     "When false (default), the users are added to the existing crew.")]
        bool replace = false,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageJobs");
        await _caller.RequireModuleAsync("scheduling", ct);
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);

        // Ids are trimmed, blanks are dropped and duplicates are removed ordinally: [" u1 ", "u1",
        // ""] becomes ["u1"].
        var requested = (userIds ?? [])
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Verify the Job exists (organization scope) in its own short read FIRST —
        // not_found must surface even when every named user is unknown.
        var job = await _db.Jobs.AsNoTracking()
            .Where(j => j.Id == jobId && j.OrganizationId == organizationId)
            .Select(j => new
            {
                Assignees = j.Assignments
                    .Where(a => !a.IsDeleted)
                    .Select(a => new { a.UserId, a.ScheduleGroupId })
                    .ToList()
            })
            .FirstOrDefaultAsync(ct);

        if (job is null)
        {
            throw new McpException("The requested job does not exist.");
        }

        // Only active users of the organization can be assigned.
        if (requested.Count > 0)
        {
            // One query returns which requested ids are active users of the organization. Any id
            // not returned, whether unknown, inactive or from another organization, is listed in
            // the error.
            var knownActive = await _db.Users
                .Where(u => u.OrganizationId == organizationId && u.IsActive && requested.Contains(u.Id))
                .Select(u => u.Id)
                .ToListAsync(ct);

            var unknown = requested.Except(knownActive, StringComparer.Ordinal).ToList();
            if (unknown.Count > 0)
            {
                throw new McpException(
                    $"Not active members of this organization: {string.Join(", ", unknown)}.");
            }
        }

        // If a user has more than one non-deleted assignment, the schedule group of the first row
        // read is kept.
        var currentGroupByUser = job.Assignees
            .GroupBy(a => a.UserId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().ScheduleGroupId, StringComparer.Ordinal);

        // With replace, only the requested users remain, so an empty list clears the crew.
        // Otherwise the existing assignees come first, followed by the new ones, without
        // duplicates; existing assignees are not re-checked for being active.
        var effective = replace
            ? requested
            : currentGroupByUser.Keys.Concat(requested).Distinct(StringComparer.Ordinal).ToList();

        // Keep each existing assignee's schedule group in its token.
        var tokens = effective
            .Select(userId => currentGroupByUser.TryGetValue(userId, out var existingGroup) && existingGroup is not null
                ? $"{userId}|{existingGroup.Value}"
                : userId)
            .ToList();

        // Tokens are user ids, with "|group" appended when the existing assignment has a schedule
        // group: existing u1 in group 7 plus new u2 gives ["u1|7", "u2"].
        var result = await GuardServiceAsync("assign_job", () => _jobWorkflow.AssignAsync(jobId, actor, tokens));

        return FromResult(result);
    }

    // ---------------------------------------------------------------------
    // Shared helpers
    // ---------------------------------------------------------------------

    /// <summary>
    /// Runs a workflow call so that unexpected exceptions are logged and surfaced as a
    /// generic MCP error. MCP errors and cancellation pass through unchanged.
    /// </summary>
    private async Task<T> GuardServiceAsync<T>(string operation, Func<Task<T>> action)
    {
        // Catch order matters: the two rethrow clauses must come before the general one, or MCP
        // errors and cancellations would be logged and replaced.
        try
        {
            return await action();
        }
        catch (McpException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException also covers TaskCanceledException, so cancelled queries
            // propagate as cancellations.
            throw;
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log, tagged with the operation name and
            // organization; the caller receives a fixed message without details.
            _logger.LogError(ex, "MCP {Operation} failed for organization {OrganizationId}.", operation, _caller.OrganizationId);
            throw new McpException(
                "The operation could not be completed due to a server error. Try again; if it persists, contact support.");
        }
    }

    /// <summary>
    /// Not-found is checked before the error message, so a result carrying both reports not-found.
    /// </summary>
    private static McpJobOperationResult FromResult(JobWorkflowResult result)
    {
        if (result.NotFound)
        {
            throw new McpException("The requested job does not exist.");
        }

        if (result.ErrorMessage is not null)
        {
            throw new McpException(result.ErrorMessage);
        }

        return new McpJobOperationResult(result.JobId, result.SuccessMessage, result.WarningMessage);
    }

    /// <summary>
    /// Organization-scoped, so a job id from another organization counts as nonexistent.
    /// </summary>
    private async Task<bool> JobExistsAsync(int id, int organizationId, CancellationToken ct) =>
        await _db.Jobs.AnyAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);

    /// <summary>
    /// Resolves a status from exactly one of an id or a key. A key may be a custom status
    /// name or a system key (Estimated/Scheduled/InProgress/Completed/Cancelled/Draft).
    /// </summary>
    private async Task<JobStatusDefinition?> ResolveStatusAsync(
        int organizationId, int? statusId, string? statusKey, bool required, CancellationToken ct)
    {
        var hasId = statusId is not null;
        // Whitespace-only keys count as absent, so a statusKey of " " with no id behaves like no
        // status at all.
        var hasKey = !string.IsNullOrWhiteSpace(statusKey);

        if (hasId && hasKey)
        {
            throw new McpException("Provide either statusId or statusKey, not both.");
        }

        if (!hasId && !hasKey)
        {
            if (required)
            {
                throw new McpException("Provide statusId or statusKey.");
            }

            return null;
        }

        // All non-deleted statuses of the organization are loaded once, ordered by display order
        // and then id. On duplicate names the first in that order wins, and the error lists names
        // in that order.
        var statuses = await _db.JobStatusDefinitions.AsNoTracking()
            .Where(s => s.OrganizationId == organizationId && !s.IsDeleted)
            .OrderBy(s => s.DisplayOrder)
            .ThenBy(s => s.Id)
            .ToListAsync(ct);

        if (hasId)
        {
            // Matching runs in memory against the loaded set, so a deleted status or one from
            // another organization is reported as unknown.
            var byId = statuses.FirstOrDefault(s => s.Id == statusId!.Value);
            if (byId is null)
            {
                throw new McpException("No status with this id exists in your organization.");
            }

            return byId;
        }

        var key = statusKey!.Trim();

        // Names take precedence over system keys: a custom status named Completed is chosen before
        // the system Completed status.
        var byName = statuses.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
        {
            return byName;
        }

        // As in ListJobs, IsDefined rejects numeric text that parses to no defined member.
        if (Enum.TryParse<JobStatus>(key, ignoreCase: true, out var systemStatus) &&
            Enum.IsDefined(typeof(JobStatus), systemStatus))
        {
            // A valid system key with no matching system definition in the organization falls
            // through to the error.
            var bySystem = statuses.FirstOrDefault(s => s.IsSystemStatus && s.SystemStatusType == systemStatus);
            if (bySystem is not null)
            {
                return bySystem;
            }
        }

        throw new McpException(
            $"Unknown status. Expected a status name ({string.Join(", ", statuses.Select(s => s.Name))}) " +
            $"or a system key ({string.Join(", ", Enum.GetNames(typeof(JobStatus)))}).");
    }

    /// <summary>
    /// Checks item templates, then labor rates, then task templates, each with one
    /// organization-scoped query. The first set with missing ids throws, so later sets go unchecked
    /// in that call; custom charges carry no references.
    /// </summary>
    private async Task ValidateLineReferencesAsync(
        int organizationId,
        IReadOnlyList<McpNewJobItem> items,
        IReadOnlyList<McpNewJobLabor> laborItems,
        CancellationToken ct)
    {
        // Every item line carries a template id, while labor rate and task template ids are
        // checked only where given; duplicates are removed before querying.
        var templateIds = items.Select(i => i.ItemTemplateId).Distinct().ToList();
        if (templateIds.Count > 0)
        {
            var found = await _db.ItemTemplates
                .Where(t => t.OrganizationId == organizationId && templateIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(ct);
            // Except lists the requested ids the query did not return: requested [3, 5, 9] with
            // found [3, 9] gives [5].
            var missing = templateIds.Except(found).ToList();
            if (missing.Count > 0)
            {
                throw new McpException("Unknown item template ids for this organization: " +
                    string.Join(", ", missing) + ".");
            }
        }

        var laborRateIds = laborItems.Where(l => l.LaborRateId is not null).Select(l => l.LaborRateId!.Value)
            .Distinct().ToList();
        if (laborRateIds.Count > 0)
        {
            var found = await _db.LaborRates
                .Where(r => r.OrganizationId == organizationId && laborRateIds.Contains(r.Id))
                .Select(r => r.Id)
                .ToListAsync(ct);
            var missing = laborRateIds.Except(found).ToList();
            if (missing.Count > 0)
            {
                throw new McpException("Unknown labor rate ids for this organization: " +
                    string.Join(", ", missing) + ".");
            }
        }

        var taskTemplateIds = laborItems.Where(l => l.TaskTemplateId is not null)
            .Select(l => l.TaskTemplateId!.Value).Distinct().ToList();
        if (taskTemplateIds.Count > 0)
        {
            var found = await _db.TaskTemplates
                .Where(t => t.OrganizationId == organizationId && taskTemplateIds.Contains(t.Id))
                .Select(t => t.Id)
                .ToListAsync(ct);
            var missing = taskTemplateIds.Except(found).ToList();
            if (missing.Count > 0)
            {
                throw new McpException("Unknown task template ids for this organization: " +
                    string.Join(", ", missing) + ".");
            }
        }
    }

    /// <summary>
    /// Loads the job with its customer, site address and status, its non-deleted assignments with
    /// users and schedule groups, its non-deleted items with templates, and its non-deleted labor
    /// lines.
    /// </summary>
    private Task<Job?> LoadDetailAsync(int id, CancellationToken ct)
    {
        var organizationId = _caller.OrganizationId;

        // Assignments are included twice with the identical filter so both ThenInclude paths
        // apply; EF Core requires repeated filtered includes of one navigation to use the same
        // filter.
        return _db.Jobs.AsNoTracking()
            .Include(j => j.Customer)
            .Include(j => j.CustomerAddress)
            .Include(j => j.JobStatusDefinition)
            .Include(j => j.Assignments.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.User)
            .Include(j => j.Assignments.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.ScheduleGroup)
            .Include(j => j.Items.Where(i => !i.IsDeleted))
                .ThenInclude(i => i.ItemTemplate)
            .Include(j => j.LaborItems.Where(l => !l.IsDeleted))
            .FirstOrDefaultAsync(j => j.Id == id && j.OrganizationId == organizationId, ct);
    }

    /// <summary>
    /// Modification timestamps are UTC. Unspecified values are treated as already-UTC.
    /// Scheduled dates are never converted this way — they are organization-local wall clocks.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    /// <summary>
    /// A Utc instant (trailing Z) is converted to local wall clock; any other value keeps
    /// its clock time and loses its kind.
    /// </summary>
    private static DateTime ToLocalWallClock(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => DateTime.SpecifyKind(value.ToLocalTime(), DateTimeKind.Unspecified),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
    };
}
