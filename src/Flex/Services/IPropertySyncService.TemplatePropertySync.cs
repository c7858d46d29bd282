using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for propagating property value changes from TemplateBuilderProperty to ItemTemplate properties.
    /// Handles both single-property additions and full batch syncs when categories change.
    /// </summary>
    public interface IPropertySyncService
    {
        /// <summary>
        /// Updates property values when a TemplateBuilderProperty default value changes.
        /// Only updates ItemTemplate properties that haven't been manually customized.
        /// </summary>
        /// <param name="templateBuilderId">The ID of the Template Builder</param>
        /// <param name="propertyName">The property name that changed</param>
        /// <param name="oldValue">The old value (for matching)</param>
        /// <param name="newValue">The new value to set</param>
        /// <returns>Result containing count of updated properties</returns>
        Task<PropertySyncResult> SyncPropertyValueFromTemplateBuilderAsync(
            int templateBuilderId,
            string propertyName,
            string oldValue,
            string newValue);

        /// <summary>
        /// Updates ItemProperties when ItemTemplateProperty value changes.
        /// Only updates ItemProperties that haven't been manually customized.
        /// </summary>
        /// <param name="itemTemplateId">The ID of the ItemTemplate</param>
        /// <param name="propertyName">The property name that changed</param>
        /// <param name="newValue">The new value to set</param>
        /// <returns>Result containing count of updated properties</returns>
        Task<PropertySyncResult> SyncPropertyValueFromItemTemplateAsync(
            int itemTemplateId,
            string propertyName,
            string newValue);

        /// <summary>
        /// Adds a new property to all ItemTemplates generated from a Builder.
        /// Creates ItemTemplateProperty rows with the default value from TemplateBuilderProperty.
        /// </summary>
        /// <param name="templateBuilderId">The Template Builder ID</param>
        /// <param name="propertyName">The property name to add</param>
        /// <param name="defaultValue">The default value to use</param>
        /// <param name="dataType">Optional data type for the property</param>
        /// <returns>Result containing count of properties added</returns>
        Task<PropertySyncResult> AddPropertyToAllItemTemplatesAsync(
            int templateBuilderId,
            string propertyName,
            string defaultValue,
            PropertyDataType dataType = PropertyDataType.Text);
            
        /// <summary>
        /// Removes a property from all ItemTemplates generated from a Builder.
        /// </summary>
        /// <param name="templateBuilderId">The Template Builder ID</param>
        /// <param name="propertyName">The property name to remove</param>
        /// <returns>Result containing count of properties removed</returns>
        Task<PropertySyncResult> RemovePropertyFromAllItemTemplatesAsync(
            int templateBuilderId,
            string propertyName);
        
        /// <summary>
        /// Syncs ALL properties from an ItemTemplate down to its generated Items.
        /// This ensures Item properties match their ItemTemplate's properties exactly.
        /// Called when ItemTemplate categories change to preserve customized property values.
        /// </summary>
        /// <param name="itemId">The Item ID to sync properties for</param>
        /// <returns>Result containing count of properties synced</returns>
        Task<PropertySyncResult> SyncAllPropertiesFromItemTemplateAsync(int itemId);

        /// <summary>
        /// Marks an item template property as having has_property_overwrite = true.
        /// </summary>
        /// <param name="propertyId">The ID of the item template property</param>
        Task MarkItemTemplatePropertyOverwrittenAsync(int propertyId);
        
        /// <summary>
        /// Marks an item property as having has_property_overwrite = true.
        /// </summary>
        /// <param name="propertyId">The ID of the item property</param>
        Task MarkItemPropertyOverwrittenAsync(int propertyId);
        
        /// <summary>
        /// Resets an item template property back to the value from the Template Builder.
        /// Sets has_property_overwrite = false and syncs the value from the builder property.
        /// </summary>
        /// <param name="propertyId">The ID of the item template property to reset</param>
        Task<bool> ResetItemTemplatePropertyAsync(int propertyId);
        
        /// <summary>
        /// Resets an item property back to the value from the ItemTemplate.
        /// Sets has_property_overwrite = false and syncs the value from the item template property.
        /// </summary>
        /// <param name="propertyId">The ID of the item property to reset</param>
        Task<bool> ResetItemPropertyAsync(int propertyId);
    }
}
