namespace Flex.ViewModels;

/// <summary>
/// One category in a hierarchical category picker, listed depth-first with its indent level.
/// </summary>
public class CategorySelectionViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int? ParentId { get; set; }
    public int Level { get; set; }
    public bool IsSelected { get; set; }
    public bool IsTemplateBuilderCategory { get; set; }
    public int OrganizationId { get; set; }
    public List<int> AncestorIds { get; set; } = new();
    public List<int> DescendantIds { get; set; } = new();
}
