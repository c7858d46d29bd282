using System.Collections.Generic;
using System.Threading.Tasks;
using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for managing unassigned items and their conversion to template builders
    /// </summary>
    public interface IUnassignedItemService
    {
        /// <summary>
        /// Gets all item templates that don't have a ProductModelId set, indicating they are unassigned
        /// </summary>
        /// <param name="organizationId">Organization ID to filter by (for multi-tenancy isolation)</param>
        /// <returns>List of unassigned item templates</returns>
        Task<List<ItemTemplate>> GetUnassignedItemsAsync(int organizationId);

        /// <summary>
        /// Gets the count of unassigned items for an organization
        /// </summary>
        /// <param name="organizationId">Organization ID to filter by (for multi-tenancy isolation)</param>
        /// <returns>Count of unassigned items</returns>
        Task<int> GetUnassignedItemCountAsync(int organizationId);

        /// <summary>
        /// Assigns unassigned ItemTemplates to a TemplateBuilder
        /// </summary>
        /// <param name="itemTemplateIds">List of ItemTemplate IDs to assign</param>
        /// <param name="templateBuilderId">Target TemplateBuilder ID</param>
        /// <param name="propertyMappings">Optional property mappings to preserve during assignment</param>
        /// <returns>Assignment result with success status and details</returns>
        Task<AssignmentResult> AssignToTemplateBuilderAsync(List<int> itemTemplateIds, int templateBuilderId, PropertyMapping propertyMappings = null);

        /// <summary>
        /// Creates a new TemplateBuilder from selected ItemTemplates with property inheritance
        /// </summary>
        /// <param name="itemTemplateIds">List of ItemTemplate IDs to use as source</param>
        /// <param name="name">Name for the new TemplateBuilder</param>
        /// <param name="description">Description for the new TemplateBuilder</param>
        /// <param name="organizationId">Organization ID for isolation</param>
        /// <returns>Created TemplateBuilder with inherited properties</returns>
        Task<TemplateBuilder> CreateTemplateBuilderFromItemsAsync(List<int> itemTemplateIds, string name, string description, int organizationId);

        /// <summary>
        /// Analyzes unassigned items to detect potential properties for bulk TemplateBuilder creation
        /// </summary>
        /// <param name="itemTemplateIds">List of ItemTemplate IDs to analyze</param>
        /// <returns>Dictionary of detected properties and their possible values</returns>
        Task<Dictionary<string, HashSet<string>>> AnalyzeItemPropertiesAsync(List<int> itemTemplateIds);
    }
}
