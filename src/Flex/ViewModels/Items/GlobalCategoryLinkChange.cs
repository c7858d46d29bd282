namespace Flex.ViewModels.Items;

/// <summary>
/// Links or unlinks a category with a Template Builder.
/// </summary>
public sealed class GlobalCategoryLinkChange
{
    public int CategoryId { get; set; }
    public int TemplateBuilderId { get; set; }
    /// <summary>
    /// True links the category to the Template Builder, false unlinks it.
    /// </summary>
    public bool Add { get; set; }
}
