namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.SaveTemplatePropertyNameAsync</c> and
/// <c>IItemService.SaveInventoryPropertyNameAsync</c> — these two share one result type
/// deliberately. <see cref="PropertyId"/> is populated only on <see cref="Ok"/> (the persisted
/// row's id, for the controller's AJAX client); null on every non-Ok status.
/// </summary>
public sealed class UpsertPropertyNameResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Null on every non-Ok status. Ok with no argument also leaves it null.
    /// </summary>
    public int? PropertyId { get; init; }

    /// <summary>
    /// The parameter is optional, so Ok() is allowed and yields a null PropertyId.
    /// </summary>
    public static UpsertPropertyNameResult Ok(int? propertyId = null) =>
        new() { Status = PropertyEditStatus.Ok, PropertyId = propertyId };
    public static UpsertPropertyNameResult Bad(string message) =>
        new() { Status = PropertyEditStatus.BadRequest, Message = message };
    /// <summary>
    /// Carries no Message, unlike Bad and ConflictWith.
    /// </summary>
    public static UpsertPropertyNameResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static UpsertPropertyNameResult ConflictWith(string message) =>
        new() { Status = PropertyEditStatus.Conflict, Message = message };
}
