using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Resolves Location entities to full hierarchical paths.
/// Handles ParentLocationId-based hierarchy where some locations may have
/// EntityTypeProperty parent mappings that cause ambiguous navigation.
/// </summary>
public interface ILocationPathHelper
{
    /// <summary>
    /// Gets the full path string for a location (e.g., "HSH-DSP-102").
    /// </summary>
    /// <param name="location">The location entity</param>
    /// <param name="excludeRoot">Optional root entity to exclude from the path (e.g., exclude company)</param>
    /// <returns>Full path string or null if unable to resolve</returns>
    Task<string?> GetFullPathAsync(Location location, Location? excludeRoot = null);

    /// <summary>
    /// Gets the full path string for a location by ID.
    /// </summary>
    /// <param name="locationId">The location ID</param>
    /// <param name="excludeRootId">Optional root location ID to exclude from the path</param>
    /// <returns>Full path string or null if unable to resolve</returns>
    Task<string?> GetFullPathAsync(int locationId, int? excludeRootId = null);

    /// <summary>
    /// Gets the full path of Location entities from root to the specified location.
    /// </summary>
    /// <param name="locationId">The location ID</param>
    /// <returns>List of locations from root to target (empty if unable to resolve)</returns>
    Task<List<Location>> GetLocationPathAsync(int locationId);

    /// <summary>
    /// Every location below locationId in the given set (the root itself left out), walking
    /// ParentLocationId in memory; with onlyActive, inactive locations and what lies below them are
    /// skipped.
    /// </summary>
    List<int> GetAllDescendantLocationIds(int locationId, IEnumerable<Location> locations, bool onlyActive = false);
}
