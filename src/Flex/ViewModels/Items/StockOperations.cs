using System;
using System.Collections.Generic;

namespace Flex.ViewModels.Items;

/// <summary>
/// A row derived by the alert engine — recomputed on demand, never stored ("the alert list will be computed on the fly").
/// </summary>
public sealed class LowStockLine
{
    public int ItemTemplateId { get; init; }
    public string ItemName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public int ReorderPointId { get; init; }
    public int? LocationId { get; init; }
    public string? LocationName { get; init; }
    /// <summary>
    /// OnHand and MinimumStock are whole counts, so fractional stock cannot be shown on this line.
    /// </summary>
    public int OnHand { get; init; }
    public int MinimumStock { get; init; }
    public int? ReorderQuantity { get; init; }
    /// <summary>
    /// Unlike the nullable ReorderQuantity, a suggested quantity is present on every line.
    /// </summary>
    public int SuggestedOrderQuantity { get; init; }
    public decimal? Cost { get; init; }   // the cost property default (null when unset/unparseable)
    // Enrichment: the item's preferred vendor (ItemVendorRelationships.IsPreferred)
    public int? VendorId { get; init; }
    public string? VendorName { get; init; }
    public bool IsPreferredVendor { get; init; }
    public string? VendorPartNumber { get; init; }
}
// Reorder point HTTP contracts (View read payload + SetReorderPoint request/result).
/// <summary>Read-side payload of a reorder point (the View's IReorderPointDetailView).</summary>
public sealed class ReorderPointView
{
    public int Id { get; init; }
    public int ItemTemplateId { get; init; }
    public int? LocationId { get; init; }         // null = item-level (ALL_LOCATIONS)
    public string? LocationName { get; init; }
    public int MinimumStock { get; init; }
    public int? ReorderQuantity { get; init; }
    public bool IsActive { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}

/// <summary>SetReorderPoint write payload (create-or-replace; LocationId null = item-level). The template id comes from the route.</summary>
public sealed class SetReorderPointRequest
{
    public int? LocationId { get; set; }
    public int MinimumStock { get; set; }
    public int? ReorderQuantity { get; set; }
    /// <summary>
    /// Defaults to true, so a request that omits IsActive sets an active reorder point.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>Tri-state outcome mapped 1:1 by the class-declared Reorder endpoints (CreateOrUpdate 201/200, Get 200/404, Delete 204/404, validation 400).</summary>
public sealed class ReorderPointWriteResult
{
    public ReorderPointWriteOutcome Outcome { get; init; }
    public string Message { get; init; } = string.Empty;
    public ReorderPointView? ReorderPoint { get; init; }  // null on not-found / remove; the upserted row on success
    public bool Created { get; init; }                    // success outcome: true = 201 Created, false = 200 OK
    public string? Field { get; init; }                   // validation outcome: the offending field
    /// <summary>
    /// Derived from Outcome only, so Created, Field and ReorderPoint must be read alongside it for
    /// the detail.
    /// </summary>
    public bool IsSuccess => Outcome == ReorderPointWriteOutcome.Success;
}
// Stock-change / batch HTTP contracts (envelope-wrapped; tri-state domain result).
/// <summary>Tri-state outcome mapped 1:1 by the class-declared Stock* endpoints (success / validation 400 / not-found 404 / insufficient 409).</summary>
public sealed class StockChangeResult
{
    public StockChangeOutcome Outcome { get; init; }
    public string Message { get; init; } = string.Empty;
    public int TemplateId { get; init; }
    public int? LocationId { get; init; }
    public string? LocationName { get; init; }
    public int? DestinationLocationId { get; init; }      // set by StockTransfer only
    public string? DestinationLocationName { get; init; } // set by StockTransfer only
    public int Available { get; init; }
    public IReadOnlyList<int> AffectedItemIds { get; init; } = Array.Empty<int>(); // every inventory Item created/transferred (a restock's new row, a transfer's moved/merged Items)
    /// <summary>
    /// Fail leaves LocationId and the destination fields null and AffectedItemIds empty. Available
    /// is 0 unless the caller passes a value.
    /// </summary>
    public static StockChangeResult Fail(StockChangeOutcome outcome, string message, int templateId = 0, int available = 0) =>
        new() { Outcome = outcome, Message = message, TemplateId = templateId, Available = available };
}

/// <summary>One op of a StockBatch body — action + template + location(s) + delta/quantity/reason, the same fields of the matching single op.</summary>
public sealed class StockBatchOperation
{
    public StockBatchAction Action { get; init; }
    public int TemplateId { get; init; }
    public int? LocationId { get; init; }
    public int? ToLocationId { get; init; }  // Transfer only
    public int Delta { get; init; }          // Adjust / Dispose
    public int Quantity { get; init; }       // Restock / Transfer
    public string? Reason { get; init; }
}

/// <summary>All-or-nothing StockBatch result — every op applied, or none applied (first failure carried with its index). Mapped 1:1 by the class-declared StockBatch endpoint (200 / 409 ErrorReason.INSUFFICIENT_STOCK / 404 / 400).</summary>
public sealed class StockBatchResult
{
    /// <summary>
    /// Reuses StockChangeOutcome, so a batch reports the same success, validation, not-found and
    /// insufficient-stock states as a single op.
    /// </summary>
    public StockChangeOutcome Outcome { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<StockChangeResult> Results { get; init; } = Array.Empty<StockChangeResult>(); // the applied ops' results, in order (Success only)
    public int? FailedIndex { get; init; }                                                             // zero-based index into the ops list (failure only)
    /// <summary>
    /// Fail leaves Results empty, so a failed batch returns no per-op results even for the ops
    /// before FailedIndex. This keeps to the all-or-nothing rule.
    /// </summary>
    public static StockBatchResult Fail(StockChangeOutcome outcome, string message, int? index = null) =>
        new() { Outcome = outcome, Message = message, FailedIndex = index };
}

/// <summary>Save a template's sub-unit config — save-and-REBUILD: materialize/refresh the managed " Sub Unit" child, recompute the parent signal, rewrite the non-primary bundles.</summary>
public class SaveSubUnitRequest
{
    public int TemplateId { get; set; }   // route / caller anchor
    public string UnitName { get; set; } = string.Empty;
    public string ChildName { get; set; } = string.Empty;
    public int UnitsPerParent { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>Disable every sub-unit bundle on the template (RevertToStandardAsync) — the child stays, clearly disabled.</summary>
public class DisableSubUnitRequest
{
    public int TemplateId { get; set; }
}

/// <summary>Result for Save / Disable. ChildTemplateId is set when Save materialized or refreshed the child; Disable leaves it null.</summary>
public class SubUnitConfigResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int? ChildTemplateId { get; set; }

    /// <summary>
    /// Fail leaves ChildTemplateId null, so neither a failure nor DisabledOk carries a child id.
    /// </summary>
    public static SubUnitConfigResult Fail(string message) => new() { Success = false, Message = message };
    /// <summary>
    /// SavedOk always carries the child id, so a successful Save never reports it as null.
    /// </summary>
    public static SubUnitConfigResult SavedOk(int childTemplateId) => new() { Success = true, ChildTemplateId = childTemplateId };
    public static SubUnitConfigResult DisabledOk() => new() { Success = true };
}
