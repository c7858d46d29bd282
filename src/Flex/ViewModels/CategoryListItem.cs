/*
 * Flattened category row for lists and pickers. It holds parent and Template Builder links and a
 * depth Level, from which DisplayName builds an indented label.
 */
using Flex.Models;

namespace Flex.ViewModels;

public class CategoryListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ParentCategoryName { get; set; }
    public int? ParentCategoryId { get; set; }
    public int? TemplateBuilderId { get; set; }
    public string? TemplateBuilderName { get; set; }
    public bool IsTemplateBuilderGenerated => TemplateBuilderId != null;
    public List<GlobalCategoryTbInfo> GlobalForTemplateBuilders { get; set; } = new();
    public int ItemCount { get; set; }
    public string DisplayName
    {
        get
        {
            if (Level <= 0) return Name;
            // Level 3 gives eight spaces before "↳ Name". Level 1 gives no spaces, only the arrow.
            // Level 0 or below shows the bare name.
            return new string(' ', (Level - 1) * 4) + "↳ " + Name;
        }
    }
    public int Level { get; set; }
}

public class GlobalCategoryTbInfo
{
    public int TemplateBuilderId { get; set; }
    public string TemplateBuilderName { get; set; } = string.Empty;
}
