/*
 * Exposes inventory transfers as MCP tools. Two read tools query the organization's transfer logs,
 * and the write tools hand each workflow step to the transfer workflow service. Every tool first
 * checks the ManageTransfers permission. Each write tool then resolves the acting user, runs any
 * local argument checks and calls the service inside GuardServiceAsync, which replaces unexpected
 * exceptions with a generic McpException. Service results pass through FromResult and Failure,
 * which return an operation result or throw an McpException chosen by outcome. Both create tools
 * reload the new transfer with LoadDetailAsync and map it with ToDetail, so they return the same
 * shape as get_transfer.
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

/// <summary>
/// Every query and service call in these tools is scoped by the caller's OrganizationId, which is
/// read from _caller at the time of each call.
/// </summary>
[McpServerToolType]
public sealed class TransferTools
{
    /// <summary>
    /// Used only for the no-tracking reads in Scoped and LoadDetailAsync; all changes go through
    /// _transfers.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the permission check, the organization id, the acting user and the audit note
    /// passed to some service calls.
    /// </summary>
    private readonly IMcpCallerContext _caller;
    /// <summary>
    /// Performs every state change these tools expose and reports success or failure as a
    /// TransferWorkflowResult.
    /// </summary>
    private readonly ITransferWorkflowService _transfers;
    /// <summary>
    /// Written to only by GuardServiceAsync, when a service call throws an exception it does not
    /// pass through.
    /// </summary>
    private readonly ILogger<TransferTools> _logger;

    /// <summary>
    /// The arguments are stored as given, with no null checks.
    /// </summary>
    public TransferTools(ApplicationDbContext db, IMcpCallerContext caller, ITransferWorkflowService transfers, ILogger<TransferTools> logger)
    {
        _db = db;
        _caller = caller;
        _transfers = transfers;
        _logger = logger;
    }

    /// <summary>
    /// Each filter that is supplied adds one more Where clause to the organization-scoped query, so
    /// filters combine with AND. The result is then paged on SyncId.
    /// </summary>
    [McpServerTool(Name = "list_transfers", ReadOnly = true, OpenWorld = false), Description(
        "List the organization's inventory transfers (stock moving between locations or to job sites), oldest first, one page at a time. Filters combine with AND. For the approval queue (transfers approve_transfer / reject_transfer accept) pass approvalStatus=Pending and status=Pending. Requires the ManageTransfers permission.")]
    public async Task<McpPage<McpTransferSummary>> ListTransfers(
        [Description("Optional: only transfers for this job id.")] int? jobId = null,
        [Description("Optional transfer status to match exactly (case-insensitive): Draft, Pending, InTransit, AtWaypoint, InTransitToWaypoint, InTransitToDestination, Completed, Cancelled, Failed.")] string? status = null,
        [Description("Optional approval state to match exactly (case-insensitive): Pending (awaiting a decision), Approved, Rejected. Transfers that never needed approval are excluded whenever this is set.")] string? approvalStatus = null,
        [Description("Optional: only transfers created or modified at/after this ISO-8601 UTC instant (e.g. 2026-09-01T00:00:00Z). Use to poll for changes.")] DateTime? updatedSince = null,
        [Description("Optional cursor: the nextCursor from the previous page. Omit for the first page.")] string? after = null,
        [Description("Optional page size, 1-200 (default 50).")] int? limit = null,
        CancellationToken ct = default)
    {
        // The permission is checked before any query is built, so a caller without it reads
        // nothing.
        _caller.RequirePermission("ManageTransfers");
        var query = Scoped();
        if (jobId.HasValue) query = query.Where(t => t.JobId == jobId.Value);
        // A whitespace-only status counts as absent, so no status filter is applied in that case.
        if (!string.IsNullOrWhiteSpace(status))
        {
            // A name that does not parse is rejected with the full list of enum names, not treated
            // as a filter that matches nothing.
            if (!McpEnum.TryParseName<TransferStatus>(status.Trim(), out var parsed))
                throw new McpException("Unknown status. Expected one of: " + string.Join(", ", Enum.GetNames(typeof(TransferStatus))) + ".");
            query = query.Where(t => t.Status == parsed);
        }
        if (!string.IsNullOrWhiteSpace(approvalStatus))
        {
            if (!McpEnum.TryParseName<ApprovalStatus>(approvalStatus.Trim(), out var parsedApproval))
                throw new McpException("Unknown approvalStatus. Expected one of: " + string.Join(", ", Enum.GetNames(typeof(ApprovalStatus))) + ".");
            // The null check drops transfers that have no approval record. This is why transfers
            // that never needed approval never appear when approvalStatus is set.
            query = query.Where(t => t.Approval != null && t.Approval.Status == parsedApproval);
        }
        if (updatedSince.HasValue)
        {
            // The instant is normalized first, so a value with Unspecified kind is read as UTC and
            // a Local value is converted before the comparison.
            var since = ToUtc(updatedSince.Value);
            // A transfer that was never modified has no UpdatedAt, so its CreatedAt is compared
            // instead, and new transfers still show up when polling.
            query = query.Where(t => (t.UpdatedAt ?? t.CreatedAt) >= since);
        }
        // SyncId is the key given to the pager for the cursor, and ToSummary maps each row of the
        // page. The after and limit arguments are forwarded unchanged.
        return await McpPaging.PageAsync(query, after, limit, t => t.SyncId, ToSummary, ct);
    }

    [McpServerTool(Name = "get_transfer", ReadOnly = true, OpenWorld = false), Description(
        "Get one inventory transfer with its item lines and approval state. Requires ManageTransfers.")]
    public async Task<McpTransferDetail> GetTransfer([Description("Transfer id from list_transfers.")] int id, CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        // The loader filters by organization as well as id, so a transfer that belongs to another
        // organization gives the same not-found message as a missing id.
        var transfer = await LoadDetailAsync(id, ct);
        if (transfer is null) throw new McpException("The requested transfer does not exist.");
        return ToDetail(transfer);
    }

    [McpServerTool(Name = "create_job_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Create the job-site transfer for a job, exactly like the Job Details \"Create Transfer\" button: stock is " +
        "auto-selected for every Planned material line, the transfer is created Pending with the job's site location as destination, the job lines become " +
        "Reserved and a history entry is written. Fails when the organization is in counter-sales mode, the job is not Estimated, " +
        "Scheduled or InProgress, the job has no job site location, no line needs transferring, or no stock is available. Requires " +
        "ManageTransfers. Returns the created transfer with its lines. Attributed to the API key's creator.")]
    public async Task<McpTransferDetail> CreateJobTransfer([Description("Job id from list_jobs.")] int jobId, CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        // The organization and actor are captured before the guarded lambda runs, and
        // RequireActorAsync runs outside GuardServiceAsync, so its exceptions are not replaced
        // with the generic server-error message.
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        return await GuardServiceAsync("create_job_transfer", async () =>
        {
            // The caller's audit note goes with the job transfer so the service can record it. The
            // standalone create path below passes none.
            var result = await _transfers.CreateForJobAsync(jobId, organizationId, actor, _caller.AuditNote(), ct);
            // A result that reports success but carries no TransferId is also turned into an
            // exception, through the same outcome mapping in Failure.
            if (!result.Succeeded || result.TransferId is null) throw Failure(result);
            // Reloading with the detail loader returns the lines, item names and waypoints exactly
            // as get_transfer would show them.
            var transfer = await LoadDetailAsync(result.TransferId.Value, ct);
            // This McpException is thrown inside the guard, which rethrows McpException unchanged,
            // so the client sees this exact message.
            if (transfer is null) throw new McpException("The transfer was created but could not be reloaded.");
            return ToDetail(transfer);
        });
    }

    [McpServerTool(Name = "create_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Create a standalone transfer of stock from one location to another, like the app's Transfers > Create page. " +
        "Give whole units of catalog items (see list_items); for each line the server picks the concrete units at exactly the source location " +
        "that are not in transit, not in a bundle and not on another open transfer (fewest units consumed, then oldest first). " +
        "Nothing is written unless every line can be filled. The transfer is created Pending; if its value reaches the " +
        "organization's approval threshold it awaits approve_transfer / reject_transfer (approval moves it straight to " +
        "InTransit). Otherwise continue with pick_transfer, start_transfer, complete_transfer (or cancel_transfer while " +
        "Pending). Requires ManageTransfers. Returns the transfer as get_transfer does. Attributed to the API key's " +
        "creator.")]
    public async Task<McpTransferDetail> CreateTransfer(
        [Description("Location the stock leaves (see list_locations). Must be active.")] int sourceLocationId,
        [Description("Location the stock arrives at; active and different from the source.")] int destinationLocationId,
        [Description("What to move: 1-100 lines, each an itemId and a quantity of 1-1000 whole units. Lines for the same item add up.")] IReadOnlyList<McpNewTransferLine> lines,
        [Description("Optional free-text note shown on the transfer (max 2000 characters).")] string? notes = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // A null note skips this check, because the null-conditional length compares as false.
        if (notes?.Length > 2000) throw new McpException("notes must be at most 2000 characters.");
        return await GuardServiceAsync("create_transfer", async () =>
        {
            // A null lines list becomes an empty request, and a null entry becomes ItemId 0 and
            // Quantity 0. The line-count and quantity limits from the tool description are not
            // checked in this method.
            var result = await _transfers.CreateStandaloneAsync(new StandaloneTransferRequest
            {
                SourceLocationId = sourceLocationId,
                DestinationLocationId = destinationLocationId,
                Notes = notes,
                Lines = (lines ?? Array.Empty<McpNewTransferLine>()).Select(l => new StandaloneTransferLine
                {
                    ItemId = l?.ItemId ?? 0,
                    Quantity = l?.Quantity ?? 0,
                }).ToList(),
            }, organizationId, actor, ct);
            // Same failure and reload handling as in CreateJobTransfer.
            if (!result.Succeeded || result.TransferId is null) throw Failure(result);
            var transfer = await LoadDetailAsync(result.TransferId.Value, ct);
            if (transfer is null) throw new McpException("The transfer was created but could not be reloaded.");
            return ToDetail(transfer);
        });
    }

    [McpServerTool(Name = "pick_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Mark every line of a standalone transfer fully picked (the app's scan dialog \"Pick All\"). Only for a standalone " +
        "transfer (isJobTransfer and isSalesOrderTransfer false) that is Pending and not awaiting approval. Picking again " +
        "is harmless. Next: start_transfer. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> PickTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // FromResult runs on the awaited result outside the guard, so the McpException it throws
        // for a failed outcome reaches the client without being logged.
        return FromResult(await GuardServiceAsync("pick_transfer", () => _transfers.PickAllAsync(transferId, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "start_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Start a picked standalone transfer (the app's \"Mark as In Transit\"): it must be Pending, not awaiting approval, " +
        "and every line fully picked (pick_transfer). The transfer and its lines become InTransit and the units are flagged " +
        "in transit. Next: complete_transfer or fail_transfer. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> StartTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // Whether the transfer is Pending, out of approval and fully picked is decided by the
        // service. This tool only forwards the id.
        return FromResult(await GuardServiceAsync("start_transfer", () => _transfers.StartAsync(transferId, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "complete_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Complete (receive) an in-transit standalone transfer (the app's \"Complete Transfer\"). Optional failedLines " +
        "(line ids from get_transfer, each with a reason) are marked failed first and stay where they are; every other " +
        "unit moves to its line's destination and the transfer becomes Completed. Only standalone transfers in an " +
        "in-transit status (InTransit, InTransitToWaypoint, AtWaypoint, InTransitToDestination). Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> CompleteTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("Optional: lines that did not arrive (at most 100), each a lineId from get_transfer and a reason (max 500 characters). The line must be InTransit (or already Failed).")] IReadOnlyList<McpFailedTransferLine>? failedLines = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // Both failedLines limits are enforced before the service is called. A null list skips
        // them and becomes an empty list below.
        if (failedLines is not null && failedLines.Count > 100) throw new McpException("At most 100 failedLines can be given.");
        // Null entries and null reasons pass this check, because the null-conditional length is
        // null and the comparison is false.
        if (failedLines is not null && failedLines.Any(l => l?.Reason?.Length > 500)) throw new McpException("Each failed line's reason must be at most 500 characters.");
        var lines = (failedLines ?? Array.Empty<McpFailedTransferLine>())
            .Select(l => new TransferFailedLine(l?.LineId ?? 0, l?.Reason))
            .ToList();
        return FromResult(await GuardServiceAsync("complete_transfer", () => _transfers.CompleteAsync(transferId, organizationId, actor, lines, ct)));
    }

    [McpServerTool(Name = "fail_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Mark an in-transit standalone transfer failed (the app's \"Mark as Failed\"): its units keep their current " +
        "location and their in-transit flags are cleared. Only from InTransit. To record that only some lines failed, " +
        "use complete_transfer with failedLines instead. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> FailTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // Unlike complete_transfer, this call takes no line list and acts on the whole transfer.
        return FromResult(await GuardServiceAsync("fail_transfer", () => _transfers.FailAsync(transferId, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "cancel_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Cancel a job-site or standalone transfer. A job-site transfer (isJobTransfer true) is cancelled like the Job Details " +
        "\"Cancel\" button: reserved stock is released, the job lines return to Planned and a history entry is written. " +
        "A standalone transfer is cancelled like the Transfers page's \"Cancel Transfer\" button: only while Draft, or " +
        "Pending and not awaiting approval (use reject_transfer then). Completed, already-cancelled, in-transit " +
        "standalone and sales-order transfers are refused. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> CancelTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // Cancellation carries the caller's audit note, as job transfer creation does. The service
        // decides between the job-site and standalone rules.
        return FromResult(await GuardServiceAsync("cancel_transfer", () => _transfers.CancelAsync(transferId, organizationId, actor, _caller.AuditNote(), ct)));
    }

    [McpServerTool(Name = "approve_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Approve a transfer that is awaiting approval (approvalStatus Pending and status still Pending or Draft; list them " +
        "with list_transfers approvalStatus=Pending status=Pending — standalone transfers over the organization's value " +
        "threshold; job-site transfers never need approval). The transfer moves to InTransit and the requester is " +
        "emailed. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> ApproveTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // This tool only forwards the id. The approval state and status checks named in the tool
        // description belong to the service.
        return FromResult(await GuardServiceAsync("approve_transfer", () => _transfers.ApproveAsync(transferId, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "reject_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Reject a transfer that is awaiting approval (approvalStatus Pending and status still Pending or Draft). The " +
        "transfer is cancelled, the reason is stored and the requester is emailed. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> RejectTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("Why the transfer is rejected (required, up to 1000 characters).")] string reason,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // The length is measured after trimming, but the untrimmed reason is sent to the service.
        // For example, 1000 characters with three leading spaces pass this check. A null or empty
        // reason is not rejected here.
        if (reason is not null && reason.Trim().Length > 1000) throw new McpException("reason must be 1000 characters or fewer.");
        return FromResult(await GuardServiceAsync("reject_transfer", () => _transfers.RejectAsync(transferId, organizationId, actor, reason, ct)));
    }

    [McpServerTool(Name = "submit_transfer", ReadOnly = false, OpenWorld = false), Description(
        "Submit a Draft standalone transfer (the app's \"Submit Transfer\"): it becomes Pending. If its value reaches the " +
        "organization's approval threshold it awaits approve_transfer / reject_transfer, like a new transfer. Transfers " +
        "from create_transfer are already Pending. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> SubmitTransfer(
        [Description("Transfer id from list_transfers.")] int transferId,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // This tool only forwards the id, and the service applies the Draft-to-Pending rules.
        return FromResult(await GuardServiceAsync("submit_transfer", () => _transfers.SubmitAsync(transferId, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "pick_transfer_line", ReadOnly = false, OpenWorld = false), Description(
        "Pick units of one line of a standalone transfer (the app's per-line pick in the scan dialog), or unpick them " +
        "with unpick=true. Omit quantity to pick the rest of the line (or, when unpicking, clear all its picks). Only on " +
        "a Pending standalone transfer not awaiting approval. Use pick_transfer to pick every line at once; " +
        "start_transfer once every line is fully picked. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> PickTransferLine(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("Line id (lines[].id from get_transfer).")] int lineId,
        [Description("Optional units, 1-1000: to pick (at most what is left) or to unpick (at most what is picked). Omit for all.")] int? quantity = null,
        [Description("Optional: true removes picked units instead of adding them.")] bool unpick = false,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // This range check applies only when a quantity is given. Null is passed through and means
        // the rest of the line, or every pick when unpicking.
        if (quantity.HasValue && (quantity.Value < 1 || quantity.Value > 1000)) throw new McpException("quantity must be between 1 and 1000, or omitted.");
        // The unpick flag chooses between the two service calls, and both receive the same
        // optional quantity.
        return FromResult(await GuardServiceAsync("pick_transfer_line", () => unpick
            ? _transfers.UnpickLineAsync(transferId, lineId, quantity, organizationId, actor, ct)
            : _transfers.PickLineAsync(transferId, lineId, quantity, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "set_transfer_line_quantity", ReadOnly = false, OpenWorld = false), Description(
        "Reduce the number of units one line of a standalone transfer moves (a line can only shrink: 1 up to its " +
        "current quantity; the other units are released and quantityPicked is capped). To move more, create " +
        "another transfer. Only on a Pending standalone transfer not awaiting approval, for a line that carries stock " +
        "units. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> SetTransferLineQuantity(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("Line id (lines[].id from get_transfer).")] int lineId,
        [Description("New quantity, 1 up to the line's current quantity.")] int quantity,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // This quantity has no range check here. The raw value is passed on, and the service
        // enforces the 1-to-current-quantity rule.
        return FromResult(await GuardServiceAsync("set_transfer_line_quantity", () => _transfers.SetLineQuantityAsync(transferId, lineId, quantity, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "scan_transfer_barcode", ReadOnly = false, OpenWorld = false), Description(
        "Scan a barcode into a standalone transfer (the app's scan dialog): the first line of that item (a unit barcode or an item " +
        "template barcode), optionally only lines whose units are at locationId, that is not fully picked gets one more picked unit. " +
        "Each call is one scan. Only on a Pending standalone transfer not awaiting approval. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> ScanTransferBarcode(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("The scanned barcode value (max 200 characters).")] string barcode,
        [Description("Optional: only match lines whose units are at this location id.")] int? locationId = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // Only the length is checked. A null barcode passes, because the null-conditional
        // comparison is false, and is handed to the service as null.
        if (barcode?.Length > 200) throw new McpException("barcode must be at most 200 characters.");
        return FromResult(await GuardServiceAsync("scan_transfer_barcode", () => _transfers.ScanAsync(transferId, barcode, locationId, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "advance_transfer_waypoint", ReadOnly = false, OpenWorld = false), Description(
        "Work one waypoint (intermediate stop; waypoints[] from get_transfer) of an in-transit standalone transfer, like the app's waypoint " +
        "buttons / Waypoint Delivery page. step: Arrive (Pending waypoint -> Arrived; the lines assigned to it are dropped off at its location; " +
        "transfer AtWaypoint), Deliver (Arrived waypoint: records delivery on each of its lines), Depart (Arrived -> Departed; transfer heads to " +
        "the next waypoint or the destination), Skip (Pending waypoint -> Skipped; an Arrived waypoint already dropped its lines off, so leave it " +
        "with Depart; lines still assigned to it need redirectType: Waypoint (a later Pending waypoint, redirectId = its id), Destination, or Location " +
        "(an active location, redirectId = its id, added as a drop-off stop)). The final destination is reached with complete_transfer. " +
        "Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> AdvanceTransferWaypoint(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("Waypoint id (waypoints[].id from get_transfer).")] int waypointId,
        [Description("Arrive, Deliver, Depart or Skip.")] string step,
        [Description("Skip only: where the waypoint's remaining lines go - Waypoint, Destination or Location.")] string? redirectType = null,
        [Description("Skip only: the waypoint id (redirectType Waypoint) or location id (redirectType Location).")] int? redirectId = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // The step is trimmed once and then used both for the Skip test and for enum parsing. A
        // null step stays null.
        var normalized = step?.Trim();
        // Skip is handled apart from the other steps because it goes to a different service
        // method, which takes an optional redirect target. The match ignores case.
        if (string.Equals(normalized, "Skip", StringComparison.OrdinalIgnoreCase))
        {
            // Without a redirectType the target stays null and any redirectId is ignored, so the
            // service receives no redirect.
            TransferRedirectTarget? target = null;
            if (!string.IsNullOrWhiteSpace(redirectType))
                target = new TransferRedirectTarget(ParseRedirectKind(redirectType), redirectId);
            return FromResult(await GuardServiceAsync("advance_transfer_waypoint", () => _transfers.SkipWaypointAsync(transferId, waypointId, target, organizationId, actor, ct)));
        }
        // A null step becomes an empty string, which fails to parse and yields the list of valid
        // steps.
        if (!McpEnum.TryParseName<TransferWaypointStep>(normalized ?? "", out var parsed))
            throw new McpException("Unknown step. Expected one of: Arrive, Deliver, Depart, Skip.");
        // Arrive, Deliver and Depart all go through a single service method that receives the
        // parsed step.
        return FromResult(await GuardServiceAsync("advance_transfer_waypoint", () => _transfers.AdvanceWaypointAsync(transferId, waypointId, parsed, organizationId, actor, ct)));
    }

    [McpServerTool(Name = "redirect_transfer_line", ReadOnly = false, OpenWorld = false), Description(
        "Point one line of a standalone transfer at another destination: destinationType Waypoint (a Pending waypoint " +
        "of this transfer; destinationId = waypoints[].id - the line is dropped off there on arrival), Destination (the " +
        "transfer's final destination) or Location (any active location; destinationId = location id - its own " +
        "destination when the transfer completes). The reason is noted on the line. The transfer must be Pending (not " +
        "awaiting approval) or in transit; the line Pending or InTransit and not already dropped off at an Arrived/" +
        "Departed waypoint. Requires ManageTransfers.")]
    public async Task<McpTransferOperationResult> RedirectTransferLine(
        [Description("Transfer id from list_transfers.")] int transferId,
        [Description("Line id (lines[].id from get_transfer).")] int lineId,
        [Description("Waypoint, Destination or Location.")] string destinationType,
        [Description("Waypoint id or location id, per destinationType; omit for Destination.")] int? destinationId = null,
        [Description("Optional reason noted on the line (max 500 characters).")] string? reason = null,
        CancellationToken ct = default)
    {
        _caller.RequirePermission("ManageTransfers");
        var organizationId = _caller.OrganizationId;
        var actor = await _caller.RequireActorAsync(ct);
        // destinationType is required and parsed before the service is called. destinationId is
        // passed as given and is null when the target is the final destination.
        var target = new TransferRedirectTarget(ParseRedirectKind(destinationType), destinationId);
        return FromResult(await GuardServiceAsync("redirect_transfer_line", () => _transfers.RedirectLineAsync(transferId, lineId, target, reason, organizationId, actor, ct)));
    }

    /// <summary>
    /// Shared by the waypoint-skip and line-redirect tools. The value is trimmed, and null becomes
    /// an empty string, so a missing value always fails with the list of accepted names.
    /// </summary>
    private static TransferRedirectKind ParseRedirectKind(string? value)
    {
        if (!McpEnum.TryParseName<TransferRedirectKind>(value?.Trim() ?? "", out var kind))
            throw new McpException("Unknown destination type. Expected one of: Waypoint, Destination, Location.");
        return kind;
    }

    /// <summary>
    /// McpException is rethrown because its message is already meant for the client.
    /// OperationCanceledException is rethrown so a cancelled call is not logged as an error. Any
    /// other exception is logged with the operation name and organization id, and only a generic
    /// message reaches the client.
    /// </summary>
    private async Task<T> GuardServiceAsync<T>(string operation, Func<Task<T>> action)
    {
        try { return await action(); }
        catch (McpException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MCP {Operation} failed for organization {OrganizationId}.", operation, _caller.OrganizationId);
            throw new McpException("The operation could not be completed due to a server error. Try again; if it persists, contact support.");
        }
    }

    /// <summary>
    /// A failed result always throws. A successful result without a transfer id is reported with id
    /// 0 alongside the service's message.
    /// </summary>
    private static McpTransferOperationResult FromResult(TransferWorkflowResult result)
    {
        if (!result.Succeeded) throw Failure(result);
        return new McpTransferOperationResult(result.TransferId ?? 0, result.Message);
    }

    /// <summary>
    /// Outcomes map to client messages. SaveFailed reuses the guard's generic server-error text.
    /// ValidationFailed with a field prefixes the field name, so field "quantity" with message "too
    /// large" becomes "quantity: too large". ValidationFailed without a field, and every other
    /// outcome, uses the service message, or a default about the transfer's state when that message
    /// is null.
    /// </summary>
    private static McpException Failure(TransferWorkflowResult result) => result.Outcome switch
    {
        TransferWorkflowOutcome.JobNotFound => new McpException("The requested job does not exist."),
        TransferWorkflowOutcome.TransferNotFound => new McpException("The requested transfer does not exist."),
        TransferWorkflowOutcome.SaveFailed => new McpException("The operation could not be completed due to a server error. Try again; if it persists, contact support."),
        TransferWorkflowOutcome.ValidationFailed when result.Field is not null => new McpException(result.Field + ": " + result.Message),
        _ => new McpException(result.Message ?? "The transfer cannot be changed in its current state."),
    };

    /// <summary>
    /// Unspecified kind is relabelled as UTC without shifting the clock value. Local is converted
    /// using the server's time zone. For example, an unspecified 2026-09-01T00:00 is compared as
    /// 2026-09-01T00:00Z.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    /// <summary>
    /// The base query for list_transfers is untracked because it is only read, and it is filtered
    /// to the caller's organization. The included navigations supply the names and approval status
    /// in ToSummary, and TransferItems is loaded only so the summary can count lines.
    /// </summary>
    private IQueryable<LocationTransferLog> Scoped()
    {
        var organizationId = _caller.OrganizationId;
        return _db.LocationTransferLogs.AsNoTracking()
            .Include(t => t.Job)
            .Include(t => t.SourceLocation)
            .Include(t => t.DestinationLocation)
            .Include(t => t.Approval)
            .Include(t => t.TransferItems)
            .Where(t => t.OrganizationId == organizationId);
    }

    /// <summary>
    /// Unlike Scoped, this loads item templates for the line names and waypoints with their
    /// locations. AsSplitQuery loads the included collections in separate SQL queries instead of
    /// one join that would repeat each transfer row for every line and waypoint combination. It
    /// returns null for a missing id or one that belongs to another organization.
    /// </summary>
    private Task<LocationTransferLog?> LoadDetailAsync(int id, CancellationToken ct)
    {
        var organizationId = _caller.OrganizationId;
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
    /// Missing navigations give null names, and a null item collection gives a line count of 0.
    /// Status values are sent as their enum names.
    /// </summary>
    private static McpTransferSummary ToSummary(LocationTransferLog t) => new(
        t.Id,
        t.Status.ToString(),
        t.Notes,
        t.JobId,
        t.Job?.JobNumber,
        t.SalesOrderId,
        t.IsJobTransfer,
        t.IsSalesOrderTransfer,
        t.SourceLocationId,
        t.SourceLocation?.Name,
        t.DestinationLocationId,
        t.DestinationLocation?.Name,
        t.RequiresApproval,
        t.Approval?.Status.ToString(),
        t.TransferItems?.Count ?? 0,
        t.TransferDate,
        t.CreatedAt,
        t.UpdatedAt);

    /// <summary>
    /// Lines are ordered by id, and a line whose template is not loaded shows its Notes as its
    /// name. Waypoints are ordered by WaypointOrder, with ties broken by id. Null collections
    /// become empty lists.
    /// </summary>
    private static McpTransferDetail ToDetail(LocationTransferLog t) => new(
        ToSummary(t),
        t.Approval?.RejectionReason,
        (t.TransferItems ?? new List<LocationTransferItem>())
            .OrderBy(i => i.Id)
            .Select(i => new McpTransferLine(i.Id, i.ItemTemplateId, i.ItemTemplate?.Name ?? i.Notes, i.Quantity, i.QuantityPicked, i.QuantityDelivered, i.Status.ToString(), i.JobItemId, i.Notes, i.DestinationLocationId, i.DestinationWaypointId))
            .ToList(),
        t.CurrentWaypointId,
        (t.Waypoints ?? new List<TransferWaypoint>())
            .OrderBy(w => w.WaypointOrder).ThenBy(w => w.Id)
            .Select(w => new McpTransferWaypoint(w.Id, w.WaypointOrder, w.LocationId, w.Location?.Name, w.Status.ToString(), w.EstimatedArrivalTime, w.ActualArrivalTime, w.DepartureTime, w.Notes))
            .ToList());
}
