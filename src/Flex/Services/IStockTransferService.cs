using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Order-independent stock-transfer write service: create, pick
/// (all-or-one-line), scan, quantity/line edits, waypoint & stop lifecycle,
/// delivery, redirect.  All methods are org-scoped (marketplace isolation) and
/// use OUTCOME results - no ActionResults, no UI state.
/// </summary>
public interface IStockTransferService
{
    // ------------------------------------------------------------------
    // Create the header (+ optional line) and pipeline child.
    // PrepareStockTransfer itself is leaf data-prep.
    // ------------------------------------------------------------------
    Task<StockTransferCreateResult> CreateAsync(StockTransferCreateRequest request, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Clone + wipe the pipeline against the live inventory.
    // ------------------------------------------------------------------
    Task<StockTransferPickResult> PickAllAsync(int transferId, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Pick a line via barcode scan (CommitLinePickAsync).
    // ------------------------------------------------------------------
    Task<StockTransferLinePickResult> PickLineAsync(int transferId, int? transferItemId, int itemId, int locationId, int? units, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Picking -> InTransit with per-line outcomes.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> MarkInTransitAsync(int transferId, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Arbitrary lifecycle edit (transfer.js updateTransferStatus).
    // Uses the pure factory rail validation + clone/wipe wiring.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> UpdateStatusAsync(int transferId, int organizationId, TransferStatus newStatus, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Mark a single line failed/canceled/goodPick.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> MarkLineFailedAsync(int transferItemId, int organizationId, string failureReason, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Scan a barcode to locate a pipeline line (order-independent).
    // ------------------------------------------------------------------
    Task<StockTransferScanResult> ScanBarcodeAsync(int transferId, string barcodeValue, int? currentLocationId, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Un-pick a line (ONE manager per bead — see method docs).
    // ------------------------------------------------------------------
    Task<StockTransferLinePickResult> UnpickLineAsync(int transferId, int? transferItemId, int itemId, int locationId, int? units, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // Edit a single line's quantity in the active pipeline.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> UpdateLineQuantityByItemAsync(int transferId, int itemId, int newQuantity, int organizationId);

    // ------------------------------------------------------------------
    // Grouped line edit across all pipeline lines for one item.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> UpdateGroupedQuantityAsync(int transferId, IReadOnlyCollection<int> itemIds, int newTotalQuantity, int organizationId);

    // ------------------------------------------------------------------
    // Reduce a line's quantity by some amount (PATCH /reduce).
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> ReduceLineQuantityAsync(int transferId, int transferItemId, int quantity, int organizationId);

    // ------------------------------------------------------------------
    // PATCH /waypoints/{waypointId}/status — arbitrary stop status edit.
    // (This is the lifecycle-parity name; ArriveAtStopAsync is the rail action.)
    // ------------------------------------------------------------------
    Task<StockTransferWaypointResult> UpdateWaypointStatusAsync(int transferId, int waypointId, WaypointStatus status, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // PATCH /waypoints/{waypointId}/skip — emptiness-gated skip.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> SkipEmptyWaypointAsync(int transferId, int waypointId, int organizationId);
    /// <summary>
    /// Skip-WITH-REASON for when items remain AT the stop.  Re-homes each remaining,
    /// unpicked line (pipeline source → the stop's location; the skipped stop's schedule row
    /// deleted, its time kept), logs the reason as the itemized text on the stop's info note,
    /// skips CANCEL-kind mailbox intents, marks the stop Skipped.  The empty path is untouched.
    /// </summary>
    Task<StockTransferActionResult> SkipWaypointAsync(int transferId, int waypointId, StockTransferSkipRequest request, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // StartTransferAtWaypoint = ArriveAtStopAsync.
    // ------------------------------------------------------------------
    Task<StockTransferStopResult> ArriveAtStopAsync(int transferId, int? waypointId, int organizationId, ApplicationUser actor);

    // ------------------------------------------------------------------
    // DepartFromWaypoint.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> DepartFromStopAsync(int transferId, int? waypointId, int organizationId);

    // ------------------------------------------------------------------
    // Per-line whole-line inventory destination.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> DeliverItemAsync(int transferId, int itemId, string? recipientName, string? deliveryNotes, int organizationId);

    // ------------------------------------------------------------------
    // Deliver every non-delivered line at the current stop.
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> DeliverAllItemsAtStopAsync(int transferId, int? waypointId, int organizationId);

    // ------------------------------------------------------------------
    // Per-stop delivery note log (GPS).
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> AddDeliveryNoteAsync(int transferId, string note, int? waypointId, int organizationId);

    // ------------------------------------------------------------------
    // Redirect a picked line (mid-route only — see method docs).
    // ------------------------------------------------------------------
    Task<StockTransferActionResult> RedirectLineAsync(int transferId, int? transferItemId, int itemId, string destinationType, int destinationId, string reason, int organizationId);
}
