using Flex.Models;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels.Items;

/// <summary>
/// One operator choice for a single colliding item property: bind it onto an existing template
/// option (<see cref="TBOptionId"/>), mint a new option from the item's value
/// (<see cref="NewOptionValue"/>), or leave it on the item's <see cref="DesignateAs"/> property.
/// Name-free — ids only, resolved by the service.
/// </summary>
public class PropertyMappingChoice
{
    /// <summary>
    /// The property on the item being resolved. The other members say where it ends up.
    /// </summary>
    public int ItemPropertyId { get; set; }
    public int? TBPropertyId { get; set; }
    /// <summary>
    /// Which of TBOptionId, NewOptionValue and DesignateAs is set picks the outcome. Nothing in
    /// this type stops a caller from setting more than one.
    /// </summary>
    public int? TBOptionId { get; set; }
    public string? NewOptionValue { get; set; }
    public string? DesignateAs { get; set; }
}

public class AssignToTemplateBuilderRequest
{
    public int ItemTemplateId { get; set; }
    public int TemplateBuilderId { get; set; }
    public bool OverwriteName { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a body that omits Mappings binds to no choices rather than to
    /// null.
    /// </summary>
    public List<PropertyMappingChoice> Mappings { get; set; } = new();
}

public class AssignToTemplateBuilderResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int UpdatedInventoryCount { get; set; }
    public int NewOptionsCreated { get; set; }
    /// <summary>
    /// Errors and Warnings have no initializer, so they stay null unless filled and need a null
    /// check.
    /// </summary>
    public List<string>? Errors { get; set; }
    public List<string>? Warnings { get; set; }
}

/// <summary>
/// Options for <c>IBarcodeService.Lookup</c>: <see cref="Prefer"/> resolves a collision between
/// an item and a Builder template holding the same code, and <see cref="Type"/> narrows the
/// lookup to one barcode type.
/// </summary>
public class BarcodeLookupOptions
{
    /// <summary>
    /// Which class to prefer when the code matches both an item and a Builder template.
    /// Directional single-class queries (a cost row pointing at a specific product or a specific
    /// template) are not a collision and ignore this.
    /// </summary>
    public BarcodePreference Prefer { get; set; }

    /// <summary>
    /// Only match barcodes of this type (case-insensitive), or null to accept any type.
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// Options with every setting left at its default.
    /// </summary>
    public static BarcodeLookupOptions Default => new();

    /// <summary>
    /// For callers that specifically want a product — e.g. inventory copy-paste — where a
    /// Builder-template match is the wrong kind of hit regardless of the barcode type.
    /// </summary>
    public static BarcodeLookupOptions Product => new() { Prefer = BarcodePreference.Product };
}

/// <summary>One member of a barcode collision: an item or a Builder template that shares the code.</summary>
public class BarcodeCandidate
{
    /// <summary>
    /// Kind decides whether Single copies Id into ItemId or into ItemTemplateId.
    /// </summary>
    public BarcodeMatchKind Kind { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string BarcodeType { get; set; } = string.Empty;
    /// <summary>The primary-property copy of this barcode (never a cost or makes-link alias).</summary>
    public bool IsPrimary { get; set; }
}

/// <summary>
/// Generally useful lookup result for any feature that needs to map a scanned or typed barcode
/// back to an item, a Builder template, or the set of candidates a collision produced.
/// </summary>
public class BarcodeLookupResult
{
    public string Code { get; set; } = string.Empty;
    public BarcodeMatchKind Kind { get; set; }
    public int? ItemId { get; set; }
    public int? ItemTemplateId { get; set; }
    public string? Name { get; set; }
    public string? MatchedType { get; set; }
    /// <summary>Populated only when <see cref="Kind"/> is <see cref="BarcodeMatchKind.Ambiguous"/> or a single match.</summary>
    public List<BarcodeCandidate> Candidates { get; set; } = new();

