using Flex.ViewModels.Items;

namespace Flex.ViewModels.Inventory;

/// <summary>
/// ViewModel for category information with source tracking.
/// Used to display category badges in the inventory UI with their source origin.
/// </summary>
public class CategoryViewModel
{
    /// <summary>
    /// Category ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Category name
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Source of this category (TBCategory, TBAssigned, ItemLevel, InventoryLevel, UserDefined)
    /// </summary>
    public CategorySource Source { get; set; } = CategorySource.UserDefined;

    /// <summary>
    /// Display order (lower = higher priority, determined by source precedence)
    /// </summary>
    public int DisplayOrder
    {
        get
        {
            // Fixed precedence used when sorting badges; any source not listed here, including
            // UserDefined, falls to 4, the lowest priority.
            return Source switch
            {
                CategorySource.TBCategory => 0,
                CategorySource.TBAssigned => 1,
                CategorySource.ItemLevel => 2,
                CategorySource.InventoryLevel => 3,
                _ => 4
            };
        }
    }

    /// <summary>
    /// True if this category belongs to a Template Builder
    /// </summary>
    public bool IsTemplateBuilderCategory { get; set; }

    /// <summary>
    /// True if this category is directly assigned to the item (not via template)
    /// </summary>
    public bool IsDirectAssignment { get; set; }
}
