using Flex.Models;
using Flex.ViewModels.Items;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Flex.ViewModels;

/// <summary>
/// The property editor's model (Views/Inventory/Edit/Properties/_PropertiesPartial). In template
/// mode Id is 0 and TemplateId names the template whose properties are edited.
/// </summary>
public class EditItemViewModel
{
    public int Id { get; set; }
    public int? TemplateId { get; set; }
    public bool IsTemplateMode { get; set; }
    public string? Name { get; set; }
    public List<PropertyRowViewModel> Properties { get; set; } = new();

    // The inventory item edit page (Inventory/Edit): the item's own fields and the choices offered.
    public string? Description { get; set; }
    public int? ParentItemId { get; set; }
    public int? CategoryId { get; set; }
    public Location? Location { get; set; }
    public int OrganizationId { get; set; }
    public SelectList? ParentItems { get; set; }
    public SelectList? Categories { get; set; }
    public Dictionary<string, CategoryProperty> CategoryProperties { get; set; } = new();
    public Dictionary<string, List<string>> DropdownProperties { get; set; } = new();
    public byte[]? RowVersion { get; set; }
    public List<CategoryDisplayViewModel> TemplateDerivedCategories { get; set; } = new();
    public List<CategoryDisplayViewModel> DirectCategories { get; set; } = new();
    public List<CategorySelectionViewModel> AvailableCategories { get; set; } = new();
    public List<int> DirectCategoryIds { get; set; } = new();
}