    /// <summary>True when the code resolved to an item or a template (not missing, not ambiguous).</summary>
    public bool Found => Kind is BarcodeMatchKind.Item or BarcodeMatchKind.ItemTemplate;

    /// <summary>
    /// Candidates stays empty and Found stays false. Only Code echoes the input.
    /// </summary>
    public static BarcodeLookupResult NotFound(string code) => new() { Kind = BarcodeMatchKind.None, Code = code };

    /// <summary>
    /// Id lands in exactly one of ItemId or ItemTemplateId, chosen by Kind. For any other Kind both
    /// stay null. Candidates always holds the single match, so callers can read Candidates the same
    /// way for single and ambiguous hits.
    /// </summary>
    public static BarcodeLookupResult Single(string code, BarcodeCandidate match) => new()
    {
        Kind = match.Kind,
        Code = code,
        ItemId = match.Kind == BarcodeMatchKind.Item ? match.Id : null,
        ItemTemplateId = match.Kind == BarcodeMatchKind.ItemTemplate ? match.Id : null,
        Name = match.Name,
        MatchedType = match.BarcodeType,
        Candidates = new List<BarcodeCandidate> { match }
    };

    /// <summary>
    /// Stores the caller's list itself, not a copy. Found is false because Kind is Ambiguous, and
    /// ItemId, ItemTemplateId, Name and MatchedType stay null.
    /// </summary>
    public static BarcodeLookupResult FromAmbiguous(string code, List<BarcodeCandidate> candidates) => new()
    {
        Kind = BarcodeMatchKind.Ambiguous,
        Code = code,
        Candidates = candidates
    };
}

/// <summary>
/// Bulk-deactivates a set of Item ids: each currently-active id gets <c>Active = false</c> and
/// <c>LastActedAt = now</c> (a role-true completion event). Ids that are already inactive are
/// skipped (idempotent); ids that don't resolve at all are reported in
/// <see cref="BulkDeactivateResult.Message"/> rather than failing the batch.
/// </summary>
public class BulkDeactivateRequest
{
    /// <summary>
    /// Defaults to empty, so an omitted list binds to a batch of zero ids rather than to null.
    /// </summary>
    public List<int> ItemIds { get; set; } = new();
}

/// <summary>
/// Copy one materialization item: one per row in a flat materialize-items batch, since the
/// destination location, name, and child/properties/filter options are per-item checkbox state
/// and can't live in one batch-level POST contract the way Match's rename prefix could.
/// </summary>
public class CopyItemAjaxRequest
{
    public int OriginalItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 when the posted body leaves it out.
    /// </summary>
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// A string here, unlike the int? LocationId on CopyItemRequest, so it must be converted before
    /// the service request is built.
    /// </summary>
    public string? LocationId { get; set; }
}

/// <summary>
/// The service-level input for copying one materialization: carries the resolved destination
/// (<see cref="LocationId"/>, <see cref="Description"/>) alongside the bad-document-copy fail-safe
/// flag (<see cref="IncludeChildProperties"/>) — separate concerns, since “which documents exist
/// where” and “what identity fields the copy carries” are independent axes.
/// </summary>
public sealed class CopyItemRequest
{
    public int OriginalItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Null when the caller resolved no destination location.
    /// </summary>
    public int? LocationId { get; set; }
    /// <summary>
    /// Independent of IncludeChildProperties: either flag can be set without the other.
    /// </summary>
    public bool CopyChildComponents { get; set; }
    public bool IncludeChildProperties { get; set; }
    /// <summary>
    /// Sets <c>ItemParentId</c> on each generated copy to the source's parent — a straight mirror
    /// of the checkbox state, unconditional (no fail-safe, since parenting isn't documents).
    /// </summary>
    public bool CopyParentRelationship { get; set; }
}

/// <summary>
/// Outcome of <c>IItemService.BulkDeactivateAsync</c>: <see cref="Success"/> is true when every
/// id the user actually marked (and that resolved and was active) was processed; <see
/// cref="Message"/> carries a human-readable summary, including any not-found ids.
/// </summary>
public sealed class BulkDeactivateResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// How a copy attempt for one requested item id resolved: the batch-level AJAX wrapper needs to
/// distinguish "this id no longer exists; count it and skip" (a partial failure that
/// deliberately doesn't abort the rest of the batch, matching <c>IItemService.BulkRemoveAsync</c>'s
/// per-id behavior) from an actual unexpected service error.
/// </summary>
public sealed class CopyItemResult
{
    /// <summary>
    /// Status says which fields are set: Ok sets ItemName and TemplateId, Error sets ErrorMessage,
    /// and NotFound sets neither.
    /// </summary>
    public ItemBulkActionStatus Status { get; set; }
    // The "Copy of {Name}" per-item success readout and the any-child celebration condition.
    // TemplateId lets the caller decide whether a copy authored a builder template — either as
    // the copy itself or as a missing child template minted into cost stock.
    public string? ItemName { get; set; }
    /// <summary>
    /// May be null even on Ok, when the copy authored no builder template.
    /// </summary>
    public int? TemplateId { get; set; }
    public string? ErrorMessage { get; set; }

