namespace Flex.ViewModels.Items;

/// <summary>
/// One category shown read-only on the inventory edit page (template-derived or direct), with
/// where it comes from; DisplayOrder sorts the template-derived list.
/// </summary>
public class CategoryDisplayViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsTemplateBuilderCategory { get; set; }
    public CategorySource Source { get; set; }
    public int DisplayOrder { get; set; }
}
