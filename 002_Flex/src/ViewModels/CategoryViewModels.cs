using Flex.Models;
using System.ComponentModel.DataAnnotations;


namespace Flex.ViewModels;

/// <summary>
/// Items has no initializer, so it stays null until it is set or bound.
/// </summary>
public class AssignCategoryViewModel
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = null!;
    public List<ItemCategoryAssignmentViewModel> Items { get; set; }
    public bool OverrideExistingProperties { get; set; }
}

public class ItemCategoryAssignmentViewModel
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = null!;
    public bool IsSelected { get; set; }
}

/// <summary>
/// Properties starts as null! and must be assigned before use.
/// </summary>
public class ApplyCategoryViewModel
{
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = null!;
    public int ItemId { get; set; }
    public string ItemName { get; set; } = null!;
    public List<CategoryProperty> Properties { get; set; } = null!;
    public bool OverrideExistingProperties { get; set; }
}
