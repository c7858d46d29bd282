namespace Flex.Services;

/// <summary>
/// Service for managing property data type changes and their propagation to options
/// </summary>
public interface IPropertyDatatypeChangeService
{
    /// <summary>
    /// Validates if a datatype change is possible.
    /// Checks for value number conflicts between existing options and new datatype bounds.
    /// </summary>
    /// <param name="propertyId">The ID of the variable being modified</param>
    /// <param name="newDataType">The new data type for the variable</param>
    /// <returns>Validation result indicating if change is possible and any conflicts</returns>
    Task<DatatypeChangeValidationResult> ValidateDatatypeChangeAsync(int propertyId, Models.PropertyDataType newDataType);

    /// <summary>
    /// Changes a property's datatype and optionally cleans up incompatible options.
    /// When changing from numeric to non-numeric datatype, automatically deletes ValueNumber from options.
    /// </summary>
    /// <param name="propertyId">The ID of the variable being modified</param>
    /// <param name="newDataType">The new data type for the variable</param>
    /// <param name="cleanupOptions">Whether to clean up incompatible option values</param>
    /// <returns>True if the change succeeded; false otherwise</returns>
    Task<bool> ChangeDatatypeAsync(int propertyId, Models.PropertyDataType newDataType, bool cleanupOptions = true);
}
