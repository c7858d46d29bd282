using Flex.Models;

namespace Flex.ViewModels;

/// <summary>
/// One row of the property editor (Views/Inventory/Edit/Properties/_PropertyRowPartial): an item's
/// or a template's property with its name, type, value and what depends on it. Id 0 is a row not
/// yet saved.
/// </summary>
public class PropertyRowViewModel
{
    public int Index { get; set; }
    public int Id { get; set; }
    public int ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public PropertyDataType DataType { get; set; }
    public string? Options { get; set; }
    public bool IsInherited { get; set; }
    public bool IsOverwritten { get; set; }
    public bool IsDropdownProperty { get; set; }
    public bool IsCategoryProperty { get; set; }
    public bool IsTemplateProperty { get; set; }
    public bool HasCalculation { get; set; }
    public PropertyCalculation? Calculation { get; set; }
    /// <summary>Names of the properties whose calculations read this one.</summary>
    public List<string> Dependencies { get; set; } = new();
    /// <summary>Names of the properties this row's own calculation reads.</summary>
    public List<string>? ReferencedProperties { get; set; }
    public string? UsedInCalculations { get; set; }
    public bool CanDelete { get; set; }
    public bool IsPropertyUsedElsewhere { get; set; }
}
