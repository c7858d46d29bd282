namespace Flex.ViewModels.Items;

/// <summary>
/// One unit-level property edit for a template. <see cref="Value"/> may be
/// empty or null.
/// </summary>
public sealed class SetUnitPropertyValueRequest
{
    public int ItemTemplateId { get; set; }
    public int UnitId { get; set; }
    /// <summary>
    /// Starts as an empty string, so it is null only if explicitly assigned null. Value, by
    /// contrast, may be null.
    /// </summary>
    public string PropertyName { get; set; } = string.Empty;
    public string? Value { get; set; }
}
