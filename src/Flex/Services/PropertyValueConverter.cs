/*
 * Helpers that turn possibly null or malformed property values into non-null strings, logging when
 * a numeric value is replaced by its default.
 */
using Microsoft.Extensions.Logging;

namespace Flex.Services
{
    public class PropertyValueConverter
    {
        private readonly ILogger<PropertyValueConverter> _logger;

        public PropertyValueConverter(ILogger<PropertyValueConverter> logger)
        {
            _logger = logger;
        }

        public string EnsureNonNullValue(string? value)
        {
            return value ?? string.Empty;
        }

        public string EnsureNonNullTrimmedValue(string? value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Empty strings also take the default, but whitespace such as ' ' is returned as is.
        /// </summary>
        public string EnsureNonNullValueWithDefault(string? value, string defaultValue)
        {
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public string EnsureValidNumericValue(string? value, string defaultNumericValue = "0")
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                _logger.LogDebug("Empty or null numeric value converted to default: {DefaultValue}", defaultNumericValue);
                return defaultNumericValue;
            }

            // The original text is returned unparsed and untrimmed, so a valid value keeps its
            // exact formatting. Parsing follows the current culture.
            if (decimal.TryParse(value, out _))
            {
                return value;
            }

            _logger.LogWarning("Invalid numeric value '{Value}' converted to default: {DefaultValue}",
                value, defaultNumericValue);

            return defaultNumericValue;
        }

        public string NormalizePropertyValue(string? value)
        {
            if (value == null)
                return string.Empty;

            // Trims, then collapses every whitespace run to one space, so '  a \t\n b ' becomes 'a
            // b'.
            var normalized = System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", " ");

            _logger.LogTrace("Normalized property value from '{Original}' to '{Normalized}'", value, normalized);

            return normalized;
        }
    }
}
