namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.ChangePropertyValueAsync</c>: the controller maps
/// <see cref="Status"/> to an HTTP response without branching on the result's shape.
/// </summary>
public sealed class ChangePropertyValueResult
{
    public ChangePropertyValueStatus Status { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// True when the submitted value was unchanged from the stored one — a clean no-op.
    /// Distinct from <see cref="UpdatedProperties"/> == null, which tells the caller to reload
    /// the whole page.
    /// </summary>
    public bool NoChange { get; init; }

    /// <summary>
    /// Null when there were zero descendants to update (no reload needed) or the calculation set
    /// exceeded the cap (caller reloads the page instead). Populated otherwise.
    /// </summary>
    public List<object>? UpdatedProperties { get; init; }
    public bool CalculationDeleted { get; init; }
    /// <summary>
    /// Defaults to an empty list, so every factory except Ok returns an empty list rather than
    /// null.
    /// </summary>
    public List<int> NowDeletablePropertyIds { get; init; } = new();

    public static ChangePropertyValueResult PropertyNotFound(string message) =>
        new() { Status = ChangePropertyValueStatus.PropertyNotFound, Message = message };

    /// <summary>
    /// Carries no Message; the status alone drives the response.
    /// </summary>
    public static ChangePropertyValueResult Forbidden() =>
        new() { Status = ChangePropertyValueStatus.Forbidden };

    /// <summary>
    /// Reports Ok with NoChange set and UpdatedProperties null. Test NoChange first, before reading
    /// a null UpdatedProperties as a reload signal.
    /// </summary>
    public static ChangePropertyValueResult Unchanged() =>
        new() { Status = ChangePropertyValueStatus.Ok, NoChange = true };

    /// <summary>
    /// A null updatedProperties is passed through unchanged; per the summary above, it means either
    /// nothing to update or a page reload.
    /// </summary>
    public static ChangePropertyValueResult Ok(List<object>? updatedProperties, bool calculationDeleted, List<int> nowDeletablePropertyIds) =>
        new()
        {
            Status = ChangePropertyValueStatus.Ok,
            UpdatedProperties = updatedProperties,
            CalculationDeleted = calculationDeleted,
            NowDeletablePropertyIds = nowDeletablePropertyIds
        };

    /// <summary>
    /// Maps to ServerError, unlike the not-found and forbidden cases.
    /// </summary>
    public static ChangePropertyValueResult Failed(string message) =>
        new() { Status = ChangePropertyValueStatus.ServerError, Message = message };
}
