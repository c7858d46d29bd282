namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.DeleteTemplatePropertyAsync</c> and
/// <c>IItemService.DeleteInventoryPropertyAsync</c> — these two share one result type
/// deliberately, like <see cref="UpsertPropertyNameResult"/>.
/// <see cref="NowDeletablePropertyIds"/> is <see cref="PropertyEditStatus.Ok"/>-only, feeding
/// the two-step strict property-delete's "now deletable" cascade; <see cref="Error"/> is
/// populated on <see cref="PropertyEditStatus.NotFound"/>, <see cref="PropertyEditStatus.Conflict"/>
/// and <see cref="PropertyEditStatus.ServerError"/>.
/// </summary>
public sealed class DeletePropertyResult
{
    public PropertyEditStatus Status { get; init; }
    /// <summary>
    /// Defaults to empty, so non-Ok results return an empty list rather than null.
    /// </summary>
    public List<int> NowDeletablePropertyIds { get; init; } = new();
    public string? Error { get; init; }

    public static DeletePropertyResult Ok(List<int> nowDeletablePropertyIds) =>
        new() { Status = PropertyEditStatus.Ok, NowDeletablePropertyIds = nowDeletablePropertyIds };
    /// <summary>
    /// Missing, ConflictWith and Failed all set Error, while Forbidden leaves it null.
    /// </summary>
    public static DeletePropertyResult Missing(string error) =>
        new() { Status = PropertyEditStatus.NotFound, Error = error };
    /// <summary>
    /// The only non-Ok outcome that carries no Error text.
    /// </summary>
    public static DeletePropertyResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    public static DeletePropertyResult ConflictWith(string error) =>
        new() { Status = PropertyEditStatus.Conflict, Error = error };
    /// <summary>
    /// Maps to ServerError, which is distinct from Conflict, the expected blocked-delete case.
    /// </summary>
    public static DeletePropertyResult Failed(string error) =>
        new() { Status = PropertyEditStatus.ServerError, Error = error };
}
