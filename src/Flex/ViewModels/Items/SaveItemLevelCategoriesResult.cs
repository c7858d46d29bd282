namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.SaveItemLevelCategoriesAsync</c>: a missing row is a
/// normal per-call outcome here (<see cref="NotFoundResult"/>), surfaced as a bare
/// <c>Success = false</c> body rather than through the shared <see cref="ItemEditStatus"/> shape.
/// </summary>
public sealed class SaveItemLevelCategoriesResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Missing sets this to true and leaves Success false; Saved does the reverse. No factory sets
    /// both.
    /// </summary>
    public bool NotFoundResult { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Stays 0 on Missing; only Saved fills it.
    /// </summary>
    public int UpdatedInventoryCount { get; init; }

    public static SaveItemLevelCategoriesResult Missing(string message) =>
        new() { NotFoundResult = true, Message = message };

    /// <summary>
    /// The count is passed through as given, and the message is not checked against it.
    /// </summary>
    public static SaveItemLevelCategoriesResult Saved(string message, int updatedInventoryCount) =>
        new() { Success = true, Message = message, UpdatedInventoryCount = updatedInventoryCount };
}

/// <summary>
/// Uniform outcome of <c>IItemService.UpdateTemplateNameAsync</c>: unlike
/// <see cref="SaveItemLevelCategoriesResult"/>, this one uses the shared <see
/// cref="ItemEditStatus"/> shape. <see cref="Response"/> carries the full
/// <see cref="UpdateItemNameResponse"/> body for every status — see that class's
/// <c>Success</c> flag for which branches actually set it.
/// </summary>
public sealed class UpdateTemplateNameResult
{
    public ItemEditStatus Status { get; init; }
    /// <summary>
    /// Defaults to an empty body, so Response is never null even when a caller skips the factories.
    /// </summary>
    public UpdateItemNameResponse Response { get; init; } = new();

    public static UpdateTemplateNameResult Ok(UpdateItemNameResponse response) =>
        new() { Status = ItemEditStatus.Ok, Response = response };

    /// <summary>
    /// There is no Forbidden factory here: a not-found or bad outcome still carries a full response
    /// body for the client.
    /// </summary>
    public static UpdateTemplateNameResult NotFound(UpdateItemNameResponse response) =>
        new() { Status = ItemEditStatus.NotFound, Response = response };

    public static UpdateTemplateNameResult Bad(UpdateItemNameResponse response) =>
        new() { Status = ItemEditStatus.BadRequest, Response = response };
}
