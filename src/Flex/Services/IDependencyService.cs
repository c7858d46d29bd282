using Flex.Data;
using Flex.Models;
using Microsoft.EntityFrameworkCore;

namespace Flex.Services;

/// <summary>
/// Tracks which calculations depend on which items through property references. Parent and category
/// changes can be analysed before they are applied. Reference updates and removals keep
/// dependencies in step, and RebuildAllDependenciesAsync regenerates an organization's whole set.
/// Path lookups return nullable strings, so callers must handle a null path.
/// </summary>
public partial interface IDependencyService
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
    /// </summary>
    Task UpdateDependenciesForPropertyReferenceAsync(CalculationPropertyReference reference);

    /// <summary>
    /// Removes dependencies for a deleted property reference.
    /// </summary>
    Task RemoveDependenciesForPropertyReferenceAsync(Guid referenceId);

    /// <summary>
    /// Gets all calculations affected by changes to an item.
    /// </summary>
    Task<List<CalculationImpact>> GetAffectedCalculationsAsync(int itemId, bool includeDescendants = true);

    /// <summary>
    /// Rebuilds all dependencies for an organization.
    /// </summary>
    Task RebuildAllDependenciesAsync(int organizationId);

    /// <summary>
    /// Gets the hierarchy path for a property reference.
    /// </summary>
    Task<string?> GetHierarchyPathForPropertyReferenceAsync(CalculationPropertyReference reference);

    /// <summary>
    /// Builds the hierarchical path from one item to another via parent relationships.
    /// </summary>
    Task<string?> BuildParentHierarchyPathAsync(int fromItemId, int toItemId);

    /// <summary>
    /// Builds the hierarchical path from one item to another via child relationships.
    /// </summary>
    Task<string?> BuildChildHierarchyPathAsync(int fromItemId, int toItemId);
}
