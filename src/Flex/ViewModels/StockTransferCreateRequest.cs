namespace Flex.ViewModels;

/// <summary>
/// Inputs for <c>IStockTransferService.CreateTransferAsync</c>. The view-model layer
/// stays free of Web types (no Microsoft.AspNetCore.Http.FormCollection) so the service
/// is unit-testable and reusable from non-MVC callers (mobile/API later).
/// </summary>
public sealed class StockTransferCreateRequest
{
    public int SourceLocationId { get; set; }
    public int DestinationLocationId { get; set; }
    public string? Notes { get; set; }
    public bool IncludeParent { get; set; }
    public bool IncludeChildren { get; set; }
    /// <summary>
    /// Populated when the summary page re-renders for confirm. Holds the IDs the
    /// folder expansion added so the view can re-emit them as hidden inputs and
    /// the confirm step gets the same selection set the user saw.
    /// </summary>
    public List<int> SelectedItemIds { get; set; } = new();
    public List<StockTransferCreateLine> Items { get; set; } = new();
    /// <summary>
    /// Optional intermediate stops the dispatcher built before submitting. The first
    /// entry's <see cref="StockTransferWaypointRequest.LocationId"/> should equal
    /// <see cref="SourceLocationId"/> and the last should equal
    /// <see cref="DestinationLocationId"/>; the service trusts the list as-is and only
    /// re-indexes <see cref="StockTransferWaypointRequest.WaypointOrder"/> from 0.
    /// Empty / null means a direct two-stop transfer with no synthesized waypoints.
    /// </summary>
    public List<StockTransferWaypointRequest> Waypoints { get; set; } = new();
    /// <summary>
    /// Optional explicit job to link this transfer to (e.g. operator picked one on
    /// the create form). When null and SalesOrderId is set, the service auto-picks
    /// the sales order's single linked job.
    /// </summary>
    public int? JobId { get; set; }
    /// <summary>
    /// Optional sales order to link. The transfer page renders the linked job's
    /// directions inside an iframe alongside the transfer panel for context.
    /// </summary>
    public int? SalesOrderId { get; set; }
}

public sealed class StockTransferCreateLine
{
    public int ItemId { get; set; }
    /// <summary>
    /// Defaults to 1, so a line posted without a quantity moves a single unit rather than zero.
    /// </summary>
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// Each line carries its own destination alongside the request-level DestinationLocationId.
    /// DestinationWaypointId stays null when the line isn't tied to a stop.
    /// </summary>
    public int DestinationLocationId { get; set; }
    public int? DestinationWaypointId { get; set; }
}

/// <summary>
/// Shape of a stop the service writes as a <c>LocationTransferWaypoint</c> row before
/// wiring <c>TransferItem.DestinationWaypointId</c>.
/// </summary>
public sealed class StockTransferWaypointRequest
{
    public int LocationId { get; set; }
    public int WaypointOrder { get; set; }
    public DateTime? EstimatedArrivalTime { get; set; }
    public string? Notes { get; set; }
}

public sealed class StockTransferCreateResult
{
    /// <summary>
    /// Init-only properties, so a result is fixed once constructed.
    /// </summary>
    public StockTransferCreateOutcome Outcome { get; init; }
    public Flex.Models.LocationTransferLog? Transfer { get; init; }
    public bool AutoCompletedAtCompletedJob { get; init; }
    public bool ApprovalRequested { get; init; }
    /// <summary>
    /// True when the auto-approval gate fired but the SMS notification to the assigned
    /// dispatcher couldn't be sent (DispatcherSms gate off, no phone on file, delivery
    /// not configured, or the send itself failed). The gate itself is unaffected — the
    /// transfer sits in OnApproval and an admin still has to approve manually. This
    /// flag is what drives the result-page note that says "no SMS was sent", so a
    /// silent failure here doesn't look identical to a successful SMS.
    /// </summary>
    public bool ApprovalNotificationDeferred { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array so callers can enumerate without a null check. A list of pairs,
    /// unlike a dictionary, allows the same key more than once.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Errors { get; init; } = Array.Empty<KeyValuePair<string, string>>();
}

/// <summary>
/// The transfer record itself is inserted and committed before the route optimizer
/// runs. If optimization then faults, throwing this (rather than letting the bare
/// exception propagate) lets the MVC action redirect to the Transfers list with a
/// message instead of rendering the generic Error view — the optimize button is
/// re-runnable per-leg, so the real fix is recovering after the truths are saved.
/// </summary>
public sealed class StockTransferCreateException : Exception
{
    /// <summary>
    /// Reads inner.Message to build its own message, so inner must not be null. The original
    /// exception stays reachable as InnerException for logging.
    /// </summary>
    public StockTransferCreateException(int stage, Exception inner)
        : base(inner.Message, inner)
    {
        // Stage is stored as passed; the meanings of 1 to 4 are listed on the property below.
        Stage = stage;
    }

