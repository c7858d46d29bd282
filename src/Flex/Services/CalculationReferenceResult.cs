namespace Flex.Services;

/// <summary>Answer of <see cref="ICalculationService.AddPropertyReferenceWithDirectionMerge"/>, sent to the editor as JSON.</summary>
public sealed class CalculationReferenceResult
{
    public bool Success { get; init; }
    /// <summary>"Added", "Merged" (the reference already existed) or the failure's code.</summary>
    public string? Code { get; init; }
    public string? Error { get; init; }
    public Guid? ReferenceId { get; init; }
    /// <summary>The placeholder that stands for the reference in the expression.</summary>
    public string? InsertValue { get; init; }
    public string? DisplayName { get; init; }
    public string? Expression { get; init; }
}
