namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Payload accepted by <c>ItemsController.SaveItemLevelCategories</c> — replaces a POSSIBLE
    /// item's full category set with the supplied id list.
    /// </summary>
    public class SaveItemLevelCategoriesRequest
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// The set is replaced, not merged, so an empty list means no categories rather than no
        /// change.
        /// </summary>
        public List<int> CategoryIds { get; set; } = new();
    }

    /// <summary>
    /// Rename request for <c>ItemsController.UpdateTemplateName</c>.
    /// </summary>
    public class UpdateItemNameRequest
    {
        /// <summary>The template whose canonical name is changing — not the inventory item id.</summary>
        public int ItemTemplateId { get; set; }

        /// <summary>
        /// Defaults to empty. Nothing in this type trims or rejects a blank name.
        /// </summary>
        public string NewName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response for <c>ItemsController.UpdateTemplateName</c>.
    /// </summary>
    public class UpdateItemNameResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Stays 0 unless the service sets it.
        /// </summary>
        public int UpdatedInventoryItemCount { get; set; }
        public List<string>? Errors { get; set; }
    }

    /// <summary>
    /// Typed outcome of item-identity / dropdown-membership writes
    /// (<c>TemplatePropertyService.SetItemNameAsync</c>,
    /// <c>TemplatePropertyService.SetDropdownMembershipAsync</c>).
    /// </summary>
    public sealed class ItemEditResult
    {
        public ItemEditStatus Status { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Derived from Status. Only Ok counts as success.
        /// </summary>
        public bool Success => Status == ItemEditStatus.Ok;

        public static ItemEditResult Ok() => new() { Status = ItemEditStatus.Ok };
        public static ItemEditResult NotFound() => new() { Status = ItemEditStatus.NotFound };
        public static ItemEditResult Forbidden() => new() { Status = ItemEditStatus.Forbidden };
        /// <summary>
        /// The only factory that carries a message.
        /// </summary>
        public static ItemEditResult Bad(string message) =>
            new() { Status = ItemEditStatus.BadRequest, Message = message };
    }

    /// <summary>
    /// Outcome of <see cref="Flex.Services.Items.ItemEditSaveService.SaveItemLevelCategoriesAsync"/>.
    /// </summary>
    public sealed class SaveItemLevelCategoriesResult
    {
        /// <summary>
        /// A default instance has both Success and NotFoundResult false. Each factory sets exactly
        /// one of them.
        /// </summary>
        public bool Success { get; init; }
        /// <summary>True only for the not-found row (HTTP 200 with <c>success=false</c>); carries <see cref="Message"/>.</summary>
        public bool NotFoundResult { get; init; }
        public string? Message { get; init; }
        /// <summary>
        /// Stays 0 for the Missing outcome.
        /// </summary>
        public int UpdatedInventoryCount { get; init; }

        public static SaveItemLevelCategoriesResult Missing(string message) => new()
        {
            NotFoundResult = true,
            Message = message
        };

        public static SaveItemLevelCategoriesResult Saved(string message, int updatedInventoryCount) => new()
        {
            Success = true,
            Message = message,
            UpdatedInventoryCount = updatedInventoryCount
        };
    }

    /// <summary>
    /// Outcome of <see cref="Flex.Services.Items.ItemNameService.UpdateTemplateNameAsync"/>.
    /// </summary>
    /// <remarks>
    /// Signal mapping to the controller's HTTP shapes:
    /// <list type="bullet">
    ///   <item><see cref="ItemEditStatus.Ok"/> → HTTP 200 with the full response body.</item>
    ///   <item><see cref="ItemEditStatus.NotFound"/> → HTTP 200 with <c>Success = false</c> and a friendly message
    ///   ("Item not found").</item>
    ///   <item><see cref="ItemEditStatus.BadRequest"/> → HTTP 400 (validation failure).</item>
    /// </list>
    /// </remarks>
    public sealed class UpdateTemplateNameResult
    {
        public ItemEditStatus Status { get; init; }
        /// <summary>
        /// Defaults to an empty response, and every factory replaces it. It is never null.
        /// </summary>
        public UpdateItemNameResponse Response { get; init; } = new();

        public static UpdateTemplateNameResult Ok(UpdateItemNameResponse response) => new()
        {
            Status = ItemEditStatus.Ok,
            Response = response
        };

        /// <summary>
        /// Still carries a full response, so the controller can answer 200 with Success false.
        /// </summary>
        public static UpdateTemplateNameResult NotFound(UpdateItemNameResponse response) => new()
        {
            Status = ItemEditStatus.NotFound,
            Response = response
        };

        public static UpdateTemplateNameResult Bad(UpdateItemNameResponse response) => new()
        {
            Status = ItemEditStatus.BadRequest,
            Response = response
        };
    }
}
