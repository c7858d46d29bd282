namespace Flex.Services;

/// <summary>
/// Service for propagating item template name changes to generated items
/// When an ItemTemplate name changes, all Items that used that template must be regenerated
/// </summary>
public interface INamePropagationService
{
    /// <summary>
    /// Regenerate names for all Items in a TemplateBuilder
    /// Called when TemplateBuilder name format changes
    /// </summary>
    /// <param name="templateBuilderId">The TemplateBuilder ID</param>
    /// <returns>Result with count of regenerated items</returns>
    Task<NamePropagationResult> RegenerateTemplateBuilderItemNamesAsync(int templateBuilderId);

    /// <summary>
    /// Propagate item template name change to all generated items in a pricing structure
    /// Called when base ItemTemplate name changes
    /// </summary>
    /// <param name="itemTemplateId">The ItemTemplate ID that changed</param>
    /// <param name="newName">The new name for the item template</param>
    /// <returns>Result with count of regenerated items</returns>
    Task<NamePropagationResult> PropagateItemTemplateNameChangeAsync(int itemTemplateId, string newName);

    /// <summary>
    /// Regenerate a single Item's name based on its current structure and overwrite settings
    /// </summary>
    /// <param name="itemId">The Item ID</param>
    /// <returns>True if name was regenerated, false if overwritten or regeneration failed</returns>
    Task<bool> RegenerateItemNameAsync(int itemId);

    /// <summary>
    /// Mark an item template name as user-overwritten (for use when directly editing template name)
    /// </summary>
    /// <param name="itemTemplateId">The ItemTemplate ID</param>
    /// <param name="newName">The new name to mark as overwritten</param>
    /// <returns>Task</returns>
    Task MarkItemTemplateNameOverwrittenAsync(int itemTemplateId, string newName);

    /// <summary>
    /// Mark an item name as user-overwritten (for use when directly editing item name)
    /// </summary>
    /// <param name="itemId">The Item ID</param>
    /// <param name="newName">The new name to mark as overwritten</param>
    /// <returns>Task</returns>
    Task MarkItemNameOverwrittenAsync(int itemId, string newName);

    /// <summary>
    /// Reset item template name to auto-generated format, clearing overwrite flag
    /// Used when user wants to revert from a custom name
    /// </summary>
    /// <param name="itemTemplateId">The ItemTemplate ID</param>
    /// <returns>True if name was reset and auto-generated name applied; false if reset failed</returns>
    Task<bool> ResetItemTemplateNameAsync(int itemTemplateId);

    /// <summary>
    /// Reset item name to auto-generated format, clearing overwrite flag
    /// Used when user wants to revert from a custom name
    /// </summary>
    /// <param name="itemId">The Item ID</param>
    /// <returns>True if name was reset and auto-generated name applied; false if reset failed</returns>
    Task<bool> ResetItemNameAsync(int itemId);
}
