using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for validating and cleaning property option values based on datatype
/// </summary>
public interface IPropertyDatatypeValidationService
{
    /// <summary>
    /// Validate a value against a specific datatype
    /// </summary>
    /// <param name="value">The value to validate</param>
    /// <param name="dataType">The datatype to validate against</param>
    /// <returns>Validation result with IsValid, ErrorMessage, and SuggestedValue</returns>
    DatatypeValidationResult ValidateValue(string value, PropertyDataType dataType);

    /// <summary>
    /// Clean a value by removing invalid characters for the datatype
    /// Used when importing or setting configuration values
    /// </summary>
    /// <param name="value">The value to clean</param>
    /// <param name="dataType">The target datatype</param>
    /// <returns>Cleaned value with invalid characters removed</returns>
    string CleanValueForDatatype(string value, PropertyDataType dataType);

    /// <summary>
    /// Get a human-readable description of a datatype
    /// </summary>
    string GetDatatypeDescription(PropertyDataType dataType);
}
