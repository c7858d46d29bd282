namespace Flex.ViewModels.Items;

/// <summary>
/// The create/update input for a category. Set <see cref="SetParent"/> when
/// the parent category id should be applied, including setting it to null
/// at the root.
/// </summary>
public sealed class CategoryWriteInput
{
    /// <summary>The category name.</summary>
    public string? Name { get; set; }

    /// <summary>The category description.</summary>
    public string? Description { get; set; }

    /// <summary>The category parent id. Only applied when <see cref="SetParent"/> is true.</summary>
    public int? ParentCategoryId { get; set; }

    /// <summary>True when ParentCategoryId should be applied.</summary>
    public bool SetParent { get; set; }

    /// <summary>Whether strict input handling applies.</summary>
    public bool Strict { get; set; }
}
