namespace Flex.ViewModels.Items
{
    /// <summary>Request container for bulk deactivation.</summary>
    public class BulkDeactivateRequest
    {
        /// <summary>
        /// Defaults to an empty list, so a body without ItemIds binds to no ids rather than null.
        /// </summary>
        public List<int> ItemIds { get; set; } = new();
    }

    /// <summary>
    /// Input for <c>POST /Items/CopyItemAjax</c> — copy an item and all its properties/categories to a
    /// (possibly different) location, creating <see cref="Quantity"/> copies.
    /// </summary>
    public class CopyItemAjaxRequest
    {
        public int OriginalItemId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// A string here, unlike the int? LocationId on CopyItemRequest, so any conversion between
        /// the two request shapes happens outside these types.
        /// </summary>
        public string? LocationId { get; set; }
        /// <summary>
        /// Defaults to 1 when the field is omitted. Nothing here enforces a range, so zero or
        /// negative values reach the service unchanged.
        /// </summary>
        public int Quantity { get; set; } = 1;
    }

    /// <summary>
    /// Input for <see cref="Flex.Services.Items.ItemCopyService.CopyItemAsync"/>.
    /// </summary>
    public sealed class CopyItemRequest
    {
        public int OriginalItemId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int? LocationId { get; set; }
        public bool CopyChildComponents { get; set; }
        public bool IncludeChildProperties { get; set; }
        public bool CopyParentRelationship { get; set; }
    }

    /// <summary>
    /// Result of a per-item bulk action (e.g. "Deactivate"). Intentionally not an
    /// <c>ActionResult</c> — the controller maps <see cref="Success"/> to an HTTP result.
    /// </summary>
    public sealed class BulkDeactivateResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of a per-item copy (<see cref="Flex.Services.Items.ItemCopyService.CopyItemAsync"/>).
    /// </summary>
    public sealed class CopyItemResult
    {
        public ItemBulkActionStatus Status { get; set; }

        /// <summary>Name of the newly created copy, or null when Status != Ok.</summary>
        public string? ItemName { get; set; }

        /// <summary>The new copy's inventory item id, or null when Status != Ok.</summary>
        public int? TemplateId { get; set; }

        /// <summary>Error message when Status == Error.</summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// templateId is nullable, so an Ok result can still carry no id. ErrorMessage stays null.
        /// </summary>
        public static CopyItemResult Ok(string itemName, int? templateId) => new()
        {
            Status = ItemBulkActionStatus.Ok,
            ItemName = itemName,
            TemplateId = templateId,
        };

        /// <summary>
        /// Carries no name, id or message. Only Status tells the caller what happened.
        /// </summary>
        public static CopyItemResult NotFound() => new() { Status = ItemBulkActionStatus.NotFound };

        public static CopyItemResult Error(string message) => new()
        {
            Status = ItemBulkActionStatus.Error,
            ErrorMessage = message,
        };
    }

    /// <summary>
    /// Service result for the shared-engine path of <c>POST /Items/CopyItemAjax</c> — still returns
    /// the created copies (id / name / price / categories / location / options) for the Add page.
    /// </summary>
    public sealed class CopyAjaxResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Null on failure. Only Succeeded sets it.
        /// </summary>
        public List<CopiedItemInfo>? CopiedItems { get; set; }

        public static CopyAjaxResult Fail(string message) =>
            new() { Success = false, Message = message };

        public static CopyAjaxResult Succeeded(string message, List<CopiedItemInfo> copiedItems) =>
            new() { Success = true, Message = message, CopiedItems = copiedItems };
    }

    public sealed class CopiedItemInfo
    {
        public int ItemId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int? LocationId { get; set; }
        public string LocationName { get; set; } = string.Empty;
        public decimal? Price { get; set; }
        public List<CopiedItemCategoryInfo> Categories { get; set; } = new();
    }

    public sealed class CopiedItemCategoryInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// True when this is the TemplateBuilder marker category — the UI renders it as a
        /// non-editable "Item Template" badge on the copied row.
        /// </summary>
        public bool IsTemplateBuilderCategory { get; set; }
    }
}
