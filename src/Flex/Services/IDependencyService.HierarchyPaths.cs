using Flex.Models;

namespace Flex.Services
{
    /// <summary>
    /// Service for analyzing and maintaining calculation property dependencies.
    /// Supports impact analysis for hierarchy and category changes.
    /// </summary>
    public interface IDependencyService
    {
        /// <summary>
        /// Analyzes the impact of changing an item's parent.
        /// </summary>
        Task<DependencyImpactAnalysis> AnalyzeParentChangeImpactAsync(int itemId, int? newParentId);

        /// <summary>
        /// Analyzes the impact of changing an item's category.
        /// </summary>
        Task<DependencyImpactAnalysis> AnalyzeCategoryChangeImpactAsync(int itemId, int? newCategoryId);

        /// <summary>
        /// Updates dependencies for a specific property reference.
        /// Call this when a CalculationPropertyReference is created or modified.
        /// </summary>
        Task UpdateDependenciesForPropertyReferenceAsync(CalculationPropertyReference reference);

        /// <summary>
        /// Removes dependencies for a deleted property reference.
        /// </summary>
        Task RemoveDependenciesForPropertyReferenceAsync(Guid referenceId);

        /// <summary>
        /// Gets all calculations affected by a hierarchy change on an item.
        /// </summary>
        Task<List<CalculationImpact>> GetAffectedCalculationsAsync(int itemId, bool includeDescendants = true);

        /// <summary>
        /// Rebuilds ALL dependencies for an organization. Use for initial migration or repair.
        /// </summary>
        Task RebuildAllDependenciesAsync(int organizationId);

        /// <summary>
        /// Gets the hierarchy path type for a property reference (e.g., "Parent", "Parent/Parent").
        /// </summary>
        Task<string?> GetHierarchyPathForPropertyReferenceAsync(CalculationPropertyReference reference);

        /// <summary>
        /// Builds a hierarchy path from one item up to a common ancestor (for parent references).
        /// </summary>
        Task<string?> BuildParentHierarchyPathAsync(int fromItemId, int toItemId);

        /// <summary>
        /// Builds a hierarchy path from one item down to a descendant (for child references).
        /// </summary>
        Task<string?> BuildChildHierarchyPathAsync(int fromItemId, int toItemId);
    }
}
