namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of a "load an item, let the user fix it up" service method
/// (<c>IItemService.EditInventoryItemAsync</c> and <c>IItemService.EditTemplateAsync</c>): the
/// controller maps <see cref="Status"/> to an HTTP response.
/// </summary>
public sealed class ItemEditResult
{
    /// <summary>
    /// A result created without a factory has the enum's default Status.
    /// </summary>
    public ItemEditStatus Status { get; init; }
    /// <summary>
    /// Populated only on <see cref="ItemEditStatus.BadRequest"/>; null on every other status.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Derived from Status, so it can never disagree with it.
    /// </summary>
    public bool Success => Status == ItemEditStatus.Ok;

    public static ItemEditResult Ok() => new() { Status = ItemEditStatus.Ok };
    public static ItemEditResult NotFound() => new() { Status = ItemEditStatus.NotFound };
    public static ItemEditResult Forbidden() => new() { Status = ItemEditStatus.Forbidden };
    /// <summary>
    /// Bad is the only factory that sets Message.
    /// </summary>
    public static ItemEditResult Bad(string message) => new() { Status = ItemEditStatus.BadRequest, Message = message };
}
