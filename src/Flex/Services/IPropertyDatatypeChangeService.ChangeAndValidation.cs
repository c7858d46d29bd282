using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Validate first to see which stored values will not fit the new datatype; the change itself
    /// then removes those values.
    /// </summary>
    public interface IPropertyDatatypeChangeService
    {
        /// <summary>
        /// Validates a datatype change and identifies values that don't fit the new datatype
        /// </summary>
        Task<DatatypeChangeValidationResult> ValidateDatatypeChangeAsync(int propertyId, PropertyDataType newDataType);

        /// <summary>
        /// Changes the datatype of a property and cleans up invalid values
        /// </summary>
        /// <param name="propertyId">The property ID to update</param>
        /// <param name="newDataType">The new datatype</param>
        /// <param name="cleanupOptions">If true, removes unused dropdown options when changing to text</param>
        Task<bool> ChangeDatatypeAsync(int propertyId, PropertyDataType newDataType, bool cleanupOptions = true);
    }
    
    /// <summary>
    /// Validates property values match their datatype constraints
    /// </summary>
    public interface IPropertyDatatypeValidationService
    {
        /// <summary>
        /// Validates a value against the expected datatype
        /// </summary>
        DatatypeValidationResult ValidateValue(string value, PropertyDataType dataType);
        
        /// <summary>
        /// Cleans/sanitizes a value to fit the datatype
        /// </summary>
        string CleanValueForDatatype(string value, PropertyDataType dataType);
        
        /// <summary>
        /// Gets a user-friendly description of the datatype
        /// </summary>
        string GetDatatypeDescription(PropertyDataType dataType);
    }
}
