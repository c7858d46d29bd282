namespace Flex.Services;

/// <summary>
/// Service for converting property values between different data types
/// </summary>
public interface IPropertyValueConverter
{
    /// <summary>
    /// Ensures a property value is not null (converts null to empty string)
    /// </summary>
    string EnsureNonNullValue(string? value);
    
    /// <summary>
    /// Ensures a property value is not null and trims whitespace
    /// </summary>
    string EnsureNonNullTrimmedValue(string? value);
    
    /// <summary>
    /// Ensures a property value is not null, with a specific default value for null cases
    /// </summary>
    string EnsureNonNullValueWithDefault(string? value, string defaultValue);
    
    /// <summary>
    /// Ensures a numeric property value is valid (returns "0" for null/empty/invalid)
    /// </summary>
    string EnsureValidNumericValue(string? value, string defaultNumericValue = "0");
    
    /// <summary>
    /// Normalizes a property value for display/storage
    /// </summary>
    string NormalizePropertyValue(string? value);
}
