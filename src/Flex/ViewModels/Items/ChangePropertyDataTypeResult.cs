using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.ChangePropertyDataTypeAsync</c>: <see cref="Dependencies"/>
/// is populated ONLY on a <see cref="PropertyEditStatus.Conflict"/> outcome — null on every other
/// status, so the edit modal's conflict path never has to re-query to show *why*.
/// </summary>
public sealed class ChangePropertyDataTypeResult
{
    public PropertyEditStatus Status { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Null on every outcome except InUse. Test Status before reading it.
    /// </summary>
    public List<CalculationDependency>? Dependencies { get; init; }

    /// <summary>
    /// Ok, NotFound and Forbidden carry no Message.
    /// </summary>
    public static ChangePropertyDataTypeResult Ok() => new() { Status = PropertyEditStatus.Ok };
    public static ChangePropertyDataTypeResult NotFound() => new() { Status = PropertyEditStatus.NotFound };
    public static ChangePropertyDataTypeResult Forbidden() => new() { Status = PropertyEditStatus.Forbidden };
    /// <summary>
    /// Stores the dependency list as passed, so the modal can show the blocking calculations
    /// without querying again.
    /// </summary>
    public static ChangePropertyDataTypeResult InUse(string message, List<CalculationDependency> dependencies) =>
        new() { Status = PropertyEditStatus.Conflict, Message = message, Dependencies = dependencies };
}