    /// <summary>
    /// 1 = transfer record save, 2 = approval flip (ApproveAsync's save), 3 = route-optimization apply,
    /// 4 = post-condition notification (an email/SMS send, or the on-site auto-complete). Lets the
    /// controller word the recovery message precisely — stage 1 means nothing was committed, stage
    /// 2 means the transfer record itself exists in OnApproval but the approval metadata is still
    /// sitting in the form (re-run / edit-on-OnApproval is the right recovery), stage 3 has the
    /// transfer row committed and points the arrival times / ordering at a per-leg re-optimize.
    /// At stage 4 the transfer has already been created successfully and (in stage 2/3) approved,
    /// so the recovery message is the same "it exists, nothing to re-do" shape as stage 3 — the
    /// stage value still differs so a log line can tell which post-condition tripped.
    /// </summary>
    public int Stage { get; }
}

/// <summary>
/// Result for the generic four-phase action surface (SendBack, Ready, PickedUp).
/// Shaped like AvailabilityRepairResult — message-only on the happy path so there's
/// no type-name collision with the rest of Flex.ViewModels; Outcome covers the
/// "what CAN happen" gates the controller used to do inline. TransferId is set on
/// success so the controller's nav-occupied flag write-up has a value to chase
/// without re-querying.
/// </summary>
public sealed record StockTransferActionResult(
    StockTransferActionOutcome Outcome,
    int? TransferId,
    string Message)
{
    /// <summary>
    /// Any outcome other than Success reads as not succeeded, whether or not TransferId is set.
    /// </summary>
    public bool Succeeded => Outcome == StockTransferActionOutcome.Success;
}

/// <summary>
/// Records compare by value, so two pick results with the same outcome, message and counts are
/// equal.
/// </summary>
public sealed record StockTransferPickResult(
    StockTransferActionOutcome Outcome,
    string Message,
    int ItemsUpdated,
    int TotalQuantityPicked)
{
    public bool Succeeded => Outcome == StockTransferActionOutcome.Success;
}

/// <summary>
/// Optional parameters let failure results be built from Outcome and Message alone, leaving the id
/// null and both quantities 0.
/// </summary>
public sealed record StockTransferLinePickResult(
    StockTransferActionOutcome Outcome,
    string Message,
    int? TransferItemId = null,
    int QuantityPicked = 0,
    int QuantityNeeded = 0)
{
    public bool Succeeded => Outcome == StockTransferActionOutcome.Success;
}

/// <summary>
/// NeedsSkipRedirect defaults to false, so only results that set it explicitly ask for the skip
/// redirect.
/// </summary>
public sealed record StockTransferWaypointResult(
    StockTransferActionOutcome Outcome,
    int? TransferId,
    string Message,
    bool NeedsSkipRedirect = false)
{
    public bool Succeeded => Outcome == StockTransferActionOutcome.Success;
}

/// <summary>
/// WarningMessage is null unless a caller passes one, letting a success carry an extra note
/// separately from SuccessMessage.
/// </summary>
public sealed record StockTransferStopResult(
    StockTransferActionOutcome Outcome,
    int? TransferId,
    string SuccessMessage,
    string? WarningMessage = null)
{
    public bool Succeeded => Outcome == StockTransferActionOutcome.Success;
}
