using System.Globalization;
using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Shared rules for template properties, so every caller validates and stores values the same way.
/// Two protected <b>pricing</b> properties exist: <see cref="CostProperty"/> (<c>Cost</c>) and
/// <see cref="UnitPriceProperty"/> (<c>Unit Price</c>).
/// </summary>
public static class TemplatePropertyRules
{
    public const string CostProperty = "Cost";
    public const string UnitPriceProperty = "Unit Price";

    public const int MaxNameLength = 100;

    /// <summary>
    /// Matching trims and ignores case, so " cost " and "UNIT PRICE" both count as pricing names.
    /// </summary>
    public static bool IsPricing(string? name) =>
        string.Equals(name?.Trim(), CostProperty, StringComparison.OrdinalIgnoreCase)
        || string.Equals(name?.Trim(), UnitPriceProperty, StringComparison.OrdinalIgnoreCase);

    public static bool HasOptions(PropertyDataType type) =>
        type is PropertyDataType.Dropdown or PropertyDataType.MultiSelect;

    /// <summary>
    /// Dropdown/MultiSelect only: the comma-separated options, trimmed, with empty entries dropped.
    /// </summary>
    public static List<string> ParseOptions(string? options) =>
        string.IsNullOrWhiteSpace(options)
            ? []
            : options.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Number-typed property: the default value must be a number, when one is given. Returns a readable
    /// message for the caller to surface, or null when it is fine.
    /// </summary>
    public static string? WebNumberError(string propertyName, PropertyDataType type, string? value)
    {
        // This check parses with the current culture. StrictValueError parses with the invariant
        // culture, so the two can disagree on input such as "12,5".
        if (type == PropertyDataType.Number
            && !string.IsNullOrWhiteSpace(value)
            && !decimal.TryParse(value, out _))
        {
            return string.Concat("\"", propertyName, "\" is a number property — enter a numeric value.");
        }

        return null;
    }

    /// <summary>
    /// Strict per-value check. <paramref name="value"/> is the value exactly as the caller sent it, and
    /// <paramref name="normalized"/> is what gets stored: the canonical form of a bool, a trimmed
    /// numeric or date, and — for dropdown and multi-select — the matching configured options in the
    /// configured casing, without duplicates. Null when the value is fine — which includes an
    /// <em>unconfigured</em> option list, where every value is kept as written.
    /// </summary>
    public static string? StrictValueError(string propertyName, PropertyDataType type, string? options, string? value, out string normalized)
    {
        // Normalized is set on every path, so it is always assigned before return. Null input is
        // treated as blank.
        normalized = value ?? string.Empty;

        // Blank is never an error here; it stores as the empty string.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            normalized = string.Empty;
            return null;
        }

        switch (type)
        {
            case PropertyDataType.Number:
                // NumberStyles.Number accepts a sign, thousands separators and a point. "1,234.5"
                // passes and is stored trimmed as written, not reformatted.
                if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                    return $"\"{propertyName}\" is a number property — send a numeric value such as \"12.5\".";
                normalized = normalized.Trim();
                return null;

            case PropertyDataType.Boolean:
                // Parsing ignores case, and the value is stored canonically. For example, " TRUE "
                // becomes "true".
                if (!bool.TryParse(normalized.Trim(), out var flag))
                    return $"\"{propertyName}\" is a yes/no property — send \"true\" or \"false\".";
                normalized = flag ? "true" : "false";
                return null;

            case PropertyDataType.Date:
                // Dates are accepted only in the ISO form.
                if (!DateTime.TryParseExact(normalized.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out _))
                    return $"\"{propertyName}\" is a date property — send the date as yyyy-MM-dd.";
                normalized = normalized.Trim();
                return null;

            // With no configured options, any value is kept exactly as written, untrimmed.
            case PropertyDataType.Dropdown or PropertyDataType.MultiSelect:
                var allowed = ParseOptions(options);
                if (allowed.Count == 0)
                    return null; // an unconfigured list has nothing to check against

                // A dropdown value is one token and is never split. "Red,Blue" fails, because
                // stored options cannot contain commas.
                var tokens = type == PropertyDataType.Dropdown
                    ? new List<string> { normalized.Trim() }
                    : ParseOptions(normalized);

                var kept = new List<string>();
                // The first token with no match rejects the whole value. A partial selection is
                // never stored.
                foreach (var token in tokens)
                {
                    // Casing-insensitive to match — "orange" against "Red,Orange,Blue" is exactly the
                    // slip to forgive — but the configured option, never the caller's guess, is stored.
                    var match = allowed.FirstOrDefault(a => string.Equals(a, token, StringComparison.OrdinalIgnoreCase));
                    if (match is null)
                        return $"\"{token}\" is not an option of \"{propertyName}\". Options: {string.Join(", ", allowed)}.";
                    // Tokens are deduplicated after matching. With options "Red,Orange,Blue", the
                    // input "orange, RED,orange" is stored as "Orange,Red".
                    if (!kept.Contains(match))
                        kept.Add(match);
                }

                // The configured options are stored, in configured casing and without duplicates.
                normalized = string.Join(",", kept);
                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Normalises a dropdown/multi-select's option list: trimmed, no option blank, no option containing
    /// a comma, no option longer than 200 characters, no option equal to another (case-insensitive).
    /// Returns the problem as a readable message — null means fine — and writes the stored form to
    /// <paramref name="stored"/>: the comma-joined, trimmed options, or null when there are none.
    /// </summary>
    public static string? OptionsError(IReadOnlyList<string> options, out string? stored)
    {
        // Stored stays null whenever an error is returned.
        stored = null;
        var kept = new List<string>();
        foreach (var raw in options)
        {
            // A null entry counts as blank and is rejected.
            var option = raw?.Trim() ?? string.Empty;
            if (option.Length == 0)
                return "Options cannot be blank.";
            // Commas are rejected because ParseOptions splits the stored string on them. A comma
            // inside an option would read back as two options.
            if (option.Contains(','))
                return $"Option \"{option}\" contains a comma; commas separate options and cannot be part of one.";
            // The 200-character limit is measured after trimming.
            if (option.Length > 200)
                return "Each option is at most 200 characters.";
            // Duplicates are compared ignoring case, so "Red" and "red" conflict. This keeps
            // case-insensitive value matching unambiguous.
            if (kept.Any(k => string.Equals(k, option, StringComparison.OrdinalIgnoreCase)))
                return $"Option \"{option}\" is listed twice.";
            kept.Add(option);
        }

        // An empty input list gives no error and stores null, not an empty string.
        stored = kept.Count == 0 ? null : string.Join(",", kept);
        return null;
    }
}
