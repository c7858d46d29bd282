using System.Collections.Generic;
using Flex.Models;

namespace Flex.ViewModels.Items;

/// <summary>An item's categories and the primary among them.</summary>
public sealed class ItemCategorySet
{
    /// <summary>
    /// DirectCategoryIds and Categories default to empty arrays, so an uncategorized item yields
    /// empty lists, not null.
    /// </summary>
    public int ItemId { get; init; }

    /// <summary>The primary category, or null when the item is uncategorized.</summary>
    public int? PrimaryCategoryId { get; init; }

    /// <summary>Every explicit assignment.</summary>
    public IReadOnlyList<int> DirectCategoryIds { get; init; } = System.Array.Empty<int>();

    /// <summary>The categories of the item.</summary>
    public IReadOnlyList<ItemCategory> Categories { get; init; } = System.Array.Empty<ItemCategory>();
}
