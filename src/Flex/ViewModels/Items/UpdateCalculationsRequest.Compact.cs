/*
 * Carries an item id, property values keyed by name, and a calculation expression per property;
 * either collection may be null.
 */
namespace Flex.ViewModels.Items;

public class UpdateCalculationsRequest
{
    public int ItemId { get; set; }
    public Dictionary<string, string>? PropertyValues { get; set; }
    public List<CalculationInfo>? Calculations { get; set; }
}

public class CalculationInfo
{
    public required string PropertyName { get; set; }
    public string? Expression { get; set; }
}
