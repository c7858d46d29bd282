namespace Flex.Services
{
    /// <summary>
    /// Utility service for converting and validating property values,
    /// particularly handling null values and datatype conversions.
    /// </summary>
    public interface IPropertyValueConverter
    {
        /// <summary>
        /// Ensures a property value is never null by converting null to empty string.
        /// </summary>
        string EnsureNonNullValue(string value);

        /// <summary>
        /// Ensures a property value is never null by converting null to empty string
        /// and optionally trims whitespace.
        /// </summary>
        string EnsureNonNullTrimmedValue(string value);

        /// <summary>
        /// Ensures a property value is never null with a custom default if null.
        /// </summary>
        string EnsureNonNullValueWithDefault(string value, string defaultValue);

        /// <summary>
        /// Converts a string value to an integer with validation.
        /// Handles null values and non-numeric strings safely.
        /// </summary>
        string EnsureValidNumericValue(string value, string defaultNumericValue = "0");

        /// <summary>
        /// Validates and normalizes a property value for database storage.
        /// Ensures the value is safe for NOT NULL constraints.
        /// </summary>
        string NormalizePropertyValue(string value);
    }
}
