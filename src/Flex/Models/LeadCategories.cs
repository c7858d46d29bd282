using System.Globalization;

namespace Flex.Models;

/// <summary>
/// Helpers for the categories attached to synced Google Local Services leads.
/// Raw category IDs come in forms such as "category_id:service_area_business_handyman",
/// "service_area_business_plumber", or a bare "business_plumber", so a display
/// label is derived from the raw value.
/// </summary>
public static class LeadCategories
{
    /// <summary>
    /// Human-friendly label for a raw Google category ID: strips the
    /// "category_id:" prefix plus the "service_area_business_" /
    /// "business_" noun and title-cases the rest — e.g.
    /// "category_id:service_area_business_handyman" → "Handyman",
    /// "business_hvac_contractor" → "Hvac Contractor".
    /// </summary>
    public static string? Label(string? categoryId)
    {
        // Null, empty or whitespace-only input has no label.
        if (string.IsNullOrWhiteSpace(categoryId))
            return null;

        var value = categoryId.Trim();
        // LastIndexOf returns −1 when there is no colon, so the slice starts at 0 and keeps the
        // whole string. Otherwise only text after the last colon is kept.
        value = value[(value.LastIndexOf(':') + 1)..];
        // The longer prefix is tried first. The loop carries on, so what remains is also checked
        // for "business_".
        foreach (var prefix in new[] { "service_area_business_", "business_" })
        {
            if (value.StartsWith(prefix, StringComparison.Ordinal))
                value = value[prefix.Length..];
        }

        value = value.Replace('_', ' ').Trim();
        // Input that strips to nothing, such as "business_", gives null. ToTitleCase leaves words
        // that are already all capitals unchanged.
        return value.Length == 0 ? null : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value);
    }
}