    public static CopyItemResult Ok(string itemName, int? templateId) =>
        new() { Status = ItemBulkActionStatus.Ok, ItemName = itemName, TemplateId = templateId };

    /// <summary>
    /// Carries no message. The batch wrapper counts it and moves on to the next id.
    /// </summary>
    public static CopyItemResult NotFound() =>
        new() { Status = ItemBulkActionStatus.NotFound };

    public static CopyItemResult Error(string message) =>
        new() { Status = ItemBulkActionStatus.Error, ErrorMessage = message };
}

/// <summary>
/// The batch-level AJAX response for copy-item: <see cref="Message"/> is the existing batch
/// summary (unchanged — separate batch-level toasts must keep reporting this); <see
/// cref="CopiedItems"/> is the additive per-item readout (name + one inline row per category
/// membership) the view consumes now that a single batch spans more than one parent / response.
/// </summary>
public sealed class CopyAjaxResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// No initializer, so this is null after Fail and only Succeeded fills it. Check Success before
    /// iterating.
    /// </summary>
    public List<CopiedItemInfo> CopiedItems { get; set; }

    public static CopyAjaxResult Fail(string message) =>
        new() { Success = false, Message = message };

    /// <summary>
    /// The list is stored as passed, not copied.
    /// </summary>
    public static CopyAjaxResult Succeeded(string message, List<CopiedItemInfo> copiedItems) =>
        new() { Success = true, Message = message, CopiedItems = copiedItems };
}

/// <summary>
/// One copied item's name plus every category it landed under — a list, not a single value,
/// because clicking repeats put the same freshly-copied item in more than one parent's categories
/// at once, and a fixed 2-column grid can't render an unknown count.
/// </summary>
public sealed class CopiedItemInfo
{
    public int ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Empty when the copy landed in no category.
    /// </summary>
    public List<CopiedItemCategoryInfo> Categories { get; set; } = new();
    // Populated alongside Name and the category list. LocationId is null when the copy kept the
    // source's own location, LocationName is the resolved display name either way. Price is the
    // resolved price for callers that want to surface it — null when the item has no pricing row.
    public int? LocationId { get; set; }
    public string LocationName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the item has no pricing row, which is distinct from a price of zero.
    /// </summary>
    public decimal? Price { get; set; }
}

/// <summary>One category's display name plus whether it's a Template Builder <c>ItemTemplate</c> membership (vs a legacy <c>Category</c>/<c>CategoryItem</c> link) — the AJAX client builds a link to the category's own Show page only in the first case.</summary>
public sealed class CopiedItemCategoryInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Only when this is true does Id lead to a category Show page the client can link to.
    /// </summary>
    public bool IsTemplateBuilderCategory { get; set; }
}
