using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Template Builder CRUD; deletion can be undone through RestoreTemplateBuilderAsync, and the
    /// reads take includeDeleted to see deleted builders.
    /// </summary>
    public interface ITemplateBuilderService
    {
        // CRUD methods
        Task<TemplateBuilder> CreateTemplateBuilderAsync(string name, string description, int organizationId);
        /// <summary>
        /// Null admin-only flags keep their current values.
        /// </summary>
        Task<TemplateBuilder> UpdateTemplateBuilderAsync(int id, string name, string description, bool? adminOnlyCost = null, bool? adminOnlyPrice = null);
        /// <summary>
        /// Returns false when the builder could not be deleted.
        /// </summary>
        Task<bool> DeleteTemplateBuilderAsync(int id);
        
        /// <summary>
        /// Restores a soft-deleted Template Builder
        /// </summary>
        /// <param name="id">ID of the Template Builder to restore</param>
        /// <param name="organizationId">Optional organization ID filter for security</param>
        /// <returns>True if successful, false if not found</returns>
        Task<bool> RestoreTemplateBuilderAsync(int id, int? organizationId = null);
        
        /// <summary>
        /// Deleted builders are hidden unless includeDeleted is true; null when none is found.
        /// </summary>
        Task<TemplateBuilder?> GetTemplateBuilderAsync(int id, bool includeDeleted = false);
        /// <summary>
        /// Same lookup as GetTemplateBuilderAsync but with related details loaded.
        /// </summary>
        Task<TemplateBuilder?> GetTemplateBuilderWithDetailsAsync(int id, bool includeDeleted = false);
        /// <summary>
        /// The organization's builders; deleted ones are left out unless includeDeleted is true.
        /// </summary>
        Task<List<TemplateBuilder>> GetTemplateBuildersByOrganizationAsync(int organizationId, bool includeDeleted = false);
        /// <summary>
        /// Only the deleted builders, for the restore list.
        /// </summary>
        Task<List<TemplateBuilder>> GetDeletedTemplateBuildersAsync(int organizationId);

        // Generation tracking methods
        Task UpdateLastUsedPricingAsync(int id, decimal? cost, decimal? price);
        /// <summary>
        /// Number of items generated from this builder.
        /// </summary>
        Task<int> GetGeneratedItemCountAsync(int templateBuilderId);
    }
}
