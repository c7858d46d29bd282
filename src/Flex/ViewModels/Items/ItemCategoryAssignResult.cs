namespace Flex.ViewModels.Items;

/// <summary>A successful or refused category assignment.</summary>
public sealed class ItemCategoryAssignResult
{
    public const string SystemCategoryMessage =
        "The default \"No Category\" cannot be assigned; remove the item's categories instead.";

    public const string TemplateBuilderCategoryMessage =
        "Template Builder categories are assigned by their Template Builder, not by hand.";

    /// <summary>
    /// Success is derived from this value alone; Message does not affect it.
    /// </summary>
    public ItemCategoryAssignStatus Status { get; init; }

    /// <summary>True when Status is Ok.</summary>
    public bool Success => Status == ItemCategoryAssignStatus.Ok;

    public string? Message { get; init; }

    /// <summary>True when any link was actually added or removed.</summary>
    public bool Changed { get; init; }

    /// <summary>Inventory records touched by the change.</summary>
    public int UpdatedInventoryCount { get; init; }

    /// <summary>
    /// Fail sets only Status and Message. Changed stays false and UpdatedInventoryCount stays zero.
    /// </summary>
    public static ItemCategoryAssignResult Fail(ItemCategoryAssignStatus status, string? message = null) => new()
    {
        Status = status,
        Message = message
    };
}
