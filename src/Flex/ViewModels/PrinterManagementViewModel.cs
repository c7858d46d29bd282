using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace Flex.ViewModels;

/// <summary>
/// Enum representing the category match type for thermal printers.
/// Thermal printers can only use DeviceCommandsForAll, DeviceCommands, or KeyboardWedgeDevicesForAll.
/// </summary>
public enum CategoryMatchType
{
    /// <summary>
    /// No matching category - printer cannot be selected
    /// </summary>
    NoMatch,
    
    /// <summary>
    /// Exact match (highest priority) - DeviceCommandsForAll
    /// </summary>
    ExactMatch,
    
    /// <summary>
    /// Contains match (medium priority) - DeviceCommands or KeyboardWedgeDevicesForAll
    /// Only grants permission when printer is selected to print labels.
    /// </summary>
    ContainsMatch,

    /// <summary>
    /// Fuzzy match
    /// </summary>
    FuzzyMatch
}

/// <summary>
/// Enum representing the redirection mode for thermal printers.
/// </summary>
public enum RedirectionMode
{
    /// <summary>
    /// All categories redirect to the same printer
    /// </summary>
    AllToSame,
    
    /// <summary>
    /// Each category redirects to an individual printer
    /// </summary>
    Individual
}
