using Flex.Models;
using Flex.ViewModels;

namespace Flex.Services;

/// <summary>
/// Service interface for managing item properties and calculations
/// </summary>
public interface IPropertyService
{
    /// <summary>
    /// Category membership needs an async lookup, while the numeric and dropdown checks below
    /// answer synchronously.
    /// </summary>
    Task<List<CalculationDependency>> GetPropertyDependenciesAsync(ItemProperty property);
    Task<bool> IsCategoryPropertyAsync(ItemProperty property);
    bool IsNumericProperty(ItemProperty property);
    bool IsDropdownProperty(ItemProperty property);
}
