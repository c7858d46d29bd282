namespace Flex.ViewModels.Items;

/// <summary>
/// Uniform outcome of <c>IItemService.SaveSinglePropertyAsync</c> — kept as a distinct type
/// rather than reusing <see cref="ItemEditResult"/>: a failure here is a well-formed body with
/// <c>Success = false</c>, not an HTTP error status. <see cref="PropertyId"/> and
/// <see cref="PropertyValue"/> are populated only on the <c>Success = true</c> outcome;
/// <see cref="Error"/> only on <c>Success = false</c>.
/// </summary>
public sealed class SavePropertyResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// A non-nullable int, so it reads 0 on Fail; check Success first.
    /// </summary>
    public int PropertyId { get; init; }
    public string? PropertyValue { get; init; }

    public static SavePropertyResult Ok(int propertyId, string? propertyValue) =>
        new() { Success = true, PropertyId = propertyId, PropertyValue = propertyValue };
    /// <summary>
    /// PropertyValue stays null and PropertyId stays 0.
    /// </summary>
    public static SavePropertyResult Fail(string error) => new() { Success = false, Error = error };
}
