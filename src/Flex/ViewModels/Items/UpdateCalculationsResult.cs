namespace Flex.ViewModels.Items;

/// <summary>
/// Outcome of <c>IItemService.UpdateCalculationsAsync</c>: an expression-evaluator failure is
/// data (<see cref="Error"/>), not a crash.
/// </summary>
public sealed class UpdateCalculationsResult
{
    public bool Success { get; init; }
    public Dictionary<string, string>? CalculatedValues { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Ok always carries a dictionary, and Error stays null.
    /// </summary>
    public static UpdateCalculationsResult Ok(Dictionary<string, string> calculatedValues) =>
        new() { Success = true, CalculatedValues = calculatedValues };

    /// <summary>
    /// The evaluator's message is returned as data, and CalculatedValues stays null. Callers read
    /// Error only when Success is false.
    /// </summary>
    public static UpdateCalculationsResult Fail(string error) =>
        new() { Success = false, Error = error };
}
