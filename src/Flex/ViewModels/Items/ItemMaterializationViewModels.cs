using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Request to materialize one or more InventoryItem copies of an ItemTemplate to a chosen
    /// storage location. Backs <c>ItemsController.CreateInventoryItems</c>.
    /// </summary>
    /// <remarks>
    /// ItemTemplates themselves have no location — only InventoryItems do. This request
    /// orchestrates "take this logical template, stamp out N copies, put them at location L."
    /// </remarks>
    public class CreateInventoryItemsRequest
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// Nullable, so a request may omit the location.
        /// </summary>
        public int? LocationId { get; set; }
        /// <summary>
        /// Defaults to 1 when omitted. Nothing in this type enforces a range.
        /// </summary>
        public int Quantity { get; set; } = 1;

        /// <summary>Optional per-copy cost override.</summary>
        public decimal? Cost { get; set; }

        /// <summary>Optional per-copy price override.</summary>
        public decimal? Price { get; set; }

        /// <summary>
        /// When true, the template's Cost/UnitPrice are overwritten to match the new copy.
        /// </summary>
        public bool SaveToTemplate { get; set; }

        /// <summary>
        /// When true, existing sibling InventoryItem Cost/Price are updated where not custom.
        /// </summary>
        public bool PropagateToExisting { get; set; }

        /// <summary>
        /// When true (and PropagateToExisting), overwrites even custom-priced sibling copies.
        /// </summary>
        public bool OverwriteCustomPricing { get; set; }
    }

    /// <summary>
    /// Response from item materialization, carrying the outcome plus errors and warnings.
    /// </summary>
    public class CreateInventoryItemsResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int CreatedCount { get; set; }
        /// <summary>
        /// Kept separately from CreatedCount. Nothing in this type keeps the two in step.
        /// </summary>
        public List<int> CreatedItemIds { get; set; } = new();
        /// <summary>
        /// Nullable, unlike BulkCreateInventoryResponse.Errors, which defaults to an empty list.
        /// </summary>
        public List<string>? Errors { get; set; }
        public List<string>? Warnings { get; set; }
    }

    /// <summary>
    /// Request for <c>POST /Items/BulkCreateInventory</c> — materialize copies per template
    /// id into a single location.
    /// </summary>
    public class BulkCreateInventoryRequest
    {
        public List<int> ItemTemplateIds { get; set; } = new();
        /// <summary>
        /// No default is given, so an omitted quantity binds as 0, unlike the single-template
        /// requests that default to 1.
        /// </summary>
        public int Quantity { get; set; }
        public int? LocationId { get; set; }
    }

    /// <summary>Response from bulk inventory materialization — per-template error list included.</summary>
    public class BulkCreateInventoryResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int CreatedCount { get; set; }
        /// <summary>
        /// Counts templates, while CreatedCount counts created copies, so the two can differ.
        /// </summary>
        public int TemplateCount { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>
    /// Typed result of <c>CreateInventoryItemsAsync</c>. <see cref="Status"/> drives the
    /// controller's HTTP status, <see cref="Response"/> carries the wire body.
    /// </summary>
    public sealed class CreateInventoryItemsResult
    {
        /// <summary>
        /// Drives the controller's HTTP status. Response carries the body either way.
        /// </summary>
        public MaterializationResultStatus Status { get; set; }
        public CreateInventoryItemsResponse Response { get; set; } = new();

        public static CreateInventoryItemsResult Ok(CreateInventoryItemsResponse r) =>
            new() { Status = MaterializationResultStatus.Ok, Response = r };
        /// <summary>
        /// Only the single-template result has a NotFound factory.
        /// </summary>
        public static CreateInventoryItemsResult NotFound(CreateInventoryItemsResponse r) =>
            new() { Status = MaterializationResultStatus.NotFound, Response = r };
        public static CreateInventoryItemsResult BadRequest(CreateInventoryItemsResponse r) =>
            new() { Status = MaterializationResultStatus.BadRequest, Response = r };
    }

    /// <summary>
    /// Typed result of <c>BulkCreateInventoryAsync</c>. Has no 404 surface.
    /// <see cref="Response"/> carries the wire body.
    /// </summary>
    public sealed class BulkCreateInventoryResult
    {
        public MaterializationResultStatus Status { get; set; }
        public BulkCreateInventoryResponse Response { get; set; } = new();

        /// <summary>
        /// Offers only Ok and BadRequest, which matches the stated absence of a 404.
        /// </summary>
        public static BulkCreateInventoryResult Ok(BulkCreateInventoryResponse r) =>
            new() { Status = MaterializationResultStatus.Ok, Response = r };
        public static BulkCreateInventoryResult BadRequest(BulkCreateInventoryResponse r) =>
            new() { Status = MaterializationResultStatus.BadRequest, Response = r };
    }

    /// <summary>
    /// Request to create InventoryItem copies of the named template at the named location.
    /// </summary>
    public sealed class CreateItemsFromTemplateRequest
    {
        public int TemplateId { get; set; }
        public int? LocationId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// Defaults to 1 when omitted. Nothing in this type enforces a range.
        /// </summary>
        public int Quantity { get; set; } = 1;
        /// <summary>Optional parent item for the created copies.</summary>
        public int? ParentItemId { get; set; }
        /// <summary>
        /// Defaults to empty, so a request without properties binds to no entries rather than null.
        /// </summary>
        public List<CreateItemsFromTemplatePropertyInput> Properties { get; set; } = new();
    }

    /// <summary>One entry in <c>CreateItemsFromTemplateRequest.Properties</c>.</summary>
    public sealed class CreateItemsFromTemplatePropertyInput
    {
        // Looked up by id; PropertyName serves as the fallback for unmatched properties.
        public int? TemplatePropertyId { get; set; }
        /// <summary>
        /// Used when TemplatePropertyId is null or matches no template property.
        /// </summary>
        public string PropertyName { get; set; } = string.Empty;
        public string? PropertyValue { get; set; }

        /// <summary>
        /// Property configuration carried onto the created property (data type, options and calculation).
        /// </summary>
        public PropertyDataType DataType { get; set; }
        /// <summary>
        /// Held as a single string, not a list, unlike NewOptions on the definition update request.
        /// </summary>
        public string? Options { get; set; }
        public bool IsCalculated { get; set; }
        /// <summary>
        /// Carried independently of IsCalculated. Nothing here requires an expression when the flag
        /// is set.
        /// </summary>
        public string? CalculationExpression { get; set; }

        /// <summary>
        /// When true, the created property is stamped as deleted.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
