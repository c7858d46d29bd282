using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Service for synchronizing property values between template builders and item templates.
/// Ensures that changes in either location are reflected everywhere.
/// </summary>
public interface IPropertySyncService
{
    /// <summary>
    /// Updates a property value in the template builder and propagates to all item templates
    /// that are using that template builder's version (not overwritten).
    /// </summary>
    /// <param name="templateBuilderId">The template builder containing the property</param>
    /// <param name="propertyName">The name of the property to update</param>
    /// <param name="oldValue">The previous value (for logging)</param>
    /// <param name="newValue">The new value to propagate</param>
    /// <returns>Count of item templates updated</returns>
    Task<PropertySyncResult> SyncPropertyValueFromTemplateBuilderAsync(
        int templateBuilderId, 
        string propertyName, 
        string? oldValue, 
        string? newValue);
    
    /// <summary>
    /// Updates a property value in an item template and optionally propagates to
    /// the template builder if this is a template property.
    /// </summary>
    /// <param name="itemTemplateId">The item template containing the property</param>
    /// <param name="propertyName">The name of the property to update</param>
    /// <param name="newValue">The new value</param>
    /// <returns>Count of item templates updated (may be 0 if overwritten)</returns>
    Task<PropertySyncResult> SyncPropertyValueFromItemTemplateAsync(
        int itemTemplateId,
        string propertyName,
        string? newValue);
    
    /// <summary>
    /// Adds a property to all item templates using a template builder.
    /// Used when a new property is added to a template builder.
    /// </summary>
    Task<PropertySyncResult> AddPropertyToAllItemTemplatesAsync(
        int templateBuilderId,
        string propertyName,
        string? defaultValue,
        PropertyDataType dataType = PropertyDataType.Text);
    
    /// <summary>
    /// Removes a property from all item templates using a template builder
    /// (that don't have it overwritten).
    /// </summary>
    Task<PropertySyncResult> RemovePropertyFromAllItemTemplatesAsync(
        int templateBuilderId,
        string propertyName);
    
    /// <summary>
    /// Syncs all properties from the item template's template builder to the item template.
    /// Used when opening an item to ensure all properties are up-to-date.
    /// </summary>
    /// <param name="itemId">The item (ItemTemplate) ID</param>
    /// <returns>Sync result with update counts</returns>
    Task<PropertySyncResult> SyncAllPropertiesFromItemTemplateAsync(int itemId);
    
    /// <summary>
    /// Marks an item template property as overwritten (won't be updated by template builder).
    /// </summary>
    Task MarkItemTemplatePropertyOverwrittenAsync(int propertyId);
    
    /// <summary>
    /// Marks a regular item property as overwritten.
    /// </summary>
    Task MarkItemPropertyOverwrittenAsync(int propertyId);
    
    /// <summary>
    /// Resets an item template property to sync with its template builder.
    /// </summary>
    Task<bool> ResetItemTemplatePropertyAsync(int propertyId);
    
    /// <summary>
    /// Resets an item property to sync with its parent item template.
    /// </summary>
    Task<bool> ResetItemPropertyAsync(int propertyId);
}
