using System.Collections.Generic;

namespace Flex.Models.Extensions;

/// <summary>
/// Extension methods for BundleTemplate models to handle null property values
/// </summary>
public static class PropertyValueExtensions
{
    /// <summary>
    /// Ensures that a property value is not null
    /// </summary>
    public static void EnsureNonNullValues(this ItemProperty property)
    {
        if (property == null) return;

        // Only null becomes empty. Existing values, blank or whitespace ones included, are kept.
        property.PropertyValue = property.PropertyValue ?? string.Empty;
    }

    /// <summary>
    /// Ensures that all property values in a collection are not null
    /// </summary>
    public static void EnsureNonNullValues(this IEnumerable<ItemProperty> properties)
    {
        if (properties == null) return;

        foreach (var property in properties)
        {
            // A null element is skipped by the single-property overload's own null check.
            property.EnsureNonNullValues();
        }
    }

    /// <summary>
    /// Ensures that all property values in a bundle template item are not null
    /// </summary>
    public static void EnsureNonNullValues(this BundleTemplateItem item)
    {
        if (item == null) return;

        // Handle null Properties collection
        if (item.Properties != null)
        {
            item.Properties.EnsureNonNullValues();
        }

        // Handle null ChildItems collection
        if (item.ChildItems != null)
        {
            foreach (var childItem in item.ChildItems)
            {
                // This recursion reaches nested children at any depth. A null child returns at the
                // item null check.
                childItem.EnsureNonNullValues();
            }
        }
    }
}
