/*
 * View models for category workflows. They cover assigning a category to many items chosen by
 * checkbox, applying one category's properties to a single item, and listing categories split into
 * hand-made and Template Builder groups. The delete confirmation reports counts of affected
 * templates and items.
 */
using Flex.Models;
using System.ComponentModel.DataAnnotations;


namespace Flex.ViewModels;

public class AssignCategoryViewModel
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = null!;
    /// <summary>
    /// Items has no initializer, unlike the other lists here, so it stays null until a caller sets
    /// it.
    /// </summary>
    public List<ItemCategoryAssignmentViewModel> Items { get; set; }
    public bool OverrideExistingProperties { get; set; }
}

public class ItemCategoryAssignmentViewModel
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = null!;
    public bool IsSelected { get; set; }
}

public class ApplyCategoryViewModel
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = null!;
    public int ItemId { get; set; }
    public string ItemName { get; set; } = null!;
    public List<CategoryProperty> Properties { get; set; } = null!;
    public bool OverrideExistingProperties { get; set; }
}

/// <summary>The ItemCategories index: hand-made categories and those a Template Builder generated.</summary>
public class ItemCategoriesIndexViewModel
{
    public IEnumerable<CategoryListItem> UserCategories { get; set; } = new List<CategoryListItem>();
    public IEnumerable<CategoryListItem> TemplateBuilderCategories { get; set; } = new List<CategoryListItem>();
}

/// <summary>The ItemCategories delete confirmation: what the deletion would affect (names capped at 10).</summary>
public class DeleteCategoryViewModel
{
    public ItemCategory Category { get; set; } = null!;
    public int ItemTemplatesCount { get; set; }
    public List<string> ItemTemplateNames { get; set; } = new();
    public int ItemsFromTemplatesCount { get; set; }
    public int DirectlyAssignedItemsCount { get; set; }
    /// <summary>
    /// Adds items reached through templates to items assigned directly, so 12 and 3 give 15. It is
    /// computed on each read and never stored.
    /// </summary>
    public int TotalItemsCount => ItemsFromTemplatesCount + DirectlyAssignedItemsCount;
    public List<string> ItemNames { get; set; } = new();
}
