using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Properties on a Template Builder; each nullable update argument left as null keeps the
    /// current value.
    /// </summary>
    public interface ITemplateBuilderPropertyService
    {
        // Property CRUD methods
        Task<TemplateBuilderProperty> AddPropertyAsync(
            int templateBuilderId,
            string propertyName,
            PropertyDataType dataType,
            int? displayOrder = null,
            string? defaultValue = null);

        /// <summary>
        /// Every argument after propertyId is optional; only the non-null ones are applied.
        /// </summary>
        Task<TemplateBuilderProperty> UpdatePropertyAsync(
            int propertyId,
            string? propertyName = null,
            PropertyDataType? dataType = null,
            bool? excludeFromName = null,
            bool? excludeFromCombinations = null,
            string? defaultValue = null);

        /// <summary>
        /// Hard deletes a property (only if it has no options)
        /// </summary>
        Task<bool> DeletePropertyAsync(int propertyId);
        
        /// <summary>
        /// Soft deletes a property and all its options
        /// </summary>
        /// <returns>Tuple with (Success, AffectedCount): the count of item templates holding a value for the property</returns>
        Task<(bool Success, int AffectedCount)> SoftDeletePropertyAsync(int propertyId);
        
        /// <summary>
        /// Restores a soft-deleted property and its options
        /// </summary>
        /// <param name="propertyId">ID of the property to restore</param>
        /// <param name="organizationId">Optional organization ID filter for security</param>
        /// <returns>True if successful, false if not found</returns>
        Task<bool> RestorePropertyAsync(int propertyId, int? organizationId = null);

        /// <summary>
        /// Null when no property has this id.
        /// </summary>
        Task<TemplateBuilderProperty?> GetPropertyAsync(int propertyId);
        /// <summary>
        /// All properties of the builder.
        /// </summary>
        Task<List<TemplateBuilderProperty>> GetPropertiesAsync(int templateBuilderId);
        /// <summary>
        /// Display order follows the order of orderedPropertyIds.
        /// </summary>
        Task ReorderPropertiesAsync(int templateBuilderId, List<int> orderedPropertyIds);
    }
}
