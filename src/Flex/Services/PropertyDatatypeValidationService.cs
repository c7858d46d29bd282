using System.Text.RegularExpressions;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Result of datatype validation
/// </summary>
public class DatatypeValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public string? InvalidCharacters { get; set; }
    public string? SuggestedValue { get; set; }

    public static DatatypeValidationResult Success() => new() { IsValid = true };
    public static DatatypeValidationResult Failure(string message, string? invalidChars = null, string? suggestedValue = null) => new()
    {
        IsValid = false,
        ErrorMessage = message,
        InvalidCharacters = invalidChars,
        SuggestedValue = suggestedValue
    };
}

/// <summary>
/// Service for validating property values against their datatype
/// </summary>
public class PropertyDatatypeValidationService : IPropertyDatatypeValidationService
{
    /// <summary>
    /// Whole-string number: optional leading minus, digits, and an optional fraction with at least
    /// one digit. "5." and ".5" do not match.
    /// </summary>
    private static readonly Regex NumberPattern = new(@"^-?\d+(\.\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Looser pattern used to find a number inside text; it accepts a trailing point, so "5." can
    /// match here and is then rejected by NumberPattern.
    /// </summary>
    private static readonly Regex ExtractNumberPattern = new(@"-?\d+\.?\d*", RegexOptions.Compiled);

    /// <summary>
    /// Validates a value against a specific datatype
    /// </summary>
    public DatatypeValidationResult ValidateValue(string value, PropertyDataType dataType)
    {
        // Blank input is always invalid, whatever the datatype. Callers that skip empty values
        // avoid this.
        if (string.IsNullOrWhiteSpace(value))
        {
            return DatatypeValidationResult.Failure("Value cannot be empty.", null, null);
        }

        return dataType switch
        {
            PropertyDataType.Text => ValidateText(value),
            PropertyDataType.Number => ValidateNumber(value),
            PropertyDataType.Date => ValidateDate(value),
            PropertyDataType.Boolean => ValidateBoolean(value),
            PropertyDataType.Dropdown => ValidateText(value), // Dropdown values are text-based
            PropertyDataType.MultiSelect => ValidateText(value), // MultiSelect values are text-based
            _ => DatatypeValidationResult.Success()
        };
    }

    /// <summary>
    /// Attempts to clean a value to make it valid for a specific datatype
    /// </summary>
    public string? CleanValueForDatatype(string value, PropertyDataType dataType)
    {
        // Returns null for blank input, which callers treat as "cannot be cleaned".
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return dataType switch
        {
            PropertyDataType.Number => CleanNumber(value),
            PropertyDataType.Boolean => CleanBoolean(value),
            _ => value.Trim() // For text, just trim
        };
    }

    /// <summary>
    /// Gets a human-readable description of what the datatype accepts
    /// </summary>
    public string GetDatatypeDescription(PropertyDataType dataType)
    {
        return dataType switch
        {
            PropertyDataType.Text => "Any text value",
            PropertyDataType.Number => "Numeric values only (e.g., 5, 3.14, -10)",
            PropertyDataType.Date => "Valid date (e.g., 2025-01-07, 01/07/2025)",
            PropertyDataType.Boolean => "True or False",
            PropertyDataType.Dropdown => "Single selection from options",
            PropertyDataType.MultiSelect => "Multiple selections from options",
            _ => "Unknown datatype"
        };
    }

    private DatatypeValidationResult ValidateText(string value)
    {
        // Text can contain anything
        return DatatypeValidationResult.Success();
    }

    private DatatypeValidationResult ValidateNumber(string value)
    {
        var trimmed = value.Trim();
        
        if (NumberPattern.IsMatch(trimmed))
        {
            return DatatypeValidationResult.Success();
        }

        // Try to extract number from the value
        var cleaned = CleanNumber(trimmed);
        var invalidChars = GetInvalidCharacters(trimmed, cleaned);
        
        if (string.IsNullOrEmpty(cleaned))
        {
            return DatatypeValidationResult.Failure(
                $"'{value}' is not a valid number. Number values must contain only digits, an optional decimal point, and an optional leading minus sign.",
                invalidChars,
                null);
        }

        return DatatypeValidationResult.Failure(
            $"'{value}' contains non-numeric characters: '{invalidChars}'. Only numbers are allowed for this property type.",
            invalidChars,
            cleaned);
    }

    private DatatypeValidationResult ValidateDate(string value)
    {
        var trimmed = value.Trim();
        
        // Try common date formats
        if (DateTime.TryParse(trimmed, out _))
        {
            return DatatypeValidationResult.Success();
        }

        return DatatypeValidationResult.Failure(
            $"'{value}' is not a valid date. Please use a recognized date format (e.g., 2025-01-07, 01/07/2025, January 7, 2025).",
            null,
            null);
    }

    private DatatypeValidationResult ValidateBoolean(string value)
    {
        var lower = value.Trim().ToLowerInvariant();
        
        // Accepts true/false, yes/no and 1/0 in any case; CleanBoolean then turns them into "True"
        // or "False".
        if (new[] { "true", "false", "yes", "no", "1", "0" }.Contains(lower))
        {
            return DatatypeValidationResult.Success();
        }

        return DatatypeValidationResult.Failure(
            $"'{value}' is not a valid boolean. Use 'True' or 'False'.",
            null,
            lower.StartsWith("t") || lower.StartsWith("y") || lower == "1" ? "True" : "False");
    }

    /// <summary>
    /// Extracts or cleans a value to make it a valid number.
    /// Keeps a leading minus sign of the extracted number.
    /// </summary>
    private string? CleanNumber(string value)
    {
        // Try to extract the first valid number from the string
        var match = ExtractNumberPattern.Match(value);
        if (match.Success)
        {
            var potentialNumber = match.Value;
            // Only accept if it's a valid number pattern
            if (NumberPattern.IsMatch(potentialNumber))
            {
                return potentialNumber;
            }
        }

        return null;
    }

    /// <summary>
    /// Cleans a boolean value, handling true/false strings.
    /// </summary>
    private string? CleanBoolean(string value)
    {
        var lower = value.Trim().ToLowerInvariant();
        
        // Prefix matching makes "tru", "yes please" and "no way" usable, but "0.5" matches neither
        // branch and returns null.
        if (lower.StartsWith("t") || lower.StartsWith("y") || lower == "1")
        {
            return "True";
        }
        if (lower.StartsWith("f") || lower.StartsWith("n") || lower == "0")
        {
            return "False";
        }

        return null;
    }

    private string GetInvalidCharacters(string original, string? cleaned)
    {
        if (string.IsNullOrEmpty(cleaned))
        {
            // Everything is invalid (except digits, decimal point, and leading minus)
            var invalid = new string(original.Where(c => !char.IsDigit(c) && c != '.' && c != '-').ToArray());
            // When every character is a digit, point or minus, for example "--", the whole
            // original is reported.
            return !string.IsNullOrEmpty(invalid) ? invalid.Trim() : original;
        }

        // Find characters in original that aren't in the cleaned version
        var originalChars = original.ToCharArray();
        var cleanedChars = cleaned.ToCharArray();
        var invalidChars = new List<char>();
        int cleanedIdx = 0;

        // Walks the original and the cleaned value in order. A character matching the next cleaned
        // character is consumed; other non-space characters are reported. For "$12.50 USD" with
        // cleaned "12.50" the result is "$USD".
        foreach (var ch in originalChars)
        {
            if (cleanedIdx < cleanedChars.Length && ch == cleanedChars[cleanedIdx])
            {
                cleanedIdx++;
            }
            else if (!char.IsWhiteSpace(ch))
            {
                invalidChars.Add(ch);
            }
        }

        // Each invalid character is listed once, in order of first appearance.
        return new string(invalidChars.Distinct().ToArray());
    }
}
