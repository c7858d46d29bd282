namespace Flex.Models;

/// <summary>Reads of transfer lines and stock units that sales-order picking shares.</summary>
public static class SalesOrderPickingExtensions
{
    /// <summary>
    /// The stock units a transfer line carries: the ids listed in GroupedItemIds, or the line's single
    /// ItemId when that list is empty. Blank, non-numeric and non-positive entries are skipped.
    /// </summary>
    public static List<int> ItemIds(this LocationTransferItem line)
    {
        if (string.IsNullOrWhiteSpace(line.GroupedItemIds))
            return line.ItemId is int id ? new List<int> { id } : new List<int>();

        return line.GroupedItemIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var v) ? v : 0)
            .Where(v => v > 0)
            .ToList();
    }

    /// <summary>
    /// True when the unit's own property values agree with its template's (names and values compared
    /// case-insensitively, trimmed). A template property the unit does not carry, or no template
    /// properties at all, does not count against it.
    /// </summary>
    public static bool TemplateMatchesProperties(this Item item, Dictionary<string, string>? templateProperties)
    {
        if (templateProperties is null || templateProperties.Count == 0)
            return true;

        foreach (var property in item.Properties ?? Enumerable.Empty<ItemProperty>())
        {
            if (string.IsNullOrEmpty(property.PropertyName)
                || !templateProperties.TryGetValue(property.PropertyName, out var templateValue))
                continue;

            if (!string.Equals((property.PropertyValue ?? "").Trim(), (templateValue ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }
}
