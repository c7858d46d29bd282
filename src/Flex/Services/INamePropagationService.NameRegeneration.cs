using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for propagating item name changes from templates to generated items.
    /// Handles both Template Builder generated items and manual ItemTemplate generated items.
    /// </summary>
    public partial interface INamePropagationService
    {
        /// <summary>
        /// Regenerates names for all items generated from a Template Builder.
        /// Preserves user customizations.
        /// </summary>
        /// <param name="templateBuilderId">The ID of the Template Builder</param>
        /// <returns>Result containing count of updated items</returns>
        Task<NamePropagationResult> RegenerateTemplateBuilderItemNamesAsync(int templateBuilderId);
        
        /// <summary>
        /// Updates names for items generated from an ItemTemplate when the template name changes.
        /// Only updates items that haven't been manually customized.
        /// </summary>
        /// <param name="itemTemplateId">The ID of the ItemTemplate whose name changed</param>
        /// <param name="newName">The new template name</param>
        /// <returns>Result containing count of updated items</returns>
        Task<NamePropagationResult> PropagateItemTemplateNameChangeAsync(int itemTemplateId, string newName);
        
        /// <summary>
        /// Regenerates the name for a specific item from its template.
        /// Only updates if the item hasn't been manually customized.
        /// </summary>
        /// <param name="itemId">The ID of the item to update</param>
        /// <returns>True if the name was updated, false if customized</returns>
        Task<bool> RegenerateItemNameAsync(int itemId);
        
        /// <summary>
        /// Marks an item template as having has_name_overwrite = true.
        /// This prevents future propagation from the Builder.
        /// </summary>
        /// <param name="itemTemplateId">The ID of the item template</param>
        /// <param name="newName">The custom name that was set</param>
        Task MarkItemTemplateNameOverwrittenAsync(int itemTemplateId, string newName);
        
        /// <summary>
        /// Marks an item as having has_name_overwrite = true and stores the custom name.
        /// This prevents future propagation from the Builder.
        /// </summary>
        /// <param name="itemId">The ID of the item</param>
        /// <param name="newName">The custom name that was set</param>
        Task MarkItemNameOverwrittenAsync(int itemId, string newName);
        
        /// <summary>
        /// Resets an item template's name back to the auto-generated value from its Template Builder.
        /// Sets has_name_overwrite = false and regenerates the name from Builder properties.
        /// </summary>
        /// <param name="itemTemplateId">The ID of the item template to reset</param>
        /// <returns>True if reset was successful, false otherwise</returns>
        Task<bool> ResetItemTemplateNameAsync(int itemTemplateId);
        
        /// <summary>
        /// Resets an item's name back to the auto-generated value from its ItemTemplate.
        /// Sets has_name_overwrite = false and regenerates the name from Builder properties and ItemTemplate name.
        /// </summary>
        /// <param name="itemId">The ID of the item to reset</param>
        /// <returns>True if reset was successful, false otherwise</returns>
        Task<bool> ResetItemNameAsync(int itemId);
    }
}
